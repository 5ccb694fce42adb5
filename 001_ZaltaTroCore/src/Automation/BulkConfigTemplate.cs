/*
 * Positional records hold configuration templates, a bulk job request aimed at a list of device
 * ids, and the status results for template saves, job submissions and each target device.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Automation
{
    public record ConfigTemplate(
        int Id,
        string Name,
        string DeviceType,
        IReadOnlyDictionary<string, object> ConfigTemplateBody,
        int? CreatedBy,
        string CreatedAt);

    public record BulkConfigTemplateSaveResult(int TemplateId, string Status);

    /// <summary>
    /// ConfigTemplate here is a raw key-value body, not the ConfigTemplate record.
    /// </summary>
    public record BulkConfigJobRequestPayload(
        string Name,
        string DeviceType,
        IReadOnlyDictionary<string, object> ConfigTemplate,
        IReadOnlyList<string> TargetDeviceIds);

    public record BulkConfigJobSubmitResult(int JobId, string Status);

    public record BulkConfigDeviceResult(
        string TargetDeviceId,
        string DeviceName,
        string Status,
        string RawDetail,
        string CompletedAt);
}

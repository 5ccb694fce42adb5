/*
 * Records carrying Wi-Fi template data: a stored template with its device count, create and
 * partial-update requests, and a request to apply a template to devices listed by MAC, answered
 * with per-device results.
 */
namespace ZaltaTro.Core.Config;

public record WifiTemplateInfo(
    int Id,
    string Name,
    string Description,
    WifiTemplateContent Content,
    string CreatedBy,
    DateTime? CreatedAt,
    DateTime? UpdatedAt,
    int DeviceCount);

public record WifiTemplateCreateRequest(
    string Name,
    string Description,
    WifiTemplateContent Content);

/// <summary>
/// Each field defaults to null, so callers can name only the fields they set.
/// </summary>
public record WifiTemplateUpdateRequest(
    string? Name = null,
    string? Description = null,
    WifiTemplateContent? Content = null);

public record TemplateApplyRequest(IReadOnlyList<string> DeviceMacs);

public record TemplateApplyResult(string Mac, bool Success, string? CommId, string Message);

public record TemplateApplyResponse(
    int TemplateId,
    string TemplateName,
    int Total,
    int Ok,
    int Failed,
    IReadOnlyList<TemplateApplyResult> Results);

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>The parsed status of a bulk-config job (<c>GET /automation/jobs/{id}</c>).</summary>
public record BulkConfigJobStatus(
    int JobId,
    string Name,
    string DeviceType,
    string Status,
    int Total,
    int Succeeded,
    int Failed,
    IReadOnlyList<BulkConfigDeviceResult> Results,
    int? CreatedBy,
    string CreatedAt,
    string? CompletedAt);

/// <summary>
/// Thrown by <see cref="BulkConfigService.CancelJobAsync"/> when the broker rejects the
/// request, carrying the real HTTP status code so a caller can tell "job already finished / not
/// found" (4xx) from "network down" (a <see cref="HttpRequestException"/>).
/// </summary>
public class BulkConfigPushException : Exception
{
    /// <summary>
    /// The status code is kept separate from the message so callers can branch on it without
    /// parsing text; a network failure surfaces as HttpRequestException instead of this type.
    /// </summary>
    public BulkConfigPushException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Holds the broker's HTTP status, so a 4xx here means the job was already finished or not
    /// found rather than unreachable.
    /// </summary>
    public int StatusCode { get; }
}

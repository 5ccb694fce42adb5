using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

public record BulkOperationHistoryEntry(
    string JobId,
    string Action,
    int Total,
    int Completed,
    int Failed,
    string Status,
    string CreatedAt);

public record BulkActionSubmitResult(string JobId, string Status, int DeviceCount);

/// <summary>
/// Ip, Action and Message are nullable, so consumers must handle their absence.
/// </summary>
public record BulkActionDeviceResult(
    int DeviceId,
    string DeviceName,
    string? Ip,
    string Status,
    string? Action,
    string? Message);

/// <summary>
/// Live job snapshot; Results holds one entry per device outcome, alongside the Total, Completed
/// and Failed counts.
/// </summary>
public record BulkActionStatus(
    string JobId,
    string Action,
    IReadOnlyList<int> DeviceIds,
    string Status,
    int Total,
    int Completed,
    int Failed,
    double ProgressPct,
    IReadOnlyList<BulkActionDeviceResult> Results,
    string CreatedBy,
    string CreatedAt,
    string? UpdatedAt);

/// <summary>
/// Raised for bulk-operation failures; StatusCode keeps the server's numeric status so callers can
/// branch on it separately from the message text.
/// </summary>
public class BulkOpsException : Exception
{
    public int StatusCode { get; }
    public BulkOpsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}

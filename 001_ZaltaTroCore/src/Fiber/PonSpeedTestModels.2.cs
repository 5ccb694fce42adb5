namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Measurements are nullable so a failed or partial run can still be recorded; Error carries the
/// reason and times stay as raw strings.
/// </summary>
public record PonSpeedTestResult(
    int? Id,
    int TargetId,
    string TargetLabel,
    string TargetIp,
    string StartedAt,
    string CompletedAt,
    double? DownloadMbps,
    double? UploadMbps,
    double? PingMs,
    double? JitterMs,
    int? ServerId,
    string ServerName,
    string Source,
    bool Fallback,
    bool? DeviceOnline,
    string? Error);

/// <summary>
/// Null TargetIds with RunAllEnabled false selects nothing here.
/// </summary>
public record PonSpeedTestRunRequest(
    IReadOnlyList<int>? TargetIds = null,
    int? ServerId = null,
    bool RunAllEnabled = false);

/// <summary>
/// StatusCode is fixed at construction.
/// </summary>
public class PonSpeedTestException : Exception
{
    public PonSpeedTestException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

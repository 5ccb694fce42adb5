namespace ZaltaTro.Core.Fiber;

/// <summary>
/// One configured xadmin speed-test target (id / label / ip / kind /
/// site_id / server_id / enabled / notes).
/// </summary>
public record PonSpeedTestTarget(
    int Id,
    string Label,
    string Ip,
    string? Kind,
    int? SiteId,
    int? ServerId,
    bool Enabled,
    string? Notes);

/// <summary>
/// One speed-test server (id / name / sponsor / location / distance).
/// </summary>
public record PonSpeedTestServer(
    int Id,
    string? Name,
    string? Sponsor,
    string? Location,
    double? DistanceKm);

/// <summary>
/// One persisted speed-test result row.
/// </summary>
public record PonSpeedTestResult(
    int? Id,
    int TargetId,
    string? TargetLabel,
    string? TargetIp,
    string? StartedAt,
    string? CompletedAt,
    double? DownloadMbps,
    double? UploadMbps,
    double? PingMs,
    double? JitterMs,
    int? ServerId,
    string? ServerName,
    string? Source,
    bool Fallback,
    bool? DeviceOnline,
    string? Error);

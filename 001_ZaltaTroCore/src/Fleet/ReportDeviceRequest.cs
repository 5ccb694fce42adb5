namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Body for POST /api/fleet-devices/report per docs/companion-device-reporting.md.
/// The scanner posts every device it discovers here; the backend upserts a
/// row keyed on MAC.
/// </summary>
public record ReportDeviceRequest(string Mac, string Ip, string Name, string Sn);

/// <summary>
/// Response from POST /api/fleet-devices/report.
/// </summary>
/// <param name="DeviceId">
/// Stable per-account id that pins this tile across heartbeats. Null when the
/// backend does not return one.
/// </param>
public record ReportDeviceResult(
    int? DeviceId,
    string? Mac,
    string? Name,
    string? DeviceType,
    string? Model,
    bool PendingXadminApproval,
    string? SkipReason,
    bool ReachabilityUnverified = false
);

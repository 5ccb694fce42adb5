namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One device row in the unified device list.
/// </summary>
public record UnifiedDevice(
    string Key,
    string Source,
    int? Id,
    string Name,
    string Ip,
    string Type,
    string Vendor,
    string Status,
    int? SiteId,
    string SiteLabel,
    string LastSeen,
    string Model,
    bool Pingable);

/// <summary>
/// The unified device list: all devices, the sites they belong to and
/// the status counts.
/// </summary>
public record UnifiedDeviceResult(
    IReadOnlyList<UnifiedDevice> Devices,
    IReadOnlyList<UnifiedSite> Sites,
    int Total,
    int Online,
    int Offline,
    int Unknown,
    int Alerts);

/// <summary>
/// Result of pinging a single device.
/// </summary>
public record DevicePingResult(int DeviceId, bool Reachable, double? LatencyMs);

namespace ZaltaTro.Core.Infra;

/// <summary>
/// A router row with its last polled details.
/// Every detail field is nullable; a router that has not yet been polled
/// has none of them set.
/// </summary>
public record Router(
    int Id,
    string Name,
    string Ip,
    string? SnmpCommunity,
    string? SnmpVersion,
    string? Vendor,
    string? Model,
    int? SiteId,
    int? OrgId,
    string? CreatedAt,
    bool? IsOnline,
    double? CpuPercent,
    double? MemPercent,
    int? UptimeSeconds,
    string? Hostname,
    string? FirmwareVersion,
    string? LastPolled);

/// <summary>
/// Details needed to add a new router.
/// </summary>
public record RouterCreate(
    string Name,
    string Ip,
    string SnmpCommunity,
    string SnmpVersion,
    string? Vendor,
    string? Model,
    int? SiteId);

/// <summary>
/// Result of polling a router: hostname, uptime, CPU / memory load,
/// interface count, firmware and whether it answered.
/// </summary>
public record RouterPollResult(
    int RouterId,
    string? Hostname,
    int? UptimeSeconds,
    double? CpuPercent,
    double? MemPercent,
    int? InterfaceCount,
    string? FirmwareVersion,
    bool IsOnline);

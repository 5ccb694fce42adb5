/*
 * Records for the devices that the KVM client returns and for the data it sends when adding a
 * device.
 */
namespace ZaltaTro.Core.Infra;

/// <summary>
/// The nullable members stay null when the server omits or mistypes them.
/// </summary>
public record KvmDevice(
    int Id,
    string Name,
    string Ip,
    string Vendor,
    int PortCount,
    int? SiteId,
    int? ActiveSessions,
    int? ConnectedPorts,
    int? TotalPorts,
    double? CpuPercent,
    double? MemPercent,
    bool IsOnline,
    string? LastPolled
);

public record KvmDeviceCreate(
    string Name,
    string Ip,
    string Vendor,
    string Username,
    string Password,
    string SnmpCommunity,
    int PortCount,
    int? SiteId
);

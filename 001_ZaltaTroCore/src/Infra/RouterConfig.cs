namespace ZaltaTro.Core.Infra;

/// <summary>
/// Snapshot of the current router configuration.
/// </summary>
public record RouterConfig(
    int RouterId,
    string Name,
    string Ip,
    string Vendor,
    string Model,
    string Hostname,
    string LanIp,
    string LanSubnet,
    string WanMode,
    string? WanIp,
    string? WanGateway,
    string[] DnsServers,
    string FirewallZone,
    bool? DhcpEnabled,
    bool? UpnpEnabled,
    string? DmzIp);

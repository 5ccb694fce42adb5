namespace ZaltaTro.Core.Infra;

/// <summary>
/// Partial RouterConfig update — fields left null are not meant to be changed.
/// </summary>
public record RouterConfigPush(
    string? Hostname       = null,
    string? LanIp          = null,
    string? LanSubnet      = null,
    string? WanMode        = null,
    string? WanIp          = null,
    string? WanGateway     = null,
    string[]? DnsServers   = null,
    string? FirewallZone   = null,
    bool?   DhcpEnabled    = null,
    bool?   UpnpEnabled    = null,
    string? DmzIp          = null);

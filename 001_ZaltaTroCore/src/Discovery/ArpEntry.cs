namespace ZaltaTro.Core.Discovery;

/// <summary>
/// One ARP row: the host's IPv4 address and its MAC ("AA:BB:CC:DD:EE:FF"), null or empty when
/// the MAC was not resolved.
/// </summary>
public record ArpEntry(string Ip, string? Mac);

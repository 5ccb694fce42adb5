namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Which discovery protocol(s) surfaced a given device. A device found via more than
/// one protocol will carry more than one flag.
/// </summary>
[Flags]
public enum DiscoverySourceProtocol
{
    /// <summary>
    /// Each value is its own bit so sources can be OR-combined; None (0) means no source.
    /// </summary>
    None = 0,
    Ping = 1 << 0,
    Onvif = 1 << 1,
    Mdns = 1 << 2,
    Ssdp = 1 << 3,
    RawArp = 1 << 4,
    MacOui = 1 << 5,
    Snmp = 1 << 6,
}

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// A device discovered on the LAN via SSDP.
/// </summary>
public record SsdpDiscoveredDevice(
    string Location,
    string SearchTarget,
    string Server);

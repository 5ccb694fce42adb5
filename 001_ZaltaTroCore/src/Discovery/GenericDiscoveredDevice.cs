namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Four free-form strings; nothing here validates them.
/// </summary>
public record GenericDiscoveredDevice(string Source, string DeviceType, string Name, string Detail);

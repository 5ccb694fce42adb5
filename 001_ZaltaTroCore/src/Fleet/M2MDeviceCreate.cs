namespace ZaltaTro.Core.Fleet;

/// <summary>Body for adding a device, identified by its serial number.</summary>
public record M2MDeviceCreate(string Sn);

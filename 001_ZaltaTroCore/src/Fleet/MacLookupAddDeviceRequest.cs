namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Explicit POST body for <c>/fleet/mac-lookup/add-device</c>.
/// </summary>
public record MacLookupAddDeviceRequest(
    string Name,
    string Ip,
    string Mac,
    string DeviceType = "unknown",
    string Username = "admin",
    string Password = "",
    string Status = "online");

using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Adoption;

/// <summary>
/// The device type an adoption intent carries, read from the discovery sources that found the
/// device: a device that answered ONVIF WS-Discovery is a camera. Null when the sources do not
/// tell, so the caller can fall back to the model name.
/// </summary>
public static class AdoptionDeviceTypeResolver
{
    public static string? Resolve(DiscoverySourceProtocol sources) =>
        (sources & DiscoverySourceProtocol.Onvif) != 0 ? "camera" : null;
}

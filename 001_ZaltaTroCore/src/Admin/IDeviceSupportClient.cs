namespace ZaltaTro.Core.Admin;

/// <summary>
/// Authenticated client for device-support queries, meant to drive the
/// FenvoRix sidebar's "supported devices matrix".
/// </summary>
public interface IDeviceSupportClient
{
    /// <summary>
    /// Fetch the supported-device matrix the caller's license is permitted to
    /// talk to. Throws if the user is not signed in, the network is unreachable,
    /// or the server returns a non-success status — callers should fall back to
    /// the bare .def files so the FenvoRix tab degrades gracefully when the
    /// network is unavailable.
    /// </summary>
    Task<DeviceSupportMatrix> GetSupportedDevicesAsync();
}

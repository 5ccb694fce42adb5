namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// The "device in hand" value every adapter operation receives: the device id, its effective
/// driver type, its address and the already-resolved stored credential. Adapters that don't
/// need auth ignore <see cref="Username"/>/<see cref="Password"/>.
/// </summary>
public sealed record DeviceContext(
    int DeviceId,
    string DriverType,
    string Ip,
    string? Username = null,
    string? Password = null);

namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// <see cref="IDeviceAdapterResolver"/> over a fixed set of adapters, keyed by each adapter's
/// <see cref="IDeviceAdapter.DriverType"/> (compared ignoring case). Two adapters for the same
/// driver type are a wiring error and fail at construction.
/// </summary>
public sealed class DeviceAdapterResolver : IDeviceAdapterResolver
{
    private readonly Dictionary<string, IDeviceAdapter> _byDriverType = new(StringComparer.OrdinalIgnoreCase);

    public DeviceAdapterResolver(IEnumerable<IDeviceAdapter> adapters)
    {
        foreach (var adapter in adapters)
        {
            if (!_byDriverType.TryAdd(adapter.DriverType, adapter))
                throw new ArgumentException($"More than one adapter registered for driver type '{adapter.DriverType}'.", nameof(adapters));
        }
    }

    public IDeviceAdapter? Resolve(string driverType) =>
        _byDriverType.TryGetValue(driverType, out var adapter) ? adapter : null;
}

/// <summary>
/// <see cref="IKnownDeviceRegistry"/> over the devices this machine manages, each already
/// carrying its effective driver type and resolved credential.
/// </summary>
public sealed class KnownDeviceRegistry : IKnownDeviceRegistry
{
    private readonly Dictionary<int, DeviceContext> _byId = new();

    public KnownDeviceRegistry(IEnumerable<DeviceContext> devices)
    {
        // A later entry for the same id replaces an earlier one.
        foreach (var device in devices)
            _byId[device.DeviceId] = device;
    }

    public DeviceContext? TryGet(int deviceId) =>
        _byId.TryGetValue(deviceId, out var device) ? device : null;
}

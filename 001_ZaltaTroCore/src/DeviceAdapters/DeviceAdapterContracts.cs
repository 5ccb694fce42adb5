/*
 * Declares nullable adapter lookup by driver type and device lookup by int id, plus read and write
 * outcome enums.
 */
namespace ZaltaTro.Core.DeviceAdapters;

public interface IDeviceAdapterResolver
{
    IDeviceAdapter? Resolve(string driverType);
}

public interface IKnownDeviceRegistry
{
    DeviceContext? TryGet(int deviceId);
}

public enum ReadOutcome
{
    Success,
    UnknownDevice,
    NoAdapterForDriverType,
    UnsupportedOperation,
    DuplicateCommand,
    Timeout,
    AuthRejected,
    TransportError,
}

/// <summary>
/// InvalidParameters shifts the later values, so DuplicateCommand is 4 in ReadOutcome but 5 here;
/// map between the two by name.
/// </summary>
public enum WriteOutcome
{
    Success,
    UnknownDevice,
    NoAdapterForDriverType,
    UnsupportedOperation,
    InvalidParameters,
    DuplicateCommand,
    Timeout,
    AuthRejected,
    TransportError,
}

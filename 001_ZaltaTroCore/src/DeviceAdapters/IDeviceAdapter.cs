namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// The operations-layer device contract -- one interface, one implementation per driver type.
/// Implementations wrap the protocol clients and report their outcomes as
/// <see cref="ReadResult"/>/<see cref="WriteResult"/> values.
/// </summary>
public interface IDeviceAdapter
{
    /// <summary>
    /// The driver type name this adapter implements (e.g. "camera_xai"), used to resolve
    /// the adapter for a device's effective driver type.
    /// </summary>
    string DriverType { get; }

    /// <summary>
    /// Operation names ReadAsync accepts; an unlisted one is expected to come back as an
    /// unsupported-operation result rather than an exception.
    /// </summary>
    IReadOnlyCollection<string> SupportedOperations { get; }

    /// <summary>
    /// Operation names WriteAsync accepts, kept apart from the readable ones because they change
    /// device state.
    /// </summary>
    IReadOnlyCollection<string> SupportedWriteOperations { get; }

    Task<ReadResult> ReadAsync(
        DeviceContext device,
        ReadRequest request,
        CancellationToken cancellationToken = default);

    Task<WriteResult> WriteAsync(
        DeviceContext device,
        WriteRequest request,
        CancellationToken cancellationToken = default);
}

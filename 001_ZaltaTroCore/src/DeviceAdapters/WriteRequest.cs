namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// One normalized device write request handed to an <see cref="IDeviceAdapter"/>, the write-side
/// twin of <see cref="ReadRequest"/>. <see cref="Parameters"/> carries the per-operation
/// arguments as strings; the adapter parses and range-checks them before anything is sent.
/// </summary>
public sealed record WriteRequest(
    string Operation,
    string CommandId,
    TimeSpan? Timeout = null,
    IReadOnlyDictionary<string, string>? Parameters = null);

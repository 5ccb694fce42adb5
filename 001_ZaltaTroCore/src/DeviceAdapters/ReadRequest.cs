namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// One normalized device read request handed to an <see cref="IDeviceAdapter"/>. Always a
/// typed record, never a JSON blob. <see cref="Parameters"/> carries parsed per-operation
/// arguments (empty for simple reads like <c>device_info</c>).
/// </summary>
public sealed record ReadRequest(
    string Operation,
    string CommandId,
    TimeSpan? Timeout = null,
    IReadOnlyDictionary<string, string>? Parameters = null);

using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>Detail-view payload for a device: the device itself, its flag labels, WAN type,
/// location, sub-devices and connected users.</summary>
public record M2MDeviceDetail(
    M2MDevice Device,
    IReadOnlyList<string> FlagLabels,
    string? WanType,
    double? Latitude,
    double? Longitude,
    IReadOnlyList<M2MSubDevice> SubDevices,
    IReadOnlyList<M2MConnectedUser> Users);

/// <summary>Sub-device entry with an optional Model.</summary>
public record M2MSubDevice(string Name, string Mac, string? Model, string Ip, bool Online);

/// <summary>Connected-user entry.</summary>
public record M2MConnectedUser(string Name, string Mac, string Ip, string Interface, string ConnectedAt);

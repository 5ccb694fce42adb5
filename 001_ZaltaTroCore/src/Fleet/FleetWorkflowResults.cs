using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>Suggested channels and transmit power for one AP, and whether they were pushed.</summary>
public record ThinApAutoOptimizeResult(int Channel2G, int Channel5G, int TxPowerDbm, bool Pushed);

/// <summary>A device that is not assigned to any site.</summary>
public record SitelessDevice(int Id, string Name);

/// <summary>The count and list of devices that are not assigned to any site.</summary>
public record SitelessDevicesResult(int Total, IReadOnlyList<SitelessDevice> Devices);

/// <summary>One outcome of a batch update — a single device.</summary>
public record BatchUpdateEntry(int DeviceId, string Status, string? Error);

/// <summary>The per-device outcomes of a batch update run.</summary>
public record BatchUpdateResult(int Updated, IReadOnlyList<BatchUpdateEntry> Results);

/// <summary>The port + switch outcome of a PoE-cycle call.</summary>
public record PoeCycleResult(int DeviceId, int SwitchId, string Port);

/*
 * Immutable summary of a network discovery: three counts, the devices found, and an optional LAN
 * host total that defaults to null.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

public record NetworkDiscoveryResult(
    int Total,
    int Unclaimed,
    int CloudOnlyCount,
    IReadOnlyList<NetworkDiscoveryDevice> Devices,
    int? TotalHostsOnLan = null);

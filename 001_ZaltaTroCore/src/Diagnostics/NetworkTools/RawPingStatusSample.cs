/*
 * Immutable value holding a ping's IPStatus, the replying address and the round-trip time in
 * milliseconds.
 */
using System.Net.NetworkInformation;

namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public readonly record struct RawPingStatusSample(IPStatus Status, string Address, long RoundtripMs);

/*
 * One traceroute step: TTL used, responding address, round trip (null on timeout) and outcome.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public record TracerouteHop(int HopNumber, string Address, long? RoundtripMs, EchoProbeOutcome Outcome);

/*
 * Immutable result of a cloud reachability check; latency is nullable.
 */
namespace ZaltaTro.Core.Diagnostics;

public record CloudReachabilityResult(
    bool Reachable,
    long? LatencyMs,
    string Detail);

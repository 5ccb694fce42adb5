/*
 * Outcome of a trace: the target, whether it was reached, and the hops in rising TTL order.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public record TracerouteRunResult(string Target, bool Reached, IReadOnlyList<TracerouteHop> Hops);

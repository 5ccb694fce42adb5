/*
 * Declares a cancellable traceroute, defaulting to maxHops 30 and timeoutMs 1000.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public interface ITracerouteClient
{
    Task<TracerouteRunResult> RunAsync(string target, int maxHops = 30, int timeoutMs = 1000, CancellationToken ct = default);
}

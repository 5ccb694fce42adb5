/*
 * Declares a cancellable ping run, by default with count 4 and timeoutMs 1000.
 */
namespace ZaltaTro.Core.Diagnostics.NetworkTools;

public interface IIcmpPingClient
{
    Task<PingRunResult> RunAsync(string target, int count = 4, int timeoutMs = 1000, CancellationToken ct = default);
}

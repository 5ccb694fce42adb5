/*
 * Declares ARP sweeps over one CIDR string or many, sharing a default concurrency from ArpSweeper,
 * plus a nullable single-IP MAC lookup.
 */
namespace ZaltaTro.Core.Discovery;

public interface IArpSweeper
{
    Task<IReadOnlyList<ArpEntry>> SweepAsync(string cidr, int maxConcurrent = ArpSweeper.DefaultSweepConcurrency, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ArpEntry>> SweepAsync(IEnumerable<string> cidrs, int maxConcurrent = ArpSweeper.DefaultSweepConcurrency, CancellationToken cancellationToken = default);
    Task<string?> ResolveMacAsync(string ip);
}

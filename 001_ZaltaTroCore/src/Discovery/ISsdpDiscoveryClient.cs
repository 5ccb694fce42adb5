/*
 * Contract for SSDP discovery that returns found devices within a timeout.
 */
namespace ZaltaTro.Core.Discovery;
public interface ISsdpDiscoveryClient
{
    Task<IReadOnlyList<SsdpDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}

/*
 * Declares a timed, cancellable Mdns discovery returning the devices found.
 */
namespace ZaltaTro.Core.Discovery;

public interface IMdnsDiscoveryClient
{
    Task<IReadOnlyList<MdnsDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}

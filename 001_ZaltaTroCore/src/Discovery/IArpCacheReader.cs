/*
 * Declares a single read of ArpEntry items that takes no cancellation token.
 */
namespace ZaltaTro.Core.Discovery;

public interface IArpCacheReader
{
    Task<IReadOnlyList<ArpEntry>> ReadAsync();
}

/*
 * Reads the topology graph, either the plain form or the unified one.
 */
namespace ZaltaTro.Core.Fleet;

public interface ITopologyClient
{
    Task<TopologyGraph> GetTopologyAsync();
    Task<TopologyGraph> GetUnifiedTopologyAsync();
}

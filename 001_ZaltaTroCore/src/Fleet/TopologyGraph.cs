/*
 * Filters a topology graph for display by dropping offline nodes and, optionally, nodes left
 * without edges, then reports how many nodes and edges were hidden. Node ids are matched ignoring
 * case.
 */
namespace ZaltaTro.Core.Fleet;

public record TopologyGraph(
    IReadOnlyList<TopologyNode> Nodes,
    IReadOnlyList<TopologyEdge> Edges);

public record TopologyEdge(
    string Id,
    string From,
    string To,
    string EdgeType,
    string SrcPort,
    string DstPort);

public sealed record TopologyViewGraph(
    TopologyGraph Graph,
    int HiddenNodes,
    int HiddenEdges);

public static class TopologyGraphView
{
    public static TopologyViewGraph Build(TopologyGraph graph, bool onlineOnly, bool connectedOnly)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var nodes = graph.Nodes;
        if (onlineOnly)
        {
            nodes = nodes.Where(n => n.Online).ToList();
        }

        var allowed = new HashSet<string>(nodes.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
        // An edge survives only if both endpoints are still present, so edges to removed or
        // unknown ids drop out.
        var edges = graph.Edges
            .Where(edge => allowed.Contains(edge.From) && allowed.Contains(edge.To))
            .ToList();

        if (connectedOnly)
        {
            // Connectivity uses the edges that survived the online filter, so a node linked only
            // to offline nodes is hidden too.
            var connectedNodeIds = edges
                .SelectMany(edge => new[] { edge.From, edge.To })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            nodes = nodes.Where(node => connectedNodeIds.Contains(node.Id)).ToList();
            allowed = new HashSet<string>(nodes.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);
            edges = edges
                .Where(edge => allowed.Contains(edge.From) && allowed.Contains(edge.To))
                .ToList();
        }

        // Hidden counts are differences from the input: for example, 10 nodes with 3 offline and 2
        // isolated gives HiddenNodes 5.
        return new TopologyViewGraph(
            new TopologyGraph(nodes, edges),
            graph.Nodes.Count - nodes.Count,
            graph.Edges.Count - edges.Count);
    }
}

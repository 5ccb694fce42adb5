namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The topology edge kinds. Edge-kind names are part of the data contract.
///
/// LEGACY vs UNIFIED: the plain topology graph (GET /api/topology) uses LegacyKinds;
/// the unified overlay (GET /api/topology/unified) uses UnifiedKinds. All is the union
/// of both.
/// </summary>
public static class TopologyEdgeKind
{
    // Legacy tree kinds.
    public const string Uplink = "uplink";
    /// <summary>
    /// Changing these strings breaks matching against the service's edge types.
    /// </summary>
    public const string Lldp = "lldp";
    public const string Fdb = "fdb";
    public const string Pon = "pon";
    public const string Relation = "relation";
    public const string ControllerAp = "controller_ap";

    // Unified overlay kinds.
    public const string WifiMgmt = "wifi_mgmt";
    public const string Rtsp = "rtsp";

    /// <summary>The legacy tree set — what the plain /api/topology endpoint emits.</summary>
    public static readonly IReadOnlyList<string> LegacyKinds =
    [
        Uplink, Lldp, Fdb, Pon, Relation, ControllerAp,
    ];

    /// <summary>The kinds the unified overlay serves.</summary>
    public static readonly IReadOnlyList<string> UnifiedKinds =
    [
        Lldp, Fdb, Pon, WifiMgmt, Rtsp,
    ];

    /// <summary>Every known kind, in registry order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Uplink, Lldp, Fdb, Pon, Relation, ControllerAp, WifiMgmt, Rtsp,
    ];

    /// <summary>True for an LLDP edge (case-insensitive).</summary>
    public static bool IsLldp(string? edgeType) =>
        string.Equals(edgeType, Lldp, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a kind in the known registry.</summary>
    public static bool IsKnown(string? edgeType) =>
        edgeType is not null && All.Any(k => string.Equals(edgeType, k, StringComparison.OrdinalIgnoreCase));

    /// <summary>Counts LLDP links. Empty input yields 0.</summary>
    public static int CountLldp(IEnumerable<TopologyEdge> edges)
    {
        // Null input throws, unlike empty input, which counts 0.
        ArgumentNullException.ThrowIfNull(edges);
        return edges.Count(e => IsLldp(e.EdgeType));
    }

    /// <summary>Counts edges whose kind this client does not recognise.</summary>
    public static int CountUnknown(IEnumerable<TopologyEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        // A null edge type also counts as unknown, since IsKnown rejects null.
        return edges.Count(e => !IsKnown(e.EdgeType));
    }

    /// <summary>Per-kind counts, in registry order, zero-count kinds omitted.
    /// Unrecognised kinds are pooled last as "unknown". Empty input yields
    /// an empty list. Never returns null.</summary>
    public static IReadOnlyList<KeyValuePair<string, int>> Breakdown(IEnumerable<TopologyEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        // Materialised once because the input is enumerated once per kind and once more for
        // unknowns; a lazy sequence would otherwise be re-run each time.
        var all = edges as IReadOnlyCollection<TopologyEdge> ?? edges.ToList();
        var counts = new List<KeyValuePair<string, int>>();
        foreach (var kind in All)
        {
            // Matching ignores case, so "LLDP" and "lldp" share one bucket reported under the
            // registry spelling.
            int n = all.Count(e => string.Equals(e.EdgeType, kind, StringComparison.OrdinalIgnoreCase));
            if (n > 0) counts.Add(new KeyValuePair<string, int>(kind, n));
        }
        int unknown = all.Count(e => !IsKnown(e.EdgeType));
        // Unknown edges, including null types, are pooled after all registry kinds so known kinds
        // keep registry order.
        if (unknown > 0) counts.Add(new KeyValuePair<string, int>("unknown", unknown));
        return counts;
    }
}

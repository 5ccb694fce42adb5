/*
 * Fetches a topology graph from one of two routes and maps its loosely shaped JSON into
 * TopologyNode and TopologyEdge records. GetAsync sends the request through the shared API client
 * and stops on a failed status. It then reads the nodes and edges, skipping any that lack an id or
 * an endpoint. ReadId and ReadString accept alternative property names and value types, so both
 * payload shapes land in the same records.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

public class TopologyClient : ITopologyClient
{
    private readonly FenvoRixApiClient _api;

    public TopologyClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<TopologyGraph> GetTopologyAsync() => await GetAsync("/api/topology");

    /// <summary>The unified topology. Additive to GET /api/topology, which is unchanged —
    /// dashboards keep the legacy graph; the topology view opts into this one.</summary>
    public async Task<TopologyGraph> GetUnifiedTopologyAsync() => await GetAsync("/api/topology/unified");

    /// <summary>
    /// Accepts ids sent as strings or numbers. A number keeps its raw JSON text, so 42 becomes
    /// "42", and any other kind yields null.
    /// </summary>
    private static string? ReadId(JsonElement owner, string property)
    {
        if (!owner.TryGetProperty(property, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Returns the first listed name whose value is a string. A name that is present but holds a
    /// non-string is passed over, and the next name is tried.
    /// </summary>
    private static string? ReadString(JsonElement owner, params string[] names)
    {
        foreach (var name in names)
        {
            if (owner.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        }
        return null;
    }

    private async Task<TopologyGraph> GetAsync(string route)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        using var response = await _api.SendAsync(request);
        // Throws on a non-success status before any body is read or parsed.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var nodes = new List<TopologyNode>();
        if (root.TryGetProperty("nodes", out var nodesEl))
        {
            // EnumerateArray throws if "nodes" is present but not an array.
            foreach (var n in nodesEl.EnumerateArray())
            {
                var id = ReadId(n, "id");
                if (id is null) continue;
                var deviceType = ReadString(n, "device_type", "type");
                var healthStatus = ReadString(n, "status");
                var uOnline = n.TryGetProperty("online", out var onEl);
                // An explicit "online" property wins, and only JSON true counts. Without one, a
                // status of "online" in any letter case counts, so "online": false with status
                // "online" gives false. DeviceId takes a numeric device_id, else the id parsed as
                // an int: id "7" gives 7, and "sw-1" gives null. Level takes a numeric level, else
                // the type's default row, so type "olt" gives 0.
                nodes.Add(new TopologyNode(
                    Id: id,
                    Label: ReadString(n, "label", "name") ?? string.Empty,
                    DeviceType: deviceType,
                    Status: healthStatus,
                    Online: uOnline && onEl.ValueKind == JsonValueKind.True
                        || (!uOnline && string.Equals(healthStatus, "online", StringComparison.OrdinalIgnoreCase)),
                    DeviceId: n.TryGetProperty("device_id", out var dId) && dId.ValueKind == JsonValueKind.Number
                        ? dId.GetInt32()
                        : int.TryParse(id, out var intId) ? intId : null,
                    Level: n.TryGetProperty("level", out var lvl) && lvl.ValueKind == JsonValueKind.Number
                        ? lvl.GetInt32()
                        : LevelForUnifiedType(deviceType),
                    IsCoreSwitch: n.TryGetProperty("is_core_switch", out var core) && core.ValueKind == JsonValueKind.True));
            }
        }
        var edges = new List<TopologyEdge>();
        if (root.TryGetProperty("edges", out var edgesEl))
        {
            foreach (var e in edgesEl.EnumerateArray())
            {
                // Either naming pair works for an endpoint, and an edge missing either end is
                // dropped.
                var from = ReadId(e, "from") ?? ReadId(e, "source");
                var to = ReadId(e, "to") ?? ReadId(e, "target");
                if (from is null || to is null) continue;
                // A missing edge id becomes an empty string, so edge ids need not be unique.
                edges.Add(new TopologyEdge(
                    Id: ReadId(e, "id") ?? string.Empty,
                    From: from,
                    To: to,
                    EdgeType: ReadString(e, "edge_type", "type"),
                    SrcPort: ReadString(e, "src_port", "local_port"),
                    DstPort: ReadString(e, "dst_port", "remote_port")));
            }
        }
        return new TopologyGraph(nodes, edges);
    }

    /// <summary>Default row for a device type. Fallback only — used when a node
    /// carries no `level` itself.</summary>
    private static int LevelForUnifiedType(string? type) =>
        type?.ToLowerInvariant() switch
        {
            "router" or "olt" => 0,
            "switch" or "core_switch" or "cgi_switch" or "wireless_controller" => 1,
            "ap" or "wifi_ap" or "wifi_ap_thin" => 2,
            "nvr" => 3,
            "camera" or "onu" or "camera_xai" or "camera_older" => 4,
            _ => 5,
        };
}

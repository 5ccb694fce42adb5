/*
 * Exercises the fleet clients against the fake cloud. The areas covered are paged device listing
 * with its cache, global search, device errors and partial updates, and dashboard counts. It also
 * covers unified topology with its layout and filtered view, the merged device list, M2M gateway
 * parameters, offline-reason derivation and an NMS error. DeviceJson and DeviceListCloud are
 * internal so other test classes can build device replies the same way. Most tests read the
 * recorded requests back to check paths, queries and bodies alongside the parsed results.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Fleet;

/// <summary>Device list, fleet search, dashboard and topology against the fake cloud.</summary>
public class FleetCloudTests
{
    internal static string DeviceJson(int id, string status, string? lastSeen = null, int? siteId = null, string type = "switch") =>
        JsonSerializer.Serialize(new
        {
            id, name = $"dev-{id}", mac = $"00:4F:4E:00:00:{id % 256:X2}", ip = $"10.0.0.{id % 250}", status,
            device_type = type, site_id = siteId, last_seen = lastSeen, updated_at = "2025-03-01T12:00:00Z", password = id == 1 ? "x" : "",
        });

    /// <summary>GET /api/devices answering <paramref name="total"/> devices page by page, as limit/offset ask.</summary>
    internal static FakeCloud DeviceListCloud(int total, FakeCloud? cloud = null) => (cloud ?? new FakeCloud()).On("GET", "/api/devices", (request, _) =>
    {
        // Reads limit and offset from the request, so the fake serves whatever page the client
        // asks for.
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
        var offset = int.Parse(query["offset"]!);
        // Ids run from offset+1 for up to limit devices, clamped to none past the end: total 1002,
        // limit 1000 and offset 1000 yield 1001 and 1002.
        var ids = Enumerable.Range(offset + 1, Math.Max(0, Math.Min(int.Parse(query["limit"]!), total - offset)));
        return FakeCloud.Json("[" + string.Join(",", ids.Select(id => DeviceJson(id, "online"))) + "]");
    });

    [Fact]
    public async Task Device_list_walks_every_page_and_serves_repeats_from_its_cache()
    {
        // 1002 devices need two pages of 1000; the short second page ends the walk.
        var cloud = DeviceListCloud(1002);
        var client = new DeviceListClient(cloud.Client());

        var all = await client.GetAllDevicesAsync();

        Assert.Equal(Enumerable.Range(1, 1002), all.Select(d => d.Id));
        Assert.Equal(new[] { "/api/devices?limit=1000&offset=0", "/api/devices?limit=1000&offset=1000" }, cloud.Requests.Select(r => r.PathAndQuery));
        // Device 1's non-empty password shows as HasStoredCredential.
        Assert.Equal(("dev-1", "10.0.0.1", "switch", true), (all[0].Name, all[0].Ip, all[0].DeviceType, all[0].HasStoredCredential));

        // The repeat is served from the cache, so the count stays 2; bypassCache forces a third
        // request.
        await client.GetAllDevicesAsync();
        Assert.Equal(2, cloud.Requests.Count);
        await client.GetDevicesAsync(2, 1000, bypassCache: true);
        Assert.Equal(3, cloud.Requests.Count);
    }

    [Fact]
    public async Task Fleet_search_sends_the_trimmed_query_and_groups_results_in_category_order()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/search", """
            {"results":{"alerts":[{"id":5,"message":"Port down","severity":"critical"}],
                        "devices":[{"id":7,"name":"Lobby cam","ip":"10.0.0.7"}],
                        "knowledge":[{"id":2,"title":"PoE budget"}]}}
            """);
        // Normalize trims the input; the & and the spaces are then escaped in the URL.
        var query = GlobalSearchQuery.Normalize("  lobby & cam ");

        var results = await new SearchClient(cloud.Client()).SearchAsync(query!, "devices");

        Assert.Equal("/api/search?q=lobby%20%26%20cam&type=devices", cloud.Requests.Single().PathAndQuery);
        // Results come back grouped as devices, alerts, knowledge whatever order the JSON uses,
        // and a knowledge hit has no subtitle.
        Assert.Equal(new[]
        {
            new SearchResult("devices", 7, "Lobby cam", "10.0.0.7"),
            new SearchResult("alerts", 5, "Port down", "critical"),
            new SearchResult("knowledge", 2, "PoE budget", null),
        }, results);
        // A query of one character after trimming is rejected as null.
        Assert.Null(GlobalSearchQuery.Normalize(" a "));
    }

    [Fact]
    public async Task Device_calls_carry_the_servers_detail_and_send_only_the_fields_set()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices/9", """{"detail":"Device not found"}""", HttpStatusCode.NotFound)
            .OnJson("PATCH", "/api/devices/4", """{"detail":[{"msg":"status: bad value"},{"msg":"ip: bad"}]}""", HttpStatusCode.UnprocessableEntity)
            .OnJson("PATCH", "/api/devices/3", "{}");
        var client = new DeviceListClient(cloud.Client());

        // A string detail becomes the exception message, alongside the HTTP status.
        var missing = await Assert.ThrowsAsync<DeviceListException>(() => client.GetDeviceByIdAsync(9));
        Assert.Equal((404, "Device not found"), (missing.StatusCode, missing.Message));
        var invalid = await Assert.ThrowsAsync<DeviceListException>(() => client.UpdateDeviceAsync(4, new DeviceUpdateRequest(Status: "x")));
        // A list detail has each item's msg joined with "; ".
        Assert.Equal("status: bad value; ip: bad", invalid.Message);

        await client.UpdateDeviceAsync(3, new DeviceUpdateRequest(Notes: "rack 2", Port: 8080));
        // Only the set fields are sent, in snake_case, with port before notes even though Notes
        // was passed first.
        Assert.Equal("""{"port":8080,"notes":"rack 2"}""", cloud.Requests.Last().Body);
    }

    [Fact]
    public async Task Dashboard_summary_reads_counts_and_alarm_stats_and_the_fleet_is_counted_by_its_last_seen()
    {
        var now = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/v1/dashboard/summary", """{"devices":{"total":10,"online":6,"offline":3},"alarm_stats":{"active":4,"critical":1,"unacknowledged":2}}""")
            .OnJson("GET", "/api/v1/dashboard/daily-summary", """{"days":[{"date":"2025-02-28","detections":12},{"detections":3},{"date":"2025-03-01"}]}""")
            .OnJson("GET", "/api/devices", "[" + string.Join(",",
                DeviceJson(1, "online", "2025-03-01T11:59:00Z", siteId: 1),
                DeviceJson(2, "online", "2025-03-01T10:00:00Z", siteId: 1),
                DeviceJson(3, "offline", siteId: 1),
                DeviceJson(4, "provisioning", siteId: 1),
                DeviceJson(5, "online", siteId: 2)) + "]");
        var api = cloud.Client();
        var dashboard = new DashboardClient(api);

        var summary = await dashboard.GetSummaryAsync();
        Assert.True(summary.Success);
        // The fourth count is what the others leave of the total: 10 − 6 online − 3 offline = 1.
        Assert.Equal(new DeviceStats(10, 6, 3, 1), summary.Devices);
        Assert.Equal((4, 1, 2), (summary.Alarms.Active, summary.Alarms.Critical, summary.Alarms.Unacknowledged));
        // A day without a date is dropped, and a day without detections counts 0.
        Assert.Equal(new[] { new AiDailySummaryDay("2025-02-28", 12), new AiDailySummaryDay("2025-03-01", 0) }, await dashboard.GetDailySummaryAsync());

        // The dashboard counts the site's devices itself: a stale "online" row is offline.
        var devices = await new DeviceListClient(api).GetAllDevicesAsync();
        // Site 1 holds devices 1 to 4. Device 1, seen a minute before now, is online. Device 2
        // says online but was last seen two hours earlier, so it counts as offline with device 3.
        // Device 4, provisioning, is the remaining 1.
        Assert.Equal(new DeviceStats(4, 1, 2, 1), DeviceStats.FromDevices(DeviceSiteScope.ForStats(devices, 1), OnlineWindow.AssumedDefault(), now));
    }

    [Fact]
    public async Task Dashboard_summary_failure_is_an_unsuccessful_summary_not_an_exception()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/v1/dashboard/summary", "{}", HttpStatusCode.BadGateway);
        var summary = await new DashboardClient(cloud.Client()).GetSummaryAsync();
        // A 502 gives Success false with the status in the message and zero device counts, rather
        // than an exception.
        Assert.Equal((false, "Dashboard summary failed (502)", 0), (summary.Success, summary.ErrorMessage, summary.Devices.Total));
    }

    [Fact]
    public async Task Unified_topology_maps_both_field_spellings_lays_nodes_out_by_level_and_filters_the_view()
    {
        // Nodes use either name or label, type or device_type, and a bool online or a status
        // string; edges use source/target or from/to. The last node has no id and the last edge no
        // target.
        var cloud = new FakeCloud().OnJson("GET", "/api/topology/unified", """
            {"nodes":[{"id":1,"name":"gw","type":"router","online":true},
                      {"id":"sw-2","label":"core","device_type":"switch","status":"ONLINE","device_id":2},
                      {"id":"3","name":"ap","type":"wifi_ap","status":"online","online":false},
                      {"id":"4","name":"cam","type":"camera","status":"offline","level":4},
                      {"name":"no id"}],
             "edges":[{"id":"e1","source":1,"target":"sw-2","type":"uplink","local_port":"1"},
                      {"from":"SW-2","to":"3","edge_type":"wifi"},
                      {"from":"sw-2","to":"4"},{"from":"4"}]}
            """);

        var graph = await new TopologyClient(cloud.Client()).GetUnifiedTopologyAsync();

        // Node 1 has no device_id and takes its numeric id as DeviceId. Node 3's explicit online
        // false wins over its status. Levels follow the type (router 0, switch 1, wifi_ap 2)
        // unless the node gives one, as the camera's 4 does.
        Assert.Equal(new[] { ("1", "gw", true, (int?)1, 0), ("sw-2", "core", true, 2, 1), ("3", "ap", false, 3, 2), ("4", "cam", false, 4, 4) },
            graph.Nodes.Select(n => (n.Id, n.Label, n.Online, n.DeviceId, n.Level)));
        Assert.Equal(("1", "sw-2", "uplink", "1"), (graph.Edges[0].From, graph.Edges[0].To, graph.Edges[0].EdgeType, graph.Edges[0].SrcPort));
        Assert.Equal(3, graph.Edges.Count);

        var positioned = TopologyLayout.Compute(graph.Nodes);
        Assert.Equal((80, 140), (positioned[0].X, positioned[0].Y));
        Assert.Equal(5 * TopologyLayout.RowHeight, positioned.Single(p => p.Node.Id == "4").Y);

        // Hiding offline nodes removes 3 and 4, and the edges touching them are hidden too,
        // leaving gw and core.
        var onlineOnly = TopologyGraphView.Build(graph, onlineOnly: true, connectedOnly: true);
        Assert.Equal(new[] { "1", "sw-2" }, onlineOnly.Graph.Nodes.Select(n => n.Id));
        Assert.Equal((2, 2), (onlineOnly.HiddenNodes, onlineOnly.HiddenEdges));
    }

    [Fact]
    public async Task Unified_device_list_merges_every_device_endpoint_with_site_names_and_counts()
    {
        // The UPS reply is an object, not an array, and adds no devices; the alarms count is the
        // length of the alarms array, 3.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/sites", """[{"id":1,"name":"HQ"},{"name":"no id"}]""")
            .OnJson("GET", "/api/devices", """[{"id":3,"name":"store","ip":"10.0.0.3","device_type":"nas","vendor":"Synology","status":"UP","site_id":1,"updated_at":"2025-03-01T10:00:00Z"}]""")
            .OnJson("GET", "/api/routers", """[{"device_id":8,"hostname":"edge","type":"gateway","driver_type":"mikrotik","status":"down","site_id":9}]""")
            .OnJson("GET", "/api/ups", """{"detail":"not an array"}""")
            .OnJson("GET", "/api/fault/alarms", """{"alarms":[{},{},{}]}""")
            .OnJson("POST", "/api/devices/3/ping", """{"reachable":true,"latency_ms":1.5}""");
        var client = new UnifiedDeviceClient(cloud.Client());

        var result = await client.GetUnifiedDevicesAsync();
        var rows = result.Devices.Select(UnifiedDeviceRow.From).ToList();

        // Keys join the endpoint name and id. Status UP and down become online and offline. Site
        // 9, absent from the sites list, is labelled "Site #9". Only the /api/devices row is
        // pingable.
        Assert.Equal(new[] { ("devices-3", "store", "NAS", "Synology", "online", "HQ", true), ("routers-8", "edge", "Router", "MikroTik", "offline", "Site #9", false) },
            rows.Select(r => (r.Key, r.Name, r.Type, r.Vendor, r.Status, r.SiteLabel, r.Pingable)));
        // The router reply carries no IP, which is shown as N/A.
        Assert.Equal("N/A", rows[1].Ip);
        Assert.Equal((2, 1, 1, 3, 1), (result.Total, result.Online, result.Offline, result.Alerts, result.Sites.Count));
        Assert.Equal(new DevicePingResult(3, true, 1.5), await client.PingDeviceAsync(3));
    }

    [Fact]
    public async Task M2m_gateways_are_listed_and_their_parameters_read_and_written_back_by_serial()
    {
        // The space in "GW 1" is percent-encoded in each path. GW 1 has no name and falls back to
        // its serial, and a missing flags field reads as 0.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/m2m/devices", """{"devices":[{"sn":"GW 1","model":"M2","status":"ONLINE","flags":5},{"sn":"GW2","name":"yard","online":false}]}""")
            .OnJson("GET", "/api/m2m/devices/GW%201/params", """{"params":{"wan":{"mode":"dhcp"},"ntp":null}}""")
            .OnJson("PUT", "/api/m2m/devices/GW%201/params", "{}")
            .OnJson("DELETE", "/api/m2m/devices/GW2", "{}", HttpStatusCode.ServiceUnavailable);
        var client = new M2MClient(cloud.Client());

        var devices = await client.GetDevicesAsync();
        Assert.Equal(new[] { ("GW 1", "GW 1", true, 5), ("GW2", "yard", false, 0) }, devices.Select(d => (d.Sn, d.Name, d.Online, d.Flags)));

        // The tab shows the values as JSON and sends the edited JSON back.
        var parameters = await client.GetParamsAsync("GW 1", new[] { "network", " ", "time" });
        Assert.Equal("/api/m2m/devices/GW%201/params?categories=network%2Ctime", cloud.Requests.Last().PathAndQuery);
        var edited = JsonSerializer.Serialize(parameters.Values).Replace("dhcp", "static");
        // The edited values are wrapped in a params object on PUT, and the null ntp entry is sent
        // as null.
        await client.SetParamsAsync("GW 1", JsonSerializer.Deserialize<Dictionary<string, object>>(edited)!);
        Assert.Equal("""{"params":{"wan":{"mode":"static"},"ntp":null}}""", cloud.Requests.Last().Body);

        // A failed delete throws HttpRequestException carrying the status code.
        var offline = await Assert.ThrowsAsync<HttpRequestException>(() => client.RemoveDeviceAsync("GW2"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, offline.StatusCode);
    }

    [Fact]
    public async Task Offline_devices_of_the_list_get_the_reason_their_facts_point_to()
    {
        // Each row isolates one fact: no IP, a cross-subnet IP without a site, the same with a
        // site and password, a blank password, a cloud camera with a password, no driver type, an
        // online row, and a server-given reason.
        var cloud = new FakeCloud().OnJson("GET", "/api/devices", """
            [{"id":1,"status":"offline","ip":""},
             {"id":2,"status":"offline","ip":"10.1.0.2","is_cross_subnet":true,"driver_type":"switch"},
             {"id":3,"status":"offline","ip":"10.1.0.2","is_cross_subnet":true,"site_id":4,"driver_type":"switch","password":"x"},
             {"id":4,"status":"offline","ip":"10.0.0.4","driver_type":"switch","password":" "},
             {"id":5,"status":"offline","cloud_prtid":"P5","driver_type":"camera_xai","password":"x"},
             {"id":6,"status":"offline","ip":"10.0.0.6"},
             {"id":7,"status":"online"},
             {"id":8,"status":"offline","ip":"10.0.0.8","offline_reason":" NO_DRIVER ","offline_reason_detail":"model unknown"}]
            """);

        var devices = await new DeviceListClient(cloud.Client()).GetDevicesAsync();

        // An empty IP and a cross-subnet IP without a site give NO_ROUTE, and a whitespace
        // password counts as none. Rows 6 and 7 get no code. The server's reason is trimmed, and
        // its detail becomes the next step.
        Assert.Equal(new[] { "NO_ROUTE", "NO_ROUTE", "NOT_RESPONDING", "NO_CREDENTIAL", "NOT_RESPONDING", null, null, "NO_DRIVER" },
            devices.Select(d => d.OfflineReasonCode));
        Assert.Equal(("Offline - no password saved", "model unknown"), (devices[3].OfflineReasonDisplay, devices[7].OfflineNextStep));
    }

    [Fact]
    public async Task Nms_refusal_with_a_structured_detail_is_an_error_result()
    {
        // This 422 detail is a list; the result keeps its raw JSON text as the error message
        // instead of throwing.
        var cloud = new FakeCloud().OnJson("GET", "/api/snmp/credentials", """{"detail":[{"msg":"bad"}]}""", HttpStatusCode.UnprocessableEntity);
        var result = await new NmsClient(cloud.Client()).GetCredentialsAsync();
        Assert.Equal((false, """[{"msg":"bad"}]"""), (result.Success, result.ErrorMessage));
    }
}

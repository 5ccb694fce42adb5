/*
 * Exercises the gateway and VPN clients against a fake cloud: site listing and per-site WireGuard
 * config, inter-site sharing and routing rules, site VPN connect and heartbeat, and remote-access
 * client management. The tests check how responses are parsed, including values of the wrong type
 * being dropped, and the exact paths and bodies sent. The SiteVpnClient alias keeps the gateway's
 * site VPN client apart from the Vpn namespace's VpnClient type used in the last test.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Gateway;
using ZaltaTro.Core.Vpn;
using ZaltaTro.Tests.Support;
using SiteVpnClient = ZaltaTro.Core.Gateway.VpnClient;

namespace ZaltaTro.Tests.Gateway;

public class GatewayTests
{
    [Fact]
    public async Task Site_wireguard_config_is_fetched_with_the_excluded_subnet_escaped()
    {
        // allowed_ips holds a number among the strings; the parsed list keeps only the strings.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/sites", """[{"id":2,"name":"branch","online":true,"lan_subnet":"192.168.20.0/24","lan_devices":[{"ip":"192.168.20.5"}]}]""")
            .OnJson("GET", "/api/sites/2/wg-config", """
                {"config":"[Interface]\nAddress = 10.8.0.2/32\n[Peer]\nEndpoint = hub.example.test:51820\n","filename":"branch.conf","site_name":"branch",
                 "server_endpoint":"hub.example.test:51820","allowed_ips":["10.8.0.0/24",4,"192.168.10.0/24"],"intersite_enabled":true,
                 "warnings":[{"type":"overlap","message":"LAN overlaps HQ","details":{"subnet":"192.168.10.0/24"}}]}
                """);
        var client = new GatewayClient(cloud.Client());

        var site = Assert.Single(await client.GetSitesAsync());
        // The excluded subnet travels as the exclude_subnet query value, with its slash
        // percent-encoded as %2F, as the last assertion checks.
        var wg = await client.GetWireGuardConfigAsync(site.Id, "192.168.10.0/24");

        Assert.Equal(("branch", true, 1), (site.Name, site.Online, site.LanDevices!.Count));
        Assert.Equal(("branch.conf", "hub.example.test:51820", true), (wg.Filename, wg.ServerEndpoint, wg.IntersiteEnabled));
        Assert.Equal(["10.8.0.0/24", "192.168.10.0/24"], wg.AllowedIps);
        var warning = Assert.Single(wg.Warnings);
        // Warning details stay raw JSON, so the test casts them to JsonElement to read the subnet.
        Assert.Equal("192.168.10.0/24", ((JsonElement)warning.Details).GetProperty("subnet").GetString());
        // The host is taken from the Endpoint line of the config text, with the port removed.
        Assert.Equal("hub.example.test", WireGuardConfigParser.TryGetEndpointHost(wg.Config));
        Assert.Equal("/api/sites/2/wg-config?exclude_subnet=192.168.10.0%2F24", cloud.Requests[1].PathAndQuery);
    }

    [Fact]
    public async Task Enabling_intersite_sharing_over_overlapping_lans_reports_the_conflicts()
    {
        // The 409 body nests message and conflicts under detail; UpdateIntersiteAsync must turn
        // that into an IntersiteConflictException.
        var cloud = new FakeCloud()
            .OnJson("PUT", "/api/vpn/intersite", """
                {"detail":{"message":"2 sites share a LAN subnet","conflicts":[{"site_a":"hq","site_a_subnet":"192.168.1.0/24","site_b":"shop","site_b_subnet":"192.168.1.0/24"}]}}
                """, HttpStatusCode.Conflict)
            .OnJson("PUT", "/api/vpn/intersite/rules", "");
        var client = new GatewayClient(cloud.Client());

        var conflict = await Assert.ThrowsAsync<IntersiteConflictException>(() => client.UpdateIntersiteAsync(true));
        // The rule body carries only source, destination and action. The rule's leading number and
        // the site names are not sent.
        await client.UpdateRoutingRulesAsync([new RoutingRule(5, 1, 2, "allow", "hq", "shop")]);

        Assert.Equal((409, "2 sites share a LAN subnet"), (conflict.StatusCode, conflict.Message));
        Assert.Equal(new IntersiteConflict("hq", "192.168.1.0/24", "shop", "192.168.1.0/24"), Assert.Single(conflict.Conflicts));
        Assert.Equal("""[{"source_site_id":1,"dest_site_id":2,"action":"allow"}]""", cloud.Requests[1].Body);
    }

    [Fact]
    public async Task Site_vpn_connects_and_heartbeats_each_connected_site_once()
    {
        // connection_id is null in the connect response and comes back as 0. The connection list
        // holds site 2 twice and a capitalised "Connected" for site 3.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/vpn/sites/2/connect", """{"ok":true,"connection_id":null,"session_token":"s-1","site_name":"branch"}""")
            .OnJson("GET", "/api/vpn/connections", """
                [{"id":1,"site_id":2,"site_name":"branch","connected_at":"t","status":"connected"},
                 {"id":2,"site_id":2,"site_name":"branch","connected_at":"t","status":"connected"},
                 {"id":3,"site_id":3,"site_name":"shop","connected_at":"t","status":"Connected"}]
                """)
            .OnJson("POST", "/api/vpn/sites/2/heartbeat", """{"ok":true,"site_online":false}""");
        var vpn = new SiteVpnClient(cloud.Client());
        var schedule = new VpnHeartbeatSchedule();

        var connect = await vpn.ConnectAsync(2);
        var connections = await vpn.GetConnectionsAsync();
        var beats = new List<VpnHeartbeatResult>();
        // Heartbeats are due only while the tab is open. ConnectedSiteIds yields a single id for
        // these three rows, since exactly one heartbeat result is collected.
        if (schedule.ShouldHeartbeat(isTabOpen: true, connections))
            foreach (var siteId in schedule.ConnectedSiteIds(connections))
                beats.Add(await vpn.HeartbeatAsync(siteId));

        Assert.Equal(new VpnConnectResult(true, 0, "s-1", "branch"), connect);
        // The topology links the selected site 1 to each connected site once, despite the
        // duplicate rows, and keeps each status as sent. Site 3 gets a link even though it is
        // missing from the site list.
        var graph = GatewayTopology.Build(
            [new GatewaySite(1, "hq", null, true, null, null, null, null, null, null, null, null, null),
             new GatewaySite(2, "branch", null, true, null, null, null, null, null, null, null, null, null)], connections, selectedSiteId: 1);
        Assert.Equal([new GatewayTopologyLink(1, 2, "connected"), new GatewayTopologyLink(1, 3, "Connected")], graph.Links);
        Assert.Equal([new VpnHeartbeatResult(true, false)], beats);
        // With the tab closed no heartbeat is due, even while connections are open.
        Assert.False(schedule.ShouldHeartbeat(isTabOpen: false, connections));
    }

    [Fact]
    public async Task Remote_access_client_is_created_and_its_config_fetched()
    {
        // DELETE for client 12 answers 403. DeleteAsync surfaces this as an HttpRequestException
        // carrying that status.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/vpn/clients", """{"id":11,"name":"laptop","vpn_address":"10.9.0.11","wg_public_key":"pk=","enabled":true}""")
            .OnJson("GET", "/api/vpn/clients/11/config", """{"config":"[Interface]","filename":"laptop.conf","client_name":"laptop"}""")
            .OnJson("DELETE", "/api/vpn/clients/12", """{"detail":"not yours"}""", HttpStatusCode.Forbidden);
        var client = new VpnTunnelClient(cloud.Client());

        var created = await client.CreateAsync("laptop");
        var config = await client.GetConfigAsync(created.Id);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteAsync(12));

        // Fully qualified because both imported namespaces define a VpnClient.
        Assert.Equal(new ZaltaTro.Core.Vpn.VpnClient(11, "laptop", "10.9.0.11", "pk=", true), created);
        Assert.Equal(new VpnClientConfig("[Interface]", "laptop.conf", "laptop"), config);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The create body holds only the name.
        Assert.Equal("""{"name":"laptop"}""", cloud.Requests[0].Body);
    }
}

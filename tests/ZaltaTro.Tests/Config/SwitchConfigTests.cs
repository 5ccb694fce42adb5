/*
 * Covers SwitchConfigClient and VlanConfigClient against a FakeCloud. It reads the port, STP, QoS
 * and VLAN-membership tables, where fields missing from the answer come back as null. Each update
 * is checked to send only the fields that were set, with the camelCase names the switch routes
 * use, and to go to its own route. The last test shows that a device's VLAN list is cached. A
 * successful create clears that cache, and a refused delete leaves it in place.
 */
using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

public class SwitchConfigTests
{
    [Fact]
    public async Task Port_table_is_read_and_a_port_update_sends_only_the_fields_set()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/switch-config/7/ports",
                """[{"port":1,"descp":"uplink","adminStatus":true,"operStatus":false,"adminSpeed":1000,"media":"copper"},{"port":2}]""")
            .OnJson("PUT", "/api/switch-config/7/ports", """{"status":"success","msgType":"info","msg":"saved"}""");
        var client = new SwitchConfigClient(cloud.Client());

        var ports = await client.GetPortsAsync(7);
        // Port 24 is not in the table, yet the expected result is a PortResult holding 24 with
        // every other field null, not an exception or a null result.
        var missing = await client.GetPortAsync(7, 24);
        var result = await client.UpdatePortAsync(7, new PortUpdate(1, Descp: "core uplink", AdminStatus: false));

        Assert.Equal(2, ports.Count);
        // adminSpeed arrives as the number 1000 but is read as the string "1000".
        Assert.Equal(("uplink", true, false, "1000", "copper"), (ports[0].Descp, ports[0].AdminStatus, ports[0].OperStatus, ports[0].AdminSpeed, ports[0].Media));
        Assert.Equal(new PortResult(24, null, null, null, null, null, null, null, null, null), missing);
        Assert.Equal(new PortUpdateResult("success", "info", "saved"), result);
        var put = cloud.Requests.Single(r => r.Method == HttpMethod.Put);
        // Fields left unset on PortUpdate are left out of the body rather than sent as null.
        Assert.Equal("""{"port":1,"descp":"core uplink","adminStatus":false}""", put.Body);
    }

    [Fact]
    public async Task Stp_and_qos_settings_are_read_and_each_write_goes_to_its_route()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/switch-config/3/stp",
                """{"global":{"enable":true,"mode":"rstp","pri":32768,"helloTime":2,"age":20,"fwdDelay":15},"ports":[{"port":1,"adminEdge":true,"p2pAdminLink":2}]}""")
            .OnJson("GET", "/api/switch-config/3/qos",
                """{"mode":1,"type":0,"ports":[{"port":1,"cos":5,"state":true}],"rate":[{"port":1,"ingressEnable":true,"ingressRate":1000}]}""")
            .OnJson("PUT", "/api/switch-config/3/stp", """{"status":"success"}""")
            .OnJson("PUT", "/api/switch-config/3/stp/port", """{"status":"success"}""")
            .OnJson("PUT", "/api/switch-config/3/qos/rate", """{"status":"error","msg":"rate out of range"}""");
        var client = new SwitchConfigClient(cloud.Client());

        var stp = await client.GetStpAsync(3);
        var qos = await client.GetQosAsync(3);
        await client.UpdateStpAsync(3, new StpGlobalUpdate(Pri: 4096));
        await client.UpdateStpPortAsync(3, new StpPortUpdate(1, AdminEdge: false));
        // The rate route answers 200 with "status":"error". The client returns this as an ordinary
        // result with the message, not as an exception.
        var rate = await client.UpdateQosRateAsync(3, new QosRateUpdate(1, EgressRate: 500));

        Assert.Equal(new StpGlobalResult(true, "rstp", 32768, 2, 20, 15), stp.Global);
        Assert.Equal(new StpPortResult(1, true, 2), Assert.Single(stp.Ports));
        Assert.Equal((1, 0), (qos.Mode, qos.Type));
        // cos and state are read, and the two fields the answer lacks are null.
        Assert.Equal(new QosPortResult(1, 5, true, null, null), Assert.Single(qos.Ports));
        Assert.Equal(new QosRateResult(1, true, 1000, null, null), Assert.Single(qos.Rate));
        Assert.Equal(("error", "rate out of range"), (rate.Status, rate.Msg));
        var bodies = cloud.Requests.Where(r => r.Method == HttpMethod.Put).Select(r => (r.PathAndQuery, r.Body)).ToList();
        // The global STP, per-port STP and QoS-rate writes each go to their own route, and each
        // body holds the key fields plus only what was set.
        Assert.Equal(
            [("/api/switch-config/3/stp", """{"pri":4096}"""),
             ("/api/switch-config/3/stp/port", """{"port":1,"adminEdge":false}"""),
             ("/api/switch-config/3/qos/rate", """{"port":1,"egressRate":500}""")],
            bodies);
    }

    [Fact]
    public async Task Vlan_membership_is_read_and_a_port_moved()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/switch-config/4/vlan-membership", """[{"port":1,"pvid":10,"mode":1},{"port":2,"mode":0}]""")
            .OnJson("PUT", "/api/switch-config/4/vlan-membership", """{"status":"success","msgType":"info","msg":"ok"}""");
        var client = new SwitchConfigClient(cloud.Client());

        var membership = await client.GetVlanMembershipAsync(4);
        var result = await client.UpdateVlanMembershipAsync(4, new VlanPortUpdate(2, Pvid: 20));

        // Port 2 has no pvid in the answer, so its Pvid is null while its mode 0 is kept.
        Assert.Equal([new VlanMembershipPortResult(1, 10, 1), new VlanMembershipPortResult(2, null, 0)], membership);
        Assert.Equal("success", result.Status);
        Assert.Equal("""{"port":2,"pvid":20}""", cloud.Requests.Last().Body);
    }

    [Fact]
    public async Task Vlan_list_is_cached_until_a_create_on_that_device_succeeds()
    {
        // Counts how often the list route is really hit, so a cached read can be told apart from a
        // fetch.
        var listed = 0;
        var cloud = new FakeCloud()
            .On("GET", "/api/vlan-config/9/vlans", (_, _) =>
            {
                listed++;
                return FakeCloud.Json(listed == 1
                    ? """{"vlans":[{"vlan_id":1,"name":"default"},{"vid":"20","vlan_name":"cams"},{"name":"no id"}]}"""
                    : """{"vlans":[{"vlan_id":1,"name":"default"},{"vid":"20","vlan_name":"cams"},{"id":30}]}""");
            })
            .OnJson("POST", "/api/vlan-config/9/vlans", "{}")
            .OnJson("DELETE", "/api/vlan-config/9/vlans/30", """{"detail":"VLAN 30 is in use"}""", System.Net.HttpStatusCode.Conflict);
        var client = new VlanConfigClient(cloud.Client(), null);

        var first = await client.GetVlansAsync(9);
        // The second read returns the same list instance without a request, as the Same check and
        // the count of 2 show.
        var cached = await client.GetVlansAsync(9);
        // A successful create on device 9 clears that device's cache, so the next read fetches the
        // list again.
        await client.CreateVlanAsync(9, new VlanCreate(30, "voice"));
        var after = await client.GetVlansAsync(9);
        // The delete is refused with 409. This throws with the server's detail and leaves the
        // cache alone, so stillCached is the same instance and no third fetch happens.
        var refused = await Assert.ThrowsAsync<VlanConfigException>(() => client.DeleteVlanAsync(9, 30));
        var stillCached = await client.GetVlansAsync(9);

        // Trace: the three raw entries give two Vlans. "20" is parsed to 20 and its name is taken
        // from vlan_name, and the entry without an id is dropped.
        Assert.Equal([new Vlan(1, "default"), new Vlan(20, "cams")], first);
        Assert.Same(first, cached);
        // An "id" key is also accepted as the VLAN number, and a missing name becomes "".
        Assert.Equal(new Vlan(30, ""), after[2]);
        Assert.Same(after, stillCached);
        Assert.Equal(2, listed);
        Assert.Equal((409, "VLAN 30 is in use"), (refused.StatusCode, refused.Message));
        Assert.Equal("""{"vlan_id":30,"name":"voice"}""", cloud.Requests.Single(r => r.Method == HttpMethod.Post).Body);
    }
}

/*
 * Exercises the infrastructure clients against a fake cloud: routers, wireless controllers, KVM
 * switches, NAS, power devices and UPS units, environment sensors, and the segment-based device
 * client. The responses mix in wrong-typed values, numbers sent as strings, nulls and missing
 * fields, so the tests pin down which values are coerced, which are dropped and which defaults
 * apply. They also check the exact JSON bodies sent. Two tests cover refusal: a list without its
 * items envelope, and an add missing required fields, which must fail before any request.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Infra;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Infra;

public class InfraTests
{
    [Fact]
    public async Task Routers_are_listed_polled_and_configured_with_only_the_fields_set()
    {
        // cpu_percent and uptime_seconds arrive as strings. The third router has no is_online, and
        // total is 5 although only three items are listed.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/routers", """
                {"items":[{"id":1,"name":"edge","ip":"10.0.0.1","is_online":true,"cpu_percent":"12.5","uptime_seconds":"3600"},
                          {"id":2,"name":"branch","ip":"10.1.0.1","is_online":false},{"id":3,"name":"new","ip":"10.2.0.1"}],"total":5}
                """)
            .OnJson("POST", "/api/routers/2/poll", """{"hostname":"br-1","is_online":true,"interface_count":4}""")
            .OnJson("GET", "/api/routers/2/config", """{"router_id":2,"lan_ip":"192.168.8.1","dns_servers":["1.1.1.1",5,"9.9.9.9"],"dhcp_enabled":true}""")
            .OnJson("PUT", "/api/routers/2/config", "{}");
        var client = new RouterClient(cloud.Client());

        var list = await client.GetRoutersAsync();
        var poll = await client.PollAsync(2);
        var config = await client.GetConfigAsync(2);
        // Only the three fields set here are serialised; unset ones are left out of the PUT body,
        // not sent as null.
        await client.PushConfigAsync(2, new RouterConfigPush(LanIp: "192.168.9.1", DnsServers: ["1.1.1.1"], UpnpEnabled: false));

        // Total is the server's 5. Online and Offline count items by is_online: one true and one
        // false, with the router lacking the field in neither count.
        Assert.Equal((5, 1, 1), (list.Total, list.Online, list.Offline));
        Assert.Equal((12.5, (int?)3600), (list.Items[0].CpuPercent, list.Items[0].UptimeSeconds));
        // The 2 in the result does not appear in the poll response, so it comes from the requested
        // router id. Absent fields are null.
        Assert.Equal(new RouterPollResult(2, "br-1", null, null, null, 4, null, true), poll);
        Assert.Equal(("192.168.8.1", true), (config.LanIp, config.DhcpEnabled));
        // The number 5 in dns_servers is dropped, leaving only the strings.
        Assert.Equal(["1.1.1.1", "9.9.9.9"], config.DnsServers);
        Assert.Equal("""{"lan_ip":"192.168.9.1","dns_servers":["1.1.1.1"],"upnp_enabled":false}""", cloud.Requests.Last().Body);
    }

    [Fact]
    public async Task Wireless_controller_is_added_listed_and_polled()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/wlc", """{"id":6}""")
            .OnJson("GET", "/api/wlc", """{"items":[{"id":6,"name":"hq-wlc","ip":"10.0.0.9","vendor":"aruba","managed_ap_count":40,"online_ap_count":38,"rf_util_5g":41.5,"is_online":true,"last_polled":"2026-12-01T10:00:00Z"}]}""")
            .OnJson("POST", "/api/wlc/6/poll", """{"client_count":212,"rogue_ap_count":3,"is_online":true}""");
        var client = new WlcClient(cloud.Client());

        await client.AddWlcAsync(new WlcCreate("hq-wlc", "10.0.0.9", "aruba", "admin", "pw", "tok", 4));
        var wlc = Assert.Single(await client.GetWlcAsync());
        var poll = await client.PollAsync(6);

        Assert.Equal(("hq-wlc", 40, 38, 41.5, true), (wlc.Name, wlc.ManagedApCount, wlc.OnlineApCount, wlc.RfUtil5g, wlc.IsOnline));
        // Fields missing from the poll response come back null; the id 6 matches the polled
        // controller.
        Assert.Equal(new WlcPollResult(6, null, null, 212, 3, null, null, true), poll);
        Assert.Equal(
            """{"name":"hq-wlc","ip":"10.0.0.9","vendor":"aruba","username":"admin","password":"pw","api_token":"tok","site_id":4}""",
            cloud.Requests[0].Body);
    }

    [Fact]
    public async Task Kvm_switch_is_added_listed_and_polled()
    {
        // The add response gives the id as the string "12". The list has is_online as the string
        // "true" and a trailing null entry.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/kvm", """{"id":"12"}""")
            .OnJson("GET", "/api/kvm", """{"items":[{"id":12,"name":"rack-kvm","ip":"10.0.0.20","vendor":"raritan","port_count":16,"active_sessions":2,"is_online":"true"},null]}""")
            .OnJson("POST", "/api/kvm/12/poll", """{"active_sessions":1,"connected_ports":9,"total_ports":16,"cpu_percent":7,"is_online":true}""");
        var client = new KvmClient(cloud.Client());

        var id = await client.AddKvmDeviceAsync(new KvmDeviceCreate("rack-kvm", "10.0.0.20", "raritan", "admin", "pw", "public", 16, null));
        var kvm = Assert.Single(await client.GetKvmDevicesAsync());
        var status = await client.PollAsync(id);

        Assert.Equal(12, id);
        // The id string parses to 12 and the null entry is skipped. The string "true" is not taken
        // as a boolean, so IsOnline is false.
        Assert.Equal((16, (int?)2, false), (kvm.PortCount, kvm.ActiveSessions, kvm.IsOnline));
        Assert.Equal(new KvmStatus(12, 1, 9, 16, 7, null, true), status);
        using var sent = JsonDocument.Parse(cloud.Requests[0].Body);
        // A null site id is sent as an explicit JSON null, unlike the router push, which leaves
        // unset fields out.
        Assert.Equal(JsonValueKind.Null, sent.RootElement.GetProperty("site_id").ValueKind);
        Assert.Equal("public", sent.RootElement.GetProperty("snmp_community").GetString());
    }

    [Fact]
    public async Task Nas_devices_come_from_the_power_status_list_and_an_unknown_id_is_not_found()
    {
        // NAS details are picked by device_id from the power status list. member_disk_slots
        // contains 2.9, which comes back as 2.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/power/nas-status", """
                [{"device_id":3,"name":"backup-nas","ip":"10.0.0.30","cpu_usage":22.5,"volumes":[{"name":"vol1","used_pct":71.2,"member_disk_slots":[1,2.9]}],"disks":[{"slot":1,"smart_status":"ok"}]},
                 {"device_id":4,"name":"old-nas"}]
                """)
            .OnJson("POST", "/api/power/devices", """{"id":4}""");
        var client = new NasClient(cloud.Client());

        var nas = await client.GetDeviceAsync(3);
        var bare = await client.GetDeviceAsync(4);
        var missing = await Assert.ThrowsAsync<NasException>(() => client.GetDeviceAsync(99));
        var added = await client.AddDeviceAsync(new NasDeviceCreate("old-nas", "qnap", Ip: "10.0.0.31"));

        Assert.Equal(("backup-nas", 22.5), (nas.Name, nas.CpuUsage));
        Assert.Equal(("vol1", 71.2), (nas.Volumes[0].Name, nas.Volumes[0].UsedPercent));
        Assert.Equal([1, 2], nas.Volumes[0].MemberDiskSlots!);
        Assert.Equal("ok", Assert.Single(nas.Disks!).SmartStatus);
        // The bare entry falls back to "unknown" for vendor, model and status and to an empty
        // volume list, while Disks stays null.
        Assert.Equal(("unknown", "unknown", "unknown"), (bare.Vendor, bare.Model, bare.Status));
        Assert.Empty(bare.Volumes);
        Assert.Null(bare.Disks);
        Assert.Equal(404, missing.StatusCode);
        Assert.Equal(4, added);
        // The add body fixes type to "nas" and sends a model the caller did not give as null.
        Assert.Equal("""{"name":"old-nas","type":"nas","ip":"10.0.0.31","vendor":"qnap","model":null}""", cloud.Requests.Last().Body);
    }

    [Fact]
    public async Task Power_tab_registers_a_ups_and_reads_the_ups_list()
    {
        // The device list ends with a stray number, the alarms hold a stray number, and
        // load_percent is a string. Two alerts lack a severity, and one also lacks an id.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/power/devices", """{"id":8}""")
            .OnJson("GET", "/api/power/devices", """[{"id":8,"name":"ups-1","type":"ups","ip":"10.0.0.40","modbus_address":1,"enabled":true},7]""")
            .OnJson("GET", "/api/power/ups-list", """[{"name":"ups-1","load_percent":"37.5","battery_percent":96,"status":"OL","alarms":["LB",3],"input_voltage":230}]""")
            .OnJson("GET", "/api/power/power-alerts", """[{"id":"a1","device":"ups-1","severity":"critical","message":"on battery"},{"id":"demo-2"},{"message":"no id"}]""");
        var client = new PowerManagementClient(cloud.Client());

        var id = await client.AddDeviceAsync(new PowerDeviceCreate("ups-1", "ups", Ip: "10.0.0.40", SnmpCommunity: "public"));
        var device = Assert.Single(await client.GetDevicesAsync());
        var ups = Assert.Single(await client.GetUpsListAsync());
        var alerts = await client.GetAlertsAsync();

        Assert.Equal(8, id);
        Assert.Equal((8, "ups", 1, true), (device.Id, device.Type, device.ModbusAddress, device.Enabled));
        // A missing output voltage reads as 0.0, not null.
        Assert.Equal((37.5, 96, "OL", 230.0, 0.0), (ups.LoadPercent, ups.BatteryPercent, ups.Status, ups.VoltageInput, ups.VoltageOutput));
        Assert.Equal(["LB"], ups.Alarms);
        // Alerts without a severity become "warning". The entry without an id is still kept,
        // giving three alerts.
        Assert.Equal(["critical", "warning", "warning"], alerts.Select(a => a.Severity));
        Assert.Equal(new PowerAlertFeed.Split(3, 2, 1), PowerAlertFeed.Partition(alerts));
        using var sent = JsonDocument.Parse(cloud.Requests[0].Body);
        // modbus_address 1 and enabled true are sent although the caller never set them.
        Assert.Equal(1, sent.RootElement.GetProperty("modbus_address").GetInt32());
        Assert.True(sent.RootElement.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Environment_sensors_are_created_listed_and_polled()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/env-sensors", """{"id":2}""")
            .OnJson("GET", "/api/env-sensors", """{"items":[{"id":2,"name":"rack-temp","ip":"10.0.0.50","vendor":"apc","temperature_c":"24.5","water_detected":false,"door_open":null,"is_online":true}]}""")
            .OnJson("POST", "/api/env-sensors/2/poll", """{"sensor_id":2,"status":"ok"}""");
        var client = new EnvSensorClient(cloud.Client());

        var id = await client.CreateAsync(new EnvSensorCreate("rack-temp", "10.0.0.50", "apc", "public", "site/rack/temp", 4));
        var sensor = Assert.Single(await client.GetSensorsAsync());
        var reading = await client.PollAsync(id);

        // The string temperature parses to 24.5, and the explicit null door_open stays null.
        Assert.Equal(new EnvSensor(2, "rack-temp", "10.0.0.50", "apc", 24.5, null, false, null, null, true, null), sensor);
        Assert.Equal(new EnvSensorReading(2, "ok"), reading);
        Assert.Equal("""{"name":"rack-temp","ip":"10.0.0.50","vendor":"apc","snmp_community":"public","mqtt_topic":"site/rack/temp","site_id":4}""", cloud.Requests[0].Body);
    }

    [Fact]
    public async Task Sensor_or_router_list_without_its_items_envelope_is_an_error_not_an_empty_list()
    {
        // A bare array for sensors and a "routers" key in place of "items" must both raise an
        // exception, each carrying the 200 status of the response.
        var cloud = new FakeCloud().OnJson("GET", "/api/env-sensors", "[]").OnJson("GET", "/api/routers", """{"routers":[]}""");

        var sensors = await Assert.ThrowsAsync<EnvSensorException>(() => new EnvSensorClient(cloud.Client()).GetSensorsAsync());
        var routers = await Assert.ThrowsAsync<RouterException>(() => new RouterClient(cloud.Client()).GetRoutersAsync());

        Assert.Equal((200, 200), (sensors.StatusCode, routers.StatusCode));
    }

    [Fact]
    public async Task Infra_device_tab_lists_polls_and_adds_under_its_own_segment()
    {
        // pdu-b has a status string but no is_online. Its poll response reports a different id,
        // 99.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/pdu", """{"items":[{"id":1,"name":"pdu-a","ip":"10.0.0.60","is_online":true,"total_load_amps":"4.2"},{"id":2,"name":"pdu-b","status":"alarm"}]}""")
            .OnJson("POST", "/api/pdu/2/poll", """{"id":99,"name":"pdu-b","is_online":false,"total_power_watts":0}""")
            .OnJson("POST", "/api/pdu", """{"id":3}""")
            .OnJson("POST", "/api/bmc", """{"id":4}""");
        var pdu = new InfraDeviceClient(cloud.Client(), "pdu");
        var bmc = new InfraDeviceClient(cloud.Client(), "bmc");

        var list = await pdu.GetListAsync("PDU");
        var polled = await pdu.PollAsync("PDU", 2);
        var pduId = await pdu.AddAsync("PDU", new InfraDeviceCreate("pdu-c", "10.0.0.61"));
        var bmcId = await bmc.AddAsync("BMC", new InfraDeviceCreate("idrac", "10.0.0.70", "root", "calvin"));

        // Status comes from is_online: true gives "online" and a missing value gives "unknown".
        // The server's own status string survives as RawStatus.
        Assert.Equal([("online", 4.2), ("unknown", null)], list.Select(d => (d.Status, d.TotalLoadAmps)));
        Assert.Equal("alarm", list[1].RawStatus);
        // The tab's KPI cards over the list: absent readings are left out, not counted as zero.
        Assert.Equal(("4.2", "--"), (InfraAggregate.Sum(list.Select(d => d.TotalLoadAmps)), InfraAggregate.Sum(list.Select(d => d.TotalPowerWatts))));
        // The polled device keeps the requested id 2 rather than the response's 99, and is_online
        // false becomes "offline".
        Assert.Equal((2, "offline", 0.0), (polled.Id, polled.Status, polled.TotalPowerWatts));
        Assert.Equal((3, 4), (pduId, bmcId));
        // Without credentials, the PDU body leaves out username and password and gains a vendor
        // the caller never supplied.
        Assert.Equal("""{"name":"pdu-c","ip":"10.0.0.61","vendor":"apc"}""", cloud.Requests[2].Body);
        // The BMC body carries the credentials, a different supplied-by-default vendor and an
        // empty model.
        Assert.Equal("""{"name":"idrac","ip":"10.0.0.70","username":"root","password":"calvin","vendor":"dell","model":""}""", cloud.Requests[3].Body);
    }

    [Fact]
    public async Task Infra_device_string_readings_parse_the_same_under_a_comma_decimal_culture()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/pdu", """{"items":[{"id":1,"name":"pdu-a","total_load_amps":"4.2"}]}""");
        var culture = CultureInfo.CurrentCulture;
        // Under a culture that uses a comma as the decimal separator, "4.2" must still read as
        // 4.2. The finally block restores the culture so later tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(4.2, Assert.Single(await new InfraDeviceClient(cloud.Client(), "pdu").GetListAsync("PDU")).TotalLoadAmps);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// A BMC needs a non-blank username and a non-empty password, and a UPS needs an IP; each case
    /// must throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("bmc", "10.0.0.70", " ", "pw")]
    [InlineData("bmc", "10.0.0.70", "root", "")]
    [InlineData("ups", "", null, null)]
    public async Task Infra_device_without_its_required_fields_is_refused_before_any_request(string segment, string ip, string? user, string? password)
    {
        var cloud = new FakeCloud();

        await Assert.ThrowsAsync<ArgumentException>(() =>
            new InfraDeviceClient(cloud.Client(), segment).AddAsync(segment, new InfraDeviceCreate("x", ip, user, password)));

        // No recorded request shows that validation runs before any network call.
        Assert.Empty(cloud.Requests);
    }
}

/*
 * Tests the access-point configuration clients and two pure helpers. ApConfigClient reads and
 * pushes one config tab per device id. ApConfigMacClient reads a MAC-addressed device's whole
 * config and sends partial radio updates. WifiTemplateClient creates, applies and lists templates,
 * and SubApConfigClient pushes Wi-Fi to an AP through its controller. RuleListJsonSerializer and
 * SubApWifiWorkingCopy run without HTTP: the first turns rule-list JSON into editable rows and
 * back, the second merges and validates per-radio VAP edits.
 */
using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

public class ApConfigTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public async Task Ap_tab_reads_and_pushes_a_config_tab_and_upnp_goes_as_a_query_flag()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/device-config/12/wifi", """{"ssid_2g":"shop","channel_2g":"6"}""")
            .OnJson("PUT", "/api/device-config/12/wifi", "")
            .OnJson("PUT", "/api/device-config/12/upnp", """{"ok":true}""");
        var client = new ApConfigClient(cloud.Client());

        var wifi = await client.GetConfigAsync(12, "wifi");
        var pushed = await client.PushConfigAndGetResponseAsync(12, "wifi", Json("""{"ssid_2g":"shop-2"}"""));
        // For the upnp tab only "enabled" is sent, as the query flag ?enabled=true with an empty
        // body; the "other" field is dropped.
        var upnp = await client.PushConfigAndGetResponseAsync(12, "upnp", Json("""{"enabled":true,"other":1}"""));

        Assert.Equal("shop", wifi.GetProperty("ssid_2g").GetString());
        Assert.Equal(JsonValueKind.Object, pushed.ValueKind);
        Assert.True(upnp.GetProperty("ok").GetBoolean());
        var puts = cloud.Requests.Where(r => r.Method == HttpMethod.Put).ToList();
        Assert.Equal(("/api/device-config/12/wifi", """{"ssid_2g":"shop-2"}"""), (puts[0].PathAndQuery, puts[0].Body));
        Assert.Equal(("/api/device-config/12/upnp?enabled=true", ""), (puts[1].PathAndQuery, puts[1].Body));
    }

    [Fact]
    public async Task Mac_addressed_ap_config_is_read_whole_and_a_radio_change_sends_only_the_set_band_fields()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices/aa-bb/config/all", """
                {"mac":"aa-bb","model":"AP-1","radio":{"2g":{"enabled":true,"channel":"6","max_clients":32},"6g":"n/a"},
                 "ssid":{"5g":{"ssid":"office","hidden":true,"vlan_id":20}},"security":{},"network":{"lan":{"ip":"10.0.0.2"}},
                 "mesh":{"enabled":false,"rssi_threshold":-70}}
                """)
            .OnJson("PUT", "/api/devices/aa-bb/config/radio", "{}");
        var client = new ApConfigMacClient(cloud.Client());

        var all = await client.GetAllAsync("aa-bb");
        // Only the 5g channel and client limit are set. The body checked at the end holds just
        // those, so unset bands and fields are omitted.
        await client.UpdateRadioAsync("aa-bb", new RadioUpdate(Band5g: new RadioBandUpdate(Channel: "36", MaxClients: 64)));

        var (radio, ssid, network, mesh) = (all.Radio!, all.Ssid!, all.Network!, all.Mesh!);
        Assert.Equal(("aa-bb", "AP-1"), (all.Mac, all.Model));
        Assert.True(radio.Band2g!.Enabled);
        Assert.Equal(("6", 32), (radio.Band2g.Channel, radio.Band2g.MaxClients));
        Assert.Null(radio.Band5g);
        Assert.Null(radio.Band6g);
        Assert.Equal(("office", true, 20), (ssid.Band5g!.Ssid, ssid.Band5g.Hidden, ssid.Band5g.VlanId));
        Assert.Equal("10.0.0.2", network.Lan!.Ip);
        Assert.Null(network.Wan);
        Assert.Equal((false, (bool?)null, -70), (mesh.Enabled, mesh.BandSteering, mesh.RssiThreshold));
        Assert.Equal("""{"band_5g":{"channel":"36","max_clients":64}}""", cloud.Requests.Last().Body);
    }

    [Fact]
    public async Task Wifi_template_is_created_and_applied_to_aps_with_totals_counted_when_the_server_omits_them()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/wifi-templates/", """
                {"id":4,"name":"Shops","description":"","created_by":"ops","created_at":"2026-12-01T10:00:00Z","device_count":0,
                 "content":{"radios":[{"radioid":"0","vap":[{"id":"0","ssid":"shop","encode":"psk2","password":"p4ss"}]}],"system":{"reboot_enable":"1"}}}
                """)
            .OnJson("POST", "/api/wifi-templates/4/apply/AC123", """
                {"template_name":"Shops","results":[{"mac":"m1","success":true,"comm_id":"c1","message":"queued"},
                 {"mac":"m2","success":"true","message":"offline"}]}
                """)
            .OnJson("GET", "/api/wifi-templates/4/devices",
                """{"template_id":4,"devices":[{"mac":"m1","is_applied":true,"applied_at":"2026-12-01T10:05:00Z"},{"mac":"m2","error_msg":"offline"}]}""");
        var client = new WifiTemplateClient(cloud.Client());
        var content = new WifiTemplateContent(
            [new RadioConfig("0", "auto", "20", [new VapConfig("0", "shop", "psk2", "p4ss", "0", "1", "0")], Bandwidth: "40")]);

        var created = await client.CreateTemplateAsync(new WifiTemplateCreateRequest("Shops", "", content));
        var applied = await client.ApplyTemplateAsync(created.Id, "AC123", ["m1", "m2"]);
        var devices = await client.GetTemplateDevicesAsync(created.Id);

        var radio = Assert.Single(created.Content.Radios);
        Assert.Equal(("auto", "20", "shop", "0", "1"), (radio.Channel, radio.Power, radio.Vap[0].Ssid, radio.Vap[0].VlanId, radio.Vap[0].Enable));
        Assert.Equal("1", created.Content.System!.RebootEnable);
        // Totals are counted from the results. Only a JSON true counts as success, so m2 is a
        // failure: Total 2, Ok 1, Failed 1. TemplateId comes from the id passed in.
        Assert.Equal((4, "Shops", 2, 1, 1), (applied.TemplateId, applied.TemplateName, applied.Total, applied.Ok, applied.Failed));
        // An absent comm_id becomes "".
        Assert.Equal(["c1", ""], applied.Results.Select(r => r.CommId));
        // m2 has no is_applied, so it reads as false.
        Assert.Equal([("m1", true, null), ("m2", false, "offline")], devices.Devices.Select(d => (d.Mac, d.IsApplied, d.ErrorMsg)));
        Assert.NotNull(devices.Devices[0].AppliedAt);
        // Vap fields serialise in the order id, ssid, encode, password, vlan_id, enable,
        // ssid_hide, and bandwidth follows vap. A null system section is left out of content.
        Assert.Equal(
            """{"name":"Shops","description":"","content":{"radios":[{"radioid":"0","channel":"auto","power":"20","vap":[{"id":"0","ssid":"shop","encode":"psk2","password":"p4ss","vlan_id":"0","enable":"1","ssid_hide":"0"}],"bandwidth":"40"}]}}""",
            cloud.Requests[0].Body);
        Assert.Equal("""{"device_macs":["m1","m2"]}""", cloud.Requests[1].Body);
    }

    [Fact]
    public async Task Sub_ap_wifi_push_goes_through_the_controller_and_returns_the_command()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/subap-config/AC9/aps/m7/wifi",
                """{"success":true,"comm_id":"cmd-1","message":"sent","ac_mac":"AC9","ap_mac":"m7","status":0,"reboot_comm_id":"cmd-2"}""");
        var client = new SubApConfigClient(cloud.Client());
        var push = new SubApWifiPushRequest(
            [new RadioConfig("1", "36", "100", [new VapConfig("0", "guest", "none", "", "30", "1", "0")])],
            System: null,
            RebootAfterApply: true);

        var result = await client.PushSubApWifiAsync("AC9", "m7", push);

        Assert.True(result.Success);
        // AckStatus reads "pending" although the reply has no such field, while RebootCommId comes
        // from reboot_comm_id.
        Assert.Equal(("cmd-1", 0, "pending", "cmd-2"), (result.CommId, result.Status, result.AckStatus, result.RebootCommId));
        using var body = JsonDocument.Parse(Assert.Single(cloud.Requests).Body);
        Assert.True(body.RootElement.GetProperty("reboot_after_apply").GetBoolean());
        var wifi = body.RootElement.GetProperty("wifi");
        // A null System is omitted from the pushed wifi object rather than sent as null.
        Assert.False(wifi.TryGetProperty("system", out _));
        Assert.Equal("guest", wifi.GetProperty("radios")[0].GetProperty("vap")[0].GetProperty("ssid").GetString());
    }

    [Fact]
    public void Rule_list_config_read_into_rows_builds_back_to_the_same_rules()
    {
        // Each column pairs a config path with the rule's JSON key and a field type that drives
        // conversion when rules are rebuilt.
        RuleColumnDef[] columns = [new("nat.name", "name", RuleFieldType.Text), new("nat.port", "port", RuleFieldType.Number), new("nat.proto", "proto", RuleFieldType.ProtocolEnum)];
        // The second rule gives its port as the string "22" and has no proto or enable.
        var config = Json("""{"enable":true,"type":2,"rules":[{"name":"web","port":8080,"proto":"udp","enable":false},{"name":"ssh","port":"22"}]}""");

        // Rows are dictionaries keyed by each column's JSON key, so a row can be added by hand as
        // below.
        var (enable, type, rows) = RuleListJsonSerializer.ParseConfig(config, columns, hasType: true);
        // A non-numeric port exercises the number conversion.
        rows.Add(new() { ["name"] = "bad", ["port"] = "12a" });
        var rebuilt = RuleListJsonSerializer.BuildConfig(enable, type, columns, rows);

        // The string "22" becomes 22 and "12a" becomes 0. An absent proto becomes "tcp" and an
        // absent enable becomes true. The first rule's own enable false is kept.
        Assert.Equal(
            """{"enable":true,"type":2,"rules":[{"name":"web","port":8080,"proto":"udp","enable":false},{"name":"ssh","port":22,"proto":"tcp","enable":true},{"name":"bad","port":0,"proto":"tcp","enable":true}]}""",
            rebuilt.ToJsonString());
    }

    [Fact]
    public void Sub_ap_vap_edits_merge_by_id_in_slot_order_and_a_blank_ssid_blocks_the_push()
    {
        VapConfig Vap(string id, string ssid) => new(id, ssid, "psk2", "pw", "0", "1", "0");
        // The VAPs are deliberately out of order, with vap10 first.
        IReadOnlyList<VapConfig> existing = [Vap("vap10", "iot"), Vap("vap0", "main"), Vap("vap2", "old")];

        // Replacing vap2 also reorders the list by numeric slot: vap0, vap2, vap10. Plain string
        // order would put vap10 before vap2.
        var edited = SubApWifiWorkingCopy.MergeVapIntoRadio(existing, "vap2", Vap("vap2", "guest"));
        // A whitespace-only SSID removes that VAP instead of keeping it blank.
        var removed = SubApWifiWorkingCopy.MergeVapIntoRadio(edited, "vap10", Vap("vap10", " "));
        // An empty SSID makes validation return a message naming the radio key and the VAP id.
        // Null means every VAP passed, as the final check shows.
        var blocked = SubApWifiWorkingCopy.ValidateAllVaps(new Dictionary<string, RadioConfig>
        {
            ["radio1"] = new("1", "36", "100", [Vap("vap0", "ok")]),
            ["radio0"] = new("0", "auto", "20", [Vap("vap1", ""), Vap("vap0", "main")]),
        });

        Assert.Equal([("vap0", "main"), ("vap2", "guest"), ("vap10", "iot")], edited.Select(v => (v.Id, v.Ssid)));
        Assert.Equal(["vap0", "vap2"], removed.Select(v => v.Id));
        Assert.StartsWith("radio0/vap1 has a blank SSID", blocked);
        Assert.Null(SubApWifiWorkingCopy.ValidateAllVaps(new Dictionary<string, RadioConfig> { ["radio0"] = new("0", "auto", "20", edited) }));
    }
}

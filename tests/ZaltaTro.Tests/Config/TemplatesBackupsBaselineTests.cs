/*
 * Covers ConfigTemplateClient, ConfigMgmtClient, BaselineClient and BaselineReportsSummaryBuilder
 * against a FakeCloud. The tests check request bodies that carry defaults the caller never set,
 * and escaping of a template model used in a path. They also check tolerant parsing, where stray
 * non-object array entries are skipped and numbers given as strings are read. One test shows a
 * backup refusal reported inside a 200 body, which must still throw.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

public class TemplatesBackupsBaselineTests
{
    [Fact]
    public async Task Config_template_is_saved_and_applied_with_failures_counted_from_the_results()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/config-templates", """{"id":3,"model":"AP 5/G","device_type":"ap","default_port":8080,"config_capabilities":["wifi"],"wifi_2g_ssid":"shop","can_edit":true}""")
            .OnJson("POST", "/api/config-templates/AP%205%2FG/apply",
                """{"results":[{"device_id":1,"name":"a","status":"ok"},{"device_id":2,"name":"b","status":"failed","detail":"offline"},{"device_id":3,"name":"c","status":""}]}""");
        var client = new ConfigTemplateClient(cloud.Client());

        var saved = await client.CreateOrUpdateAsync(new ConfigTemplateCreate("AP 5/G", "ap", Wifi2gSsid: "shop"));
        var applied = await client.ApplyAsync(saved.Model, [1, 2, 3]);

        Assert.Equal((3, "AP 5/G", 8080, "shop", true), (saved.Id, saved.Model, saved.DefaultPort, saved.Wifi2gSsid, saved.CanEdit));
        Assert.Equal(["wifi"], saved.ConfigCapabilities);
        Assert.Equal(("AP 5/G", 3, 1, 2), (applied.Template, applied.Total, applied.Ok, applied.Failed));
        Assert.Equal("offline", applied.Results[1].Detail);
        using var sent = JsonDocument.Parse(cloud.Requests[0].Body);
        // Fields not set on the template are sent as explicit JSON nulls, unlike the switch
        // updates, which leave them out.
        Assert.Equal(JsonValueKind.Null, sent.RootElement.GetProperty("wifi_5g_ssid").ValueKind);
        // default_username is sent as "admin" even though the caller never set it.
        Assert.Equal("admin", sent.RootElement.GetProperty("default_username").GetString());
        // sections is sent as ["wifi"] although the call passes only the model and the device ids.
        Assert.Equal("""{"device_ids":[1,2,3],"sections":["wifi"]}""", cloud.Requests[1].Body);
    }

    [Fact]
    public async Task Backup_history_and_restore_of_a_saved_version()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/config-mgmt/configs/5/backup", """{"id":41,"message":"saved","version":7,"source":"manual","warning":"device unreachable, text kept"}""")
            .OnJson("GET", "/api/config-mgmt/configs/5",
                """[{"id":41,"version":7,"source":"manual","version_label":"before upgrade"},"junk",{"id":40,"device_id":5,"version":"6","source":"auto"}]""")
            .OnJson("POST", "/api/config-mgmt/configs/5/restore/6",
                """{"message":"restored","new_version":8,"applied":true,"push_result":{"status":"ok","lines":12},"rollback_task_id":"x"}""");
        var client = new ConfigMgmtClient(cloud.Client());

        var backup = await client.BackupAsync(5, new ConfigBackupRequest("hostname sw1", "before upgrade"));
        // limit goes into the query string. The three raw entries minus the junk one leave two.
        var history = await client.BackupHistoryAsync(5, limit: 2);
        // history[1] is the entry with version 6, so the restore goes to /restore/6.
        var restored = await client.RestoreAsync(5, history[1].Version);

        Assert.Equal(new ConfigBackupResult(41, "saved", 7, "manual", "device unreachable, text kept"), backup);
        Assert.Equal([(41, 5, 7, "before upgrade"), (40, 5, 6, null)], history.Select(h => (h.Id, h.DeviceId, h.Version, (string?)h.VersionLabel)));
        // push_result's status is pulled out and its JSON kept raw. rollback_task_id "x" is not an
        // integer, so RollbackTaskId is null rather than an error.
        Assert.Equal(("restored", 8, true, "ok", (int?)null), (restored.Message, restored.NewVersion, restored.Applied, restored.PushResultStatus, restored.RollbackTaskId));
        Assert.Equal("""{"status":"ok","lines":12}""", restored.PushResultRaw);
        // source "manual" is added to the backup body although the request carries only the text
        // and the label.
        Assert.Equal("""{"config_text":"hostname sw1","version_label":"before upgrade","source":"manual"}""", cloud.Requests[0].Body);
        Assert.Equal("/api/config-mgmt/configs/5?limit=2", cloud.Requests[1].PathAndQuery);
        Assert.Equal("""{"apply_to_device":true}""", cloud.Requests[2].Body);
    }

    [Fact]
    public async Task Backup_refused_in_a_success_body_throws_with_the_servers_message()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/config-mgmt/configs/5/backup", """{"error":"no_config","message":"Device returned an empty config"}""");

        var ex = await Assert.ThrowsAsync<ConfigMgmtException>(() => new ConfigMgmtClient(cloud.Client()).BackupAsync(5));

        Assert.Equal("Device returned an empty config", ex.Message);
        // BackupAsync without a request object sends an empty body, not "{}".
        Assert.Equal("", Assert.Single(cloud.Requests).Body);
    }

    [Fact]
    public async Task Baseline_compare_lists_added_and_removed_devices_and_reports_summarize_health()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/baseline/compare", """
                {"from_id":10,"to_id":12,"poe_delta_w":"-12.5",
                 "added_devices":[{"mac":"m3","name":"cam-3","device_type":"camera","poe_watts":6.5,"vlan_id":"20"}],
                 "removed_devices":[{"mac":"m1","status_at_capture":"online"},7],
                 "config_changes":[{"mac":"m2","field":"firmware"}]}
                """)
            .OnJson("GET", "/api/baseline/reports", """[{"snapshot_id":12,"site_id":4,"device_count":20,"health_score":80},{"snapshot_id":10,"site_id":4,"device_count":18},{"snapshot_id":9,"device_count":"15","health_score":"60"}]""");
        var client = new BaselineClient(cloud.Client());

        var diff = await client.CompareAsync(10, 12);
        var stats = BaselineReportsSummaryBuilder.Build(await client.ListReportsAsync(4));

        Assert.Equal((10, 12, -12.5), (diff.FromId, diff.ToId, diff.PoeDeltaW));
        var added = Assert.Single(diff.AddedDevices);
        Assert.Equal(("m3", "cam-3", 6.5, (int?)20), (added.Mac, added.Name, added.PoeWatts, added.VlanId));
        Assert.Equal("online", Assert.Single(diff.RemovedDevices).StatusAtCapture);
        Assert.Equal("""[{"mac":"m2","field":"firmware"}]""", diff.ConfigChangesRaw);
        Assert.Equal(new BaselineReportsSummaryStats(3, 53, 70), stats);
        Assert.Equal(["/api/baseline/compare?from_id=10&to_id=12", "/api/baseline/reports?site_id=4"], cloud.Requests.Select(r => r.PathAndQuery));
    }
}

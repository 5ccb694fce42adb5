using System.Net;
using ZaltaTro.Core.SelfHealing;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.SelfHealing;

public class SelfHealingClientTests
{
    [Fact]
    public async Task Stats_logs_and_a_poe_restart_go_through_the_cloud()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/healing/stats", """{"total_events":10,"auto_recovered":6,"failed":2,"in_progress":1}""")
            .OnJson("GET", "/api/healing/logs", """[{"id":1,"ts":"2026-03-01T10:00:00Z","trigger_type":"link_down","action":"poe_restart","result":"success","port":4}]""")
            .OnJson("POST", "/api/healing/poe-restart", """{"status":"triggered","event_id":77,"message":"queued"}""");
        var client = new SelfHealingClient(cloud.Client());

        var stats = await client.GetStatsAsync();
        var logs = await client.GetLogsAsync(20);
        var action = await client.PoeRestartAsync(3, 4);

        Assert.Equal((true, false, 1), (stats.Success, stats.BucketsAccountForTotal, stats.UnaccountedEvents));
        Assert.Equal("/api/healing/logs?limit=20", cloud.Requests[1].PathAndQuery);
        Assert.Equal(4, Assert.Single(logs.Events).Port);
        Assert.Equal("""{"switch_id":3,"port":4,"reason":"Manual PoE restart"}""", cloud.Requests[2].Body);
        Assert.Equal((true, 77, "triggered"), (action.Success, action.EventId, action.Result));
    }

    [Fact]
    public async Task Rule_is_written_with_its_cooldown_and_a_refusal_reads_as_failure()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/healing/rules", "{}")
            .OnJson("DELETE", "/api/healing/rules/2", """{"detail":"rule is built in"}""", HttpStatusCode.Forbidden);
        var client = new SelfHealingClient(cloud.Client());

        var created = await client.CreateRuleAsync(new SelfHealingRuleWrite("Bounce", "link_down", "poe_restart", "switch", 300, 2, true));
        var deleted = await client.DeleteRuleAsync(2);

        Assert.True(created.Success);
        Assert.Contains("\"cooldown_sec\":300", cloud.Requests[0].Body);
        Assert.Equal((false, "rule is built in"), (deleted.Success, deleted.ErrorMessage));
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("""{"detail":{"message":7}}""")]
    public async Task A_refusal_without_a_detail_text_reads_as_its_http_status(string body)
    {
        var cloud = new FakeCloud().OnJson("DELETE", "/api/healing/rules/2", body, HttpStatusCode.Forbidden);

        var deleted = await new SelfHealingClient(cloud.Client()).DeleteRuleAsync(2);

        Assert.Equal((false, "HTTP 403"), (deleted.Success, deleted.ErrorMessage));
    }

    [Fact]
    public async Task Failed_reads_are_results_not_exceptions()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/healing/logs", """{"detail":"not ready"}""");
        var client = new SelfHealingClient(cloud.Client());

        var stats = await client.GetStatsAsync();
        var logs = await client.GetLogsAsync();
        var reboot = await client.DeviceRebootAsync(5);

        Assert.False(stats.Success);
        Assert.Equal((false, "Unexpected response shape"), (logs.Success, logs.ErrorMessage));
        Assert.False(reboot.Success);
    }
}

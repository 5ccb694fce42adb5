/*
 * Tests the messaging client against a fake cloud that returns canned JSON for each method and
 * path. One test reads the status, analytics, A/B results and compliance sections in turn, then
 * checks the mapped fields and the query string that was sent. The other checks that a 403
 * response becomes the client's exception, carrying the status code and the body's detail text.
 */
using System.Net;
using ZaltaTro.Core.Messaging;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Messaging;

public class WhatsAppClientTests
{
    [Fact]
    public async Task Status_analytics_ab_results_and_compliance_are_read()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/v1/whatsapp/status", """{"configured":true,"phone_id":"123","admin_phone":null}""")
            .OnJson("GET", "/api/v1/whatsapp/analytics", """{"period_hours":6,"summary":{"total_messages":40,"error_rate":0.05},"intent_distribution":[{"intent":"status","count":30,"pct":75}],"top_senders":[]}""")
            .OnJson("GET", "/api/v1/whatsapp/ab-results", """{"period_days":7,"winner_variant":"b","variants":[{"variant_key":"a"},{"variant_key":"b","variant_name":"Short"}]}""")
            .OnJson("GET", "/api/v1/whatsapp/compliance", """{"retention_days":90,"opt_out_count":2,"audit_summary":{"total_records":5},"recent_audit_logs":[{"action":"send","status":"ok"}]}""");
        var client = new WhatsAppClient(cloud.Client());

        var status = await client.GetStatusAsync();
        var analytics = await client.GetAnalyticsAsync(6);
        var ab = await client.GetAbResultsAsync();
        var compliance = await client.GetComplianceSummaryAsync();

        Assert.Equal((true, "123", null), (status.Configured, status.PhoneId, status.AdminPhone));
        // Requests are recorded in call order, so index 1 is the analytics call, and its hours
        // argument of 6 goes into the query string.
        Assert.Equal("/api/v1/whatsapp/analytics?hours=6", cloud.Requests[1].PathAndQuery);
        Assert.Equal((40, 0.05, "status"), (analytics.Summary.TotalMessages, analytics.Summary.ErrorRate, analytics.IntentDistribution[0].Intent));
        // No variant in the JSON carries a winner flag; IsWinner follows from winner_variant "b"
        // matching variant_key, so only the second variant is true.
        Assert.Equal([false, true], ab.Variants.Select(v => v.IsWinner));
        // Variant a has no variant_name in the JSON and reads back its key "a" as the name, while
        // b keeps "Short".
        Assert.Equal(("a", "Short"), (ab.Variants[0].VariantName, ab.Variants[1].VariantName));
        Assert.Equal((90, 5, "send"), (compliance.RetentionDays, compliance.AuditSummary.TotalRecords, compliance.RecentAuditLogs[0].Action));
    }

    [Fact]
    public async Task A_forbidden_section_throws_with_its_status()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/v1/whatsapp/analytics", """{"detail":"Admin only"}""", HttpStatusCode.Forbidden);

        var ex = await Assert.ThrowsAsync<WhatsAppException>(() => new WhatsAppClient(cloud.Client()).GetAnalyticsAsync());

        // The exception message is the body's detail field, not a generic status text.
        Assert.Equal((403, "Admin only"), (ex.StatusCode, ex.Message));
    }
}

/*
 * Covers the alert inbox end to end against canned cloud replies. Fault alerts are listed and
 * acknowledged, history rows become system alerts, and alarm stats feed the active KPI and the
 * count summary. Local triage is saved to a temporary JSON file, reloaded and applied with an SLA
 * state. A stats report is built into time buckets, groups and SLA counts, then exported as CSV.
 * Every time-based result is measured from the fixed Now, so the worked durations below hold on
 * any machine.
 */
using System.Net;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Alerts;

public class AlertInboxTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Test alert factory: giving a site name also sets site id 5, and every item is an active,
    /// unacknowledged-by-default "fault" alert on device 1 named "dev".
    /// </summary>
    private static AlertInboxItem Item(int id, string severity, string createdAt, bool acked = false, string? ackedAt = null,
        int? deviceId = 1, string? siteName = null) =>
        new(id, severity, deviceId, "dev", siteName is null ? null : 5, siteName, "m", "active", acked, false, createdAt, ackedAt, null, "fault");

    [Fact]
    public async Task Inbox_reads_fault_alerts_and_acknowledges_one()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/fault/alerts", """{"alarms":[{"id":"8","severity":"critical","acknowledged":true,"created_at":"2026-03-01T10:00:00Z"},7],"total":30}""")
            .OnJson("POST", "/api/fault/alerts/8/acknowledge", """{"success":true,"message":"ok"}""");
        var client = new AlertInboxClient(cloud.Client());

        var page = await client.GetAlertsAsync(pageSize: 50);
        var ack = await client.AcknowledgeAlertAsync(8);

        // The page size becomes limit=50 and the request asks only for uncleared alerts.
        Assert.Equal("/api/fault/alerts?limit=50&cleared=false", cloud.Requests[0].PathAndQuery);
        var alert = Assert.Single(page.Alerts);
        // The string id "8" parses to 8, and acknowledged true turns into the status
        // "acknowledged". The bare 7 in the list is skipped, and total is read separately as 30.
        Assert.Equal((8, "acknowledged", "fault", 30), (alert.Id, alert.Status, alert.Source, page.Total));
        Assert.True(ack.Success);
    }

    [Fact]
    public async Task History_rows_become_system_alerts()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/xadmin/alerts/history",
            """{"alerts":[{"id":2,"alert_type":"cpu_crit","current_value":97.5,"threshold_value":90,"resolved":true,"resolved_at":"r"}]}""");

        var alert = Assert.Single((await new AlertInboxClient(cloud.Client()).GetHistoryAlertsAsync()).Alerts);

        // cpu_crit maps to critical, and the message is built from current_value 97.5 and
        // threshold_value 90. resolved true reads as "cleared", with resolved_at filling
        // AcknowledgedAt.
        Assert.Equal(("critical", "CPU at 97.5% (threshold 90%)", "cleared", "r"), (alert.Severity, alert.Message, alert.Status, alert.AcknowledgedAt));
    }

    /// <summary>
    /// With collapsed counts present the KPI uses collapsed_active 1. Without them it uses active
    /// 5. A body lacking "unacknowledged", or a 503 error, gives no collapsed flag and the KPI
    /// falls back to the local count 9.
    /// </summary>
    [Theory]
    [InlineData("""{"active":5,"critical":2,"unacknowledged":3,"collapsed_active":1,"collapsed_critical":0,"collapsed_unacknowledged":1}""", 200, true, 1)]
    [InlineData("""{"active":5,"critical":2,"unacknowledged":3}""", 200, false, 5)]
    [InlineData("""{"active":5,"critical":2}""", 200, null, 9)]
    [InlineData("""{"detail":"down"}""", 503, null, 9)]
    public async Task Alarm_stats_prefer_grouped_counts_and_tolerate_old_hubs(string body, int status, bool? hasCollapsed, int activeKpi)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/fault/alarms/stats", body, (HttpStatusCode)status);

        var stats = await new AlertInboxClient(cloud.Client()).GetAlarmStatsAsync();

        Assert.Equal(hasCollapsed, stats?.HasCollapsed);
        Assert.Equal(activeKpi, AlertKpi.Active(stats, localFallbackCount: 9));
    }

    [Fact]
    public void Count_summary_layers_collapsed_faults_over_non_fault_rows()
    {
        var stats = new AlarmStats(10, 4, 6, CollapsedActive: 3, CollapsedCritical: 1, CollapsedUnacknowledged: 2);
        var rows = new[] { Item(1, "critical", "x"), Item(2, "high", "x") with { Source = "xadmin_history" } };

        // Grouped case: the total 4 is 3 collapsed faults plus the one history row. Critical is 1
        // from the server plus 0 from the row. High 1 comes from the row, and unacknowledged 3 is
        // 2 plus the row. Once CollapsedActive is Absent, the summary counts the two rows
        // themselves.
        var collapsed = AlertCountSummary.From(stats, rows);
        var plain = AlertCountSummary.From(stats with { CollapsedActive = AlertKpi.Absent }, rows);

        Assert.Equal((4, 1, 1, 3, AlertCountBasis.ServerAggregate), (collapsed.Total, collapsed.Critical, collapsed.High, collapsed.Unacknowledged, collapsed.Basis));
        Assert.Equal((2, 1, AlertCountBasis.ClientRows), (plain.Total, plain.Critical, plain.Basis));
    }

    [Fact]
    public void Triage_is_saved_reloaded_and_applied_with_its_sla()
    {
        var path = Path.Combine(Path.GetTempPath(), $"triage-{Guid.NewGuid():N}.json");
        try
        {
            var store = new AlertTriageStore(path);
            var alert = Item(4, "critical", "2026-03-01T09:00:00Z");
            // The owner "  ana " is trimmed and "URGENT" is lowercased. The alert was created at
            // 09:00, so at 12:00 it is 3 hours old, and "Breached +2h 45m" means the urgent budget
            // is 15 minutes.
            var set = AlertTriageOperations.Upsert(AlertTriageSet.Empty, AlertTriageKey.For(alert), "  ana ", "URGENT", Now);
            store.Save(set);

            var applied = Assert.Single(AlertTriageApplier.Apply([alert], store.Load(), Now));

            Assert.Equal(("ana", "urgent", AlertSlaState.Breached, "Breached +2h 45m"), (applied.TriageOwner, applied.TriagePriority, applied.SlaState, applied.SlaText));
            // The owner filter "AN" matches "ana" regardless of case. An owned alert fails the
            // unassigned-only filter.
            Assert.True(new AlertTriageFilter(OwnerText: "AN", SlaState: AlertSlaState.Breached).Matches(applied));
            Assert.False(new AlertTriageFilter(UnassignedOnly: true).Matches(applied));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Triage_clearing_removes_the_entry_and_prune_keeps_the_boundary()
    {
        // The entry touched exactly 30 days ago survives a 30 day prune, and the one at 31 days is
        // dropped. Upserting a blank owner with "normal" priority removes fault:2 instead of
        // storing it.
        var set = AlertTriageOperations.Upsert(AlertTriageSet.Empty, "fault:1", "bo", "high", Now.AddDays(-30));
        set = AlertTriageOperations.Upsert(set, "fault:2", null, "low", Now.AddDays(-31));

        Assert.Equal(["fault:1"], AlertTriageOperations.Prune(set, Now, TimeSpan.FromDays(30)).Entries.Select(e => e.Key));
        Assert.Single(AlertTriageOperations.Upsert(set, "fault:2", " ", "normal", Now).Entries);
    }

    [Fact]
    public void A_corrupt_triage_file_loads_as_empty()
    {
        var path = Path.Combine(Path.GetTempPath(), $"triage-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, "{not json");
        try
        {
            Assert.Empty(new AlertTriageStore(path).Load().Entries);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// High priority has a 60 minute budget: an acknowledgement at 12:00 is Met, and one at 12:01
    /// is Missed. Acknowledged without a time is Done, and an epoch creation time is Unknown.
    /// </summary>
    [Theory]
    [InlineData("2026-03-01T11:00:00Z", false, null, "normal", AlertSlaState.Ok)]
    [InlineData("2026-03-01T08:30:00Z", false, null, "normal", AlertSlaState.AtRisk)]
    [InlineData("2026-03-01T11:00:00Z", true, "2026-03-01T12:00:00Z", "high", AlertSlaState.Met)]
    [InlineData("2026-03-01T11:00:00Z", true, "2026-03-01T12:01:00Z", "high", AlertSlaState.Missed)]
    [InlineData("2026-03-01T11:00:00Z", true, null, "high", AlertSlaState.Done)]
    [InlineData("1970-01-01T00:00:00Z", false, null, "high", AlertSlaState.Unknown)]
    public void Sla_state_follows_priority_budget_and_acknowledgement(string created, bool acked, string? ackedAt, string priority, AlertSlaState state)
    {
        Assert.Equal(state, AlertSla.Evaluate(created, acked, false, ackedAt, priority, Now).State);
    }

    [Fact]
    public void Stats_report_buckets_groups_and_sla_export_as_csv()
    {
        var alerts = new[]
        {
            Item(1, "Critical", "2026-03-01T10:15:00Z", siteName: "HQ, North"),
            Item(2, "warning", "2026-03-01T10:45:00Z", acked: true, ackedAt: "2026-03-01T11:00:00Z", siteName: "HQ, North"),
            Item(3, "info", "2026-03-01T08:00:00Z", deviceId: null, siteName: "HQ, North"),
            Item(4, "high", "not a date"),
        };

        // The earliest dated alert, at 08:00, opens three hourly buckets holding 1, 0 and 2
        // alerts, with "Critical" counted despite its capital. Four alerts against a limit of 4
        // flag possible truncation. The device group counts 3 because the device-less item is left
        // out. Item 4's bad date is the one unknown-timestamp row.
        var report = AlertStatsReport.Build(alerts, Now, requestedMaxResults: 4, slaTopK: 1);

        Assert.Equal((4, 1, true, AlertStatsBucketGranularity.Hour), (report.TotalAlerts, report.AlertsWithUnknownTimestamp, report.PossiblyTruncated, report.Granularity));
        Assert.Equal([1, 0, 2], report.Buckets.Select(b => b.Total));
        Assert.Equal((1, 1, 0), (report.Buckets[2].Critical, report.Buckets[2].Warning, report.Buckets[2].High));
        Assert.Equal(("dev (#1)", 3), (report.ByDevice.Single().GroupKey, report.ByDevice[0].Count));
        Assert.Equal((1, 0, 2, 1, 1), (report.Sla.ResolvedEvaluated, report.Sla.ResolvedBreached, report.Sla.OpenEvaluated, report.Sla.OpenOverdue, report.Sla.UnknownTimestamp));

        var csv = AlertStatsCsvExport.ToCsv(report);
        // CSV rows end in CRLF, the site key holding a comma is quoted, and the bytes start with
        // the UTF-8 byte order mark.
        Assert.Contains("window,window_start_utc,2026-03-01T08:00:00Z\r\n", csv);
        Assert.Contains("window,bucket_granularity,Hour\r\n", csv);
        Assert.Contains("\"HQ, North (#5)\",3\r\n", csv);
        Assert.Equal([0xEF, 0xBB, 0xBF], AlertStatsCsvExport.ToCsvBytes(report)[..3]);
    }

    [Fact]
    public void Stats_report_switches_to_days_for_long_windows_and_is_empty_without_dates()
    {
        // Feb 20 23:00 to Mar 1 01:00 switches to day buckets starting at midnight Feb 20, one per
        // calendar day, which makes 10. An alert with an empty date produces no buckets and no
        // window start.
        var days = AlertStatsReport.Build([Item(1, "high", "2026-02-20T23:00:00Z"), Item(2, "high", "2026-03-01T01:00:00Z")], Now, 200, 10);
        var empty = AlertStatsReport.Build([Item(1, "high", "")], Now, 200, 10);

        Assert.Equal((AlertStatsBucketGranularity.Day, 10), (days.Granularity, days.Buckets.Count));
        Assert.Equal(new DateTimeOffset(2026, 2, 20, 0, 0, 0, TimeSpan.Zero), days.Buckets[0].BucketStartUtc);
        Assert.False(days.PossiblyTruncated);
        Assert.Equal((0, (DateTimeOffset?)null), (empty.Buckets.Count, empty.WindowStartUtc));
    }
}

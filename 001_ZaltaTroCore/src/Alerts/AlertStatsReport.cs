using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Alerts;

/// <summary>
/// The alert stats panel's report over one page of loaded alerts: the time window the alerts
/// span, a trend series of severity counts per bucket, counts per severity, the busiest devices
/// and sites, and an SLA breach summary. Built once from the rows and a single "now".
/// </summary>
public record AlertStatsReport(
    int TotalAlerts,
    int AlertsWithUnknownTimestamp,
    DateTimeOffset? WindowStartUtc,
    DateTimeOffset? WindowEndUtc,
    bool PossiblyTruncated,
    AlertStatsBucketGranularity Granularity,
    IReadOnlyList<AlertStatsBucket> Buckets,
    IReadOnlyList<AlertSeverityCount> BySeverity,
    IReadOnlyList<AlertGroupCount> ByDevice,
    IReadOnlyList<AlertGroupCount> BySite,
    AlertSlaBreachSummary Sla)
{
    /// <summary>Windows up to this long are bucketed by hour, longer ones by day.</summary>
    public static readonly TimeSpan HourlyWindowLimit = TimeSpan.FromHours(48);

    /// <summary>
    /// Builds the report. <paramref name="requestedMaxResults"/> is the fetch limit the rows came
    /// from: a page that filled it may have left older alerts behind, so the report says it is
    /// possibly truncated. <paramref name="slaTopK"/> caps the device and site lists to the K
    /// groups with the most alerts. Timestamps are read as <see cref="WebParity.Time.ToDate"/>
    /// reads them; an alert without a real one counts everywhere but in the trend and the window.
    /// </summary>
    public static AlertStatsReport Build(
        IEnumerable<AlertInboxItem> alerts,
        DateTimeOffset now,
        int requestedMaxResults,
        int slaTopK)
    {
        ArgumentNullException.ThrowIfNull(alerts);
        var rows = alerts.ToList();

        var dated = new List<(AlertInboxItem Alert, DateTimeOffset At)>();
        foreach (var alert in rows)
        {
            if (WebParity.Time.ToDate(alert.CreatedAt) is { } at)
            {
                dated.Add((alert, at.ToUniversalTime()));
            }
        }

        DateTimeOffset? start = dated.Count == 0 ? null : dated.Min(d => d.At);
        DateTimeOffset? end = dated.Count == 0 ? null : dated.Max(d => d.At);
        var granularity = start is { } s && end is { } e && e - s > HourlyWindowLimit
            ? AlertStatsBucketGranularity.Day
            : AlertStatsBucketGranularity.Hour;

        return new AlertStatsReport(
            TotalAlerts: rows.Count,
            AlertsWithUnknownTimestamp: rows.Count - dated.Count,
            WindowStartUtc: start,
            WindowEndUtc: end,
            PossiblyTruncated: requestedMaxResults > 0 && rows.Count >= requestedMaxResults,
            Granularity: granularity,
            Buckets: BuildBuckets(dated, start, end, granularity),
            BySeverity: rows
                .GroupBy(a => NormalizeSeverity(a.Severity))
                .Select(g => new AlertSeverityCount(g.Key, g.Count()))
                .OrderByDescending(c => c.Count)
                .ThenBy(c => c.Severity, StringComparer.Ordinal)
                .ToList(),
            ByDevice: TopGroups(rows, a => a.DeviceGroupKey, slaTopK),
            BySite: TopGroups(rows, a => a.SiteGroupKey, slaTopK),
            Sla: BuildSla(rows, now));
    }

    /// <summary>
    /// One bucket per hour or day from the first alert's bucket to the last one's, empty buckets
    /// included, so the trend has no gaps.
    /// </summary>
    private static IReadOnlyList<AlertStatsBucket> BuildBuckets(
        List<(AlertInboxItem Alert, DateTimeOffset At)> dated,
        DateTimeOffset? start,
        DateTimeOffset? end,
        AlertStatsBucketGranularity granularity)
    {
        if (start is null || end is null)
        {
            return Array.Empty<AlertStatsBucket>();
        }

        var step = granularity == AlertStatsBucketGranularity.Day ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1);
        var byBucket = dated.ToLookup(d => Floor(d.At, granularity), d => d.Alert);
        var buckets = new List<AlertStatsBucket>();
        for (var bucket = Floor(start.Value, granularity); bucket <= end.Value; bucket += step)
        {
            var inBucket = byBucket[bucket].ToList();
            var critical = inBucket.Count(a => NormalizeSeverity(a.Severity) == "critical");
            var high = inBucket.Count(a => NormalizeSeverity(a.Severity) == "high");
            var warning = inBucket.Count(a => NormalizeSeverity(a.Severity) == "warning");
            buckets.Add(new AlertStatsBucket(bucket, inBucket.Count, critical, high, warning,
                inBucket.Count - critical - high - warning));
        }
        return buckets;
    }

    private static DateTimeOffset Floor(DateTimeOffset at, AlertStatsBucketGranularity granularity)
    {
        var utc = at.UtcDateTime;
        return granularity == AlertStatsBucketGranularity.Day
            ? new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero)
            : new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero);
    }

    /// <summary>Severity keys ignore case and surrounding space; a blank one reads "unknown".</summary>
    private static string NormalizeSeverity(string? severity) =>
        string.IsNullOrWhiteSpace(severity) ? "unknown" : severity.Trim().ToLowerInvariant();

    private static IReadOnlyList<AlertGroupCount> TopGroups(
        List<AlertInboxItem> rows, Func<AlertInboxItem, string> key, int topK) =>
        rows.GroupBy(key)
            .Select(g => new AlertGroupCount(g.Key, g.Count()))
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.GroupKey, StringComparer.Ordinal)
            .Take(Math.Max(0, topK))
            .ToList();

    /// <summary>
    /// Each alert is judged by <see cref="AlertSla.Evaluate"/> at its triage priority: Met and
    /// Missed are resolved alerts that can be evaluated (Missed is a breach), Ok / AtRisk /
    /// Breached are open ones (Breached is overdue), Unknown has no usable creation time. A
    /// resolved alert without an acknowledgement time (Done) has no budget and is not counted.
    /// </summary>
    private static AlertSlaBreachSummary BuildSla(List<AlertInboxItem> rows, DateTimeOffset now)
    {
        int resolvedEvaluated = 0, resolvedBreached = 0, openEvaluated = 0, openOverdue = 0, unknown = 0;
        foreach (var alert in rows)
        {
            var state = AlertSla.Evaluate(alert.CreatedAt, alert.Acknowledged, alert.Cleared,
                alert.AcknowledgedAt, alert.TriagePriority, now).State;
            switch (state)
            {
                case AlertSlaState.Met:
                    resolvedEvaluated++;
                    break;
                case AlertSlaState.Missed:
                    resolvedEvaluated++;
                    resolvedBreached++;
                    break;
                case AlertSlaState.Ok:
                case AlertSlaState.AtRisk:
                    openEvaluated++;
                    break;
                case AlertSlaState.Breached:
                    openEvaluated++;
                    openOverdue++;
                    break;
                case AlertSlaState.Unknown:
                    unknown++;
                    break;
            }
        }
        return new AlertSlaBreachSummary(resolvedEvaluated, resolvedBreached, openEvaluated, openOverdue, unknown);
    }
}

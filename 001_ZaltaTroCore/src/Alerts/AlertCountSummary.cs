using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Alerts;

public record AlertCountSummary(
    int Total,
    int Critical,
    int High,
    int Warning,
    int Unacknowledged,
    AlertCountBasis Basis)
{
    public const string FaultSource = "fault";

    public static AlertCountSummary From(
        AlarmStats? faultAlarmStats,
        IEnumerable<AlertInboxItem>? loadedAlerts = null)
    {
        // Resolve once, not per counted value: for a List or an array
        // this reads the in-memory collection instead of re-walking it,
        // while a lazy query still resolves only once.
        var alerts = loadedAlerts as IReadOnlyList<AlertInboxItem>
            ?? loadedAlerts?.ToList()
            ?? [];

        // High and Warning always come from the loaded rows, including fault rows, on both paths.
        var loadedHigh = CountSeverity(alerts, "high");
        var loadedWarning = CountSeverity(alerts, "warning");

        // Collapsed faults are reported via alarm_stats.collapsed_*.
        // Layer those server totals on top of the loaded non-fault rows.
        if (faultAlarmStats?.HasCollapsed == true)
        {
            // Loaded fault rows are left out here because the collapsed server totals already
            // cover them; counting both would count faults twice.
            var loadedNonFault = alerts
                .Where(a => !IsFaultSource(a))
                .ToList();

            // Example: CollapsedActive 7 plus 3 loaded non-fault rows gives a Total of 10,
            // whatever the number of fault rows that were loaded.
            return new AlertCountSummary(
                Total: faultAlarmStats.CollapsedActive + loadedNonFault.Count,
                Critical: faultAlarmStats.CollapsedCritical + CountSeverity(loadedNonFault, "critical"),
                High: loadedHigh,
                Warning: loadedWarning,
                Unacknowledged: faultAlarmStats.CollapsedUnacknowledged + CountUnacknowledged(loadedNonFault),
                Basis: AlertCountBasis.ServerAggregate);
        }

        // Common path: no collapsed fault stats, fall back to the
        // single-sum client counts.
        return new AlertCountSummary(
            Total: alerts.Count,
            Critical: CountSeverity(alerts, "critical"),
            High: loadedHigh,
            Warning: loadedWarning,
            Unacknowledged: CountUnacknowledged(alerts),
            Basis: AlertCountBasis.ClientRows);
    }

    public static int CountUnacknowledged(IEnumerable<AlertInboxItem> alerts) =>
        alerts.Count(a => !a.Acknowledged);

    /// <summary>
    /// Matching ignores case, so "HIGH" and "high" count the same; a null severity never matches.
    /// </summary>
    private static int CountSeverity(IEnumerable<AlertInboxItem> alerts, string severity) =>
        alerts.Count(a => string.Equals(a.Severity, severity, StringComparison.OrdinalIgnoreCase));

    private static bool IsFaultSource(AlertInboxItem alert) =>
        string.Equals(alert.Source, FaultSource, StringComparison.OrdinalIgnoreCase);
}

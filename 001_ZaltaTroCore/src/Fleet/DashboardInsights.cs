/*
 * Turns a dashboard summary, optional baseline data and per-entry fiber readings into one
 * DashboardInsights record. Build derives an online percent and an alarm pressure from device and
 * alarm counts, blends them into a 0–100 health score, and ranks fiber alerts using the
 * SeverityFor thresholds on received power.
 */
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fiber;

namespace ZaltaTro.Core.Fleet;

public sealed record DashboardFiberAlert(string Label, string Severity, double? RxPower, string? Diagnosis);

public sealed record DashboardInsights(
    int HealthScore,
    int OnlinePercent,
    int AlarmPressure,
    bool HasBaseline,
    int BaselineDeviceCount,
    int? BaselineDeviationCount,
    string BaselineHealthStatus,
    IReadOnlyList<DashboardFiberAlert> FiberAlerts,
    int FiberWarningCount,
    int FiberCriticalCount)
{
    /// <summary>
    /// A zeroed record whose "-" baseline status matches what Build uses when no baseline report is
    /// given.
    /// </summary>
    public static DashboardInsights Empty() =>
        new(0, 0, 0, false, 0, null, "-", [], 0, 0);
}

public static class DashboardInsightsBuilder
{
    public static DashboardInsights Build(
        DashboardSummary summary,
        BaselineReport? baselineReport,
        BaselineDeviation? baselineDeviation,
        IReadOnlyList<FiberHealthEntry> fiberEntries)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(fiberEntries);

        var total = Math.Max(0, summary.Devices.Total);
        var onlinePercent = total == 0
            ? 0
            : (int)Math.Round(summary.Devices.Online * 100.0 / total, MidpointRounding.AwayFromZero);
        // With no devices, each active alarm adds 15 points, capped at 100; otherwise it is alarms
        // per device as a percent, also capped. For example, 3 alarms on 20 devices gives 15.
        var alarmPressure = total == 0
            ? Math.Min(100, summary.Alarms.Active * 15)
            : Math.Min(100, (int)Math.Round(summary.Alarms.Active * 100.0 / total));
        // Online share weighs 75% and inverse alarm pressure 25%; for example, 90% online with
        // pressure 15 gives round(67.5 + 21.25) = 89.
        var health = Math.Clamp(
            (int)Math.Round((onlinePercent * 0.75) + ((100 - alarmPressure) * 0.25)),
            0,
            100);

        // Keeps warning and critical entries only, critical first, then the weakest RxPower first.
        // At most five are listed, while the counts below cover every entry.
        var fiberAlerts = fiberEntries
            .Select(entry => new DashboardFiberAlert(
                entry.Name ?? entry.Ip ?? entry.Mac ?? $"ONU #{entry.Id}",
                SeverityFor(entry.RxPower),
                entry.RxPower,
                entry.Diagnosis))
            .Where(alert => alert.Severity != "ok")
            .OrderByDescending(alert => alert.Severity == "critical")
            .ThenBy(alert => alert.RxPower ?? double.MaxValue)
            .Take(5)
            .ToList();

        return new DashboardInsights(
            health,
            onlinePercent,
            alarmPressure,
            baselineReport is not null,
            baselineReport?.TotalDevices ?? 0,
            baselineDeviation?.DeviationCount,
            baselineReport?.HealthStatus ?? "-",
            fiberAlerts,
            fiberEntries.Count(entry => SeverityFor(entry.RxPower) == "warning"),
            fiberEntries.Count(entry => SeverityFor(entry.RxPower) == "critical"));
    }

    /// <summary>
    /// At -25 or below is critical, at -15 or below is warning, so -20 is a warning; a missing
    /// reading counts as ok.
    /// </summary>
    public static string SeverityFor(double? rxPower)
    {
        if (rxPower is null)
            return "ok";
        if (rxPower <= -25)
            return "critical";
        if (rxPower <= -15)
            return "warning";
        return "ok";
    }
}

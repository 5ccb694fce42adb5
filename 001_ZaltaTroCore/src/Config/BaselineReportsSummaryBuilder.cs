namespace ZaltaTro.Core.Config;

/// <summary>
/// Fleet-wide aggregation stats computed from the report history.
/// TotalReports is the number of reports, AvgHealth is the average over
/// reports WITH a non-null health score.
/// </summary>
public sealed record BaselineReportsSummaryStats(
    int     TotalReports,
    int     TotalDevices,
    double? AvgHealth
);

public static class BaselineReportsSummaryBuilder
{
    /// <summary>
    /// Aggregate a slice of <see cref="BaselineReportSummary"/> into the dashboard
    /// stat-card payload. AvgHealth is null when no row in the input has a
    /// non-null health score.
    /// </summary>
    public static BaselineReportsSummaryStats Build(
        IReadOnlyList<BaselineReportSummary> reports)
    {
        // An empty list is valid and yields zero reports, zero devices and null AvgHealth.
        ArgumentNullException.ThrowIfNull(reports);

        // Each report's device_count is already the per-report row count.
        // Sum them for the fleet-wide device total.
        var totalDevices = reports.Sum(r => r.DeviceCount);

        // Reports without a score are dropped, so {80, null, 60} averages to 70, not 46.7.
        var healthValues = reports
            .Where(r => r.HealthScore.HasValue)
            .Select(r => r.HealthScore!.Value)
            .ToList();

        // Average throws on an empty sequence, so the count check is what lets an all-null or
        // empty input yield null.
        double? avgHealth = healthValues.Count > 0 ? healthValues.Average() : null;

        // TotalReports still counts reports lacking a health score.
        return new BaselineReportsSummaryStats(
            TotalReports: reports.Count,
            TotalDevices: totalDevices,
            AvgHealth:    avgHealth
        );
    }
}

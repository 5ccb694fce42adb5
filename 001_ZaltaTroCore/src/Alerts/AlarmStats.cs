namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Alarm counts from <c>GET /api/fault/alarms/stats</c>: the raw per-alarm counts, and the
/// collapsed (incident-grouped) counts, which are <see cref="AlertKpi.Absent"/> when the Hub
/// predates the grouping.
/// </summary>
public record AlarmStats(
    int Active,
    int Critical,
    int Unacknowledged,
    int CollapsedActive = AlertKpi.Absent,
    int CollapsedCritical = AlertKpi.Absent,
    int CollapsedUnacknowledged = AlertKpi.Absent)
{
    /// <summary>
    /// True when the Hub supplied all three grouped counts, so they can stand in for the raw ones.
    /// </summary>
    public bool HasCollapsed =>
        CollapsedActive != AlertKpi.Absent
        && CollapsedCritical != AlertKpi.Absent
        && CollapsedUnacknowledged != AlertKpi.Absent;
}

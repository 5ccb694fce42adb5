namespace ZaltaTro.Core.Alerts;

/// <summary>
/// SLA breach summary: evaluated and breached resolved alerts, evaluated and overdue
/// open alerts, and alerts whose timestamps could not be evaluated.
/// </summary>
public record AlertSlaBreachSummary(
    int ResolvedEvaluated,
    int ResolvedBreached,
    int OpenEvaluated,
    int OpenOverdue,
    int UnknownTimestamp)
{
    /// <summary>
    /// Zero evaluated gives 0 rather than dividing by zero; e.g. 3 breached of 7 evaluated gives
    /// 42.9.
    /// </summary>
    public double ResolvedBreachRatePercent => ResolvedEvaluated == 0
        ? 0
        : System.Math.Round(100.0 * ResolvedBreached / ResolvedEvaluated, 1);
}

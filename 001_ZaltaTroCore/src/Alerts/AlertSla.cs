using System.Globalization;

namespace ZaltaTro.Core.Alerts;

/// <summary>Result of an SLA evaluation.</summary>
/// <param name="State">The evaluated SLA state.</param>
/// <param name="TargetMinutes">The SLA target for the priority.</param>
/// <param name="ElapsedMinutes">Minutes elapsed since creation, or until acknowledgement.</param>
/// <param name="RemainingMinutes">Minutes left until the target (negative once breached).</param>
public record AlertSlaResult(AlertSlaState State, int TargetMinutes, int ElapsedMinutes, int RemainingMinutes);

/// <summary>
/// Computes the triage SLA state of an alert from its creation time, priority and whether it
/// has been acknowledged. The SLA clock is derived live on each evaluation.
/// </summary>
public static class AlertSla
{
    /// <summary>Fraction of the target elapsed at which an open alert turns amber.</summary>
    private const double AtRiskFraction = 0.75;

    /// <summary>Minutes of acknowledgement budget per triage priority.</summary>
    public static int TargetMinutes(string? priority)
        => AlertTriagePriority.Normalize(priority) switch
        {
            "urgent" => 15,
            "high" => 60,
            "low" => 1440,
            _ => 240,
        };

    /// <summary>
    /// Succeeds only for a parseable timestamp in year 2000 or later; a string without an offset is
    /// read as UTC.
    /// </summary>
    private static bool TryParse(string? raw, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
        {
            return false;
        }
        // Sanity: pre-NTP device clocks can read as 1970/1980 — treat those as unknown
        // rather than inventing a multi-decade "remaining" time.
        return value.Year >= 2000;
    }

    /// <param name="createdAt">Alert creation time (ISO-8601, UTC).</param>
    /// <param name="acknowledged">Whether the alert is acknowledged.</param>
    /// <param name="cleared">Whether the alert has cleared.</param>
    /// <param name="acknowledgedAt">Acknowledgement time, if known.</param>
    /// <param name="priority">Triage priority (Low/Normal/High/Urgent).</param>
    /// <param name="now">Evaluation instant (injectable for testing).</param>
    public static AlertSlaResult Evaluate(
        string? createdAt,
        bool acknowledged,
        bool cleared,
        string? acknowledgedAt,
        string? priority,
        DateTimeOffset now)
    {
        // The target is worked out first so even the Unknown result reports the priority's full
        // budget as remaining.
        var target = TargetMinutes(priority);
        if (!TryParse(createdAt, out var created))
        {
            // No trustworthy clock to anchor the SLA — say so rather than guess.
            return new AlertSlaResult(AlertSlaState.Unknown, target, 0, target);
        }

        // Once acknowledged or cleared, the live clock stops; only the acknowledgement moment can
        // be judged against the budget.
        if (acknowledged || cleared)
        {
            // Met if acknowledged within budget, otherwise Missed.
            if (acknowledged && TryParse(acknowledgedAt, out var ackAt))
            {
                // Clamped at 0 so an acknowledgement stamped before creation (clock skew) counts
                // as instant rather than negative.
                var ackElapsed = Math.Max(0, (int)(ackAt - created).TotalMinutes);
                // Acknowledging exactly on the target still counts as Met; e.g. high priority
                // acked at 60 minutes is Met, at 61 it is Missed with -1 remaining.
                var metTarget = ackElapsed <= target;
                return new AlertSlaResult(
                    metTarget ? AlertSlaState.Met : AlertSlaState.Missed,
                    target,
                    ackElapsed,
                    target - ackElapsed);
            }
            // Resolved without an acknowledgement timestamp (e.g. cleared alerts) — no budget
            // to assess.
            return new AlertSlaResult(AlertSlaState.Done, target, 0, target);
        }

        // Whole minutes, truncated; a creation time in the future is clamped to 0 elapsed.
        var elapsed = Math.Max(0, (int)(now - created).TotalMinutes);
        // Breached from the target minute onward, so RemainingMinutes is 0 or negative here.
        if (elapsed >= target)
        {
            return new AlertSlaResult(AlertSlaState.Breached, target, elapsed, target - elapsed);
        }
        // Amber from 75% of the target; e.g. normal priority (240) turns AtRisk at 180 minutes,
        // urgent (15) at 12 minutes after 11.25 is reached.
        var state = elapsed >= target * AtRiskFraction ? AlertSlaState.AtRisk : AlertSlaState.Ok;
        return new AlertSlaResult(state, target, elapsed, target - elapsed);
    }

    /// <summary>
    /// Compact human-readable span: <c>42m</c>, <c>1h 6m</c>, <c>3h</c>, <c>2d 4h</c>.
    /// </summary>
    private static string Span(int minutes)
    {
        // The sign is dropped because Describe supplies its own "left" or "+" wording; e.g. -66
        // renders as "1h 6m".
        minutes = Math.Abs(minutes);
        if (minutes < 60)
        {
            return $"{minutes}m";
        }
        var hours = minutes / 60;
        var m = minutes % 60;
        if (hours < 24)
        {
            return m == 0 ? $"{hours}h" : $"{hours}h {m}m";
        }
        // From a day upward minutes are dropped; e.g. 3125 minutes is 52 hours, shown as "2d 4h".
        return $"{hours / 24}d {hours % 24}h";
    }

    /// <summary>Long-form description of an SLA result, e.g. "At risk, 12m left".</summary>
    public static string Describe(AlertSlaResult r) => r.State switch
    {
        AlertSlaState.Ok => $"OK, {Span(r.RemainingMinutes)} left",
        AlertSlaState.AtRisk => $"At risk, {Span(r.RemainingMinutes)} left",
        AlertSlaState.Breached => $"Breached +{Span(r.RemainingMinutes)}",
        AlertSlaState.Met => "Met",
        AlertSlaState.Missed => $"Missed +{Span(r.RemainingMinutes)}",
        AlertSlaState.Done => "Done",
        _ => "—",
    };
}

using System.Text.Json;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Alerts;

/// <summary>Paged alert inbox: the alerts of one page and the total count.</summary>
public record AlertInboxResult(IReadOnlyList<AlertInboxItem> Alerts, int Total);

/// <summary>
/// Outcome of an alert action; Message carries the text to show whether or not Success is set.
/// </summary>
public record AlertActionResult(bool Success, string Message);

/// <summary>
/// Carries the HTTP status code alongside the message so callers can branch on the code rather than
/// parse the text.
/// </summary>
public class AlertInboxException : Exception
{
    public AlertInboxException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}

/// <summary>
/// Alert KPI picks, when the Hub supplied them: the collapsed (incident-grouped) count,
/// falling back to the raw per-alarm count while the grouped fields are absent (a Hub that
/// predates the grouping). <c>-1</c> (absent) falls through; a genuine collapsed <c>0</c>
/// wins. Falls back to the supplied local count when no server stats were parsed at all
/// (offline, or a Hub without <c>/api/alarms/stats</c>).
/// </summary>
public static class AlertKpi
{
    /// <summary>Sentinel for a grouped count the Hub did not supply.</summary>
    public const int Absent = -1;

    public static int Prefer(int collapsed, int raw)
    {
        // -1 is the "Hub had no grouping" sentinel, not a real count —
        // a genuine collapsed 0 ("nothing open") wins. When there is no raw count either,
        // report 0 rather than the sentinel.
        if (collapsed < 0)
        {
            // A negative raw count is also treated as missing and reported as 0, so the sentinel
            // never reaches the UI; e.g. (-1, 7) gives 7, (0, 7) gives 0.
            return raw < 0 ? 0 : raw;
        }
        return collapsed;
    }

    /// <summary>Hub unacknowledged-alarms KPI, else the caller's local cached count.</summary>
    public static int Unacknowledged(AlarmStats? stats, int localFallbackCount)
        => stats is null ? localFallbackCount : Prefer(stats.CollapsedUnacknowledged, stats.Unacknowledged);

    /// <summary>Hub critical-alarms KPI, else the caller's local cached count.</summary>
    public static int Critical(AlarmStats? stats, int localFallbackCount)
        => stats is null ? localFallbackCount : Prefer(stats.CollapsedCritical, stats.Critical);

    /// <summary>Hub active-alarms KPI, else the caller's local cached count.</summary>
    public static int Active(AlarmStats? stats, int localFallbackCount)
        => stats is null ? localFallbackCount : Prefer(stats.CollapsedActive, stats.Active);

    /// <summary>
    /// Parse <c>GET /api/alarms/stats</c> — tolerates the absent grouped fields of a Hub that
    /// predates the grouping (they parse as <c>-1</c>). Returns null for an unparseable or
    /// field-light body, which callers treat as "server stats unavailable".
    /// </summary>
    public static AlarmStats? ParseAlarmStats(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // A JSON array or scalar body parses without error but has no fields to read, so it
            // counts as unavailable.
            if (r.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var active = RequiredInt(r, "active");
            var critical = RequiredInt(r, "critical");
            var unacknowledged = RequiredInt(r, "unacknowledged");
            // All three raw counts are required; a body missing any of them yields null, so the
            // caller falls back to local counts instead of showing partial stats.
            if (active is null || critical is null || unacknowledged is null)
            {
                return null;
            }
            // The grouped fields are optional and come through as Absent (-1) when missing, which
            // Prefer then skips.
            return new AlarmStats(
                active.Value,
                critical.Value,
                unacknowledged.Value,
                OptionalInt(r, "collapsed_active"),
                OptionalInt(r, "collapsed_critical"),
                OptionalInt(r, "collapsed_unacknowledged"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in Int32; a numeric string like "5", a fraction, or an
    /// out-of-range value counts as missing.
    /// </summary>
    internal static int? RequiredInt(JsonElement r, string name)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)
            ? v
            : null;

    /// <summary>
    /// Same rules as RequiredInt, but a missing or unusable value becomes Absent instead of null.
    /// </summary>
    internal static int OptionalInt(JsonElement r, string name)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)
            ? v
            : Absent;
}

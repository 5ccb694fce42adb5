namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// One self-healing event row.
/// </summary>
public record HealingEvent(
    int Id,
    string Ts,
    string? DeviceName,
    string? DeviceIp,
    int? DeviceId,
    string? SwitchName,
    string? SwitchIp,
    int? SwitchId,
    int? Port,
    string TriggerType,
    string Action,
    string Result,
    string? Details,
    double? DurationSec)
{
    /// <summary>
    /// Human-readable timestamp for the log row, in this machine's local time.
    /// Falls back to the raw wire text when it won't parse, or to an empty string when there is none.
    /// </summary>
    public string TsDisplay =>
        DateTimeOffset.TryParse(Ts, out var parsed) ? parsed.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : Ts ?? "";
}

/// <summary>
/// What one page of healing log events returned. A successful but empty read is not an error;
/// a failed read carries `Success == false` and an `ErrorMessage` so it is never shown as "no events".
/// `Events` holds the page's rows exactly as they were received.
/// </summary>
public record HealingLogsResult(IReadOnlyList<HealingEvent> Events, bool Success, string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed result with no rows, so callers must check Success before reading an empty
    /// Events list as a quiet log. The message is required here, which keeps every failure from
    /// this factory paired with text to show.
    /// </summary>
    public static HealingLogsResult Empty(string errorMessage) => new(Array.Empty<HealingEvent>(), false, errorMessage);
}

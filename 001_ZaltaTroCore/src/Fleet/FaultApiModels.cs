using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Result of the per-agent SNMP trap list. Errors flow back via
/// <see cref="ErrorMessage"/> rather than exceptions – callers (UI)
/// surface friendly messages.
/// </summary>
public record TrapsResult(
    IReadOnlyList<TrapEntry> Traps,
    int Total,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Empty is a failure result, not a successful zero-row one: Success is always false here, so
    /// an agent with no traps must be built through the constructor with Success = true.
    /// </summary>
    public static TrapsResult Empty(string? errorMessage) =>
        new(Array.Empty<TrapEntry>(), 0, false, errorMessage);
}

/// <summary>Trap counters returned by an agent.</summary>
public record TrapStats(
    int Total,
    int Unacknowledged,
    int Critical,
    int Last24h,
    int Last7d,
    bool Success = true,
    string? ErrorMessage = null)
{
    public static TrapStats Empty(string? errorMessage) =>
        new(0, 0, 0, 0, 0, false, errorMessage);
}

/// <summary>
/// Best-effort extractor that turns a raw trap's <c>varbinds_json</c>
/// payload into a one-line summary for list views. Prefers a
/// <c>"name"</c> property and falls back to the SNMP community, or
/// <c>"-"</c> when neither is present.
/// </summary>
public static class TrapVarbindSummary
{
    /// <summary>
    /// Never throws on bad input and never returns null or empty; every miss, whether null, blank,
    /// non-object JSON, malformed JSON or absent fields, yields "-".
    /// </summary>
    public static string Describe(string? varbindsJson)
    {
        if (string.IsNullOrWhiteSpace(varbindsJson))
        {
            return "-";
        }

        try
        {
            using var doc = JsonDocument.Parse(varbindsJson);
            var root = doc.RootElement;
            // A JSON array or scalar root parses without error but has no properties to read, so
            // it is treated like absent data.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return "-";
            }

            // Prefer a resolved name over the raw community string when present.
            if (root.TryGetProperty("name", out var nameProp) &&
                nameProp.ValueKind == JsonValueKind.String)
            {
                var name = nameProp.GetString();
                // An empty "name" string falls through to community rather than producing a blank
                // list cell.
                if (!string.IsNullOrEmpty(name))
                {
                    return name!;
                }
            }

            if (root.TryGetProperty("community", out var community) &&
                community.ValueKind == JsonValueKind.String)
            {
                var value = community.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    return value!;
                }
            }

            return "-";
        }
        catch (JsonException)
        {
            return "-";
        }
    }
}

/// <summary>
/// Syslog row returned by an agent. Facility, severity and severity name
/// are optional.
/// </summary>
public record SyslogEntry(
    int Id,
    int DeviceId,
    string SourceIp,
    int? Facility,
    int? Severity,
    string? SeverityName,
    string? Hostname,
    string? AppName,
    string? Message,
    string CreatedAt);

/// <summary>
/// Result of the per-agent syslog query. Same error-flag pattern as
/// <see cref="TrapsResult"/> – the UI distinguishes “agent has 0 rows”
/// from “agent unreachable” via <see cref="Success"/>.
/// </summary>
public record SyslogResult(
    IReadOnlyList<SyslogEntry> Entries,
    int Total,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Like TrapsResult.Empty, this always marks the result as failed, so the UI shows it as
    /// unreachable rather than as an empty log.
    /// </summary>
    public static SyslogResult Empty(string? errorMessage) =>
        new(Array.Empty<SyslogEntry>(), 0, false, errorMessage);
}

/// <summary>
/// Generic success/failure envelope returned by acknowledge / delete /
/// retention actions.
/// </summary>
public record FaultActionResult(
    bool Success,
    string? ErrorMessage = null)
{
    public static FaultActionResult Ok() => new(true);
    public static FaultActionResult Fail(string errorMessage) =>
        new(false, errorMessage);
}

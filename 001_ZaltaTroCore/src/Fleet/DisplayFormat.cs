using System.Globalization;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Maps the raw <c>status</c> / <c>last_seen</c> / <c>owner_email</c> tokens to UI
/// strings: a status capitalized for display, a relative time ("5 minutes ago"), and
/// the email local part. Missing values render as <see cref="None"/>.
/// </summary>
public static class DisplayFormat
{
    /// <summary>
    /// The universal "no value" placeholder: an em-dash for a missing status / owner /
    /// last-seen.
    /// </summary>
    public const string None = "\u2014";

    /// <summary>Capitalize the status token's first letter for display; "—" when null/empty.</summary>
    public static string StatusLabel(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return None;
        // Invariant culture keeps casing stable across locales; the remainder is left as sent.
        var first = char.ToUpper(status[0], CultureInfo.InvariantCulture);
        return first + status[1..];
    }

    /// <summary>
    /// Maps the API's stored <c>status</c> token (<c>"online"</c> / <c>"offline"</c>
    /// / <c>"broken"</c>) to the resource key that translates it for display. Returns
    /// <c>null</c> for any other token, and callers fall back to
    /// <see cref="StatusLabel"/>'s capitalized token.
    /// </summary>
    public static string? StatusLocaleKey(string? status) => (status ?? string.Empty)
        .Trim().ToLowerInvariant() switch
    {
        "online" => "deviceListTab.statusOnline",
        "offline" => "deviceListTab.statusOffline",
        "broken" => "deviceListTab.statusBroken",
        _ => null,
    };

    /// <summary>
    /// ISO timestamp → "N units ago" for past, "just now" for at most one second /
    /// a future value (clock skew), <see cref="None"/> for a missing value, and the
    /// raw token when it does not parse (never crash).
    /// </summary>
    public static string RelativeTime(string? timestamp, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(timestamp))
            return None;
        // Strings without an offset are read as UTC, and results are normalized to UTC.
        if (!DateTimeOffset.TryParse(
                timestamp,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var seen))
            return timestamp;

        // Future timestamps clamp to 0. Example: 90 s gives "1 minute ago", 7200 s "2 hours ago";
        // 1 s still reads "just now".
        var seconds = Math.Max(0L, (long)Math.Round((now - seen).TotalSeconds));
        if (seconds < 60)
            return seconds > 1 ? $"{seconds} seconds ago" : "just now";
        // Integer division floors, so 119 s is "1 minute ago".
        if (seconds < 3_600)
            return Ago(seconds / 60, "minute");
        if (seconds < 86_400)
            return Ago(seconds / 3_600, "hour");
        return Ago(seconds / 86_400, "day");
    }

    /// <summary>Relative time against the current local clock.</summary>
    public static string RelativeTime(string? timestamp)
        => RelativeTime(timestamp, DateTimeOffset.Now);

    // Invariant English pluralization ("N unit(s) ago").
    private static string Ago(long count, string unit) =>
        count == 1 ? $"1 {unit} ago" : $"{count} {unit}s ago";

    /// <summary>
    /// The email local part (text before '@'), else the whole value.
    /// Null/empty → <see cref="None"/>.
    /// </summary>
    public static string OwnerName(string? ownerEmail)
    {
        if (string.IsNullOrWhiteSpace(ownerEmail))
            return None;
        var at = ownerEmail.IndexOf('@');
        // An '@' at index 0 or no '@' returns the whole value rather than an empty name.
        return at > 0 ? ownerEmail[..at] : ownerEmail;
    }
}

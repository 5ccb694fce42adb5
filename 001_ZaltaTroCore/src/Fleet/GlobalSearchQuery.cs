namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Shared minimum-length guard for the fleet-wide device-name search box.
/// Queries shorter than this match nearly every device on a large fleet, so the
/// search is left untouched until the trimmed query reaches this length.
/// </summary>
public static class GlobalSearchQuery
{
    public const int MinimumLength = 2;

    /// <summary>
    /// Trims the raw box text and applies the minimum-length guard:
    /// <c>null</c> when the trimmed query is shorter than
    /// <see cref="MinimumLength"/> (the caller treats that as "show nothing"),
    /// otherwise the trimmed query. An empty query (box cleared) is
    /// <c>null</c> too.
    /// </summary>
    public static string? Normalize(string? query)
    {
        var trimmed = query?.Trim();
        // Whitespace-only and one-character queries both give null. Example: " a " trims to "a",
        // length 1, so null.
        return trimmed is { Length: >= MinimumLength } ? trimmed : null;
    }
}

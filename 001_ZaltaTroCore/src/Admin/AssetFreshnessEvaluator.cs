namespace ZaltaTro.Core.Admin;

/// <summary>Pure asset-inventory trust/freshness classification -- no I/O, no
/// HTTP, no clock of its own (the caller supplies "now").</summary>
public static class AssetFreshnessEvaluator
{
    /// <summary>Default "trusted" window: a device seen within this long of
    /// "now" is <see cref="AssetFreshness.Trusted"/>; anything older is
    /// <see cref="AssetFreshness.Stale"/>. A caller that wants a different
    /// window passes its own value.</summary>
    public static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromHours(1);

    /// <summary>Classifies one asset's <paramref name="lastSeen"/> timestamp
    /// against <paramref name="utcNow"/>. A missing/unparseable/future-dated
    /// (beyond a small clock-skew tolerance) timestamp is
    /// <see cref="AssetFreshness.Unknown"/>.</summary>
    public static AssetFreshness Evaluate(string? lastSeen, DateTime utcNow, TimeSpan? staleAfter = null)
    {
        if (string.IsNullOrWhiteSpace(lastSeen))
        {
            return AssetFreshness.Unknown;
        }

        if (!TryParseUtc(lastSeen, out var seenUtc))
        {
            // Unparseable timestamp -- can't honestly call it fresh or stale.
            return AssetFreshness.Unknown;
        }

        // A few minutes of clock skew tolerance between this client and the
        // server -- anything further ahead of now is a bad timestamp.
        var age = utcNow - seenUtc;
        // Up to 5 minutes ahead is accepted as skew. With now 12:00, a last-seen of 12:04 gives
        // age -4 min and counts as Trusted; 12:06 gives -6 min and is Unknown.
        if (age < TimeSpan.FromMinutes(-5))
        {
            return AssetFreshness.Unknown;
        }

        var window = staleAfter ?? DefaultStaleAfter;
        // The boundary is inclusive: with the default 1 hour, exactly 60 minutes old is still
        // Trusted and 61 minutes is Stale.
        return age <= window ? AssetFreshness.Trusted : AssetFreshness.Stale;
    }

    /// <summary>A short human-readable phrase for why an asset got its
    /// freshness verdict.</summary>
    public static string Describe(string? lastSeen, DateTime utcNow, TimeSpan? staleAfter = null)
    {
        var verdict = Evaluate(lastSeen, utcNow, staleAfter);
        if (verdict == AssetFreshness.Unknown)
        {
            return string.IsNullOrWhiteSpace(lastSeen)
                ? "the inventory has no last-seen time for it"
                : $"its last-seen time could not be read (\"{lastSeen}\")";
        }

        // The result is ignored because Evaluate already proved lastSeen parses once the verdict
        // is not Unknown.
        TryParseUtc(lastSeen, out var seenUtc);
        var age = utcNow - seenUtc;
        // Each unit is truncated. For example, 1 day 23 hours shows "1 day(s)" and 119 minutes
        // shows "1 hour(s)".
        string agePhrase = age.TotalDays >= 1 ? $"{(int)age.TotalDays} day(s)"
            : age.TotalHours >= 1 ? $"{(int)age.TotalHours} hour(s)"
            : $"{Math.Max(0, (int)age.TotalMinutes)} minute(s)";

        return verdict == AssetFreshness.Stale ? $"it has not been seen for {agePhrase}" : $"it was last seen {agePhrase} ago";
    }

    private static bool TryParseUtc(string value, out DateTime utc)
    {
        // Normalized to UTC; a value without an offset is taken as UTC.
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            utc = parsed;
            return true;
        }
        utc = default;
        return false;
    }
}

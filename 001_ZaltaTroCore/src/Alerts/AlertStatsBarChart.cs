namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Pure text bar rendering for the stats trend chart.
/// </summary>
public static class AlertStatsBarChart
{
    /// <summary>
    /// Filled cells (<c>█</c>) in proportion to <paramref name="value"/> / <paramref name="max"/>,
    /// followed by empty cells (<c>░</c>), exactly <paramref name="width"/> characters total. A
    /// zero or negative <paramref name="value"/>, or a <paramref name="max"/> that is zero or
    /// negative, yields an entirely empty bar; a <paramref name="value"/> of at least
    /// <paramref name="max"/> yields an entirely full one (clamped to at most
    /// <paramref name="width"/> filled cells — never overflowed). The caller owns the color;
    /// this is uncolored plain text.
    /// </summary>
    /// <param name="value">Raw, uncapped count for one slice.</param>
    /// <param name="max">The row maximum (daily total max, or severity count max).</param>
    /// <param name="width">Cell count; defaults to 20.</param>
    public static string Bar(int value, int max, int width = 20)
    {
        // A non-positive width is checked before anything else, so it gives an empty string even
        // for valid counts.
        if (width <= 0)
        {
            return string.Empty;
        }
        if (max <= 0 || value <= 0)
        {
            return new string('░', width);
        }

        // Rounded to nearest; e.g. value 3 of max 8 at width 20 is 7.5, which rounds to 8 (ToEven)
        // filled cells.
        var filled = (int)Math.Round((double)width * value / max);
        // Clamping keeps a value above max from producing more than width filled cells or a
        // negative empty count.
        filled = Math.Clamp(filled, 0, width);
        return new string('█', filled) + new string('░', width - filled);
    }
}

namespace ZaltaTro.Core.Config;

/// <summary>
/// Per-device deviation summary inside a calibration report.
/// Only the aggregate counts are exposed here; per-port diffs are not
/// carried over.
/// </summary>
public record BaselineDeviation(
    int  DeviationCount,
    int  Disappeared,
    int  Degraded,
    int  Added,
    bool PoeChanged
)
{
    /// <summary>
    /// Returns a fresh all-zero instance with PoeChanged false on each call; records compare by
    /// value, so it equals any other zeroed deviation.
    /// </summary>
    public static BaselineDeviation Empty() => new(0, 0, 0, 0, false);
}

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Result of <c>show ont-ranging</c>.
/// </summary>
public record PonRangeResult(IReadOnlyList<PonRangePort> Ports);

/// <summary>
/// Ranging information for a single PON port.
/// </summary>
public record PonRangePort(
    string Port,
    int? MinDistanceKm,
    int? MaxDistanceKm,
    bool Available,
    string? RawCliOutput);

/// <summary>
/// Per-ONU aggregate traffic statistics.
/// Source: <c>show ont aggregate-stats all</c>.
/// </summary>
public record OnuTrafficStatsResult(
    IReadOnlyList<OnuTrafficStat> OnuStats,
    bool IsFallback,
    string? FallbackReason);

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Pojedynczy wpis historii ruchu. Ts = znacznik czasu jako string,
/// PortsRaw = surowy string z wartosciami per-port.
/// </summary>
public record TrafficHistoryEntry(string Ts, string PortsRaw);

/// <summary>
/// Wynik pobrania historii ruchu z urzadzenia.
/// Przy Success=false ErrorMessage zawiera powod, a History jest puste.
/// </summary>
public record TrafficHistoryResult(
    IReadOnlyList<TrafficHistoryEntry> History,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed result: Success is false and History is a shared empty array, never null, so
    /// callers can enumerate without checking Success first.
    /// </summary>
    public static TrafficHistoryResult Empty(string errorMessage)
        => new(Array.Empty<TrafficHistoryEntry>(), false, errorMessage);
}

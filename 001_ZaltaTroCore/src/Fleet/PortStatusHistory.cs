namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Pojedynczy wpis historii stanu portow. Ts = znacznik czasu jako string,
/// PortsRaw = surowy string ze stanami per-port.
/// </summary>
public record PortStatusHistoryEntry(string Ts, string PortsRaw);

/// <summary>
/// Wynik pobrania historii stanu portow z urzadzenia.
/// Przy Success=false ErrorMessage zawiera powod, a History jest puste.
/// </summary>
public record PortStatusHistoryResult(
    IReadOnlyList<PortStatusHistoryEntry> History,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Failure factory: History is an empty array rather than null, keeping the rule that
    /// Success=false always carries an error reason and no entries.
    /// </summary>
    public static PortStatusHistoryResult Empty(string errorMessage)
        => new(Array.Empty<PortStatusHistoryEntry>(), false, errorMessage);
}

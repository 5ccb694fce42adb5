namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The local store for the direct-SNMP monitoring set (<see cref="AutoMonitoredSnmpDevice"/>),
/// written to regardless of connection state so the auto-SNMP monitoring set is never gated
/// behind a remote refresh.
/// </summary>
public interface IAutoSnmpMonitorStore
{
    /// <summary>
    /// Reads the whole set from local storage, with no remote call.
    /// </summary>
    Task<IReadOnlyList<AutoMonitoredSnmpDevice>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no device has this dedupe key.
    /// </summary>
    Task<AutoMonitoredSnmpDevice?> GetAsync(string dedupeKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or replaces one device by its unique dedupe key.
    /// </summary>
    Task UpsertAsync(AutoMonitoredSnmpDevice device, CancellationToken cancellationToken = default);
}

using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The process-wide, app-scoped SNMP monitoring orchestrator. Independent of every
/// individual tab's lifecycle, fire-and-forget with respect to the scan that feeds it,
/// and tolerant of there being zero authorized profiles at all.
/// </summary>
public interface IAutoSnmpMonitorService
{
    /// <summary>
    /// Folds one completed scan's rows into the snmp-monitor set. Fire-and-forget from
    /// <c>DiscoveryViewModel</c>'s perspective — never blocks the scan's own row/session
    /// update or export.
    /// </summary>
    Task<AutoSnmpMonitorBatchResult> ProcessScanResultsAsync(
        IReadOnlyList<UnifiedDeviceRow> scanRows,
        string? lanScopeKey,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> authorizedProfiles,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retries ONE device (by its <paramref name="dedupeKey"/>) — the per-device Retry path.
    /// </summary>
    Task<AutoMonitoredSnmpDevice?> RetryAsync(
        string dedupeKey,
        IReadOnlyList<AutoSnmpMonitorCredentialProfile> profiles,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the device, identified by its dedupe key, from automatic monitoring.
    /// </summary>
    Task ExcludeAsync(string dedupeKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current monitored set, read through the local store.
    /// </summary>
    Task<IReadOnlyList<AutoMonitoredSnmpDevice>> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

/*
 * Keeps auto-monitored SNMP devices in a process-local dictionary keyed by dedupe key, so nothing
 * outlives the instance. Every read and write takes the same lock, and each method finishes before
 * returning an already-completed Task.
 */
namespace ZaltaTro.Core.Fleet;

/// <summary>In-memory auto-SNMP-monitor store.</summary>
public sealed class InMemoryAutoSnmpMonitorStore : IAutoSnmpMonitorStore
{
    /// <summary>
    /// The ordinal comparer makes keys that differ only in letter case count as distinct devices.
    /// </summary>
    private readonly Dictionary<string, AutoMonitoredSnmpDevice> _byKey = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public Task<IReadOnlyList<AutoMonitoredSnmpDevice>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Values are copied into a new list while the lock is held, so callers get a snapshot
            // that later upserts do not change.
            return Task.FromResult<IReadOnlyList<AutoMonitoredSnmpDevice>>(_byKey.Values.ToList());
        }
    }

    public Task<AutoMonitoredSnmpDevice?> GetAsync(string dedupeKey, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            return Task.FromResult(_byKey.TryGetValue(dedupeKey, out AutoMonitoredSnmpDevice? device) ? device : null);
        }
    }

    public Task UpsertAsync(AutoMonitoredSnmpDevice device, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Indexer assignment inserts or replaces, so a repeated dedupe key overwrites the
            // earlier record entirely.
            _byKey[device.DedupeKey] = device;
        }

        return Task.CompletedTask;
    }
}

namespace ZaltaTro.Core.Throughput;

/// <summary>
/// Fetches the hub's Throughput Live snapshot and the auto-rollback watchdog event log.
/// </summary>
public interface IThroughputClient
{
    Task<ThroughputSnapshotResult> GetLiveAsync();

    /// <summary>
    /// perPage defaults to 50 when the caller gives no page size.
    /// </summary>
    Task<WatchdogEventsResult> GetWatchdogEventsAsync(int perPage = 50);
}

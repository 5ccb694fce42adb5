/*
 * Declares two batched uploads to a companion service: one for discovered devices with activity
 * log entries, one for three telemetry queues. Each upload returns a list of Guids.
 */
namespace ZaltaTro.Core.Sync;

public interface ICompanionSyncClient
{
    Task<IReadOnlyList<Guid>> SyncBatchAsync(
        IReadOnlyList<SyncQueueItem> discoveredDevices,
        IReadOnlyList<ActivityLogEntry> activityLog);

    Task<IReadOnlyList<Guid>> SyncTelemetryBatchAsync(
        IReadOnlyList<SyncQueueItem> clipMetadata,
        IReadOnlyList<SyncQueueItem> detectionEvents,
        IReadOnlyList<SyncQueueItem> nasBackups);
}

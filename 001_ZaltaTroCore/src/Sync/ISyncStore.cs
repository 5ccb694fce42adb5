/*
 * Defines a persistent sync queue and a separate activity log. Queue items are keyed by client
 * Guid, enqueued, and read back per item type. Each item is then marked synced or failed, and a
 * failed item can later be retried or dismissed.
 */
namespace ZaltaTro.Core.Sync;

public interface ISyncStore
{
    Task EnqueueAsync(SyncQueueItem item);
    Task<IReadOnlyList<SyncQueueItem>> GetPendingAsync(string itemType);
    Task<IReadOnlyList<string>> GetPendingItemTypesAsync();
    Task MarkSyncedAsync(Guid clientItemId);
    Task MarkFailedAsync(Guid clientItemId, string error);
    Task MarkActivitySyncedAsync(Guid clientItemId);
    Task LogActivityAsync(ActivityLogEntry entry);
    Task<IReadOnlyList<ActivityLogEntry>> GetUnsyncedActivityAsync(int batchSize);
    Task<IReadOnlyList<SyncQueueItem>> GetFailedAsync(int minRetryCount);
    Task RetryAsync(Guid clientItemId);
    Task DismissAsync(Guid clientItemId);
}

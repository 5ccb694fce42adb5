/*
 * Holds sync queue items and activity log entries in two concurrent dictionaries keyed by client
 * item id. A status string on each queue item drives its path: MarkFailed moves an item to failed,
 * Retry moves it back to pending, and MarkSynced or Dismiss take it out of every pending query.
 * Each update stores a modified copy of the record in place of the old one.
 */
using System.Collections.Concurrent;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// Simple in-memory SyncQueue for testing that avoids source generator dependencies.
/// </summary>
public class InMemorySyncStore : ISyncStore
{
    private const string StatusPending = "pending";
    private const string StatusFailed = "failed";
    private const string StatusSynced = "synced";
    private const string StatusDismissed = "dismissed";

    private readonly ConcurrentDictionary<Guid, SyncQueueItem> _queue = new();
    private readonly ConcurrentDictionary<Guid, ActivityLogEntry> _activity = new();

    public Task EnqueueAsync(SyncQueueItem item)
    {
        // Enqueuing an id that already exists replaces the earlier item, including its status and
        // retry count.
        _queue[item.ClientItemId] = item;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SyncQueueItem>> GetPendingAsync(string itemType)
    {
        // Failed items come back alongside pending ones, oldest CreatedAt first, so they reappear
        // here without a RetryAsync call.
        var pending = _queue.Values
            .Where(i => i.ItemType == itemType && (i.Status == StatusPending || i.Status == StatusFailed))
            .OrderBy(i => i.CreatedAt)
            .ToList();
        return Task.FromResult<IReadOnlyList<SyncQueueItem>>(pending);
    }

    public Task MarkSyncedAsync(Guid clientItemId)
    {
        // An unknown id is ignored here, and in the other mark, retry and dismiss methods.
        if (_queue.TryGetValue(clientItemId, out var item))
        {
            // The item keeps its RetryCount and LastError, and SyncedAt is set in UTC.
            _queue[clientItemId] = item with { Status = StatusSynced, SyncedAt = DateTime.UtcNow };
        }
        return Task.CompletedTask;
    }

    public Task MarkFailedAsync(Guid clientItemId, string error)
    {
        if (_queue.TryGetValue(clientItemId, out var item))
        {
            // Each failure adds one to RetryCount, e.g. an item at 2 goes to 3, and GetFailedAsync
            // compares that count against minRetryCount.
            _queue[clientItemId] = item with
            {
                Status = StatusFailed,
                RetryCount = item.RetryCount + 1,
                LastError = error,
            };
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> GetPendingItemTypesAsync()
    {
        // Only pending items count here, so a type whose items are all failed is not listed, even
        // though GetPendingAsync still returns those failed items.
        var types = _queue.Values
            .Where(i => i.Status == StatusPending)
            .Select(i => i.ItemType)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(types);
    }

    public Task<IReadOnlyList<SyncQueueItem>> GetFailedAsync(int minRetryCount)
    {
        var failed = _queue.Values
            .Where(i => i.Status == StatusFailed && i.RetryCount >= minRetryCount)
            .OrderBy(i => i.CreatedAt)
            .ToList();
        return Task.FromResult<IReadOnlyList<SyncQueueItem>>(failed);
    }

    public Task RetryAsync(Guid clientItemId)
    {
        if (_queue.TryGetValue(clientItemId, out var item))
        {
            // Puts the item back to pending with a zero count and no error.
            _queue[clientItemId] = item with
            {
                Status = StatusPending,
                RetryCount = 0,
                LastError = null,
            };
        }
        return Task.CompletedTask;
    }

    public Task DismissAsync(Guid clientItemId)
    {
        if (_queue.TryGetValue(clientItemId, out var item))
        {
            _queue[clientItemId] = item with { Status = StatusDismissed };
        }
        return Task.CompletedTask;
    }

    public Task MarkActivitySyncedAsync(Guid clientItemId)
    {
        if (_activity.TryGetValue(clientItemId, out var entry))
        {
            _activity[clientItemId] = entry with { Synced = true };
        }
        return Task.CompletedTask;
    }

    public Task LogActivityAsync(ActivityLogEntry entry)
    {
        _activity[entry.ClientItemId] = entry;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ActivityLogEntry>> GetUnsyncedActivityAsync(int batchSize)
    {
        // Returns at most batchSize entries, oldest OccurredAt first. An entry keeps appearing
        // until MarkActivitySyncedAsync sets Synced on it.
        var unsynced = _activity.Values
            .Where(e => !e.Synced)
            .OrderBy(e => e.OccurredAt)
            .Take(batchSize)
            .ToList();
        return Task.FromResult<IReadOnlyList<ActivityLogEntry>>(unsynced);
    }
}

namespace ZaltaTro.Core.Sync;

/// <summary>
/// One row of the offline <c>sync_queue</c>: an item waiting to be sent to the server.
/// </summary>
public record SyncQueueItem
{
    /// <summary>Client-generated UUID — natural dedup key.</summary>
    public required Guid ClientItemId { get; init; }

    /// <summary>e.g. discovered_device, adoption_intent, clip_metadata, detection_event, nas_backup.</summary>
    public required string ItemType { get; init; }

    public required string PayloadJson { get; init; }

    /// <summary>pending, failed, synced or dismissed.</summary>
    public required string Status { get; init; }

    public required DateTime CreatedAt { get; init; }

    public DateTime? SyncedAt { get; init; }

    public int RetryCount { get; init; }

    public string? LastError { get; init; }
}

/*
 * Holds one client activity event as an immutable record, with its details kept as a JSON string.
 */
namespace ZaltaTro.Core.Sync;

public record ActivityLogEntry
{
    /// <summary>Client-generated UUID — natural dedup key.</summary>
    public required Guid ClientItemId { get; init; }

    public required string EventType { get; init; }

    public required string DetailJson { get; init; }

    public required DateTime OccurredAt { get; init; }

    /// <summary>
    /// Optional, so it defaults to false; being init-only, marking an entry synced needs a copy
    /// made with `with`.
    /// </summary>
    public bool Synced { get; init; }
}

using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// One scan row inferred missing from the cloud plus why.
/// </summary>
public sealed record DiscoverySyncGapItem(ScannedDeviceRef Device, DiscoverySyncGapReason Reason);

/// <summary>Gap-analysis verdict for the Sync panel.</summary>
public record DiscoverySyncGapResult(
    bool HasIssue,
    int ScannedCount,
    int SyncedCount,
    IReadOnlyList<DiscoverySyncGapItem> Items);

/// <summary>
/// Compares the last scan snapshot with rows that were pushed successfully.
/// Network/heartbeat rows may not carry a device id — those fall back to
/// <see cref="DiscoveryScanSnapshot.Outcome"/>.
/// </summary>
public static class DiscoverySyncGap
{
    /// <summary>
    /// Returns one gap item per scanned row with no synced match, in scan order. HasIssue is true
    /// exactly when that list is non-empty.
    /// </summary>
    public static DiscoverySyncGapResult Evaluate(DiscoveryScanSnapshot? snapshot)
    {
        // A missing or empty snapshot reports no issue rather than treating every device as
        // unsynced.
        if (snapshot == null || snapshot.Scanned.Count == 0)
            return new DiscoverySyncGapResult(
                false,
                0,
                0,
                Array.Empty<DiscoverySyncGapItem>());

        // Keys are compared ordinally, so keys differing only in case count as different devices.
        var syncedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in snapshot.Synced)
        {
            var key = row.MatchKey();
            // Synced rows without a match key can never be matched, so they are left out of the
            // set.
            if (key != null) syncedKeys.Add(key);
        }

        var gapItems = new List<DiscoverySyncGapItem>();
        foreach (var scanned in snapshot.Scanned)
        {
            var key = scanned.MatchKey();
            // A scanned row with no key is always reported as a gap, even if the push succeeded.
            var matched = key != null && syncedKeys.Contains(key);
            if (matched) continue;

            // Every gap in one snapshot gets the same reason, taken from the snapshot-wide
            // outcome.
            gapItems.Add(new DiscoverySyncGapItem(
                scanned,
                ReasonFor(snapshot.Outcome)));
        }

        return new DiscoverySyncGapResult(
            gapItems.Count > 0,
            snapshot.Scanned.Count,
            snapshot.Synced.Count,
            gapItems);
    }

    /// <summary>
    /// Any outcome other than PushFailed or SkippedNoSite is reported as NotInSyncedSet.
    /// </summary>
    private static DiscoverySyncGapReason ReasonFor(DiscoverySyncOutcome outcome) =>
        outcome switch
        {
            DiscoverySyncOutcome.PushFailed => DiscoverySyncGapReason.PushFailed,
            DiscoverySyncOutcome.SkippedNoSite => DiscoverySyncGapReason.NoSiteSelected,
            _ => DiscoverySyncGapReason.NotInSyncedSet,
        };
}

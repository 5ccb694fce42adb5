namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Gate and shaping for turning a (possibly multi-)selection on the recording timeline
/// into the merge-segment list <see cref="RecordingMergeService"/> submits. The live
/// WebView2 is the consumer; this is pure so the gate (count∈[2,12]) and the time-order
/// shaping are provably what happens, and so the bridge always sends the same deterministic
/// ordering regardless of how the (stream-grouped) selection was collected.
/// </summary>
public static class MergeSegmentSelection
{
    /// <summary>Below this, merge is meaningless (surfaces "pick at least 2").</summary>
    public const int MinSegments = 2;

    /// <summary>The NVR's own ceiling; above this the gate blocks with "too many".</summary>
    public const int MaxSegments = 12;

    /// <summary>
    /// True when a selection of <paramref name="count"/> may be merged. The caller surfaces
    /// the two reasons separately ("pick at least 2" / "too many") — this is just the
    /// in-range predicate.
    /// </summary>
    public static bool CanMerge(int count) => count is >= MinSegments and <= MaxSegments;

    /// <summary>
    /// Shape a (possibly multi-stream, multi-group) selection into the time-ordered segment
    /// list the device expects, projecting each to <see cref="NvrMergeSegmentRange"/>.
    ///
    /// CONTRACT-INCOMPLETE: each selected row is NOT guaranteed to come from one continuous
    /// read-back. <c>[Merge]</c> is stream-segtype-scoped, and the live shell gathers runs of
    /// adjacent <i>standard-stream</i> rows by walking the window's adjacent groups for the
    /// same stream — which walks over an intervening ext-stream (dwell/motion) segment rather
    /// than closing the run. So a selected row may come from a different read-back than its
    /// neighbour, with the walked-over ext-stream time inside the range. Contract-wise this is
    /// accepted ("each clip individually playable, whole range plays continuously") and was
    /// proven to merge to completed on-device, so shaping here stays a pure order-by-begin: do
    /// NOT try to enforce provenance here, because this method only sees
    /// (stream, begin, end) and cannot recover the read-back — the boundary is decided where
    /// rows are gathered in the bridge.
    /// </summary>
    public static IReadOnlyList<NvrMergeSegmentRange> ToOrderedRanges(
        IEnumerable<RecordingTimelineSegment> selected) =>
        selected.OrderBy(s => s.File.Begin).Select(s => new NvrMergeSegmentRange(s.File.Begin, s.File.End)).ToList();
}

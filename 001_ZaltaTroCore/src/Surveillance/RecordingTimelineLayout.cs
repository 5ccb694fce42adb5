namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One clip's band on the timeline lane: a left/width fraction of the visible window's
/// width, plus flags for which edges of the clip were clipped off the left/right.
/// </summary>
/// <param name="File">The clip this band represents.</param>
/// <param name="Left">Left edge, as a 0-1 fraction of the window width.</param>
/// <param name="Width">Width, as a 0-1 fraction of the window width. Always at least the
/// minimum-width floor passed to <see cref="RecordingTimelineLayout.Lay" />, so a short clip
/// at a far-zoomed-out view still has a visible, clickable band.</param>
/// <param name="ClippedAtStart">True when the clip's real start fell before the window and
/// has been drawn starting at the window's edge.</param>
/// <param name="ClippedAtEnd">True when the clip's real end fell past the window and has
/// been drawn ending at the window's edge.</param>
public readonly record struct RecordingTimelineSegment(
    NvrRecordingFile File,
    double Left,
    double Width,
    bool ClippedAtStart,
    bool ClippedAtEnd);

/// <summary>
/// Pure layout math for the recording lane on the replay timeline: maps each clip's own
/// begin/end onto a left/width fraction of an arbitrary visible window, clipping anything
/// that extends past either edge and falling back to a minimum-width floor for clips too
/// short to draw proportionally at a far-zoomed-out view.
/// </summary>
/// <remarks>
/// Kept behind the same Avalonia-free seam as the rest of the NVR core logic:
/// the mapping from wall-clock recording time onto x-pixels - including the minimum-width
/// floor so short footage does not vanish at extreme zoom-out - belongs in code that can be
/// unit-tested without launching the UI.
/// </remarks>
public static class RecordingTimelineLayout
{
    /// <summary>
    /// The default minimum width fraction a clip is given when it is too short to be
    /// proportional to the visible window at a far-zoomed-out view. 0.2% of the window,
    /// roughly a couple of pixels on a 1000px-wide lane - enough to keep a single short
    /// clip visible and clickable without overlapping its neighbours.
    /// </summary>
    public const double MinimumWidthFraction = 0.002;

    /// <summary>
    /// Computes one <see cref="RecordingTimelineSegment" /> per clip in
    /// <paramref name="files" /> that overlaps [<paramref name="windowStart" />,
    /// <paramref name="windowEnd" />].
    /// </summary>
    /// <remarks>
    /// Clips entirely outside the window are skipped. A clip that straddles either edge is
    /// clipped to the window and flagged via <see cref="RecordingTimelineSegment.ClippedAtStart" />
    /// or <see cref="RecordingTimelineSegment.ClippedAtEnd" /> - the lane still shows part of
    /// the clip at the window's edge. The returned list is sorted by
    /// <see cref="RecordingTimelineSegment.Left" /> so a caller can draw the segments in
    /// chronological order without re-sorting.
    /// </remarks>
    /// <param name="minimumWidthFraction">
    /// Overrides <see cref="MinimumWidthFraction" /> - exposed so this function can be
    /// unit-tested with a coarser floor (for example 1% of the window) without having to
    /// replicate the production constant inside every fixture.
    /// </param>
    public static IReadOnlyList<RecordingTimelineSegment> Lay(
        IReadOnlyList<NvrRecordingFile> files,
        DateTime windowStart,
        DateTime windowEnd,
        double minimumWidthFraction = MinimumWidthFraction)
    {
        // Equal bounds would make windowSeconds zero and every fraction below a division by zero.
        if (windowEnd <= windowStart)
        {
            throw new ArgumentException(
                $"windowEnd ({windowEnd:o}) must be strictly after windowStart ({windowStart:o}).",
                nameof(windowEnd));
        }

        var segments = new List<RecordingTimelineSegment>();
        // The window is validated before this check, so a bad window throws even when there are no
        // files.
        if (files is null || files.Count == 0)
        {
            return segments;
        }

        double windowSeconds = (windowEnd - windowStart).TotalSeconds;

        foreach (NvrRecordingFile file in files)
        {
            // Guard against a malformed clip (End earlier than Begin) collapsing to a negative
            // width - clamp defensively rather than drawing a band with a negative width.
            DateTime clipStart = file.Begin;
            DateTime clipEnd = file.End < file.Begin ? file.Begin : file.End;

            // The comparisons are strict, so a clip that ends exactly at windowStart or begins
            // exactly at windowEnd is kept. It becomes a zero-length band that the floor then
            // widens.
            if (clipEnd < windowStart || clipStart > windowEnd)
            {
                continue;
            }

            bool clippedAtStart = clipStart < windowStart;
            bool clippedAtEnd = clipEnd > windowEnd;

            DateTime visibleStart = clippedAtStart ? windowStart : clipStart;
            DateTime visibleEnd = clippedAtEnd ? windowEnd : clipEnd;

            // For a one-hour window starting at 10:00, a clip from 10:30 to 10:45 gives left 0.5
            // and width 0.25.
            double left = (visibleStart - windowStart).TotalSeconds / windowSeconds;
            double width = (visibleEnd - visibleStart).TotalSeconds / windowSeconds;

            // A 3-second clip in a one-hour window is about 0.00083 wide and is raised to 0.002. A
            // reversed clip, collapsed to zero length above, also lands here.
            if (width < minimumWidthFraction)
            {
                width = minimumWidthFraction;
            }

            // Keep the segment fully inside the window even after the minimum-width floor - a
            // short clip near the very end of a window whose proportional width is below the
            // floor must not be pushed past the right edge.
            if (left + width > 1.0)
            {
                // A band at left 0.999 with width 0.002 moves to 0.998. The Max keeps left
                // non-negative if the floor itself exceeds the whole window.
                left = Math.Max(0.0, 1.0 - width);
            }

            segments.Add(new RecordingTimelineSegment(file, left, width, clippedAtStart, clippedAtEnd));
        }

        // List.Sort is unstable, so segments with equal Left keep no guaranteed relative order.
        segments.Sort(static (a, b) => a.Left.CompareTo(b.Left));
        return segments;
    }
}

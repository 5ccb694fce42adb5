using ZaltaTro.Core.Recording.Bookmarks;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A recording with a known duration can only display markers whose offsets
/// fall inside <c>[0, duration]</c>. Markers outside that range are counted
/// instead of plotted at 0 or at the end of the bar, which would put them in
/// a visually wrong place while claiming they were on the timeline.
/// </summary>
public readonly record struct BookmarkTimelineLayout(
    IReadOnlyList<BookmarkMarker> Markers,
    int OutsideClipCount,
    int UnusableCount,
    TimelineUnavailableReason Reason);

/// <summary>
/// Sorts bookmarks into plotted markers, out-of-range counts and unusable counts for one recording
/// of a given duration.
/// </summary>
public static class BookmarkTimeline
{
    public static BookmarkTimelineLayout Build(IEnumerable<Bookmark> bookmarks, TimeSpan duration)
    {
        // A zero or negative duration leaves no fraction to compute, so every bookmark is skipped
        // and none are counted.
        if (duration <= TimeSpan.Zero)
        {
            return new BookmarkTimelineLayout(
                Array.Empty<BookmarkMarker>(), 0, 0, TimelineUnavailableReason.DurationUnknown);
        }

        var durationSeconds = duration.TotalSeconds;
        var markers = new List<BookmarkMarker>();
        int outside = 0;
        int unusable = 0;

        foreach (var bookmark in bookmarks ?? Enumerable.Empty<Bookmark>())
        {
            var offset = bookmark.OffsetSeconds;
            // NaN and infinite offsets are counted as unusable before the range check, because NaN
            // compares false both ways and would otherwise pass as inside.
            if (double.IsNaN(offset) || double.IsInfinity(offset))
            {
                unusable++;
                continue;
            }

            // Both ends are inclusive, so an offset equal to the duration plots at fraction 1.0.
            if (offset < 0 || offset > durationSeconds)
            {
                outside++;
                continue;
            }

            // The fraction is offset over duration, so 30 s into a 120 s clip gives 0.25.
            markers.Add(new BookmarkMarker(
                offset / durationSeconds,
                bookmark.Label,
                bookmark.Note,
                offset,
                bookmark.Id));
        }

        markers.Sort((a, b) => a.OffsetSeconds.CompareTo(b.OffsetSeconds));
        return new BookmarkTimelineLayout(
            markers, outside, unusable, TimelineUnavailableReason.None);
    }
}

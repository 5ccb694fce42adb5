namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// The cross-channel timeline for one window: one row per channel, all laid out over the same
/// [<see cref="WindowStart"/>, <see cref="WindowEnd"/>) span so the rows line up vertically.
/// </summary>
public record CrossChannelTimeline(
    DateTime WindowStart,
    DateTime WindowEnd,
    IReadOnlyList<CrossChannelTimelineRow> Rows,
    bool HasChannels);

/// <summary>
/// One day of the calendar view: how many recording segments touch that date and how much
/// recorded time falls on it.
/// </summary>
public record CalendarDay(
    DateOnly Date,
    int SegmentCount,
    TimeSpan RecordedDuration,
    bool HasRecordings);

/// <summary>
/// Builder for the cross-channel timeline. A pure, I/O-free core —
/// the caller supplies <see cref="TimelineChannel"/>s with already-fetched recording segments;
/// this only lays them out and computes per-channel coverage, so it is testable without a live
/// NVR or a clock.
///
/// <para>Reuses <see cref="RecordingTimelineLayout"/> for the single-channel strip. The
/// cross-channel part is just N strips on one shared window plus a per-channel coverage figure,
/// and a separate per-day calendar rollup.</para>
/// </summary>
public static class CrossChannelTimelineBuilder
{
    /// <summary>
    /// Builds the full cross-channel timeline for <paramref name="windowStart"/> .. <paramref name="windowEnd"/>:
    /// every channel's strip laid out over that same span (so the rows align), plus its coverage —
    /// the fraction of the window its recordings cover.
    /// </summary>
    public static CrossChannelTimeline Build(
        IReadOnlyList<TimelineChannel> channels, DateTime windowStart, DateTime windowEnd)
    {
        // An empty or inverted window is rejected here, which keeps windowSeconds positive for
        // every row below.
        if (windowEnd <= windowStart)
            throw new ArgumentException($"windowEnd ({windowEnd:o}) must be strictly after windowStart ({windowStart:o}).", nameof(windowEnd));

        var rows = new List<CrossChannelTimelineRow>();
        double windowSeconds = (windowEnd - windowStart).TotalSeconds;

        // A null channel list yields no rows and HasChannels false rather than throwing.
        foreach (var channel in channels ?? Array.Empty<TimelineChannel>())
        {
            var files = channel.Files ?? Array.Empty<NvrRecordingFile>();
            // The 0.002 passed to the layout is kept as given; coverage below does not depend on
            // it.
            var segments = RecordingTimelineLayout.Lay(files, windowStart, windowEnd, 0.002);

            // Coverage is computed off the merged span, clipped to the window, so a
            // fragmented file list and the same span presented as one segment agree (no double
            // counting).
            double covered = MergedSecondsInWindow(files, windowStart, windowEnd);
            // Example: a 3600 s window with 900 s of merged recording gives a coverage of 0.25.
            double fraction = windowSeconds > 0 ? covered / windowSeconds : 0d;

            // A channel whose files all fall outside the window still gets a row, with no segments
            // and a coverage of 0.
            rows.Add(new CrossChannelTimelineRow(channel.ChannelId, channel.Label, segments, fraction, segments.Count > 0));
        }

        return new CrossChannelTimeline(windowStart, windowEnd, rows, rows.Count > 0);
    }

    /// <summary>
    /// Builds the calendar view: for every date in <paramref name="firstDay"/> ..
    /// <paramref name="lastDay"/> (inclusive), the number of recording segments that overlap it
    /// and the total overlapping time. A segment that runs past midnight counts toward each day
    /// it touches, clipped to that day.
    /// </summary>
    public static IReadOnlyList<CalendarDay> BuildCalendar(
        IReadOnlyList<TimelineChannel> channels, DateOnly firstDay, DateOnly lastDay)
    {
        if (lastDay < firstDay)
            throw new ArgumentException($"lastDay ({lastDay:o}) must not be before firstDay ({firstDay:o}).", nameof(lastDay));

        var counts = new Dictionary<DateOnly, (int segments, double seconds)>();

        foreach (var channel in channels ?? Array.Empty<TimelineChannel>())
        {
            foreach (var f in channel.Files ?? Array.Empty<NvrRecordingFile>())
            {
                var begin = f.Begin;
                // A file whose End is before its Begin is treated as zero-length at Begin, so it
                // still counts toward its start day.
                var end = f.End < f.Begin ? f.Begin : f.End;
                var d = DateOnly.FromDateTime(begin);
                var lastFileDay = DateOnly.FromDateTime(end > begin ? end.AddTicks(-1) : end);

                // This walks every day the file touches, even days outside the requested range, so
                // a file that starts before firstDay still counts toward the first day it
                // overlaps.
                while (d <= lastFileDay)
                {
                    var dayStart = d.ToDateTime(TimeOnly.MinValue);
                    var dayEnd = dayStart.AddDays(1);
                    var from = begin > dayStart ? begin : dayStart;
                    var to = end < dayEnd ? end : dayEnd;
                    // If a zero-length file sits exactly on midnight, the overlap is 0 but the day
                    // still gains a segment.
                    double overlap = Math.Max(0d, (to - from).TotalSeconds);

                    // Only in-range days are recorded, so counts never holds keys outside
                    // firstDay..lastDay.
                    if (d >= firstDay && d <= lastDay)
                    {
                        counts.TryGetValue(d, out var existing);
                        // Example: a file from 23:00 to 01:00 adds 1 segment and 3600 s to each of
                        // the two dates.
                        counts[d] = (existing.segments + 1, existing.seconds + overlap);
                    }
                    d = d.AddDays(1);
                }
            }
        }

        var result = new List<CalendarDay>();
        // Every date in the range gets an entry, with zeros for days that have no files, so the
        // calendar has no gaps.
        for (var d = firstDay; d <= lastDay; d = d.AddDays(1))
        {
            bool has = counts.TryGetValue(d, out var v);
            result.Add(new CalendarDay(d, has ? v.segments : 0, TimeSpan.FromSeconds(has ? v.seconds : 0d), has && v.segments > 0));
        }
        return result;
    }

    /// <summary>Seconds of the window <paramref name="windowStart"/> .. <paramref name="windowEnd"/>
    /// covered by at least one of <paramref name="files"/>, counting overlapping files once.</summary>
    private static double MergedSecondsInWindow(
        IReadOnlyList<NvrRecordingFile> files, DateTime windowStart, DateTime windowEnd)
    {
        var intervals = new List<(DateTime B, DateTime E)>();
        foreach (var f in files)
        {
            var begin = f.Begin;
            var end = f.End < f.Begin ? f.Begin : f.End;
            // Files that only touch a window edge pass this test, but they are dropped by the
            // length check two lines below.
            if (end < windowStart || begin > windowEnd) continue;
            var clippedBegin = begin < windowStart ? windowStart : begin;
            var clippedEnd = end > windowEnd ? windowEnd : end;
            if (clippedEnd > clippedBegin) intervals.Add((clippedBegin, clippedEnd));
        }
        if (intervals.Count == 0) return 0d;

        // The merge below assumes the intervals are sorted by begin; without sorting, overlaps
        // would be counted twice.
        intervals.Sort((a, b) => a.B.CompareTo(b.B));
        double covered = 0d;
        var curBegin = intervals[0].B;
        var curEnd = intervals[0].E;
        for (int i = 1; i < intervals.Count; i++)
        {
            // Intervals that touch or overlap join the current run. Example: 10:00–10:30 and
            // 10:20–11:00 merge into 3600 s, not 4200 s.
            if (intervals[i].B <= curEnd)
            {
                if (intervals[i].E > curEnd) curEnd = intervals[i].E;
            }
            else
            {
                covered += (curEnd - curBegin).TotalSeconds;
                curBegin = intervals[i].B;
                curEnd = intervals[i].E;
            }
        }
        // The last open run is never closed inside the loop, so it is added here.
        covered += (curEnd - curBegin).TotalSeconds;
        return covered;
    }
}

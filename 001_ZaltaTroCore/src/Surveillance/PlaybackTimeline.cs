using ZaltaTro.Core.Recording;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A positioned summary of the events that matter on a recording's timeline: one marker per
/// detection an operator can seek to.
/// </summary>
public readonly record struct TimelineLayout(
    IReadOnlyList<TimelineMarker> Markers,
    int OutsideClipCount,
    int UnusableCount,
    TimelineUnavailableReason Reason);

/// <summary>
/// Pure layout for the playback detection timeline.
///
/// <para>
/// Kept behind Avalonia-free seams so the interval mapping and the seek arithmetic
/// are unit-testable - including the offset == duration boundary that only a real clip exercises.
/// See <see cref="RecordingTimelineLayout" /> for the recording LANE. The same discipline is applied
/// to markers: a marker drawn in the wrong place teaches the operator a lie.
/// </para>
/// </summary>
public static class PlaybackTimeline
{
    /// <summary>
    /// Lays <paramref name="detections" /> onto a clip of the given duration.
    ///
    /// <para>
    /// Detections whose offset is not a finite number inside <c>[0, duration]</c> are NOT placed.
    /// They are counted (<see cref="TimelineLayout.OutsideClipCount" /> /
    /// <see cref="TimelineLayout.UnusableCount" />) so the page can name the count instead of
    /// stacking every such detection at 0:00.
    /// </para>
    /// </summary>
    public static TimelineLayout Build(
        IEnumerable<RecordingDetection> detections,
        TimeSpan duration)
    {
        // A zero or negative duration gives no scale to map offsets onto, so nothing is placed or
        // counted, and the reason tells the page why the lane is empty.
        if (duration <= TimeSpan.Zero)
        {
            return new TimelineLayout(
                Array.Empty<TimelineMarker>(), 0, 0, TimelineUnavailableReason.DurationUnknown);
        }

        double totalSeconds = duration.TotalSeconds;
        var markers = new List<TimelineMarker>();
        int outside = 0;
        int unusable = 0;

        // A null sequence is treated as no detections rather than throwing.
        foreach (RecordingDetection detection in detections ?? Enumerable.Empty<RecordingDetection>())
        {
            double offset = detection.TimestampOffsetSeconds;
            // NaN compares false against both bounds and would slip through the range check below,
            // so it must be caught here first. Infinities are also counted as unusable rather than
            // as outside the clip.
            if (double.IsNaN(offset) || double.IsInfinity(offset))
            {
                unusable++;
                continue;
            }

            // Closed interval both ends: offset == duration is the final frame, a real and useful
            // place to be seeked to. Excluding it would make the last second of every clip
            // unreachable from the very control built to reach it.
            if (offset < 0.0 || offset > totalSeconds)
            {
                outside++;
                continue;
            }

            // The fraction is the marker's lane position: offset 15 on a 60-second clip gives
            // 0.25. A null class name becomes empty and so takes the neutral colour.
            markers.Add(new TimelineMarker(
                offset / totalSeconds,
                detection.ClassName ?? string.Empty,
                detection.Confidence,
                offset));
        }

        // The lane must read left to right regardless of input order.
        markers.Sort(static (a, b) => a.OffsetSeconds.CompareTo(b.OffsetSeconds));

        return new TimelineLayout(markers, outside, unusable, TimelineUnavailableReason.None);
    }

    /// <summary>
    /// The position a seek to pointer-x fraction <paramref name="fraction" /> should land on.
    ///
    /// <para>
    /// This computes the target from the POINTER position over the lane width directly, rather
    /// than from a slider value snapped to its own tick frequency. Clamped, so a drag past either
    /// end lands on the first or last frame rather than throwing.
    /// </para>
    /// </summary>
    public static TimeSpan SeekTarget(double fraction, TimeSpan duration)
    {
        // Math.Clamp passes NaN through, and TimeSpan.FromSeconds throws on NaN, so it has to be
        // rejected before clamping.
        if (duration <= TimeSpan.Zero || double.IsNaN(fraction))
        {
            return TimeSpan.Zero;
        }

        // For a 60-second clip, fraction 0.25 lands on 15 s, and fraction 1.3 clamps to 60 s.
        return TimeSpan.FromSeconds(Math.Clamp(fraction, 0.0, 1.0) * duration.TotalSeconds);
    }

    /// <summary>
    /// The marker nearest <paramref name="position" /> in the requested direction, or
    /// <see langword="null" /> if there is none that way.
    /// </summary>
    /// <remarks>
    /// Markers at or before the current position are skipped going forward; at or after, going
    /// back. A marker at exactly the current offset therefore cannot trap the operator - pressing
    /// "next" would otherwise land on the same detection forever and never advance.
    /// </remarks>
    public static TimelineMarker? Adjacent(
        TimelineLayout layout,
        TimeSpan position,
        bool forward)
    {
        // Every marker is scanned, so this does not rely on Markers being sorted.
        double current = position.TotalSeconds;
        TimelineMarker? best = null;

        foreach (TimelineMarker marker in layout.Markers)
        {
            bool ahead = forward ? marker.OffsetSeconds > current : marker.OffsetSeconds < current;
            if (!ahead)
            {
                continue;
            }

            // With equal offsets the first marker met is kept, because a later marker at the same
            // offset is skipped.
            if (best is not null
                && (forward
                    ? marker.OffsetSeconds >= best.Value.OffsetSeconds
                    : marker.OffsetSeconds <= best.Value.OffsetSeconds))
            {
                continue;
            }

            best = marker;
        }

        return best;
    }

    /// <summary>
    /// The tick colour for a detection class. Stable and named, so a page and its test agree
    /// without re-deriving the choice. A person reads as red because it is the class an operator
    /// came to a recording looking for.
    /// </summary>
    public static string ColourFor(string className)
    {
        // Trimming and lowercasing make " Person" and "PERSON" share a colour. A null class falls
        // through to the neutral tick.
        return (className ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "person" => "#e74c3c",
            "car" or "bus" or "truck" or "motorcycle" or "bicycle" => "#2d6cdf",
            "animal" or "cat" or "dog" => "#f0932b",
            // Unrecognised or empty: a neutral tick still marks the EVENT without claiming a kind
            // the frame did not report.
            _ => "#9aa0a6",
        };
    }
}

using System.Globalization;
using System.IO;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Event-first full-recording retention settings.
/// Preserves bounded windows around each detected event
/// while deleting full .mp4 segments outside those windows.
/// </summary>
public record EventRetentionSettings(
    int PreBufferSeconds,          // pre-event kept window
    int PostBufferSeconds,         // post-event kept window
    int MinSegmentAgeSeconds,      // never delete segment younger than this (safety)
    int SegmentSeconds             // actual segment length for overlap
);

/// <summary>
/// Pure static helpers for event-retention file-segment timing (no file I/O).
/// Parses naming `{cameraMac}_{yyyyMMdd_HHmmss}.mp4` and plans pruning.
/// </summary>
public static class EventRetentionPlanner
{
    /// <summary>
    /// Parse segment start time from `{cameraMac}_{yyyyMMdd_HHmmss}.{ext}`.
    /// MAC contains no underscores. Returns UTC DateTime.
    /// </summary>
    public static bool TryParseSegmentStartUtc(string fileNameOrPath, out DateTime startUtc)
    {
        startUtc = default;
        var name = Path.GetFileNameWithoutExtension(fileNameOrPath);
        var lastUnderscore = name.LastIndexOf('_');
        // A value of 0 means the underscore is the first character, which leaves no prefix.
        if (lastUnderscore <= 0) return false; // no datetime part
        // This finds the underscore before the date, because the date and time themselves are
        // joined by '_'. For "AABBCC_20240101_120000" the result is dtPart "20240101_120000".
        var beforeUnderscore = name.LastIndexOf('_', lastUnderscore - 1);
        if (beforeUnderscore < 0) return false; // no camera MAC / prefix
        var dtPart = name.Substring(beforeUnderscore + 1);
        // Names are stamped in machine-local time and converted to UTC, so changing the machine's
        // time zone shifts how existing files are parsed.
        if (!DateTime.TryParseExact(
            dtPart,
            "yyyyMMdd_HHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, // local to UTC
            out startUtc))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Convert an event offset (seconds since segment start) to a UTC event timestamp.
    /// </summary>
    public static bool TryGetEventTimeUtc(string segmentPath, double offsetSeconds, out DateTime eventUtc)
    {
        if (!TryParseSegmentStartUtc(segmentPath, out var segStart))
        {
            eventUtc = default;
            return false;
        }
        // For example, a segment starting at 12:00:00 UTC with offset 90.5 gives an event time of
        // 12:01:30.5 UTC.
        eventUtc = segStart.AddSeconds(offsetSeconds);
        return true;
    }

    /// <summary>
    /// Plan which segment paths should be deleted (complement of kept set) per event-first rules:
    /// a segment overlapping [event - pre, event + post] window is KEPT; everything else that
    /// ended at least MinSegmentAgeSeconds ago and is not the newest segment by file name
    /// is DELETED. Pure; NO file I/O.
    /// </summary>
    public static IReadOnlyList<string> PlanDeletions(
        IReadOnlyList<string> segmentFilePaths,
        IReadOnlyList<DateTime> eventTimesUtc,
        EventRetentionSettings settings,
        DateTime nowUtc)
    {
        if (segmentFilePaths.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Ordinal order equals time order only when every file shares the same prefix, since the
        // fixed-width timestamp sorts lexically.
        var sortedFiles = segmentFilePaths.OrderBy(path => path, StringComparer.Ordinal).ToList();
        // Newest segment (by file name) is always kept.
        sortedFiles.RemoveAt(sortedFiles.Count - 1);

        var deletions = new List<string>();
        foreach (var path in sortedFiles)
        {
            if (!TryParseSegmentStartUtc(path, out var segmentStartUtc)) continue; // unparseable - leave
            // The end time is assumed from SegmentSeconds, not from the actual file length.
            var segmentEndUtc = segmentStartUtc.AddSeconds(settings.SegmentSeconds);
            // Age gate: segment must have ended at least MinSegmentAgeSeconds ago.
            if (segmentEndUtc > nowUtc.AddSeconds(-settings.MinSegmentAgeSeconds)) continue;

            bool kept = false;
            foreach (var eventUtc in eventTimesUtc)
            {
                var windowStart = eventUtc.AddSeconds(-settings.PreBufferSeconds);
                var windowEnd = eventUtc.AddSeconds(settings.PostBufferSeconds);
                // Overlap: segment touches or overlaps the event window
                if (segmentStartUtc <= windowEnd && segmentEndUtc >= windowStart)
                {
                    kept = true;
                    break;
                }
            }
            // With no events at all, every old-enough segment except the newest is deleted.
            if (!kept) deletions.Add(path);
        }
        return deletions;
    }
}

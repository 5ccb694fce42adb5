using System.Globalization;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Pure (no process, no I/O, no filesystem access) helpers for the instant-replay rolling buffer's
/// segment-selection math: parsing a segment filename back into its absolute wall-clock start time,
/// resolving an instant-replay rewind target against those parsed segment times, and selecting
/// segments that have aged out of retention. Lives here — not inside
/// <see cref="InstantReplayCoordinator"/> — so it's unit-testable with synthetic segment paths
/// and fabricated timestamps, no real recorder, no Process, no local filesystem listing, no network.
/// </summary>
public static class InstantReplayRingBuffer
{
    private const string SegmentTimestampFormat = "yyyyMMdd_HHmmss";

    /// <summary>
    /// Parses a segment filename of the shape
    /// `{cameraId with ':' replaced by '-'}_{yyyyMMdd_HHmmss(local)}.{container ext}` into the absolute
    /// instant the segment's interval STARTED, returned already converted to UTC (the filename's
    /// wall-clock is local time). Strips any leading directory path first. Returns false (and sets
    /// <paramref name="startUtc"/> to default) for any file not matching this camera's expected name
    /// shape — e.g. some other camera's segment sitting in the same directory, or an unrelated file.
    /// </summary>
    public static bool TryParseSegmentStartUtc(string filePath, string cameraId, out DateTime startUtc)
    {
        startUtc = default;

        var lastSeparator = filePath.LastIndexOfAny(new[] { '\\', '/' });
        var fileName = lastSeparator >= 0 ? filePath[(lastSeparator + 1)..] : filePath;

        var lastDot = fileName.LastIndexOf('.');
        var nameWithoutExtension = lastDot >= 0 ? fileName[..lastDot] : fileName;

        var expectedPrefix = cameraId.Replace(':', '-') + "_";
        if (!nameWithoutExtension.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var timestampPart = nameWithoutExtension[expectedPrefix.Length..];
        // AssumeLocal plus AdjustToUniversal treats the stamp as local time and returns it as UTC;
        // a stamp like 20240101_120000 at UTC+2 becomes 10:00 UTC. Prefixes are matched
        // case-insensitively.
        return DateTime.TryParseExact(timestampPart, SegmentTimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out startUtc);
    }

    private static List<(string Path, DateTime StartUtc)> OrderedSegmentsFor(
        IEnumerable<string> segmentFilePaths,
        string cameraId)
    {
        var parsed = new List<(string Path, DateTime StartUtc)>();
        foreach (var path in segmentFilePaths)
        {
            if (TryParseSegmentStartUtc(path, cameraId, out var startUtc))
            {
                parsed.Add((path, startUtc));
            }
        }

        // Sorting by parsed start time, not by name, keeps order correct whatever casing or
        // extension the files have.
        parsed.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        return parsed;
    }

    /// <summary>
    /// Resolves where a rewind-replay should start: finds the latest segment file whose start is at or
    /// before the instant `rewindBy` before <paramref name="nowUtc"/>, and returns that file plus the
    /// offset into it. Returns false (<paramref name="target"/> left null) when `rewindBy` is not
    /// strictly positive (a zero/negative "rewind" is meaningless as replay intent); when no usable
    /// segments exist for this camera; or when the requested instant is OLDER than the earliest
    /// segment's start (the caller must never be silently handed the FIRST segment in that case, which
    /// would look like a wrong-but-plausible target rather than a clean "no data" miss). The result may
    /// be the newest, still-being-written segment.
    /// </summary>
    public static bool TryResolvePlaybackTarget(
        IEnumerable<string> segmentFilePaths,
        string cameraId,
        DateTime nowUtc,
        TimeSpan rewindBy,
        out InstantReplayTarget? target)
    {
        target = null;
        if (rewindBy <= TimeSpan.Zero)
        {
            return false;
        }

        var desiredStartUtc = nowUtc - rewindBy;
        var ordered = OrderedSegmentsFor(segmentFilePaths, cameraId);
        if (ordered.Count == 0)
        {
            return false;
        }

        // An instant older than the first segment is a miss rather than a clamp to the first file.
        if (desiredStartUtc < ordered[0].StartUtc)
        {
            return false;
        }

        var chosen = ordered[0];
        // Keeps the last segment that starts at or before the desired instant; for starts 0 s, 8 s
        // and 16 s, and a desired instant of 10 s, this picks 8 s with a 2 s offset.
        foreach (var candidate in ordered)
        {
            if (candidate.StartUtc > desiredStartUtc)
            {
                break;
            }

            chosen = candidate;
        }

        var offset = desiredStartUtc - chosen.StartUtc;
        if (offset < TimeSpan.Zero)
        {
            return false;
        }

        target = new InstantReplayTarget(chosen.Path, offset);
        return true;
    }

    /// <summary>
    /// Selects which segment files are prunable: those whose FOLLOWING segment's own start is already
    /// `<= nowUtc - retentionWindow` — i.e. the segment is fully outside the retention window, not
    /// merely "old by file count". The last (currently-being-written) segment is NEVER prunable here,
    /// regardless of age: it has no "next segment to prove age by", by definition it's the
    /// leading edge of the buffer, and pruning it would delete the very file an in-flight
    /// recording is appending to.
    /// </summary>
    public static IReadOnlyList<string> SelectPrunableSegments(
        IEnumerable<string> segmentFilePaths,
        string cameraId,
        DateTime nowUtc,
        TimeSpan retentionWindow)
    {
        var ordered = OrderedSegmentsFor(segmentFilePaths, cameraId);
        if (ordered.Count <= 1)
        {
            return Array.Empty<string>();
        }

        var cutoffUtc = nowUtc - retentionWindow;
        var prunable = new List<string>();
        // The newest segment is never tested; each earlier one is judged by its successor's start,
        // so a segment goes only once its whole span precedes the cutoff.
        for (var i = 0; i < ordered.Count - 1; i++)
        {
            // With a 90 s window, now = 100 s and starts 0, 8 and 16 s, the cutoff is 10 s, so
            // only the 0 s segment, whose successor starts at 8 s, is pruned.
            if (ordered[i + 1].StartUtc <= cutoffUtc)
            {
                prunable.Add(ordered[i].Path);
            }
        }

        return prunable;
    }
}

/// <summary>
/// The resolved local playback position for an instant-replay rewind: which buffered segment file to
/// start replay from, and how far into that file to seek first.
/// </summary>
public record InstantReplayTarget(string FilePath, TimeSpan OffsetWithinFile);

namespace ZaltaTro.Core.Surveillance;

/// <summary>One part of an assembled clip: the playback file, its clip window, and its offset from the clip begin.</summary>
public readonly record struct ClipExportPart(NvrRecordingFile File, DateTime ClipBegin, DateTime ClipEnd, TimeSpan Offset)
{
    /// <summary>
    /// Negative if ClipEnd precedes ClipBegin; nothing here enforces ordering.
    /// </summary>
    public TimeSpan Duration => ClipEnd - ClipBegin;
}

/// <summary>
/// A multi-part clip assembly plan, computed once by the caller: the requested range, the clamped part windows,
/// the time covered by recordings, and the unrecorded gap inside the range.
/// </summary>
public readonly record struct ClipExportPlan(DateTime RangeBegin, DateTime RangeEnd, IReadOnlyList<ClipExportPart> Parts, TimeSpan Covered, TimeSpan Gap);

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One channel's recordings, shaped for laydown onto a UTC timeline.
/// </summary>
public record TimelineChannel(
    int ChannelId,
    string Label,
    IReadOnlyList<NvrRecordingFile> Files);

/// <summary>
/// A cross-channel timeline row: the laid-out segments for one channel plus
/// its coverage of the range and whether it has any recordings.
/// </summary>
public record CrossChannelTimelineRow(
    int ChannelId,
    string Label,
    IReadOnlyList<RecordingTimelineSegment> Segments,
    double CoverageFraction,
    bool HasRecordings);

namespace ZaltaTro.Core.Recording.Detection;

/// <summary>
/// One detected object instance: where in a recorded segment it was seen (class name,
/// confidence, bounding box) and when (<see cref="TimestampOffsetSeconds"/> within the
/// segment plus the wall-clock <see cref="RecordedAtUtc"/> it happened).
/// </summary>
public record DetectionEvent(
    long Id,
    string CameraId,
    string SegmentPath,
    double TimestampOffsetSeconds,
    string ClassName,
    float Confidence,
    float BoxX,
    float BoxY,
    float BoxWidth,
    float BoxHeight,
    DateTime RecordedAtUtc);

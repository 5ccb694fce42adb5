namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One detection placed on a playback timeline: <paramref name="Fraction"/> is its position
/// along the lane (0 = clip start, 1 = clip end), <paramref name="OffsetSeconds"/> the seek
/// target it stands for.
/// </summary>
public readonly record struct TimelineMarker(
    double Fraction,
    string ClassName,
    double Confidence,
    double OffsetSeconds);

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One bookmark placed on a recording's timeline: <paramref name="Fraction"/> is its position
/// along the bar, <paramref name="BookmarkId"/> the stored bookmark it came from.
/// </summary>
public readonly record struct BookmarkMarker(
    double Fraction,
    string Label,
    string Note,
    double OffsetSeconds,
    long BookmarkId);

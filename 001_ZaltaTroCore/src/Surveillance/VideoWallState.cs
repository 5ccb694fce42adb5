namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One tile of a video wall: its index in row-major order, where it sits, and the channel it
/// shows (null for an empty tile).
/// </summary>
public sealed record VideoWallCell<TChannel>(int Index, int Row, int Column, TChannel? Channel)
    where TChannel : class;

/// <summary>
/// A video wall as <see cref="VideoWallLayout"/> lays it out: the grid size, the feed it shows,
/// and the cells in row-major order. Treated as immutable; every layout change returns a new
/// state.
/// </summary>
public sealed record VideoWallState<TChannel>(
    int Rows,
    int Columns,
    VideoWallSource Source,
    IReadOnlyList<VideoWallCell<TChannel>> Cells)
    where TChannel : class;

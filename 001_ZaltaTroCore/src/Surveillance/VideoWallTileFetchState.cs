using System;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// What a tile's still last did, for scheduling the next one.
/// </summary>
public readonly record struct VideoWallTileFetchState(
    int CellIndex,
    DateTimeOffset? LastAttempt,
    DateTimeOffset? LastSuccess,
    int ConsecutiveFailures)
{
    /// <summary>
    /// No attempt, no success and no failures. DueAt returns null for this state, so the planner
    /// ranks it as most overdue.
    /// </summary>
    public static VideoWallTileFetchState New(int cellIndex) =>
        new(cellIndex, null, null, 0);
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// When and how concurrently the wall is allowed to fetch.
///
/// Pure value so the budget can be pinned in Core and moved between platforms
/// without behavior change.
/// </summary>
public readonly record struct VideoWallRefreshPolicy(
    TimeSpan Interval,
    int MaxConcurrent,
    TimeSpan FirstBackoff,
    TimeSpan MaxBackoff);

/// <summary>
/// Decisions that fall out of what each tile's fetcher last did — when its next
/// still is due and which tiles may fetch now within the wall's budget.
///
/// Stateless on purpose: the caller owns when "now" is.
///
/// The budget is a ceiling on calls in flight, not on calls per second.
///
/// Backoff doubles per consecutive failure and holds at <c>MaxBackoff</c>.
/// </summary>
public static class VideoWallRefreshPlanner
{
    /// <summary>
    /// What a wall should default to: a still every second, four calls at a
    /// time, a two-second wait after the first failure, and at most a minute.
    /// </summary>
    public static readonly VideoWallRefreshPolicy Default = new(
        Interval: TimeSpan.FromSeconds(1),
        MaxConcurrent: 4,
        FirstBackoff: TimeSpan.FromSeconds(2),
        MaxBackoff: TimeSpan.FromMinutes(1));

    /// <summary>
    /// The wait a tile owes before it may try again.
    ///
    /// Doubled per consecutive failure so a dead channel cannot cost one attempt
    /// per interval forever. Zero before the first failure — a healthy tile
    /// owes nothing beyond its interval.
    /// </summary>
    public static TimeSpan BackoffFor(VideoWallRefreshPolicy policy, int consecutiveFailures)
    {
        // A negative failure count is treated like zero.
        if (consecutiveFailures <= 0)
        {
            return TimeSpan.Zero;
        }

        // Unbounded doubling would overflow the tick count, so the doubling
        // stops once it reaches its cap.
        var backoff = policy.FirstBackoff.Ticks;
        // With the default policy, 1 failure waits 2s, 2 wait 4s and 3 wait 8s. At 6 failures the
        // doubling reaches 64s and is cut to 60s. The loop stops once the cap is reached, so large
        // failure counts cannot overflow.
        for (var attempt = 1; attempt < consecutiveFailures; attempt++)
        {
            if (backoff >= policy.MaxBackoff.Ticks)
            {
                break;
            }
            backoff *= 2;
        }

        return TimeSpan.FromTicks(Math.Min(backoff, policy.MaxBackoff.Ticks));
    }

    /// <summary>
    /// When a tile's next still is due, or <c>null</c> when the wall cannot say
    /// — because it has no recorded attempt or success, and so is always due.
    ///
    /// After a success the tile waits out its interval. After a failure it waits
    /// out its backoff instead.
    /// </summary>
    public static DateTimeOffset? DueAt(VideoWallRefreshPolicy policy, VideoWallTileFetchState tile)
    {
        // Adding a TimeSpan to a null timestamp gives null. A tile that never succeeded, or that
        // failed with no recorded attempt, is therefore always due.
        return tile.ConsecutiveFailures > 0
            ? tile.LastAttempt + BackoffFor(policy, tile.ConsecutiveFailures)
            : tile.LastSuccess + policy.Interval;
    }

    /// <summary>
    /// Which occupied tiles, most overdue first, may start a fetch this tick.
    ///
    /// Ordered by how far past due the tile is, with the cell index breaking
    /// ties. Empty cells are never fetched.
    /// </summary>
    public static IReadOnlyList<int> Plan<TChannel>(
        VideoWallState<TChannel> wall,
        IReadOnlyDictionary<int, VideoWallTileFetchState> tiles,
        VideoWallRefreshPolicy policy,
        int inFlight,
        DateTimeOffset now)
        where TChannel : class
    {
        ArgumentNullException.ThrowIfNull(wall);
        ArgumentNullException.ThrowIfNull(tiles);

        if (inFlight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inFlight), inFlight, "Calls in flight cannot be negative.");
        }

        // A zero budget would starve the wall of stills forever — every tile
        // goes stale, none ever refills — so it is refused as a mistake rather
        // than obeyed as an intention.
        if (policy.MaxConcurrent < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), policy.MaxConcurrent,
                "A policy that allows no concurrent calls would freeze the wall; say so explicitly instead.");
        }

        // A caller with more in flight than the budget gets an empty plan, not an exception.
        var budget = policy.MaxConcurrent - inFlight;
        if (budget <= 0)
        {
            return Array.Empty<int>();
        }

        var due = new List<(int Index, TimeSpan Late)>();
        foreach (var cell in wall.Cells)
        {
            if (cell.Channel is null)
            {
                continue;
            }

            // A tile with no due time is treated as maximally overdue, so it
            // outranks any tile merely at its interval or past a backoff.
            var tile = tiles.TryGetValue(cell.Index, out var known)
                ? known
                : VideoWallTileFetchState.New(cell.Index);

            var dueAt = DueAt(policy, tile);
            if (dueAt is null)
            {
                // TimeSpan.MaxValue sorts ahead of any real lateness.
                due.Add((cell.Index, TimeSpan.MaxValue));
            }
            else if (dueAt.Value <= now)
            {
                // A tile due exactly at now has lateness zero and is still included.
                due.Add((cell.Index, now - dueAt.Value));
            }
        }

        // Breaking ties by cell index keeps the plan the same for the same input.
        return due
            .OrderByDescending(d => d.Late)
            .ThenBy(d => d.Index)
            .Take(budget)
            .Select(d => d.Index)
            .ToList();
    }
}

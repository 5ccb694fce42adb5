using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A fetch that has been issued but not yet settled. The page a result belongs
/// to is part of its identity — a still on its way back from page 1 must never
/// paint a tile on page 2.
/// </summary>
public readonly record struct VideoWallFetchInFlight(int PageIndex, int CellIndex, DateTimeOffset StartedAt);

/// <summary>
/// What happens when the operator switches pages while fetches are airborne.
///
/// A still fetched for one page must never render on another: cancel the old
/// page's fetches, and count only what is left against the budget.
/// </summary>
public static class VideoWallPageSwitch
{
    /// <summary>
    /// The fetches that do not belong to the current page, in deterministic
    /// order. The shell cancels these rather than letting them repaint a tile on
    /// a page nobody is looking at.
    /// </summary>
    public static IReadOnlyList<VideoWallFetchInFlight> StaleAfterPageFlip(
        IReadOnlyList<VideoWallFetchInFlight> inFlight,
        int currentPageIndex)
    {
        // Sorting by page, then by cell, makes the cancel order independent of the order fetches
        // were issued.
        ArgumentNullException.ThrowIfNull(inFlight);
        return inFlight
            .Where(f => f.PageIndex != currentPageIndex)
            .OrderBy(f => f.PageIndex)
            .ThenBy(f => f.CellIndex)
            .ToList();
    }

    /// <summary>
    /// Whether a fetch, once it settles, should be applied at all: only while
    /// its page is the one on screen, otherwise it would write a still for a
    /// tile on a page nobody is looking at.
    /// </summary>
    public static bool ShouldApplyResult(VideoWallFetchInFlight fetch, int currentPageIndex) =>
        fetch.PageIndex == currentPageIndex;

    /// <summary>
    /// How many new fetches the policy's budget admits, given what is already
    /// airborne and whether the old page's fetches were cancelled.
    /// </summary>
    public static int BudgetAfterPageFlip(
        VideoWallRefreshPolicy policy,
        IReadOnlyList<VideoWallFetchInFlight> inFlight,
        int currentPageIndex,
        bool cancelStale)
    {
        ArgumentNullException.ThrowIfNull(inFlight);

        // A zero budget would starve the wall of stills forever — every tile
        // goes stale, none ever refills — so it is refused as a mistake rather
        // than obeyed as an intention.
        if (policy.MaxConcurrent < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), policy.MaxConcurrent,
                "A policy that allows no concurrent calls would freeze the wall; say so explicitly instead.");
        }

        // Once the old page's fetches are cancelled they no longer count
        // against the budget; only the current page's fetches hold slots.
        var stale = cancelStale
            ? inFlight.Count(f => f.PageIndex == currentPageIndex)
            : inFlight.Count;

        // More in flight than the budget yields 0 rather than a negative count.
        return Math.Max(0, policy.MaxConcurrent - stale);
    }
}

/*
 * Carries the switch's global LLDP settings together with its neighbor list as one record with
 * init-only properties. The constructor stores each argument unchanged, and Deconstruct hands them
 * back in the same order: status, interval, multiplier, neighbors.
 */
namespace ZaltaTro.Core.Config;

using System.Collections.Generic;

/// <summary>
/// LLDP info from the switch.
/// </summary>
public record class LldpResult
{
    public LldpResult(
        bool? LldpStatus,
        int? TlvAdvIntv,
        int? HoldMulti,
        IReadOnlyList<LldpNeighbor> Neighbors
    )
    {
        this.LldpStatus = LldpStatus;
        this.TlvAdvIntv = TlvAdvIntv;
        this.HoldMulti = HoldMulti;
        this.Neighbors = Neighbors;
    }

    // Globally enabled?
    public bool? LldpStatus { get; init; }

    // LLDP packet advertisement interval
    public int? TlvAdvIntv { get; init; }

    // Hold multiplier
    public int? HoldMulti { get; init; }

    /// <summary>
    /// Stored as passed, with no copy and no null check, so a null list stays null.
    /// </summary>
    public IReadOnlyList<LldpNeighbor> Neighbors { get; init; }

    public void Deconstruct(
        out bool? LldpStatus,
        out int? TlvAdvIntv,
        out int? HoldMulti,
        out IReadOnlyList<LldpNeighbor> Neighbors
    )
    {
        LldpStatus = this.LldpStatus;
        TlvAdvIntv = this.TlvAdvIntv;
        HoldMulti = this.HoldMulti;
        Neighbors = this.Neighbors;
    }
}

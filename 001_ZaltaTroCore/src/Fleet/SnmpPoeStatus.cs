using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Live PoE state read from a switch via SNMP (RFC 3621 pethMainPseTable). Unlike
/// <c>FleetPoeSummary</c> (sourced from the fleet database, up to 60s stale),
/// this is the switch's CURRENT instantaneous power state — the same POST
/// /api/v1/fleet-optics/poe/snmp-status endpoint the web dashboard reads via
/// api.js. Used by the switch-detail PoE card's Refresh button.
/// </summary>
public record SnmpPoeStatus(
    long TotalPowerMw,
    IReadOnlyList<SnmpPoePort> Ports,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Failure result: Success is false, total power is zero and Ports is an empty shared array
    /// rather than null, so callers can enumerate it without a null check and read ErrorMessage for
    /// the reason.
    /// </summary>
    public static SnmpPoeStatus Empty(string errorMessage)
        => new(0, Array.Empty<SnmpPoePort>(), false, errorMessage);
}

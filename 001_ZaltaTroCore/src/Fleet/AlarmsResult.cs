using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Envelope for GET /api/v1/alarms?active=true — mirrors the vendor server's
/// own { count, total, limit, offset, alarms: [...] } shape, same as web's
/// api.getAlarms(). The UI distinguishes a genuinely empty fleet (everything
/// clean) from a load error (couldn't reach any server) — same principle as
/// FleetManager.RefreshApsFromAllDevicesAsync's GetFleetAps()==null
/// distinction.
/// </summary>
public record AlarmsResult(
    IReadOnlyList<AlarmEntry> Alarms,
    int Total,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Load-error result: Success false with zero Total and an empty, non-null list. A reachable
    /// but clean fleet instead has Success true, which keeps the two cases apart.
    /// </summary>
    public static AlarmsResult Empty(string errorMessage)
        => new(Array.Empty<AlarmEntry>(), 0, false, errorMessage);
}

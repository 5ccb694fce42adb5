using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Gateway;

/// <summary>
/// Decides when VPN heartbeats are due: only while the VPN tab is open, for each
/// connected site, every Interval (10s).
/// </summary>
public sealed class VpnHeartbeatSchedule
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Status matching is exact and case-sensitive; any other value, such as "Connected", does not
    /// count.
    /// </summary>
    public bool ShouldHeartbeat(bool isTabOpen, IReadOnlyCollection<VpnConnection> connections)
        => isTabOpen && connections.Any(c => c.Status == "connected");

    /// <summary>
    /// Distinct keeps a site with several connected rows from being heartbeated twice per interval.
    /// </summary>
    public IReadOnlyList<int> ConnectedSiteIds(IReadOnlyCollection<VpnConnection> connections)
        => connections
            .Where(c => c.Status == "connected")
            .Select(c => c.SiteId)
            .Distinct()
            .ToList();
}

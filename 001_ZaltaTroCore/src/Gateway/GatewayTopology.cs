/*
 * Lays out a gateway graph for drawing: one site becomes the hub at a fixed point, the other sites
 * are spaced evenly on a circle around it, and each VPN connection becomes a link from the hub to
 * its site. Build is pure, so equal inputs always give equal coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Gateway;

public sealed record GatewayTopologyLink(int FromSiteId, int ToSiteId, string Status);

public sealed record GatewayTopologyGraph(
    IReadOnlyList<GatewayTopologyNode> Nodes,
    IReadOnlyList<GatewayTopologyLink> Links);

/// <summary>
/// Pure layout for the gateway graph: one hub site with the other sites on a
/// ring around it. Geometry is deterministic for a given input.
/// </summary>
public static class GatewayTopology
{
    public static GatewayTopologyGraph Build(
        IReadOnlyList<GatewaySite> sites,
        IReadOnlyList<VpnConnection> connections,
        int? selectedSiteId)
    {
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(connections);

        if (sites.Count == 0) return new([], []);

        // The hub is the selected site if there is one, then the first connection's site, then the
        // first site. If the chosen id is not among the sites, it is reset to sites[0] below.
        int hubSiteId = selectedSiteId ?? connections.FirstOrDefault()?.SiteId ?? sites[0].Id;
        const double hubX = 240, hubY = 180, hubRadius = 60;
        // The ring grows with the site count: 2 sites give max(80, 76) = 80, and 5 sites give 60 +
        // 40 = 100.
        double radius = Math.Max(80, hubRadius + sites.Count * 8);
        var nodes = new List<GatewayTopologyNode>();
        int hubIndex = sites.ToList().FindIndex(site => site.Id == hubSiteId);
        if (hubIndex < 0)
        {
            hubIndex = 0;
            hubSiteId = sites[0].Id;
        }
        for (int i = 0; i < sites.Count; i++)
        {
            var site = sites[i];
            if (site.Id == hubSiteId)
            {
                nodes.Add(new GatewayTopologyNode(
                    site.Id, site.Name, site.Online, selectedSiteId == site.Id, hubX, hubY));
                continue;
            }
            // Sites after the hub shift down one slot so the ring has no gap. With 4 sites and the
            // hub at index 1, indexes 0, 2 and 3 become slots 0, 1 and 2, at angles 0, 2π/3 and
            // 4π/3.
            int ringIndex = i < hubIndex ? i : i - 1;
            int ringCount = Math.Max(1, sites.Count - 1);
            double angle = Math.Tau * ringIndex / ringCount;
            nodes.Add(new GatewayTopologyNode(
                site.Id,
                site.Name,
                site.Online,
                selectedSiteId == site.Id,
                hubX + Math.Cos(angle) * radius,
                hubY + Math.Sin(angle) * radius));
        }

        // Links from the hub to itself are dropped, and only the first connection for each target
        // site is kept.
        var links = connections
            .Select(connection => new GatewayTopologyLink(hubSiteId, connection.SiteId, connection.Status))
            .Where(link => link.ToSiteId != hubSiteId)
            .GroupBy(link => link.ToSiteId)
            .Select(group => group.First())
            .ToList();
        return new(nodes, links);
    }
}

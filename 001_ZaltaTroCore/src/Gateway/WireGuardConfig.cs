/*
 * Immutable records carry gateway results: a WireGuard configuration text with its filename,
 * addressing, allowed IPs, mode and warnings; intersite status with site counts, subnet conflicts
 * between site pairs and routing rules; and the outcome of an intersite update. RoutingRule alone
 * is a mutable class with settable properties.
 */
using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Gateway;

public record WireGuardConfig(
    string Config, 
    string Filename, 
    string SiteName, 
    string VpnAddress, 
    string ServerEndpoint, 
    string ServerPublicKey, 
    IReadOnlyList<string> AllowedIps, 
    bool IntersiteEnabled,
    string ConfigMode,
    string ExcludedSubnet,
    IReadOnlyList<GatewayWarning> Warnings
);

public record GatewayWarning(string Type, string Message, object Details);

public record IntersiteStatus(
    bool Enabled, 
    int TotalSites, 
    int SitesWithLan, 
    IReadOnlyList<IntersiteConflict> Conflicts, 
    IReadOnlyList<RoutingRule> RoutingRules
);

public record IntersiteConflict(string SiteA, string SiteASubnet, string SiteB, string SiteBSubnet);

public sealed class RoutingRule
{
    /// <summary>
    /// Chains to the full constructor with a null Id, zero site ids and an empty Action, so a
    /// default rule never holds a null Action.
    /// </summary>
    public RoutingRule() : this(null, 0, 0, string.Empty, null, null) { }

    /// <summary>
    /// Site names are optional and stay null unless passed.
    /// </summary>
    public RoutingRule(int? id, int sourceSiteId, int destSiteId, string action, string? sourceSiteName = null, string? destSiteName = null)
    {
        Id = id;
        SourceSiteId = sourceSiteId;
        DestSiteId = destSiteId;
        Action = action;
        SourceSiteName = sourceSiteName;
        DestSiteName = destSiteName;
    }

    public int? Id { get; set; }
    public int SourceSiteId { get; set; }
    public int DestSiteId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? SourceSiteName { get; set; }
    public string? DestSiteName { get; set; }
}

public record IntersiteUpdateResult(bool Ok, bool Enabled);

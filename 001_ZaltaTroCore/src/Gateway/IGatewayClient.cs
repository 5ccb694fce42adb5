namespace ZaltaTro.Core.Gateway;

public interface IGatewayClient
{
    Task<IReadOnlyList<GatewaySite>> GetSitesAsync();
    Task<GatewaySite> CreateSiteAsync(string name, string location);

    /// <summary>Update a gateway site (PUT /api/v1/gateway/sites/{id}).</summary>
    Task<GatewaySite> UpdateSiteAsync(int siteId, GatewaySiteWrite update);

    /// <summary>Delete a gateway site (DELETE /api/v1/gateway/sites/{id}).</summary>
    Task DeleteSiteAsync(int siteId);

    /// <summary>Fetch the WireGuard config for a site.</summary>
    Task<WireGuardConfig> GetWireGuardConfigAsync(int siteId, string? excludeSubnet = null);

    /// <summary>
    /// Queue a gateway-side re-scan for <paramref name="siteId"/>
    /// (POST /api/v1/gateway/sites/{id}/rescan).
    /// </summary>
    Task RequestRescanAsync(int siteId);

    /// <summary>Inter-site internet-sharing state (GET /api/v1/gateway/intersite).</summary>
    Task<IntersiteStatus> GetIntersiteStatusAsync();

    /// <summary>Master toggle for internet sharing across all gateway sites
    /// (POST /api/v1/gateway/intersite with body {enabled}).</summary>
    Task<IntersiteUpdateResult> UpdateIntersiteAsync(bool enabled);

    /// <summary>Force connected sites to re-run setup now (POST /api/v1/gateway/intersite/refresh).</summary>
    Task RefreshIntersiteAsync();

    /// <summary>
    /// Returns the full list of routing rules.
    /// </summary>
    Task<IReadOnlyList<RoutingRule>> GetRoutingRulesAsync();
    /// <summary>
    /// Replaces the rules with the whole list given, so send every rule to keep, not only the
    /// changed ones.
    /// </summary>
    Task UpdateRoutingRulesAsync(IReadOnlyList<RoutingRule> rules);
}

namespace ZaltaTro.Core.Sites;

public interface ISiteManagementClient
{
    /// <summary>
    /// Sites use integer ids, while site templates use string ids.
    /// </summary>
    Task<SiteDetail> GetDetailAsync(int id);
    Task<int> CreateAsync(SiteCreate site);
    Task UpdateAsync(int id, SiteUpdate update);
    Task<SiteScanResult> RunSiteScanAsync(int id);
    /// <summary>
    /// Single-host adoption by MAC and IP; a null name leaves naming to the backend.
    /// </summary>
    Task<AdoptDiscoveredHostResult> AdoptDiscoveredHostAsync(string mac, string ip, string? name);
    /// <summary>
    /// Batch overload; a null siteId adopts without a site binding.
    /// </summary>
    Task<AdoptDiscoveredHostBatchResult> AdoptDiscoveredHostAsync(
        IReadOnlyList<DiscoveredHostToAdopt> devices,
        int? siteId);
    /// <summary>
    /// Sites are archived rather than deleted through this client.
    /// </summary>
    Task ArchiveAsync(int id);

    // Site template operations (backend template catalog).
    Task BindTemplateAsync(int id, string templateId);
    /// <summary>
    /// Unbind and sync act on the site's currently bound template.
    /// </summary>
    Task UnbindTemplateAsync(int id);
    Task SyncTemplateAsync(int id);
    /// <summary>
    /// Reports how far the site has moved from its bound template.
    /// </summary>
    Task<TemplateDrift> GetDriftAsync(int id);
    /// <summary>
    /// Applies one template to many sites, with results reported in BulkApplyResult.
    /// </summary>
    Task<BulkApplyResult> BulkApplyTemplateAsync(IReadOnlyList<int> siteIds, string templateId);

    /// <summary>Discovery sync — push the current Sites-page MAC
    /// cache (grouped by site) to the server's Discovery tab, one
    /// idempotent upsert per site. Fires on Discovery open and whenever
    /// the cache materially changes (MacDiscoveryEngine.CacheChanged).
    /// Full-list-per-site; the server owns stale-row cleanup. Per-site
    /// failures are logged and skipped; the host never throws on a
    /// transient backend error.</summary>
    Task<DiscoveryReportPushResult> PushDiscoveryReportAsync(
        int siteId,
        string agent,
        IReadOnlyList<DiscoveryReportDeviceToPush> devices,
        CancellationToken cancellationToken = default);
}

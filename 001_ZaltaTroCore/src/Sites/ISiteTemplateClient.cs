namespace ZaltaTro.Core.Sites;

public interface ISiteTemplateClient
{
    /// <summary>
    /// Null category or search means no filter of that kind.
    /// </summary>
    Task<IReadOnlyList<SiteTemplateOut>> ListAsync(string? category = null, string? search = null);

    /// <summary>Lists only the backend's shipped system templates (templates
    /// migrated into the catalog but not yet editable as tenant-owned).</summary>
    Task<IReadOnlyList<SiteTemplateOut>> ListSystemAsync(
        string? category = null, string? search = null);

    Task<SiteTemplateOut> GetAsync(string templateId);
    Task<SiteTemplateOut> CreateAsync(SiteTemplateCreateRequest request);
    Task<SiteTemplateOut> UpdateAsync(string templateId, SiteTemplateUpdateRequest request);
    Task DeleteAsync(string templateId);
    /// <summary>
    /// Clone returns the new template, whose id differs from the source.
    /// </summary>
    Task<SiteTemplateOut> CloneAsync(string templateId);

    Task<IReadOnlyList<SiteTemplateVersion>> ListVersionsAsync(string templateId);
    /// <summary>
    /// Version numbers are those listed by ListVersionsAsync.
    /// </summary>
    Task<SiteTemplateOut> RestoreVersionAsync(string templateId, int version);
}

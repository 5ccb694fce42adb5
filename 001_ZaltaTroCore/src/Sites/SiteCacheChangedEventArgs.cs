namespace ZaltaTro.Core.Sites;

/// <summary>
/// What a refresh changed in the cached site list, by site name: sites added, removed, and sites
/// whose name, device count, site type or health changed (listed under their new name).
/// </summary>
public sealed record SiteCacheChangedEventArgs(
    IReadOnlyList<string> AddedSiteNames,
    IReadOnlyList<string> RemovedSiteNames,
    IReadOnlyList<string> ChangedSiteNames,
    int SiteCount);

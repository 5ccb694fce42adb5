namespace ZaltaTro.Core.Sites;

public interface ISiteCache
{
    /// <summary>
    /// The cached list; use RefreshAsync to force a backend read.
    /// </summary>
    Task<IReadOnlyList<Site>> GetSitesAsync();
    Task<IReadOnlyList<Site>> RefreshAsync();
    /// <summary>
    /// The snapshot carries freshness; forceRefresh skips the cached value.
    /// </summary>
    Task<SiteCacheSnapshot> GetSnapshotAsync(bool forceRefresh = false);

    /// <summary>
    /// Raised when a <see cref="RefreshAsync"/> materially changes the
    /// cached site list (a site was added, removed, renamed, or its
    /// device count / site-type / health changed). Does NOT fire for a
    /// forced refresh that returns an unchanged list. The payload carries
    /// only scalar change data (names + counts), not <see cref="Site"/>
    /// references, so subscribers never observe the cache's live
    /// mutation window.
    /// </summary>
    event Action<SiteCacheChangedEventArgs> SitesChanged;
}

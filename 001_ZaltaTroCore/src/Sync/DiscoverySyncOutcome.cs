namespace ZaltaTro.Core.Sync;

/// <summary>
/// Outcome of one (site, agent) Discovery push per the
/// four-state sync ladder:
/// synced · stale · sync-failed · never-synced.
/// <see cref="Synced"/> is a successful push (possibly followed by a
/// one-shot retry); <see cref="PushFailed"/> is a push that could not be
/// persisted even after the retry — the prior server copy, if any, is
/// now stale. <see cref="SkippedNoSite"/> is a no-op outcome for
/// unbound hosts (no <c>SiteId</c>); the host excludes those from the
/// corresponding per-site push entirely — they're never counted in
/// <see cref="PushFailed"/>.
/// </summary>
public enum DiscoverySyncOutcome
{
    /// <summary>
    /// Synced can include a push that only succeeded on the retry.
    /// </summary>
    Synced,
    PushFailed,
    /// <summary>
    /// Never counted as a failure; hosts without a site are left out of the push.
    /// </summary>
    SkippedNoSite,
}

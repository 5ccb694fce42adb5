namespace ZaltaTro.Core.Sites;

/// <summary>
/// Derived, pure state of a <see cref="SiteCacheSnapshot"/>'s
/// freshness. Computed from the snapshot's own fields — the cache never
/// stores this.
/// </summary>
public enum SiteCacheFreshness
{
    /// <summary>No snapshot value exists yet (never refreshed and never loaded).</summary>
    NoData,

    /// <summary>Last-known snapshot — either SQLite-loaded on an empty cache, or a stale value held across a failed refresh.</summary>
    LastKnown,

    /// <summary>Snapshot freshly returned by the backend.</summary>
    Live,
}

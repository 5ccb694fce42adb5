namespace ZaltaTro.Core.Admin;

/// <summary>
/// Overall freshness of the asset list: the count is not applied until both
/// per-source queries succeed.
/// </summary>
public enum AssetFreshness
{
    /// <summary>Both sources resolved this load.</summary>
    Trusted,

    /// <summary>At least one source failed; the displayed count is the last applied, or none.</summary>
    Stale,

    /// <summary>Not loaded yet.</summary>
    Unknown,
}

/// <summary>
/// Source of announcements that are currently active.
/// </summary>
public interface IAnnouncementsClient
{
    Task<IReadOnlyList<AnnouncementItem>> GetActiveAsync();
}

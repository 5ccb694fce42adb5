namespace ZaltaTro.Core.Sync;

/// <summary>
/// Why a locally visible host is NOT publishIp-claimed on the canonical device
/// (Work Package 2 — the fleet never under-reports what this viewer sees).
/// <list type="bullet">
/// <item><see cref="PushFailed"/> — host belongs to a synced site whose push failed.</item>
/// <item><see cref="NoSiteSelected"/> — host has no site binding yet; cannot belong to a synced set.</item>
/// <item><see cref="NotInSyncedSet"/> — the server's authoritative push list omitted it (site scope rules).</item>
/// </list>
/// Surfaced in the Discovery Sync ledger with reconcile copy, never persisted.
/// </summary>
public enum DiscoverySyncGapReason
{
    /// <summary>
    /// Reasons are shown in the sync ledger and never stored.
    /// </summary>
    PushFailed,
    /// <summary>
    /// Applies before any push, since the host has no site to sync.
    /// </summary>
    NoSiteSelected,
    /// <summary>
    /// The server's push list is authoritative, so this gap is expected under its scope rules.
    /// </summary>
    NotInSyncedSet,
}

using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Sites;
using System;
using System.Collections.Generic;

namespace ZaltaTro.App;

/// <summary>
/// Holds the current site selection plus the list of sites the authenticated user
/// can access.
///
/// Fires <see cref="SiteChanged"/> when the selection changes.
///
/// Construction reads the persisted site id (via <see cref="ICredentialStore.LoadSiteId"/>).
/// </summary>
public sealed class SiteContext
{
    private readonly ICredentialStore _credentialStore;

    public SiteContext(ICredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
        // Restores the persisted choice before any site list is loaded, so the id may refer to a
        // site that is not in Sites yet.
        CurrentSiteId = credentialStore.LoadSiteId();
        Sites = Array.Empty<Site>();
    }

    /// <summary>Currently-selected site id, or null if no site is chosen.</summary>
    public int? CurrentSiteId { get; private set; }

    /// <summary>Sites the user can access.</summary>
    public IReadOnlyList<Site> Sites { get; private set; }

    /// <summary>Fired immediately after <see cref="SetCurrentSite"/> changes the
    /// current site.</summary>
    public event Action? SiteChanged;

    /// <summary>Replaces the available sites list. Does not change the current site.</summary>
    public void SetSites(IReadOnlyList<Site> sites)
    {
        // Sites is not checked against CurrentSiteId here; a stale selection remains until
        // SetCurrentSite is called.
        Sites = sites;
    }

    /// <summary>Switches the active site and fires <see cref="SiteChanged"/>. Passing the
    /// current id is a no-op. A non-null id is persisted best-effort: an
    /// <see cref="InvalidOperationException"/> from the store is swallowed.</summary>
    public void SetCurrentSite(int? siteId)
    {
        // Equal ids return early, so SiteChanged never fires for a no-op and the store is not
        // written again.
        if (CurrentSiteId == siteId) return;
        CurrentSiteId = siteId;
        // Clearing the selection to null is kept in memory only; the stored id is left as it was.
        if (siteId is { } id)
        {
            try { _credentialStore.SaveSiteId(id); } catch (InvalidOperationException) { }
        }
        // Subscribers run after the id is updated and saved, so they always read the new
        // CurrentSiteId.
        SiteChanged?.Invoke();
    }
}

using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Sites;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ZaltaTro.App;

public static class SiteSelectionFlow
{
    /// <summary>
    /// Runs the post-login site selection flow. When the picker is needed it is shown and
    /// the main shell only opens after the user confirms a site. Otherwise the shell opens
    /// immediately and the site id to persist, if any, is saved.
    ///
    /// A network failure or timeout while loading sites opens the shell directly.
    /// </summary>
    public static async Task ProceedAfterLogin(
        string apiToken,
        ICredentialStore credentialStore,
        LocaleCatalog locale)
    {
        // A fresh client is created per login and never disposed here, because the picker's sites
        // client keeps using it after this method returns.
        var http = new HttpClient();
        var api = new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl);
        api.SetBearerToken(apiToken);
        var sitesClient = new SitesClient(api);

        IReadOnlyList<Site> sites;
        int? savedSiteId;
        try
        {
            // Only HTTP failures and timeouts are caught; any other exception from loading sites
            // propagates to the caller.
            sites = await sitesClient.GetSitesAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Don't block the shell over a transient /api/sites failure.
            var fallbackWindow = new MainShellWindow(apiToken, credentialStore, locale);
            fallbackWindow.Show();
            return;
        }
        // The saved id is read only after sites load, since the decision needs both values
        // together.
        savedSiteId = credentialStore.LoadSiteId();

        if (!SiteSelectionDecision.ShouldShowPicker(sites, savedSiteId))
        {
            // The picker is skipped when the decision allows it, and any id it picks is saved
            // before the shell opens.
            if (SiteSelectionDecision.SiteIdToPersist(sites, savedSiteId) is { } persist)
            {
                try { credentialStore.SaveSiteId(persist); } catch (InvalidOperationException) { }
            }
            var window = new MainShellWindow(apiToken, credentialStore, locale);
            window.Show();
            return;
        }

        var pickerWindow = new SitePickerWindow(sitesClient);
        // The shell opens only from this handler, so closing the picker without choosing never
        // opens a main window.
        pickerWindow.SiteSelected += (site) =>
        {
            // Saving is best-effort: a failure doesn't block the user from continuing.
            try { credentialStore.SaveSiteId(site.Id); } catch (InvalidOperationException) { }
            var window = new MainShellWindow(apiToken, credentialStore, locale);
            window.Show();
        };
        pickerWindow.Show();
    }
}

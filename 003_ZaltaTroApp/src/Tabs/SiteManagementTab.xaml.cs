/*
 * Code-behind for a WPF tab that lists sites and works on them. It creates, edits and archives
 * sites, binds, unbinds, syncs and drift-checks templates, bulk-applies a template, assigns
 * siteless devices to a site, and scans a site's network to adopt hosts. RefreshAsync pulls a site
 * snapshot from the cache, binds it to the grid and the target-site picker, then loads siteless
 * devices and the template catalog in that order. Selecting a grid row stores _selectedSite,
 * clears the detail panel and loads that site's devices and detail; each per-site action captures
 * the selected Id before its first await. Every network action runs inside RunBusyAsync, which
 * disables the action buttons and shows the busy bar until the work ends. Client exceptions and
 * HttpRequestException are caught per action and reported in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Sites;

namespace ZaltaTro.App.Tabs;

public partial class SiteManagementTab : UserControl
{
    /// <summary>
    /// Source of the site list; its snapshot carries freshness, a last-success time and a failure
    /// summary as well as the sites themselves.
    /// </summary>
    private readonly ISiteCache _siteCache;
    private readonly ISiteManagementClient _managementClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly ISiteTemplateClient _templateClient;
    private readonly IClaimStatusClient _claimStatusClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Set only by SitesGrid_SelectionChanged and cleared on archive; null means no site is chosen,
    /// and every per-site action checks it before doing anything.
    /// </summary>
    private Site? _selectedSite;
    /// <summary>
    /// Last detail fetched for the selected site; reset to null whenever the selection changes or
    /// the site is archived, and set only after the id guard confirms the fetch still matches the
    /// selection.
    /// </summary>
    private SiteDetail? _selectedDetail;
    /// <summary>
    /// Hands out the cancellation token that each refresh checks after its awaits, so a refresh
    /// that has been superseded stops writing to the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Backing collection of the Scan Results grid; it is emptied whenever the detail panel is
    /// cleared or a new scan starts, so its rows always belong to the current site's latest scan.
    /// </summary>
    private readonly ObservableCollection<ScanHostRow> _scanHosts = new();
    /// <summary>
    /// Persists the Basic/Advanced mode across sessions under a per-tab key.
    /// </summary>
    private readonly UiPreferencesStore _uiPreferencesStore;

    /// <summary>
    /// Dependencies arrive through the constructor and are stored unchanged; the named XAML
    /// elements only exist after InitializeComponent.
    /// </summary>
    public SiteManagementTab(
        ISiteCache siteCache,
        ISiteManagementClient managementClient,
        IDeviceListClient deviceListClient,
        ISiteTemplateClient templateClient,
        IClaimStatusClient claimStatusClient,
        LocaleCatalog locale,
        UiPreferencesStore uiPreferencesStore)
    {
        // Must run first: every later line touches elements created by the XAML, and they are null
        // before this call.
        InitializeComponent();
        _siteCache = siteCache;
        _managementClient = managementClient;
        _deviceListClient = deviceListClient;
        _templateClient = templateClient;
        _claimStatusClient = claimStatusClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        // Bound once here; later scans mutate the same collection instead of rebinding, and the
        // grid follows the changes.
        ScanResultsGrid.ItemsSource = _scanHosts;
        // The collection starts empty, so this shows the empty-results hint from the start.
        UpdateScanResultsHint();
        // Restore the per-tab mode preference. Fire-and-forget so the
        // constructor is not blocked; the toggle stays basic until the
        // read completes.
        _ = InitializeModeAsync();
        // `async void` by necessity: Loaded has no async variant.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Reads the persisted Basic/Advanced mode preference and applies it.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        // Any stored value other than the exact string "advanced", including null when nothing was
        // saved, yields Basic mode.
        var saved = await _uiPreferencesStore.GetAsync("tab.SiteManagementTab.mode");
        // Ordinal comparison is case-sensitive, so a stored "Advanced" is read as Basic.
        ModeToggle.IsChecked = string.Equals(saved, "advanced", StringComparison.Ordinal);
        // Applies the sections for whatever the toggle now holds, so the panel matches the
        // restored preference.
        ApplyMode(ModeToggle.IsChecked == true);
    }

    /// <summary>
    /// Flips Basic ↔ Advanced on the toggle and persists the new mode.
    /// </summary>
    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; both null and false count as Basic.
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The write is not awaited, so the sections switch immediately and the handler returns
        // before the store finishes.
        _ = _uiPreferencesStore.SetAsync(
            "tab.SiteManagementTab.mode",
            advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Shows/hides the optional detail-panel sections based on the
    /// Basic/Advanced toggle. Basic hides the Contact and Template
    /// cards; Advanced reveals them both.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        // Collapsed rather than Hidden, so the hidden cards give up their layout space.
        Visibility vis = advanced ? Visibility.Visible : Visibility.Collapsed;
        // Only these two cards depend on the mode; all other detail sections stay visible in both
        // modes.
        UIElement[] surfaces = { ContactSectionGroupBox, TemplateSectionGroupBox };
        foreach (var surface in surfaces) surface.Visibility = vis;
    }

    /// <summary>
    /// Each click asks the guard for a fresh token before reloading.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Full reload of the list, its counts, the status line, the siteless-device card and the
    /// Create template picker, in that order.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            // forceRefresh asks the cache to go to the source instead of returning its stored
            // copy; the snapshot reports through Freshness whether that worked.
            var snapshot = await _siteCache.GetSnapshotAsync(forceRefresh: true);
            // A newer load began while the snapshot was awaited, so this one leaves the UI to it.
            if (token.IsCancellationRequested) return;
            IReadOnlyList<Site> sites = snapshot.Sites;

            // The same list backs both the sites grid and the siteless-assignment target picker,
            // so they always show the same sites.
            SitesGrid.ItemsSource = sites;
            SitelessTargetSiteCombo.ItemsSource = sites;

            // Summary stats + status line always reflect the real refresh
            // outcome: "Offline" stated flatly, plus the last-updated
            // timestamp (or, on a cold-start outage, the fact that there
            // is no data to show at all) -- never "Last updated" on a
            // refresh that actually failed.
            if (snapshot.HasData)
            {
                TotalSitesText.Text = sites.Count.ToString();
                // A site counts as online when at least one device is online. For example, 5 sites
                // of which 3 have OnlineCount above 0 display Total 5, Online 3, Offline 2. A site
                // with no devices therefore lands in Offline.
                int onlineSites = sites.Count(s => s.OnlineCount > 0);
                OnlineSitesText.Text = onlineSites.ToString();
                OfflineSitesText.Text = (sites.Count - onlineSites).ToString();
            }
            else
            {
                // No cached data and no live data: the counts that would
                // otherwise read as "0 sites" instead signal "unknown".
                TotalSitesText.Text = "--";
                // Same placeholder as the total, so all three counts read as unknown together.
                OnlineSitesText.Text = "--";
                OfflineSitesText.Text = "--";
            }

            // Live gives a local short-time stamp; LastKnown names the last successful refresh in
            // local time, or "an earlier session" when that time is null, and appends the failure
            // summary; every other freshness value falls to the no-data message.
            StatusText.Text = snapshot.Freshness switch
            {
                SiteCacheFreshness.Live =>
                    $"Last updated: {DateTime.Now:t}",
                SiteCacheFreshness.LastKnown =>
                    $"Offline -- showing last known data from " +
                    $"{snapshot.LastSuccessfulRefreshUtc?.ToLocalTime().ToString("t") ?? "an earlier session"}. " +
                    $"{snapshot.FailureSummary}",
                _ =>
                    "Offline -- no site data has been loaded yet. This list is unknown, not empty. " +
                    snapshot.FailureSummary
            };

            // Checked again before the follow-up loads, so a superseded refresh does not start two
            // more requests.
            if (token.IsCancellationRequested) return;

            // The two follow-up loads run one after the other, and each checks the same token
            // after its own await.
            await RefreshSitelessDevicesAsync(token);
            if (token.IsCancellationRequested) return;
            await RefreshCreateTemplatesAsync(token);
        });
    }

    /// <summary>
    /// Loads the site template catalog (any status) and binds it to the
    /// Create section's template picker. A failure here is deliberately
    /// non-fatal: the picker simply stays empty and
    /// <see cref="CreateButton_Click"/> creates the site without a template.
    /// </summary>
    private async Task RefreshCreateTemplatesAsync(CancellationToken token)
    {
        // Only the template and HTTP exceptions are caught; any other exception propagates to the
        // caller.
        try
        {
            // No category or search filter, so every template is listed.
            IReadOnlyList<SiteTemplateOut> templates =
                await _templateClient.ListAsync();
            // A superseded load must not overwrite a picker already filled by a newer one.
            if (token.IsCancellationRequested) return;
            NewTemplateCombo.ItemsSource = templates;
        }
        catch (SiteTemplateException)
        {
            if (token.IsCancellationRequested) return;
            // Clearing the source drops any stale list, so a failed load never offers templates
            // from an earlier fetch.
            NewTemplateCombo.ItemsSource = null;
        }
        catch (HttpRequestException)
        {
            // Same handling as the template error: after a network failure the picker is emptied,
            // but only if this load is still current.
            if (token.IsCancellationRequested) return;
            NewTemplateCombo.ItemsSource = null;
        }
    }

    /// <summary>
    /// Shows the siteless-device card only when at least one siteless device was returned; an empty
    /// result or any caught failure hides it.
    /// </summary>
    private async Task RefreshSitelessDevicesAsync(CancellationToken token)
    {
        try
        {
            // The result carries both the returned devices and a separate Total.
            SitelessDevicesResult result = await _deviceListClient.GetSitelessDevicesAsync();
            if (token.IsCancellationRequested) return;
            // No siteless devices: the card is hidden and its list cleared, so Assign All later
            // finds nothing to send.
            if (result.Devices.Count == 0)
            {
                SitelessGroupBox.Visibility = Visibility.Collapsed;
                SitelessDevicesListBox.ItemsSource = null;
                return;
            }

            // This list is also what AssignAllButton_Click reads back to collect the ids it
            // assigns.
            SitelessDevicesListBox.ItemsSource = result.Devices;
            SitelessTitleText.Text = _locale.Get("siteManagementTab.sitelessTitle");
            // The subtitle shows result.Total rather than the number of listed devices; the
            // literal "{n}" in the localized text is replaced with it.
            SitelessSubtitleText.Text = _locale.Get("siteManagementTab.sitelessSubtitle")
                .Replace("{n}", result.Total.ToString());
            SitelessGroupBox.Visibility = Visibility.Visible;
        }
        catch (DeviceListException)
        {
            // On failure the card is hidden, not cleared; its list keeps whatever it held before.
            if (token.IsCancellationRequested) return;
            SitelessGroupBox.Visibility = Visibility.Collapsed;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            SitelessGroupBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Assigns every device in the siteless list to the site chosen in the target picker in a
    /// single batch call.
    /// </summary>
    private async void AssignAllButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker's items are Site objects, so a missing or non-Site selection stops here
        // before any request.
        if (SitelessTargetSiteCombo.SelectedItem is not Site targetSite)
        {
            StatusText.Text = "Select a target site.";
            return;
        }

        // If the list holds no source or a type other than IReadOnlyList<SitelessDevice>, the cast
        // yields null and the empty fallback makes the method return without a call.
        var devices = SitelessDevicesListBox.ItemsSource as IReadOnlyList<SitelessDevice>
                      ?? Array.Empty<SitelessDevice>();
        if (devices.Count == 0) return;
        // Ids are copied before the busy wrapper runs, so later changes to the list do not alter
        // the batch.
        var deviceIds = devices.Select(d => d.Id).ToList();
        await RunBusyAsync(async () =>
        {
            try
            {
                BatchUpdateResult result =
                    await _deviceListClient.AssignSiteToDevicesAsync(deviceIds, targetSite.Id);
                // Reports updated over requested, e.g. 3 ids sent and result.Updated 2 gives
                // "Assigned 2/3".
                StatusText.Text =
                    $"Assigned {result.Updated}/{deviceIds.Count} device(s) to site \"{targetSite.Name}\" at {DateTime.Now:t}.";
                // Only the siteless card is reloaded, with a fresh guard token; the sites grid is
                // left as it was.
                await RefreshSitelessDevicesAsync(_loadGuard.BeginLoad());
            }
            catch (DeviceListException ex)
            {
                StatusText.Text = $"Failed to assign devices to site {targetSite.Id}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Selects every row of the sites grid; BulkApplyButton_Click then works on that
    /// multi-selection.
    /// </summary>
    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        SitesGrid.SelectAll();
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        SitesGrid.UnselectAll();
    }

    /// <summary>
    /// Applies one typed template id to every site selected in the grid in one call.
    /// </summary>
    private async void BulkApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItems holds every selected row, not just the current one; each must be a Site or
        // the cast throws.
        var selectedSites = SitesGrid.SelectedItems.Cast<Site>().ToList();
        if (selectedSites.Count == 0)
        {
            StatusText.Text = "Select at least one site.";
            return;
        }

        // The id is trimmed, so an entry made only of spaces counts as empty.
        string templateId = BulkTemplateIdBox.Text.Trim();
        if (string.IsNullOrEmpty(templateId))
        {
            StatusText.Text = "Enter a template id.";
            return;
        }

        var siteIds = selectedSites.Select(s => s.Id).ToList();
        await RunBusyAsync(async () =>
        {
            try
            {
                BulkApplyResult result =
                    await _managementClient.BulkApplyTemplateAsync(siteIds, templateId);
                // Total, Updated and Skipped come from the server, e.g. Total 4, Updated 3, one
                // skipped entry reads "Applied to 3 of 4 sites (1 skipped)".
                StatusText.Text =
                    $"Applied to {result.Updated} of {result.Total} sites ({result.Skipped.Count} skipped) at {DateTime.Now:t}.";
                // Full reload so the list reflects the new template bindings.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to bulk-apply template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads devices and detail for the newly selected row; runs on every selection change,
    /// including a cleared selection.
    /// </summary>
    private async void SitesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With several rows selected, SelectedItem is the first; with none it is null.
        _selectedSite = SitesGrid.SelectedItem as Site;
        _selectedDetail = null;
        // Cleared before any await so the previous site's values never show while the new site
        // loads; this also drops scan rows and the devices grid.
        ClearDetailPanel();
        if (_selectedSite is null) return;

        // Captured so the async work below keeps the site it started with even if the selection
        // moves on.
        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            // Devices load first and then detail, one after the other; the device fetch handles
            // its own errors, so a failure there does not stop the detail load.
            await RefreshSiteDevicesAsync(siteId);

            try
            {
                SiteDetail detail = await _managementClient.GetDetailAsync(siteId);
                // Drops a late result: if the user picked site 7 and then site 9 before site 7's
                // detail arrived, 7's detail is discarded here.
                if (_selectedSite?.Id != siteId) return;
                _selectedDetail = detail;
                PopulateDetailPanel(detail);
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to load site {siteId} detail: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads the selected site's devices via the per-site device query
    /// (first page of 100). An empty list or a failed/offline fetch each
    /// render with their own distinct empty state; fetch failures
    /// additionally set <c>StatusText</c>.
    /// </summary>
    private async Task RefreshSiteDevicesAsync(int siteId)
    {
        // Requests page 1 with page size 100 for this site; devices beyond the first 100 are not
        // shown.
        try
        {
            IReadOnlyList<FleetDevice> devices =
                await _deviceListClient.GetDevicesAsync(1, 100, siteId, false);
            SiteDevicesGrid.ItemsSource = devices;
            // An empty but successful result shows the no-devices hint rather than an error.
            SiteDevicesHintText.Visibility = devices.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // A success clears any error line left by an earlier failed fetch.
            ShowSiteDevicesError(null);
        }
        catch (DeviceListException ex)
        {
            // Clearing the grid on failure keeps an earlier site's devices from staying on screen.
            SiteDevicesGrid.ItemsSource = null;
            // The error line replaces the hint; the status bar carries the exception text for
            // detail.
            ShowSiteDevicesError(_locale.Get("siteManagementTab.devicesTab.loadFailed"));
            StatusText.Text = $"Failed to load devices for site {siteId}: {ex.Message}";
        }
        catch (HttpRequestException ex)
        {
            SiteDevicesGrid.ItemsSource = null;
            // Offline gets its own localized line, so the user can tell a network failure from a
            // server rejection.
            ShowSiteDevicesError(_locale.Get("siteManagementTab.devicesTab.loadOffline"));
            StatusText.Text = $"Offline -- could not load devices for site {siteId}: {ex.Message}";
        }
    }

    /// <summary>
    /// Shows (or clears, on null/empty) the inline error line in the
    /// Devices tab. Showing an error also hides the empty-state hint.
    /// </summary>
    private void ShowSiteDevicesError(string? message)
    {
        // Null and empty both clear and collapse the line.
        if (string.IsNullOrEmpty(message))
        {
            SiteDevicesErrorText.Text = string.Empty;
            SiteDevicesErrorText.Visibility = Visibility.Collapsed;
            return;
        }

        // The hint and the error never show together, so a failed fetch does not also claim the
        // site has no devices.
        SiteDevicesHintText.Visibility = Visibility.Collapsed;
        SiteDevicesErrorText.Text = message;
        SiteDevicesErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Populates every Detail-tab surface from the fetched
    /// <see cref="SiteDetail"/>: hero name/location/pills, Overview health
    /// and template chips, legacy status text, and the per-field editables
    /// + History values.
    /// </summary>
    private void PopulateDetailPanel(SiteDetail detail)
    {
        // Fills the detail panel from one fetch; every field is overwritten, so nothing from a
        // previous site remains.
        HeroNameText.Text = detail.Name;
        // Whitespace-only locations also fall back to the localized placeholder.
        HeroLocationText.Text = string.IsNullOrWhiteSpace(detail.Location)
            ? _locale.Get("siteManagementTab.noLocationFallback")
            : detail.Location;

        // Pills are set before the overview chips; both read the same detail.
        ApplyHeroPills(detail);

        // An empty or null TemplateId shows the no-template chip and blanks the version and sync
        // lines.
        if (string.IsNullOrEmpty(detail.TemplateId))
        {
            OverviewTemplateNameText.Text = _locale.Get("siteManagementTab.noTemplateChip");
            OverviewTemplateVersionText.Text = string.Empty;
            OverviewTemplateSyncText.Text = string.Empty;
        }
        else
        {
            // The localized prefix is a format string with the template id as {0}.
            OverviewTemplateNameText.Text = string.Format(
                _locale.Get("siteManagementTab.templatePrefix"), detail.TemplateId);
            // The version line appears only when TemplateVersion has a value.
            OverviewTemplateVersionText.Text = detail.TemplateVersion is { } version
                ? string.Format(_locale.Get("siteManagementTab.templateVersionFormat"), version)
                : string.Empty;
            // Only an explicit false shows the drifted wording; null and true both show synced,
            // matching the hero pill.
            OverviewTemplateSyncText.Text = detail.IsSynced == false
                ? _locale.Get("siteManagementTab.heroDriftedPill")
                : _locale.Get("siteManagementTab.heroSyncedPill");
        }

        // Invariant culture keeps the counts free of locale group separators.
        OverviewHealthOnlineText.Text = detail.OnlineCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OverviewHealthDevicesText.Text = detail.DeviceCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // When the health is not measurable the percentage shows a dash instead of a number.
        OverviewHealthPercentText.Text = detail.Measurable
            ? detail.OnlinePct.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "—";

        // The status line writes "unknown" for a null status; the template line below uses "?" for
        // a missing version and "unknown" for an unknown sync state.
        DetailStatusText.Text = $"Status: {detail.Status ?? "unknown"} | Online: {detail.Online}";
        DetailTemplateText.Text = detail.TemplateId is not null
            ? $"Template: {detail.TemplateId} (version {detail.TemplateVersion?.ToString() ?? "?"}, synced: {detail.IsSynced?.ToString() ?? "unknown"})"
            : "No template bound.";

        // Edit boxes are seeded from the detail, nulls becoming empty text, so SaveButton_Click
        // sends the values the user kept or changed.
        EditNameBox.Text = detail.Name;
        EditAddressBox.Text = detail.Address ?? string.Empty;
        EditCityBox.Text = detail.City ?? string.Empty;
        EditCountryBox.Text = detail.Country ?? string.Empty;
        EditContactNameBox.Text = detail.ContactName ?? string.Empty;
        EditContactPhoneBox.Text = detail.ContactPhone ?? string.Empty;
        EditContactEmailBox.Text = detail.ContactEmail ?? string.Empty;
        // The bind box starts with the current template id, so Bind re-submits it unless the user
        // edits it.
        TemplateIdBox.Text = detail.TemplateId ?? string.Empty;
        // Drift output belongs to an earlier check and is cleared, so it never appears beside a
        // different detail.
        DriftText.Text = string.Empty;
        DriftGrid.ItemsSource = null;

        // Timestamps are shown as the raw strings received; null becomes "unknown".
        HistoryCreatedAtText.Text = detail.CreatedAt ?? "unknown";
        HistoryLastSeenText.Text = detail.LastSeen ?? "unknown";
        HistorySyncStatusText.Text = detail.IsSynced?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Health-pill wording/tone (green/amber/red/grey) per the pure
    /// <see cref="SiteHealthPresentation"/> core. The drift pill uses the
    /// theme brushes (warning amber / success green).
    /// </summary>
    private void ApplyHeroPills(SiteDetail detail)
    {
        // Wording, tone and whether the percentage appears all come from the plan built from these
        // three values.
        SiteHealthPillPlan healthPlan = SiteHealthPresentation.ForHeroPill(
            detail.Measurable, detail.UnmeasurableReason, detail.OnlinePct);

        // When the plan shows the percentage, its locale text is a format string with OnlinePct as
        // {0}.
        HeroHealthPillText.Text = healthPlan.ShowOnlinePct
            ? string.Format(_locale.Get(healthPlan.LocaleKey), detail.OnlinePct)
            : _locale.Get(healthPlan.LocaleKey);

        // Each tone maps to a theme brush key; any other tone gets BorderBrush. FindResource
        // throws if a key is missing from the resources.
        HeroHealthPillBorder.Background = (Brush)FindResource(healthPlan.Tone switch
        {
            SiteHealthPillTone.Success => "SuccessBrush",
            SiteHealthPillTone.Warning => "WarningBrush",
            SiteHealthPillTone.Danger => "DangerBrush",
            _ => "BorderBrush"
        });

        // Without a template there is no drift to report, so the pill is collapsed and keeps its
        // old text and colour.
        if (string.IsNullOrEmpty(detail.TemplateId))
        {
            HeroDriftPillBorder.Visibility = Visibility.Collapsed;
            return;
        }
        HeroDriftPillBorder.Visibility = Visibility.Visible;
        // Only an explicit false is drifted; a null sync state shows the green synced pill.
        if (detail.IsSynced == false)
        {
            HeroDriftPillText.Text = _locale.Get("siteManagementTab.heroDriftedPill");
            HeroDriftPillBorder.Background = (Brush)FindResource("WarningBrush");
        }
        else
        {
            HeroDriftPillText.Text = _locale.Get("siteManagementTab.heroSyncedPill");
            HeroDriftPillBorder.Background = (Brush)FindResource("SuccessBrush");
        }
    }

    /// <summary>
    /// Blanks every detail surface, resets the devices area to its no-devices hint and empties the
    /// scan results, so nothing of the previous site stays on screen.
    /// </summary>
    private void ClearDetailPanel()
    {
        HeroNameText.Text = string.Empty;
        HeroLocationText.Text = string.Empty;
        HeroDriftPillBorder.Visibility = Visibility.Collapsed;
        OverviewTemplateNameText.Text = string.Empty;
        OverviewTemplateVersionText.Text = string.Empty;
        OverviewTemplateSyncText.Text = string.Empty;
        OverviewHealthOnlineText.Text = string.Empty;
        OverviewHealthDevicesText.Text = string.Empty;
        OverviewHealthPercentText.Text = string.Empty;
        DetailStatusText.Text = string.Empty;
        DetailTemplateText.Text = string.Empty;
        EditNameBox.Text = string.Empty;
        EditAddressBox.Text = string.Empty;
        EditCityBox.Text = string.Empty;
        EditCountryBox.Text = string.Empty;
        EditContactNameBox.Text = string.Empty;
        EditContactPhoneBox.Text = string.Empty;
        EditContactEmailBox.Text = string.Empty;
        TemplateIdBox.Text = string.Empty;
        DriftText.Text = string.Empty;
        DriftGrid.ItemsSource = null;
        HistoryCreatedAtText.Text = string.Empty;
        HistoryLastSeenText.Text = string.Empty;
        HistorySyncStatusText.Text = string.Empty;
        SiteDevicesGrid.ItemsSource = null;
        // The hint is made visible here; ShowSiteDevicesError(null) then clears the error line
        // without hiding the hint.
        SiteDevicesHintText.Visibility = Visibility.Visible;
        ShowSiteDevicesError(null);
        // Scan rows are tied to a site, so they are dropped whenever the selection changes.
        ResetScanResults();
    }

    /// <summary>
    /// Builds a fully-populated <see cref="SiteUpdate"/> from the Detail
    /// panel's editable name/location-line/contact fields.
    /// </summary>
    public static SiteUpdate BuildSiteUpdate(
        string name,
        string address,
        string city,
        string country,
        string contactName,
        string contactPhone,
        string contactEmail)
    {
        // Every field is trimmed.
        return new SiteUpdate(
            Name: name.Trim(),
            Address: address.Trim(),
            City: city.Trim(),
            Country: country.Trim(),
            ContactName: contactName.Trim(),
            ContactPhone: contactPhone.Trim(),
            ContactEmail: contactEmail.Trim());
    }

    /// <summary>
    /// Creates a site from the Create form, then binds the template chosen in the picker if there
    /// is one.
    /// </summary>
    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is the only required field; all other fields may be empty.
        string name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a site name.";
            return;
        }

        string address = NewAddressBox.Text.Trim();
        string city = NewCityBox.Text.Trim();
        string country = NewCountryBox.Text.Trim();
        string contactName = NewContactNameBox.Text.Trim();
        string contactPhone = NewContactPhoneBox.Text.Trim();
        string contactEmail = NewContactEmailBox.Text.Trim();
        // SelectedValue is null when nothing is chosen and also when the value is not a string;
        // either way no bind is attempted.
        string? templateId = NewTemplateCombo.SelectedValue as string;
        await RunBusyAsync(async () =>
        {
            try
            {
                // The timezone is a fixed value, because the Create form has no field for it.
                var create = new SiteCreate(
                    Name: name,
                    Address: address,
                    City: city,
                    Country: country,
                    Timezone: "Asia/Taipei",
                    ContactName: contactName,
                    ContactPhone: contactPhone,
                    ContactEmail: contactEmail);
                // Creation must succeed before any bind, since the bind needs the returned id.
                int newSiteId = await _managementClient.CreateAsync(create);

                string bindNote = string.Empty;
                // A bind failure does not undo the creation; it only appends a note to the status
                // line, e.g. a successful create with a failed bind ends with "(template bind
                // failed: …)".
                if (!string.IsNullOrEmpty(templateId))
                {
                    try
                    {
                        await _managementClient.BindTemplateAsync(newSiteId, templateId);
                        bindNote = $" Template \"{templateId}\" bound.";
                    }
                    catch (SiteManagementException bindEx)
                    {
                        bindNote = $" (template bind failed: {bindEx.Message})";
                    }
                    catch (HttpRequestException)
                    {
                        bindNote = " (template bind failed: offline)";
                    }
                }

                StatusText.Text = $"Site \"{name}\" created (id {newSiteId}) at {DateTime.Now:t}.{bindNote}";
                // The form is cleared only after a successful create; on failure the typed values
                // stay for a retry.
                NewNameBox.Text = string.Empty;
                NewAddressBox.Text = string.Empty;
                NewCityBox.Text = string.Empty;
                NewCountryBox.Text = string.Empty;
                NewContactNameBox.Text = string.Empty;
                NewContactPhoneBox.Text = string.Empty;
                NewContactEmailBox.Text = string.Empty;
                // Index -1 clears the template pick so the next create starts with no template.
                NewTemplateCombo.SelectedIndex = -1;
                // Full reload so the new site appears in the grid.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to create site: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Saves the edit boxes for the selected site as a full update.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to edit.";
            return;
        }

        // Only the name is validated; the other boxes may be blank and are sent as empty strings.
        string newName = EditNameBox.Text.Trim();
        if (string.IsNullOrEmpty(newName))
        {
            StatusText.Text = "Enter a site name.";
            return;
        }

        // Captured before the await so the update targets the site that was selected at the click.
        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                // The boxes are read inside the busy action, so their text at that moment is what
                // BuildSiteUpdate trims and sends.
                SiteUpdate update = BuildSiteUpdate(
                    newName,
                    EditAddressBox.Text,
                    EditCityBox.Text,
                    EditCountryBox.Text,
                    EditContactNameBox.Text,
                    EditContactPhoneBox.Text,
                    EditContactEmailBox.Text);
                await _managementClient.UpdateAsync(siteId, update);
                StatusText.Text = $"Site {siteId} updated at {DateTime.Now:t}.";
                // Full reload so the grid shows the new name.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to update site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Scans the selected site and lists each live host as an adoptable row.
    /// </summary>
    private async void RunScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to scan.";
            return;
        }

        int siteId = _selectedSite.Id;
        // Any earlier blocked notice is hidden before the new attempt starts.
        SetScanBlockedNotice(null);
        await RunBusyAsync(async () =>
        {
            try
            {
                SiteScanResult result = await _managementClient.RunSiteScanAsync(siteId);
                // Rows are cleared only after the scan returns, so an earlier result stays visible
                // while the scan runs.
                ResetScanResults();
                foreach (SiteScanHost host in result.LiveHosts)
                {
                    // Pre-seed the MAC cell from whatever the backend
                    // returned; the user can fill it in before clicking Adopt.
                    _scanHosts.Add(new ScanHostRow
                    {
                        Ip = host.Ip,
                        Mac = host.Mac ?? string.Empty,
                        Name = host.Name ?? string.Empty,
                        ActionLabel = _locale.Get("siteManagementTab.scanAdoptButton"),
                        CanAdopt = true
                    });
                }
                UpdateScanResultsHint();
                // An empty subnet list is reported as "none reported" instead of an empty join.
                string subnets = result.SubnetsScanned.Count == 0
                    ? "none reported"
                    : string.Join(", ", result.SubnetsScanned);
                StatusText.Text =
                    $"Scanned site {siteId}: found {_scanHosts.Count} host(s) across {subnets}.";
            }
            catch (SiteManagementException ex)
            {
                // Any failed scan empties the results so no stale rows stay adoptable.
                ResetScanResults();
                StatusText.Text = $"Failed to scan site {siteId}: {ex.Message}";
                // HTTP 409: the scan is blocked (e.g. one is already in
                // progress) -- surface the backend's message inline too.
                if (ex.StatusCode == 409)
                {
                    SetScanBlockedNotice(ex.Message);
                }
            }
            catch (HttpRequestException)
            {
                ResetScanResults();
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Shows (or hides, on null/whitespace) the inline 409
    /// "scan in progress / blocked" notice. The notice persists until the
    /// next scan attempt clears or replaces it.
    /// </summary>
    private void SetScanBlockedNotice(string? message)
    {
        // Null, empty and whitespace-only messages all hide the notice.
        if (string.IsNullOrWhiteSpace(message))
        {
            ScanBlockedNoticeText.Text = string.Empty;
            ScanBlockedNoticeText.Visibility = Visibility.Collapsed;
            return;
        }

        ScanBlockedNoticeText.Text = message;
        ScanBlockedNoticeText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Accepts exactly six pairs of uppercase hex digits joined by colons; input is uppercased
    /// first, so "aa:bb:cc:dd:ee:ff" passes while a dash-separated form fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^([0-9A-F]{2}:){5}[0-9A-F]{2}$")]
    private static partial System.Text.RegularExpressions.Regex MacFormatRegex();

    /// <summary>
    /// Adopts one discovered host into the selected site. The claim status
    /// of the entered MAC is checked first: a host already claimed is not
    /// adopted again, and a failed or throttled lookup falls through to the
    /// adopt call.
    /// </summary>
    private async void AdoptHostButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site before adopting a host.";
            return;
        }

        // The clicked button's Tag carries its row; a click without a row does nothing.
        if (sender is not Button button || button.Tag is not ScanHostRow row) return;

        // Trimmed and uppercased once, and this same string serves the format check, the claim
        // lookup key and the adopt call.
        string mac = row.Mac.Trim().ToUpperInvariant();
        if (!MacFormatRegex().IsMatch(mac))
        {
            StatusText.Text = "Enter a MAC address in XX:XX:XX:XX:XX:XX format.";
            return;
        }

        // The row is disabled before any await so repeated clicks cannot start a second adopt for
        // the same host.
        row.ActionLabel = "…";
        row.CanAdopt = false;
        // ScanHostRow has plain properties with no change notification, so the grid is refreshed
        // by hand after each row edit.
        ScanResultsGrid.Items.Refresh();
        try
        {
            // Best-effort pre-check; a failed/throttled lookup
            // falls through to the adopt path below.
            try
            {
                // The lookup result is read by the same uppercased MAC that was sent.
                var check = await _claimStatusClient.CheckAsync(new[] { mac });
                if (check.TryGetValue(mac, out var entry) && entry.Claimed)
                {
                    // A host already claimed by the user's own account gets its adopt button back,
                    // while a host claimed elsewhere stays disabled with the other-owner label.
                    row.CanAdopt = entry.OwnedByYou;
                    row.ActionLabel = entry.OwnedByYou
                        ? _locale.Get("siteManagementTab.scanAdoptButton")
                        : _locale.Get("siteManagementTab.claimedByOtherOrg");
                    StatusText.Text = entry.OwnedByYou
                        ? $"Host {row.Ip} is already in your FenvoRix account ({entry.Name})."
                        : string.Format(
                            _locale.Get("siteManagementTab.adoptSkippedOtherOrg"), row.Ip);
                    // Returning here still runs the finally, so the grid shows the updated row.
                    return;
                }
            }
            catch (HttpRequestException)
            {
                // Lookup failed or was throttled: the adopt call below is
                // still the real authority, so fall through silently.
            }

            var adoptResult = await _managementClient.AdoptDiscoveredHostAsync(
                mac, row.Ip, row.Name);
            // On success the button stays disabled with the adopted label, so the host cannot be
            // adopted twice from this row.
            if (adoptResult.AdoptedCount > 0)
            {
                row.Mac = mac;
                row.ActionLabel = _locale.Get("siteManagementTab.scanAdopted");
                StatusText.Text = $"Adopted host {row.Ip} into FenvoRix at {DateTime.Now:t}.";
                // Full reload so the site counts include the new device.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            else
            {
                // Nothing was adopted: the row is re-enabled, and any skip reasons are joined with
                // semicolons into the status line.
                row.CanAdopt = true;
                row.ActionLabel = _locale.Get("siteManagementTab.scanAdoptButton");
                StatusText.Text = adoptResult.SkipReasons.Count == 0
                    ? $"No device was adopted for host {row.Ip}."
                    : $"Adoption skipped for host {row.Ip}: {string.Join("; ", adoptResult.SkipReasons)}";
            }
        }
        catch (SiteManagementException ex)
        {
            // Both failure paths restore the row to adoptable so the user can retry.
            row.CanAdopt = true;
            row.ActionLabel = _locale.Get("siteManagementTab.scanAdoptButton");
            StatusText.Text = $"Failed to adopt host {row.Ip}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            row.CanAdopt = true;
            row.ActionLabel = _locale.Get("siteManagementTab.scanAdoptButton");
            StatusText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            // Runs on every exit path, including the early claimed return, so the grid never shows
            // a stale row.
            ScanResultsGrid.Items.Refresh();
        }
    }

    /// <summary>
    /// One discovered-host row in the Scan Results card.
    /// </summary>
    private sealed class ScanHostRow
    {
        /// <summary>
        /// Ip is required and fixed once set; Mac and Name start from the scan and can change
        /// later, and Mac is replaced with its normalized form after a successful adopt.
        /// </summary>
        public required string Ip { get; init; }
        public string Mac { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// ActionLabel and CanAdopt drive the row's button; AdoptHostButton_Click changes both as
        /// an adopt moves through its states.
        /// </summary>
        public string ActionLabel { get; set; } = string.Empty;
        public bool CanAdopt { get; set; } = true;
    }

    /// <summary>
    /// Archives the selected site after confirmation, then clears the selection and reloads.
    /// </summary>
    private async void ArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to archive.";
            return;
        }

        // Nothing is sent unless the dialog returns true.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("siteManagementTab.confirmArchiveTitle"),
                string.Format(_locale.Get("siteManagementTab.confirmArchiveMessage"), _selectedSite.Name, _selectedSite.Id)))
        {
            return;
        }

        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _managementClient.ArchiveAsync(siteId);
                StatusText.Text = $"Site {siteId} archived at {DateTime.Now:t}.";
                // Selection and panel are cleared before the reload, since the archived site no
                // longer backs the detail panel.
                _selectedSite = null;
                _selectedDetail = null;
                ClearDetailPanel();
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to archive site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Binds the typed template id to the selected site after confirmation.
    /// </summary>
    private async void BindTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to bind a template to.";
            return;
        }

        // The box is seeded with the current template id by PopulateDetailPanel, so an unedited
        // box re-binds the same template.
        string templateId = TemplateIdBox.Text.Trim();
        if (string.IsNullOrEmpty(templateId))
        {
            StatusText.Text = "Enter a template id.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("siteManagementTab.confirmBindTitle"),
                string.Format(_locale.Get("siteManagementTab.confirmBindMessage"), templateId, _selectedSite.Name, _selectedSite.Id)))
        {
            return;
        }

        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _managementClient.BindTemplateAsync(siteId, templateId);
                StatusText.Text = $"Template bound to site {siteId} at {DateTime.Now:t}.";
                // Only the detail is reloaded, not the whole list; the reload drops its result if
                // the selection has moved on.
                await ReloadDetailAsync(siteId);
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to bind template to site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Removes the selected site's template binding after confirmation and reloads only the detail.
    /// </summary>
    private async void UnbindTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to unbind its template.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("siteManagementTab.confirmUnbindTitle"),
                string.Format(_locale.Get("siteManagementTab.confirmUnbindMessage"), _selectedSite.Name, _selectedSite.Id)))
        {
            return;
        }

        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _managementClient.UnbindTemplateAsync(siteId);
                StatusText.Text = $"Template unbound from site {siteId} at {DateTime.Now:t}.";
                await ReloadDetailAsync(siteId);
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to unbind template from site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Asks the server to sync the selected site to its bound template after confirmation, then
    /// reloads the detail so the drift pill updates.
    /// </summary>
    private async void SyncTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to sync its template.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("siteManagementTab.confirmSyncTitle"),
                string.Format(_locale.Get("siteManagementTab.confirmSyncMessage"), _selectedSite.Name, _selectedSite.Id)))
        {
            return;
        }

        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _managementClient.SyncTemplateAsync(siteId);
                StatusText.Text = $"Site {siteId} synced to template at {DateTime.Now:t}.";
                await ReloadDetailAsync(siteId);
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to sync site {siteId} to template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Runs a drift check for the selected site and shows one of three outcomes: no template, in
    /// sync, or a list of differing fields.
    /// </summary>
    private async void CheckDriftButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = "Select a site to check drift for.";
            return;
        }

        int siteId = _selectedSite.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                TemplateDrift drift = await _managementClient.GetDriftAsync(siteId);
                // Bound is checked first, so an unbound site is never reported as in sync.
                if (!drift.Bound)
                {
                    DriftText.Text = "Site has no template bound.";
                    DriftGrid.ItemsSource = null;
                }
                else if (!drift.Drifted)
                {
                    DriftText.Text = "In sync with template -- no drift detected.";
                    DriftGrid.ItemsSource = null;
                }
                else
                {
                    // The count comes from the diff list, e.g. three differing fields give "Drift
                    // detected (3 field(s))" with those rows in the grid.
                    DriftText.Text = $"Drift detected ({drift.Diffs.Count} field(s)).";
                    DriftGrid.ItemsSource = drift.Diffs;
                }

                StatusText.Text = $"Drift checked at {DateTime.Now:t}.";
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to check drift for site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Re-fetches one site's detail after a template action and repaints the panel only if that
    /// site is still selected.
    /// </summary>
    private async Task ReloadDetailAsync(int id)
    {
        try
        {
            SiteDetail detail = await _managementClient.GetDetailAsync(id);
            // Same selection guard as SitesGrid_SelectionChanged, so a late result for an earlier
            // site is dropped.
            if (_selectedSite?.Id != id) return;
            _selectedDetail = detail;
            PopulateDetailPanel(detail);
        }
        catch (SiteManagementException)
        {
            // Non-fatal: the action itself already updated StatusText.
        }
        catch (HttpRequestException)
        {
            // Offline: the action's own status line already explains; the
            // stale detail panel stays until the operator refreshes.
        }
    }

    /// <summary>
    /// Empties the scan rows and brings back the empty hint together, so the two never disagree.
    /// </summary>
    private void ResetScanResults()
    {
        _scanHosts.Clear();
        UpdateScanResultsHint();
    }

    private void UpdateScanResultsHint()
    {
        // The hint is visible exactly when there are no scan rows.
        ScanResultsHintText.Visibility = _scanHosts.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Wraps an async action with the busy bar shown and the action buttons disabled, so a second
    /// operation cannot start mid-request.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        ArchiveButton.IsEnabled = false;
        CreateButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        BindTemplateButton.IsEnabled = false;
        UnbindTemplateButton.IsEnabled = false;
        SyncTemplateButton.IsEnabled = false;
        CheckDriftButton.IsEnabled = false;
        RunScanButton.IsEnabled = false;
        AssignAllButton.IsEnabled = false;
        SelectAllButton.IsEnabled = false;
        ClearSelectionButton.IsEnabled = false;
        BulkApplyButton.IsEnabled = false;
        // The finally restores the buttons and hides the bar even if the action throws an
        // exception it does not catch.
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            ArchiveButton.IsEnabled = true;
            CreateButton.IsEnabled = true;
            SaveButton.IsEnabled = true;
            BindTemplateButton.IsEnabled = true;
            UnbindTemplateButton.IsEnabled = true;
            SyncTemplateButton.IsEnabled = true;
            CheckDriftButton.IsEnabled = true;
            RunScanButton.IsEnabled = true;
            AssignAllButton.IsEnabled = true;
            SelectAllButton.IsEnabled = true;
            ClearSelectionButton.IsEnabled = true;
            BulkApplyButton.IsEnabled = true;
        }
    }
}

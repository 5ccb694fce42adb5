/*
 * Shows a fleet device list from the unified device client, with summary counts, four filter
 * drop-downs and a search box that filter the loaded rows on the client side. Each load or manual
 * refresh takes a token from the load guard and checks it after every await, so a response that
 * returns once the token reports cancellation is dropped rather than shown. A refresh replaces the
 * device snapshot first, then rebuilds the filter options from it, then re-applies the filters. A
 * second panel reads "discovered_device" items from a SQLite sync store, where they can be
 * auto-classified or turned into adoption intents for the remembered site. The selected grid row
 * can also be pinged.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.App.Tabs;

public partial class UnifiedDeviceTab : UserControl
{
    private readonly IUnifiedDeviceClient _unifiedDeviceClient;
    private readonly LocaleCatalog _locale;
    private readonly ICredentialStore _credentialStore;
    private readonly Action _openDiscoveryWindow;
    private readonly ISyncStore _syncStore;

    /// <summary>
    /// An empty tag marks each "All" entry, and ApplyFilters skips any criterion whose tag is
    /// empty; blank types and vendors are left out of the options, so no real value shares this
    /// tag.
    /// </summary>
    private const string AllFilterValue = "";
    /// <summary>
    /// Replaced as a whole only after a successful fetch; after a network error the previous rows
    /// stay in place, which is the "last known data" the offline message refers to.
    /// </summary>
    private IReadOnlyList<UnifiedDeviceRow> _allDevices = Array.Empty<UnifiedDeviceRow>();
    /// <summary>
    /// Updated by grid selection and read by the ping handler; it is null when nothing is selected.
    /// </summary>
    private UnifiedDeviceRow? _selectedDevice;
    private readonly TabLoadGuard _loadGuard = new();

    public UnifiedDeviceTab(IUnifiedDeviceClient unifiedDeviceClient, LocaleCatalog locale, ICredentialStore credentialStore, System.Action openDiscoveryWindow)
    {
        InitializeComponent();

        _unifiedDeviceClient = unifiedDeviceClient;
        _locale = locale;
        _credentialStore = credentialStore;
        _openDiscoveryWindow = openDiscoveryWindow;
        _syncStore = new SqliteSyncStore();

        // RefreshAsync already refreshes the pending panel on success, but it skips that step when
        // the fetch throws HttpRequestException, so this second call fills the panel even when
        // offline.
        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshAsync(token);
            if (token.IsCancellationRequested) return;
            await RefreshPendingDiscoveryAsync(token);
        };
    }

    /// <summary>
    /// A manual refresh gets its own token and does not repeat the separate pending-discovery call
    /// that the Loaded handler makes.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            RefreshButton.IsEnabled = false;
            LastUpdatedText.Text = "Loading...";

            // The token is not passed to the client, so the request always runs to the end and the
            // result is only discarded afterwards.
            var result = await _unifiedDeviceClient.GetUnifiedDevicesAsync();
            if (token.IsCancellationRequested) return;

            // Must be assigned before PopulateFilterOptions and ApplyFilters, since both read
            // _allDevices.
            _allDevices = result.Devices.Select(UnifiedDeviceRow.From).ToList();

            TotalText.Text = result.Total.ToString();
            OnlineText.Text = result.Online.ToString();
            OfflineText.Text = result.Offline.ToString();
            UnknownText.Text = result.Unknown.ToString();
            AlertsText.Text = result.Alerts.ToString();

            PopulateFilterOptions(result);
            ApplyFilters();
            await RefreshPendingDiscoveryAsync(token);
            if (token.IsCancellationRequested) return;

            LastUpdatedText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (HttpRequestException)
        {
            // If a newer load has taken over, the offline notice is not shown over its status.
            if (token.IsCancellationRequested) return;
            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
        finally
        {
            // Runs on every exit, including the early returns taken after cancellation.
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The button handlers call this without a token, so their refresh is never cut short.
    /// </summary>
    private async Task RefreshPendingDiscoveryAsync(CancellationToken token = default)
    {
        var pending = DeviceOnboardingQueue.ParsePendingDevices(await _syncStore.GetPendingAsync("discovered_device"));
        if (token.IsCancellationRequested) return;

        // Items with a blank DeviceType count as unclassified; for example, 3 pending items with 1
        // blank type pass 3 and 1 to the summary format.
        var unclassified = pending.Count(device => string.IsNullOrWhiteSpace(device.DeviceType));
        PendingDiscoverySummaryText.Text = pending.Count == 0
            ? _locale.Get("deviceListTab.noPendingDiscovery")
            : string.Format(_locale.Get("deviceListTab.pendingDiscoverySummary"), pending.Count, unclassified);

        AutoClassifyPendingButton.IsEnabled = pending.Count > 0;
        AddAllPendingButton.IsEnabled = pending.Count > 0;
    }

    private async void AutoClassifyPendingButton_Click(object sender, RoutedEventArgs e)
    {
        // Works on the raw queued items. Each item returned by AutoClassify is enqueued again one
        // at a time, in order.
        var current = await _syncStore.GetPendingAsync("discovered_device");
        var updated = DeviceOnboardingQueue.AutoClassify(current);

        foreach (var item in updated)
        {
            await _syncStore.EnqueueAsync(item);
        }

        // This count stays visible only until the refresh on the next line rewrites the summary
        // text.
        PendingDiscoverySummaryText.Text = string.Format(_locale.Get("deviceListTab.autoClassifyComplete"), updated.Count);
        await RefreshPendingDiscoveryAsync();
    }

    private async void AddAllPendingButton_Click(object sender, RoutedEventArgs e)
    {
        var rememberedSiteId = _credentialStore.LoadSiteId();
        // Without a remembered site, nothing is queued and only a notice is shown.
        if (rememberedSiteId is null)
        {
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.noClaimSiteSelected");
            return;
        }

        var pending = DeviceOnboardingQueue.ParsePendingDevices(await _syncStore.GetPendingAsync("discovered_device"));
        // Existing adoption intents are passed in together with the parsed pending devices when
        // the new intents are built.
        var existing = await _syncStore.GetPendingAsync("adoption_intent");
        var intents = DeviceOnboardingQueue.BuildAdoptionIntents(pending, existing, rememberedSiteId.Value);

        foreach (var intent in intents)
        {
            await _syncStore.EnqueueAsync(intent);
        }

        PendingDiscoverySummaryText.Text = string.Format(_locale.Get("deviceListTab.addAllQueued"), intents.Count, rememberedSiteId.Value);
        await RefreshPendingDiscoveryAsync();
    }

    private void AdoptButton_Click(object sender, RoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    private void PopulateFilterOptions(UnifiedDeviceResult result)
    {
        // Each previous tag is captured before the combos are cleared, so a chosen filter survives
        // a refresh when its value still exists.
        var previousType = (TypeFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var previousVendor = (VendorFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var previousSite = (SiteFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var previousStatus = (StatusFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;

        var types = _allDevices.Select(d => d.Type).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        var vendors = _allDevices.Select(d => d.Vendor).Where(v => !string.IsNullOrEmpty(v)).Distinct().OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();

        // Sites from the response come first, keyed by id text. A device whose site id is not in
        // that list adds its own SiteLabel; for example, device site 7 with label "Lab" adds "7" →
        // "Lab".
        var sites = new Dictionary<string, string>();
        foreach (var site in result.Sites)
        {
            sites[site.Id.ToString()] = site.Name;
        }

        foreach (var device in _allDevices.Where(d => d.SiteId.HasValue))
        {
            var key = device.SiteId!.Value.ToString();
            if (!sites.ContainsKey(key))
            {
                sites[key] = device.SiteLabel;
            }
        }

        // Entries are ordered by display name, not by id.
        var siteEntries = sites.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase).ToList();

        FillCombo(TypeFilterCombo, _locale.Get("unifiedDeviceTab.filterAllTypes"), types.Select(t => (value: t, label: t)), previousType);
        FillCombo(VendorFilterCombo, _locale.Get("unifiedDeviceTab.filterAllVendors"), vendors.Select(v => (value: v, label: v)), previousVendor);
        FillCombo(SiteFilterCombo, _locale.Get("unifiedDeviceTab.filterAllSites"), siteEntries.Select(kv => (value: kv.Key, label: kv.Value)), previousSite);
        // Status options are fixed rather than derived from the data.
        FillCombo(StatusFilterCombo, _locale.Get("unifiedDeviceTab.filterAllStatuses"), new[]
        {
            (value: "online", label: _locale.Get("unifiedDeviceTab.statusOnline")),
            (value: "offline", label: _locale.Get("unifiedDeviceTab.statusOffline")),
            (value: "unknown", label: _locale.Get("unifiedDeviceTab.statusUnknown"))
        }, previousStatus);
    }

    private static void FillCombo(ComboBox combo, string allLabel, IEnumerable<(string value, string label)> options, string previousValue)
    {
        combo.Items.Clear();
        combo.Items.Add(new ComboBoxItem { Content = allLabel, Tag = AllFilterValue });

        foreach (var (value, label) in options)
        {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }

        // String == is ordinal and case-sensitive. A previous value that no longer appears falls
        // back to item 0, the "All" entry.
        var match = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == previousValue);
        combo.SelectedItem = match ?? combo.Items[0];
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void ApplyFilters()
    {
        var type = (TypeFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var vendor = (VendorFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var site = (SiteFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        var status = (StatusFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllFilterValue;
        // A null Text gives a null search, which is skipped like an empty one.
        var search = SearchBox.Text?.Trim();

        IEnumerable<UnifiedDeviceRow> filtered = _allDevices;

        if (!string.IsNullOrEmpty(type))
            filtered = filtered.Where(d => string.Equals(d.Type, type, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(vendor))
            filtered = filtered.Where(d => string.Equals(d.Vendor, vendor, StringComparison.OrdinalIgnoreCase));

        // Compares the id as text, the same form used for the site keys in PopulateFilterOptions.
        if (!string.IsNullOrEmpty(site))
            filtered = filtered.Where(d => d.SiteId.HasValue && d.SiteId.Value.ToString() == site);

        if (!string.IsNullOrEmpty(status))
            filtered = filtered.Where(d => string.Equals(d.Status, status, StringComparison.OrdinalIgnoreCase));

        // A row matches if its name, IP or vendor contains the text in any case; null fields never
        // match.
        if (!string.IsNullOrEmpty(search))
            filtered = filtered.Where(d =>
                d.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                d.Ip?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                d.Vendor?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

        // ToList evaluates the deferred filters once, so the grid gets a fixed list.
        DevicesGrid.ItemsSource = filtered.ToList();
    }

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDevice = DevicesGrid.SelectedItem as UnifiedDeviceRow;
        // Clearing the selection leaves null here, which disables ping.
        PingButton.IsEnabled = _selectedDevice?.Pingable == true;
        PingStatusText.Text = "";
    }

    private async void PingButton_Click(object sender, RoutedEventArgs e)
    {
        // Both a pingable flag and a non-null Id are needed, because the client call takes the id.
        if (_selectedDevice is not { Pingable: true } device || device.Id is not { } id)
        {
            PingStatusText.Text = "Select a pingable device first.";
            return;
        }

        try
        {
            PingButton.IsEnabled = false;
            PingStatusText.Text = $"Pinging {device.Name}...";

            var result = await _unifiedDeviceClient.PingDeviceAsync(id);
            // The format keeps at most two decimals; for example, 12.345 becomes "12.35".
            var latencyNote = result.LatencyMs is { } ms ? $" ({ms:0.##} ms)" : "";
            PingStatusText.Text = result.Reachable
                ? $"{device.Name} is reachable{latencyNote} at {DateTime.Now:t}."
                : $"{device.Name} did not respond to ping at {DateTime.Now:t}.";
        }
        catch (DeviceListException ex)
        {
            PingStatusText.Text = $"Failed to ping {device.Name}: {ex.Message}";
        }
        catch (HttpRequestException ex)
        {
            PingStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            // Re-evaluated from the current selection, which may have changed while the ping was
            // awaited.
            PingButton.IsEnabled = _selectedDevice?.Pingable == true;
        }
    }
}

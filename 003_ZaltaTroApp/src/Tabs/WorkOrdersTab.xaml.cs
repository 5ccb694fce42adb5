using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Dispatch;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Sites;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Work Orders tab: loads work orders on tab activation and when a filter
/// changes, with a "New Work Order" action that opens
/// <see cref="WorkOrderCreateWindow"/>. Items flow through
/// <see cref="IWorkOrdersClient"/>. A service or HTTP failure shows a status
/// line and leaves the tab usable. Double-clicking a
/// work order row (or pressing "Open") opens <see cref="WorkOrderDetailWindow"/>
/// with the full detail + action buttons; the tab reloads on return.
/// </summary>
public partial class WorkOrdersTab : UserControl
{
    /// <summary>
    /// The clients are held for the tab's lifetime and handed on to the detail and create windows,
    /// so both windows talk to the same services as the grid.
    /// </summary>
    private readonly IWorkOrdersClient _workOrdersClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly IDeviceCache? _deviceCache;
    private readonly ISitesClient _sitesClient;

    // KPI card specs shown above the WorkOrdersGrid, computed from
    // the currently loaded page.
    private readonly IReadOnlyList<WorkOrderKpiCardSpec> _kpiCards;

    /// <summary>Guard against filter changes fired while the site/device options are being added.</summary>
    private bool _populatingFilterOptions;

    /// <summary>
    /// Each BeginLoad hands out a token; a load checks it after every await so only the latest
    /// request writes to the grid and status line.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

    /// <summary>
    /// Falls back to the key itself when no catalog is wired, so labels never come out empty.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    /// <summary>One KPI card per work order status, each counting the loaded rows in that status.</summary>
    internal static IReadOnlyList<WorkOrderKpiCardSpec> BuildDefaultKpiCards() => new[]
    {
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusOpen"),
            items => items.Count(w => string.Equals(w.Status, "open", StringComparison.OrdinalIgnoreCase)).ToString()),
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusAssigned"),
            items => items.Count(w => string.Equals(w.Status, "assigned", StringComparison.OrdinalIgnoreCase)).ToString()),
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusInProgress"),
            items => items.Count(w => string.Equals(w.Status, "in_progress", StringComparison.OrdinalIgnoreCase)).ToString()),
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusCompleted"),
            items => items.Count(w => string.Equals(w.Status, "completed", StringComparison.OrdinalIgnoreCase)).ToString()),
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusClosed"),
            items => items.Count(w => string.Equals(w.Status, "closed", StringComparison.OrdinalIgnoreCase)).ToString()),
        new WorkOrderKpiCardSpec(L("workOrdersTab.statusCancelled"),
            items => items.Count(w => string.Equals(w.Status, "cancelled", StringComparison.OrdinalIgnoreCase)).ToString()),
    };

    /// <summary>
    /// Cards are recomputed from the rows currently shown, so counts reflect the active filter and
    /// page, not server-wide totals.
    /// </summary>
    internal static List<KpiCardViewModel> BuildKpiCards(IReadOnlyList<WorkOrderKpiCardSpec> kpiCards, IReadOnlyList<WorkOrder> items) =>
        kpiCards.Select(spec => new KpiCardViewModel(spec.Label, spec.Compute(items))).ToList();

    /// <summary>
    /// Builds the KPI card specs and, when the tab activates, loads the
    /// site/device filter options and the work orders in parallel.
    /// </summary>
    public WorkOrdersTab(
        IWorkOrdersClient workOrdersClient,
        IDeviceListClient deviceListClient,
        ISitesClient sitesClient,
        IDeviceCache? deviceCache)
    {
        InitializeComponent();
        _workOrdersClient = workOrdersClient;
        _deviceListClient = deviceListClient;
        _deviceCache = deviceCache;
        _sitesClient = sitesClient;
        _kpiCards = BuildDefaultKpiCards();

        // Loaded can fire more than once if the tab is re-attached, so each activation reloads; the
        // site/device options are added only while a combo still holds just its "all" entry.
        Loaded += async (_, _) =>
        {
            // Kick the filter-options population (site +
            // device lookups) off so it runs concurrently with the grid load —
            // both block on their own HTTP fetch and don't share state. The
            // filter combos populate when the options finish; the grid populates
            // when LoadWorkOrdersAsync finishes. Independent UI surfaces; no
            // shared race surface.
            var populateOptionsTask = PopulateSiteAndDeviceFilterOptionsAsync();
            // Started before awaiting the options task so the two fetches overlap; awaiting the
            // options afterwards still surfaces any exception they raise.
            await LoadWorkOrdersAsync(_loadGuard.BeginLoad());
            await populateOptionsTask;
        };
    }

    /// <summary>
    /// Populates the site/device filter combos, skipping when adapters return nothing.
    /// </summary>
    private async Task PopulateSiteAndDeviceFilterOptionsAsync()
    {
        // Adding items to the combos can raise SelectionChanged; this flag makes FilterChanged
        // ignore those so the options fill does not trigger reloads.
        _populatingFilterOptions = true;
        try
        {
            // Sites and devices fail independently, so one missing list still leaves the other
            // filter usable.
            try
            {
                // The first combo item is the "all" entry with an empty tag, so fetched items are
                // appended after it and it stays selected.
                if (SiteFilterCombo.Items.Count <= 1)
                {
                    var sites = await _sitesClient.GetSitesAsync();
                    foreach (var site in sites.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                        SiteFilterCombo.Items.Add(new ComboBoxItem { Content = site.Name, Tag = site.Id.ToString() });
                }
            }
            catch (HttpRequestException) { /* no API URL — site filter stays on "all" */ }

            try
            {
                // The same device list is fetched again during name resolution; nothing is shared
                // between the two calls.
                if (DeviceFilterCombo.Items.Count <= 1)
                {
                    var devices = await _deviceListClient.GetAllDevicesAsync(false);
                    foreach (var device in devices.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                        DeviceFilterCombo.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device.Id.ToString() });
                }
            }
            catch (DeviceListException) { /* no API URL — device filter stays on "all" */ }
            catch (HttpRequestException) { }
        }
        finally { _populatingFilterOptions = false; }
    }

    // -- Loading -------------------------------------------------

    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadWorkOrdersAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Reloads when a filter changes. Guards against early-firing while
    /// the XAML is still initializing. Routes through <see cref="LoadWorkOrdersAsync"/>
    /// so the same latest-wins guard applies.
    /// </summary>
    private async void FilterChanged(object sender, EventArgs e)
    {
        // SelectionChanged fires during InitializeComponent when SelectedIndex="0" is applied,
        // before later named controls exist; returning here avoids a null dereference.
        if (StatusFilterCombo == null || PriorityFilterCombo == null ||
            SiteFilterCombo == null || DeviceFilterCombo == null ||
            BusyBar == null || LoadButton == null || CreateButton == null) return;
        if (_populatingFilterOptions) return;
        await LoadWorkOrdersAsync(_loadGuard.BeginLoad());
    }

    /// <summary>View adapter: reads the filter <see cref="ComboBox"/> controls, delegates mapping to Core.</summary>
    private BuiltFilter BuildFilter()
    {
        // An empty tag means the "all" entry; it becomes null in the filter so that dimension is
        // not constrained.
        var statusTag = ((StatusFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        var priorityTag = ((PriorityFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        var siteTag = ((SiteFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        var deviceTag = ((DeviceFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
        // A tag that is not an integer is treated as no site filter rather than an error.
        var siteId = int.TryParse(siteTag, out var sId) ? (int?)sId : null;
        var deviceId = int.TryParse(deviceTag, out var dId) ? (int?)dId : null;

        return new BuiltFilter(new WorkOrderFilter(
            string.IsNullOrEmpty(statusTag) ? null : statusTag,
            string.IsNullOrEmpty(priorityTag) ? null : priorityTag,
            siteId,
            deviceId,
            null));
    }

    private async Task LoadWorkOrdersAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var filter = BuildFilter().Filter;
                var result = await _workOrdersClient.GetWorkOrdersAsync(filter);
                // A newer load started while this one awaited, so its results are dropped to avoid
                // overwriting fresher data.
                if (token.IsCancellationRequested) return;

                // Resolve missing device names/sites from the cached resource lists so
                // the grid shows names, not bare ids. Each lookup fires only when a row
                // needs it and is guarded, so offline (no API URL) still renders bare ids.
                var items = await ResolveDeviceAndSiteNamesAsync(result.Items);
                if (token.IsCancellationRequested) return;

                WorkOrdersGrid.ItemsSource = items;
                KpiCardsPanel.ItemsSource = BuildKpiCards(_kpiCards, items);
                // Total comes from the server, so "Loaded 25 of 140" means the grid holds one page
                // of a larger result.
                StatusText.Text = $"Loaded {items.Count} of {result.Total} work order(s) at {DateTime.Now:t}.";
            }
            catch (WorkOrderException ex)
            {
                // Errors from a superseded load are swallowed too, so a stale failure cannot
                // replace a newer status line.
                if (token.IsCancellationRequested) return;
                StatusText.Text = "Failed to load work orders: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async Task<IReadOnlyList<WorkOrder>> ResolveDeviceAndSiteNamesAsync(IReadOnlyList<WorkOrder> items)
    {
        if (items.Count == 0) return items;
        // Device id 0 or below is treated as no device, so rows without one never force a device
        // fetch.
        var needsDevice = items.Any(w => string.IsNullOrEmpty(w.DeviceName) && w.DeviceId > 0);
        var needsSite = items.Any(w => string.IsNullOrEmpty(w.SiteName) && w.SiteId is int id && id > 0);
        // Skips both network calls when every row already carries its names.
        if (!needsDevice && !needsSite) return items;

        Dictionary<int, string>? deviceNames = null;
        Dictionary<int, string>? siteNames = null;

        if (needsDevice)
        {
            try
            {
                var devices = await _deviceListClient.GetAllDevicesAsync(false);
                deviceNames = new Dictionary<int, string>(devices.Count);
                // Nameless devices are left out so a lookup hit never replaces an empty name with
                // another empty name; a duplicate id keeps the last name seen.
                foreach (var d in devices)
                    if (!string.IsNullOrEmpty(d.Name)) deviceNames[d.Id] = d.Name!;
            }
            catch (DeviceListException) { /* offline → leave device names empty */ }
            catch (HttpRequestException) { }
        }

        if (needsSite)
        {
            try
            {
                var sites = await _sitesClient.GetSitesAsync();
                siteNames = new Dictionary<int, string>(sites.Count);
                foreach (var s in sites)
                    if (!string.IsNullOrEmpty(s.Name)) siteNames[s.Id] = s.Name;
            }
            catch (HttpRequestException) { /* offline → leave site names empty */ }
        }

        // Both lookups failed or were unneeded, so the original rows are returned unchanged.
        if (deviceNames == null && siteNames == null) return items;

        var resolved = new List<WorkOrder>(items.Count);
        foreach (var w in items)
        {
            var deviceName = w.DeviceName;
            if (string.IsNullOrEmpty(deviceName) && deviceNames != null &&
                deviceNames.TryGetValue(w.DeviceId, out var dn)) deviceName = dn;
            var siteName = w.SiteName;
            if (string.IsNullOrEmpty(siteName) && w.SiteId is int sid &&
                siteNames != null && siteNames.TryGetValue(sid, out var sn)) siteName = sn;
            // Records are copied with `with`, leaving the client's items untouched; names already
            // present are kept.
            resolved.Add(w with { DeviceName = deviceName, SiteName = siteName });
        }
        return resolved;
    }

    // -- Detail / open handling ----------------------------------

    private void WorkOrdersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        OpenButton.IsEnabled = WorkOrdersGrid.SelectedItem is WorkOrder;

    private async void WorkOrdersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        await OpenSelectedDetailAsync();

    private async void OpenButton_Click(object sender, RoutedEventArgs e) =>
        await OpenSelectedDetailAsync();

    /// <summary>
    /// Opens <see cref="WorkOrderDetailWindow"/> for the selected row (mouse double-click
    /// or the "Open" button), passing the client + resource names so the window prints
    /// device/site names. Reloads the list on return so changes made in the window
    /// reflect in the grid.
    /// </summary>
    private async Task OpenSelectedDetailAsync()
    {
        // Runs only when a row is selected; a double-click on a header or empty area does nothing.
        if (WorkOrdersGrid.SelectedItem is not WorkOrder w) return;

        var window = new WorkOrderDetailWindow(_workOrdersClient, w.Id, w.DeviceName, w.SiteName)
        {
            Owner = Window.GetWindow(this),
        };
        // Modal, so the reload below runs only after the window closes, whatever the user did in
        // it.
        window.ShowDialog();
        await LoadWorkOrdersAsync(_loadGuard.BeginLoad());
    }

    // -- Create --------------------------------------------------

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new WorkOrderCreateWindow(_workOrdersClient, _deviceListClient, _sitesClient, _deviceCache)
        {
            Owner = Window.GetWindow(this),
        };

        // Reloads only when the dialog reports success; cancelling leaves the grid as it was.
        if (window.ShowDialog() == true)
        {
            StatusText.Text = $"Work order created at {DateTime.Now:t}.";
            await LoadWorkOrdersAsync(_loadGuard.BeginLoad());
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> with the busy affordances (progress bar
    /// visible + Load/Create buttons disabled) in a guaranteed finally so a thrown
    /// exception can't leave the tab wedged.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        // Load and Create are disabled while busy; filter changes can still start overlapping
        // loads, which the guard's token resolves.
        BusyBar.Visibility = Visibility.Visible;
        LoadButton.IsEnabled = false;
        CreateButton.IsEnabled = false;
        try { await action(); }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadButton.IsEnabled = true;
            CreateButton.IsEnabled = true;
        }
    }

    private readonly record struct BuiltFilter(WorkOrderFilter Filter);
}

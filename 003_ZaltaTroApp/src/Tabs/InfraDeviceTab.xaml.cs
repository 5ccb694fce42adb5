/*
 * Drives one device-list page for a given infra kind: it fetches that kind's devices through
 * IInfraDeviceClient, binds them to the grid and turns them into KPI cards from label-plus-compute
 * specs. The user can also add, poll one, poll all or delete devices. Every remote operation runs
 * inside RunBusyAsync, which shows the busy bar and locks the action buttons until it finishes.
 * Each successful change ends with a fresh load, and loads discard their results once the token
 * from TabLoadGuard is cancelled. Static factories build the per-kind card sets, and the BMC kind
 * shows extra credential fields on the add form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Shared shell for the flat (non-poller) infra/BMC device tabs (Network Devices, UPS,
/// PDUs, SD-WAN, VoIP, Load Balancers, BMC). Each kind has a near-identical
/// list/KPI-card/add/poll/delete page, differing only in its data, its KPI cards and,
/// for BMC, the extra credential fields on the add form.
/// </summary>
public partial class InfraDeviceTab : UserControl
{
    /// <summary>
    /// Every client call receives the same client and kind, fixed at construction.
    /// </summary>
    private readonly IInfraDeviceClient _client;
    /// <summary>
    /// _kind is passed to every client call and is the only thing that switches on BMC-only
    /// behaviour; _displayName appears only in visible text.
    /// </summary>
    private readonly string _kind;
    private readonly string _displayName;
    /// <summary>
    /// Each spec is evaluated, in order, on every successful refresh to produce the cards shown in
    /// KpiCardsPanel.
    /// </summary>
    private readonly IReadOnlyList<KpiCardSpec> _kpiCards;

    /// <summary>
    /// Written only by grid selection changes and cleared after a successful delete; null means
    /// nothing is selected, which the poll and delete handlers reject with a status message.
    /// </summary>
    private InfraDevice? _selectedDevice;

    /// <summary>
    /// Supplies a cancellation token per load; RefreshAsync checks it after each await, so a load
    /// whose token is cancelled leaves the grid, cards and status untouched.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

    /// <summary>
    /// Looks the key up in the shared <see cref="LocaleCatalog"/> the designer-exposed
    /// <c>LocKeyExtension</c> binds to (<see cref="LocKeyExtension.Catalog"/>), falling
    /// back to the raw key when unset.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    /// <summary>
    /// kpiCards may be null, in which case the total/online default pair is used; kind is compared
    /// with the exact lowercase string "bmc", so any other casing gets the non-BMC form.
    /// </summary>
    public InfraDeviceTab(IInfraDeviceClient client, string kind, string displayName, IReadOnlyList<KpiCardSpec>? kpiCards = null)
    {
        InitializeComponent();
        _client = client;
        _kind = kind;
        _displayName = displayName;
        _kpiCards = kpiCards ?? BuildDefaultKpiCards();
        // `kind` (technology: bmc/pdu/ups/...) and `displayName` (per-branch label) are
        // decoupled -- title and add-group-box read from the label, not the kind.
        TitleText.Text = displayName;
        AddGroupBox.Header = $"Add {displayName}";
        // The credential, vendor and model fields are visible only for the BMC kind, and
        // AddButton_Click reads them only under the same check.
        BmcDetailsPanel.Visibility = _kind == "bmc" ? Visibility.Visible : Visibility.Collapsed;

        // WPF can raise Loaded more than once, for example when the control is re-added to a
        // visual tree, and each time starts a new load with a fresh token.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// The caller supplies the token, and every caller takes a new one from _loadGuard right before
    /// calling.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token) =>
        await RunBusyAsync(async () =>
        {
            try
            {
                // The token is not passed to the client, so the request itself is never aborted;
                // it is checked only after the request returns.
                var devices = await _client.GetListAsync(_kind);
                if (token.IsCancellationRequested) return;
                // Grid and cards are built from the same list, so the cards always summarise
                // exactly the rows shown.
                DevicesGrid.ItemsSource = devices;
                KpiCardsPanel.ItemsSource = BuildKpiCards(_kpiCards, devices);
                // The "t" format is the current culture's short time pattern, for example 14:05 or
                // 2:05 PM.
                StatusText.Text = $"Last updated: {DateTime.Now:t}";
            }
            catch (InfraDeviceException ex)
            {
                // A cancelled load stays silent even on failure, so its error text is never shown.
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load {_displayName} devices: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // On an HTTP failure the grid keeps whatever ItemsSource it already had, which is
                // why the message speaks of last known data.
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            }
        });

    /// <summary>
    /// Materializes each <see cref="KpiCardSpec"/>'s compute delegate against the
    /// loaded list.
    /// </summary>
    internal static List<KpiCardViewModel> BuildKpiCards(IReadOnlyList<KpiCardSpec> kpiCards, IReadOnlyList<InfraDevice> devices) =>
        kpiCards.Select(spec => new KpiCardViewModel(spec.Label, spec.Compute(devices))).ToList();

    /// <summary>
    /// "as" yields null when the selection is cleared or the item is not an InfraDevice, so the
    /// field always matches the grid's current row.
    /// </summary>
    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _selectedDevice = DevicesGrid.SelectedItem as InfraDevice;

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation runs in field order and stops at the first empty field; inputs are trimmed
        // first, so whitespace-only text counts as empty.
        var name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) { StatusText.Text = L("common.enterDeviceName"); return; }
        var ip = NewIpBox.Text.Trim();
        if (string.IsNullOrEmpty(ip)) { StatusText.Text = "Enter an IP address."; return; }

        var isBmc = _kind == "bmc";
        // For non-BMC kinds username and password stay null and both checks are skipped; for BMC
        // both are required. The password is taken as typed, without trimming.
        string? username = isBmc ? NewBmcUsernameBox.Text.Trim() : null;
        if (isBmc && string.IsNullOrEmpty(username)) { StatusText.Text = "Enter a BMC username."; return; }
        string? password = isBmc ? NewBmcPasswordBox.Password : null;
        if (isBmc && string.IsNullOrEmpty(password)) { StatusText.Text = "Enter a BMC password."; return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // For BMC, vendor and model are sent trimmed but may be empty; every other kind
                // sends null for username, password, vendor and model.
                await _client.AddAsync(_kind, new InfraDeviceCreate(
                    name, ip, username, password,
                    isBmc ? NewBmcVendorBox.Text.Trim() : null,
                    isBmc ? NewBmcModelBox.Text.Trim() : null));
                StatusText.Text = $"{_displayName} \"{name}\" added at {DateTime.Now:t}.";
                // Fields are cleared only after the add succeeds, so a failed add keeps the user's
                // input for another try.
                NewNameBox.Text = string.Empty;
                NewIpBox.Text = string.Empty;
                if (isBmc)
                {
                    NewBmcUsernameBox.Text = string.Empty;
                    NewBmcPasswordBox.Password = string.Empty;
                    // Vendor returns to its preset default text instead of being emptied like the
                    // other fields.
                    NewBmcVendorBox.Text = "dell";
                    NewBmcModelBox.Text = string.Empty;
                }
                // This nested RunBusyAsync re-enables the buttons in its finally just before the
                // outer one does, which changes nothing visible because the refresh is the last
                // step.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (InfraDeviceException ex) { StatusText.Text = $"Failed to add {_displayName}: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = L("common.offlineError"); }
        });
    }

    private async void PollButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is null) { StatusText.Text = $"Select a {_displayName} device to poll."; return; }
        // The id is copied before awaiting, so the poll and every message refer to the same device
        // even if the grid selection changes meanwhile.
        var id = _selectedDevice.Id;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.PollAsync(_kind, id);
                StatusText.Text = $"Polled {_displayName} {id} at {DateTime.Now:t}.";
                // A successful refresh overwrites this status with its "Last updated" line, so the
                // poll message shows only while the list reloads.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (InfraDeviceException ex) { StatusText.Text = $"Failed to poll {_displayName} {id}: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = L("common.offlineError"); }
        });
    }

    private async void PollAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Polls the rows currently bound to the grid, copied into a list first; before any
        // successful load ItemsSource is null and the list is empty.
        var devices = (DevicesGrid.ItemsSource as IEnumerable<InfraDevice>)?.ToList() ?? new List<InfraDevice>();
        if (devices.Count == 0) { StatusText.Text = $"No {_displayName} devices available to poll."; return; }

        await RunBusyAsync(async () =>
        {
            int succeeded = 0, failed = 0;
            // Devices are polled one at a time in grid order; a failure is counted and the loop
            // moves on. Example: five devices, two of which throw, give "Polled 3 … 2 failed".
            foreach (var device in devices)
            {
                try { await _client.PollAsync(_kind, device.Id); succeeded++; }
                catch (InfraDeviceException) { failed++; }
                catch (HttpRequestException) { failed++; }
            }
            StatusText.Text = $"Polled {succeeded} {_displayName} device(s); {failed} failed. ({DateTime.Now:t})";
            // One refresh runs after the whole batch rather than one per device.
            await RefreshAsync(_loadGuard.BeginLoad());
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is null) { StatusText.Text = $"Select a {_displayName} device to delete."; return; }

        // Ask returns false when the user declines, and then nothing is sent to the client.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                $"Confirm {_displayName} delete",
                $"Delete {_displayName} \"{_selectedDevice.Name}\" (id {_selectedDevice.Id})? " +
                $"This only removes the monitoring entry -- it does not change the physical device's own state."))
            return;

        // Captured before awaiting, so the delete and its messages target the device the user
        // confirmed.
        var deletedId = _selectedDevice.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.DeleteAsync(_kind, deletedId);
                StatusText.Text = $"{_displayName} {deletedId} deleted at {DateTime.Now:t}.";
                // Cleared because the deleted row vanishes from the refreshed grid; on failure the
                // selection is kept.
                _selectedDevice = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (InfraDeviceException ex) { StatusText.Text = $"Failed to delete {_displayName} {deletedId}: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = L("common.offlineError"); }
        });
    }

    /// <summary>
    /// Wraps every remote operation: the busy bar shows and the five action buttons are disabled
    /// while the action runs, and the finally block restores them even if it throws. The buttons
    /// are always re-enabled, whatever state they were in before.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        PollButton.IsEnabled = false;
        PollAllButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        AddButton.IsEnabled = false;
        try { await action(); }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            PollButton.IsEnabled = true;
            PollAllButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
            AddButton.IsEnabled = true;
        }
    }

    /// <summary>Default KPI cards (count + online count).</summary>
    internal static IReadOnlyList<KpiCardSpec> BuildDefaultKpiCards() => new[]
    {
        new KpiCardSpec(L("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(L("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString())
    };

    /// <summary>PDUs tab: total + online count plus the summed total load (amps) and total power (watts)
    /// across all devices.</summary>
    internal static IReadOnlyList<KpiCardSpec> PduCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.pduTotalLoad"), devices => InfraAggregate.Sum(devices.Select(d => d.TotalLoadAmps), "F1")),
        new KpiCardSpec(locale.Get("infraDeviceTab.pduTotalPower"), devices => InfraAggregate.Sum(devices.Select(d => d.TotalPowerWatts), "F1"))
    };

    /// <summary>UPS tab: total + online count plus 'On Battery'/'Low Battery' counts matched against the
    /// raw backend status word (<see cref="InfraDevice.RawStatus"/>), not the normalized display status.</summary>
    internal static IReadOnlyList<KpiCardSpec> UpsCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.upsOnBattery"), devices => devices.Count(d => d.RawStatus == "on_battery").ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.upsLowBattery"), devices => devices.Count(d => d.RawStatus == "low_battery").ToString())
    };

    /// <summary>BMC tab: total + online count plus 'Critical' health and 'Power Off' counts.</summary>
    internal static IReadOnlyList<KpiCardSpec> BmcCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.bmcCritical"), devices => devices.Count(d => d.HealthSummary == "critical").ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.bmcPowerOff"), devices => devices.Count(d => d.PowerState == "off").ToString())
    };

    /// <summary>Load Balancers tab: total + online count plus Offline count, total active connections
    /// and backend pools up (<see cref="InfraDevice.BackendUp"/> summed / <see cref="InfraDevice.BackendTotal"/>
    /// summed, shown as an "Up/Total" ratio).</summary>
    internal static IReadOnlyList<KpiCardSpec> LoadBalancerCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.lbOffline"), devices => devices.Count(d => string.Equals(d.Status, "offline", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.lbActiveConnections"), devices => InfraAggregate.Sum(devices.Select(d => (double?)d.ActiveConnections), "F0")),
        new KpiCardSpec(locale.Get("infraDeviceTab.lbBackendsUp"), devices => InfraAggregate.Ratio(
            devices.Select(d => (double?)d.BackendUp), devices.Select(d => (double?)d.BackendTotal), "F0"))
    };

    /// <summary>SD-WAN tab: total + online count plus Offline and Unknown counts, a WAN-1-up count and a
    /// WAN-2-up count.</summary>
    internal static IReadOnlyList<KpiCardSpec> SdwanCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.sdwanOffline"), devices => devices.Count(d => string.Equals(d.Status, "offline", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.sdwanUnknown"), devices => devices.Count(d => string.Equals(d.Status, "unknown", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.sdwanWan1Up"), devices => devices.Count(d => d.Wan1Status == "up").ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.sdwanWan2Up"), devices => devices.Count(d => d.Wan2Status == "up").ToString())
    };

    /// <summary>VoIP tab: total + online count plus total Active Calls and total Registered Extensions,
    /// each summed across devices.</summary>
    internal static IReadOnlyList<KpiCardSpec> VoipCards(LocaleCatalog locale) => new[]
    {
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryTotal"), devices => devices.Count.ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.summaryOnline"), devices => devices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString()),
        new KpiCardSpec(locale.Get("infraDeviceTab.voipActiveCalls"), devices => InfraAggregate.Sum(devices.Select(d => (double?)d.ActiveCalls), "F0")),
        new KpiCardSpec(locale.Get("infraDeviceTab.voipRegisteredExtensions"), devices => InfraAggregate.Sum(devices.Select(d => (double?)d.RegisteredExtensions), "F0"))
    };
}

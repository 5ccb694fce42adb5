/*
 * Lets the user look up a single MAC address, scan the network for hosts, and add discovered hosts
 * to the device list through the lookup client. Each scan and add takes a cancellation token from
 * _loadGuard.BeginLoad() and checks it after each await, returning quietly once it is cancelled so
 * a stale load leaves the grids and status alone. _knownMacs is reloaded from the device list
 * client and decides each row's added state. Rows are immutable records that are rebuilt and
 * rebound rather than edited. RunBusyAsync disables the action buttons while a scan or add runs,
 * then works out again which add buttons may be enabled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class MacLookupTab : UserControl
{
    private readonly IMacLookupClient _client;
    private readonly IDeviceListClient _deviceListClient;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Case-insensitive, so "AA:BB:…" and "aa:bb:…" count as one device. LoadKnownMacsAsync
    /// replaces the whole set; successful or conflicting adds also put a MAC here so rows update
    /// before that reload.
    /// </summary>
    private HashSet<string> _knownMacs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read by RunBusyAsync, BindDiscoveryGrids and RefreshDiscoveryGridsAsync to decide whether
    /// AddSelectedButton is enabled.
    /// </summary>
    private MacDiscoveryDisplay? _selectedDiscoveryDevice;

    public MacLookupTab(IMacLookupClient client, IDeviceListClient deviceListClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _deviceListClient = deviceListClient;
        _locale = locale;
        // Loaded can fire again when the control re-enters the visual tree, and each time it
        // starts another quick scan with a new token.
        Loaded += async (_, _) => await QuickScanAsync(_loadGuard.BeginLoad());
    }

    private async void LookupButton_Click(object sender, RoutedEventArgs e)
    {
        await LookupAsync();
    }

    private async void MacAddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key handled stops further processing of Enter after it triggers a
            // lookup.
            e.Handled = true;
            await LookupAsync();
        }
    }

    private async Task LookupAsync()
    {
        // A null result means the text is not a usable MAC, so no request is sent and only a
        // prompt is shown.
        var normalized = MacLookupQuery.Normalize(MacAddressBox.Text);
        if (normalized is null)
        {
            ResultsPanel.Visibility = Visibility.Collapsed;
            StatusText.Text = _locale.Get("macLookupTab.enterMac");
            return;
        }

        // This path uses neither RunBusyAsync nor the load guard, so only LookupButton and BusyBar
        // are toggled and a lookup is never cancelled by a scan.
        try
        {
            LookupButton.IsEnabled = false;
            BusyBar.Visibility = Visibility.Visible;
            ResultsPanel.Visibility = Visibility.Collapsed;
            StatusText.Text = _locale.Get("macLookupTab.loading");

            var result = await _client.LookupAsync(normalized);
            // A null result from the client means no match; the finally block still restores the
            // button and bar.
            if (result is null)
            {
                StatusText.Text = _locale.Get("macLookupTab.noResult");
                return;
            }

            BrandText.Text = result.Brand;
            ModelHintText.Text = result.ModelHint;
            // An empty model list shows a placeholder instead of a blank field.
            ModelsText.Text = result.Models.Count == 0
                ? _locale.Get("macLookupTab.noModels")
                : string.Join(", ", result.Models);
            SupplierText.Text = string.IsNullOrEmpty(result.Supplier)
                ? _locale.Get("macLookupTab.notAvailable")
                : result.Supplier;
            OuiText.Text = string.IsNullOrEmpty(result.Oui)
                ? _locale.Get("macLookupTab.notAvailable")
                : result.Oui;
            IsAldatecText.Text = result.IsAldatec
                ? _locale.Get("macLookupTab.yes")
                : _locale.Get("macLookupTab.no");

            ResultsPanel.Visibility = Visibility.Visible;
            // The localized template receives result.Mac as its {0} argument.
            StatusText.Text = string.Format(_locale.Get("macLookupTab.lookupComplete"), result.Mac);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("macLookupTab.offline");
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LookupButton.IsEnabled = true;
        }
    }

    private async void QuickScanButton_Click(object sender, RoutedEventArgs e)
    {
        await QuickScanAsync(_loadGuard.BeginLoad());
    }

    private async void FullScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanDiscoveryAsync(sweep: true, _loadGuard.BeginLoad());
    }

    private async void AddSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDiscoveryDevice is null)
        {
            StatusText.Text = _locale.Get("macLookupTab.selectDiscoveredDevice");
            return;
        }

        await AddDeviceAsync(_selectedDiscoveryDevice, _loadGuard.BeginLoad());
    }

    private async void AddAllButton_Click(object sender, RoutedEventArgs e)
    {
        // ItemsSource stays null until a scan binds the grid, so this pattern fails before the
        // first scan.
        if (AldatecDevicesGrid.ItemsSource is not IEnumerable<MacDiscoveryDisplay> devices)
        {
            StatusText.Text = "Run a scan before adding devices.";
            return;
        }

        // The token is taken before the loop, and devices is the list bound at click time, so
        // later rebinding does not change which rows are attempted.
        var token = _loadGuard.BeginLoad();
        var anyAdded = false;
        var added = 0;
        var skipped = 0;
        var failed = 0;

        await RunBusyAsync(async () =>
        {
            // Example: five rows, one flagged already added, three accepted, one answered with
            // Conflict gives "3 added, 2 skipped, 0 failed". Other HTTP failures count as failed
            // and the loop moves on.
            foreach (var device in devices)
            {
                if (device.IsAlreadyAdded)
                {
                    skipped++;
                    continue;
                }

                try
                {
                    await _client.AddDeviceAsync(BuildAddRequest(device));
                    _knownMacs.Add(device.Mac);
                    added++;
                    anyAdded = true;
                }
                catch (HttpRequestException hre) when (hre.StatusCode == HttpStatusCode.Conflict)
                {
                    _knownMacs.Add(device.Mac);
                    skipped++;
                }
                catch (HttpRequestException)
                {
                    failed++;
                }
            }

            // The topology is refreshed once after the loop, and only when at least one add
            // succeeded.
            if (anyAdded)
            {
                try
                {
                    await _client.RefreshTopologyAsync();
                }
                catch (HttpRequestException)
                {
                    // The adds already succeeded, so the counts below still stand.
                }
            }
        });

        // If the token was cancelled, both the grid refresh and the summary are skipped.
        if (token.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Reloads known MACs and re-marks every row so the added flags match the server.
            await RefreshDiscoveryGridsAsync(token);
        }
        catch (HttpRequestException)
        {
            if (!token.IsCancellationRequested)
            {
                StatusText.Text = _locale.Get("macLookupTab.offline");
            }

            return;
        }
        if (token.IsCancellationRequested)
        {
            return;
        }

        StatusText.Text = $"Add-all complete: {added} added, {skipped} skipped, {failed} failed.";
    }

    private void AldatecDevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDiscoveryDevice = AldatecDevicesGrid.SelectedItem as MacDiscoveryDisplay;
    }

    private async Task QuickScanAsync(CancellationToken token)
    {
        await ScanDiscoveryAsync(sweep: false, token);
    }

    /// <summary>
    /// sweep true runs a full sweep and false a quick scan. Known MACs must load before
    /// BindDiscoveryGrids because ToDisplayRow reads _knownMacs.
    /// </summary>
    private async Task ScanDiscoveryAsync(bool sweep, CancellationToken token)
    {
        AdminSessionNoticeText.Visibility = Visibility.Collapsed;

        await RunBusyAsync(async () =>
        {
            var scan = await WaitForFreshScanAsync(sweep, token);
            // Checked before the null test because a cancelled wait also returns null, and it must
            // not be reported as unavailable.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (scan is null)
            {
                StatusText.Text = _locale.Get("macLookupTab.scanUnavailable");
                return;
            }

            try
            {
                await LoadKnownMacsAsync();
            }
            catch (HttpRequestException)
            {
                if (!token.IsCancellationRequested)
                {
                    StatusText.Text = _locale.Get("macLookupTab.offline");
                }

                return;
            }
            if (token.IsCancellationRequested)
            {
                return;
            }

            BindDiscoveryGrids(scan);
            var scanSource = sweep ? "Fresh sweep" : "Fresh quick scan";
            // For example "Fresh quick scan: 12 hosts found in …" with the server time shown as
            // local time.
            StatusText.Text =
                $"{scanSource}: {scan.TotalHosts} hosts found in {FormatTimestamp(scan.ScannedAt)}.";
        });
    }

    /// <summary>
    /// Runs one scan on the server and waits for its result. Null when the server could not be
    /// reached or a newer load took over, so the caller shows the scan as unavailable.
    /// </summary>
    private async Task<MacScanResult?> WaitForFreshScanAsync(bool sweep, CancellationToken token)
    {
        try
        {
            // WaitAsync stops waiting once the token is cancelled; the ScanAsync call itself is
            // not cancelled by this.
            return await _client.ScanAsync(sweep).WaitAsync(token);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Order is add, record the MAC, refresh the topology, then re-mark the grids. An HTTP failure
    /// from the topology refresh also reaches the last catch, which shows the offline message.
    /// </summary>
    private async Task AddDeviceAsync(MacDiscoveryDisplay device, CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.AddDeviceAsync(BuildAddRequest(device));
                _knownMacs.Add(device.Mac);
                await _client.RefreshTopologyAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await RefreshDiscoveryGridsAsync(token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Added AldaTec-{device.Ip} to the device list.";
            }
            catch (HttpRequestException hre) when (hre.StatusCode == HttpStatusCode.Conflict)
            {
                // Conflict means the server already holds this MAC, so it is treated as known and
                // the row is marked added.
                _knownMacs.Add(device.Mac);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await RefreshDiscoveryGridsAsync(token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Device {device.Mac} already exists in the device list.";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("macLookupTab.offline");
            }
        });
    }

    /// <summary>
    /// Entries with a blank MAC are dropped. HTTP failures propagate, and every caller catches
    /// HttpRequestException.
    /// </summary>
    private async Task LoadKnownMacsAsync()
    {
        var devices = await _deviceListClient.GetAllDevicesAsync();
        _knownMacs = devices
            .Where(device => !string.IsNullOrWhiteSpace(device.Mac))
            .Select(device => device.Mac)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// New lists are built on each bind. The selection may still point to a row from an earlier
    /// bind, hence the IsAlreadyAdded check.
    /// </summary>
    private void BindDiscoveryGrids(MacScanResult scan)
    {
        AldatecDevicesGrid.ItemsSource = scan.AldatecDevices
            .Select(ToDisplayRow)
            .ToList();
        AllDevicesGrid.ItemsSource = scan.AllDevices
            .Select(ToDisplayRow)
            .ToList();

        // Add-all is enabled only when the scan found at least one device in AldatecDevices.
        AddAllButton.IsEnabled = scan.AldatecDevices.Count > 0;
        AddSelectedButton.IsEnabled = _selectedDiscoveryDevice is not null
            && !_selectedDiscoveryDevice.IsAlreadyAdded;
    }

    private async Task RefreshDiscoveryGridsAsync(CancellationToken token)
    {
        await LoadKnownMacsAsync();
        if (token.IsCancellationRequested)
        {
            return;
        }

        // Grids that have never been bound are skipped; bound rows are rebuilt as new records and
        // not changed in place.
        if (AldatecDevicesGrid.ItemsSource is IEnumerable<MacDiscoveryDisplay> aldatecRows)
        {
            AldatecDevicesGrid.ItemsSource = aldatecRows.Select(UpdateAddedState).ToList();
        }

        if (AllDevicesGrid.ItemsSource is IEnumerable<MacDiscoveryDisplay> allRows)
        {
            AllDevicesGrid.ItemsSource = allRows.Select(UpdateAddedState).ToList();
        }

        // The rows were replaced, so the selection is read again from the grid instead of keeping
        // the old record.
        _selectedDiscoveryDevice = AldatecDevicesGrid.SelectedItem as MacDiscoveryDisplay;
        AddSelectedButton.IsEnabled = _selectedDiscoveryDevice is not null
            && !_selectedDiscoveryDevice.IsAlreadyAdded;
    }

    private MacDiscoveryDisplay ToDisplayRow(MacDiscoveryDevice device)
    {
        // IsAldatec wins over Brand: such a device is shown as "AldaTec" whatever Brand holds.
        // Otherwise a null Brand shows "Unknown" and a null State shows "unknown".
        var row = new MacDiscoveryDisplay(
            Ip: device.Ip,
            Mac: device.Mac,
            Brand: device.IsAldatec ? "AldaTec" : device.Brand ?? "Unknown",
            State: device.State ?? "unknown",
            IsAlreadyAdded: false,
            AddedState: string.Empty);
        return UpdateAddedState(row);
    }

    private MacDiscoveryDisplay UpdateAddedState(MacDiscoveryDisplay device)
    {
        // `with` returns a changed copy, so the caller must rebind the returned row for the grid
        // to show it.
        var isAdded = _knownMacs.Contains(device.Mac);
        return device with
        {
            IsAlreadyAdded = isAdded,
            AddedState = isAdded
                ? _locale.Get("macLookupTab.alreadyAdded")
                : _locale.Get("macLookupTab.notAdded"),
        };
    }

    private static string FormatTimestamp(string? value)
    {
        // A null or unparseable value shows a dash. Otherwise the time becomes local time in the
        // culture's short date and time pattern "g".
        if (!DateTime.TryParse(value, out var parsed))
        {
            return "—";
        }

        return parsed.ToLocalTime().ToString("g");
    }

    private static MacLookupAddDeviceRequest BuildAddRequest(MacDiscoveryDisplay device) =>
        new(
            $"AldaTec-{device.Ip}",
            device.Ip,
            device.Mac,
            "unknown",
            "admin",
            "",
            "online");

    /// <summary>
    /// The finally block restores the controls even when action throws. AddAllButton is judged by
    /// AldatecDevicesGrid.Items, which reflects the currently bound rows.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LookupButton.IsEnabled = false;
        QuickScanButton.IsEnabled = false;
        FullScanButton.IsEnabled = false;
        AddSelectedButton.IsEnabled = false;
        AddAllButton.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LookupButton.IsEnabled = true;
            QuickScanButton.IsEnabled = true;
            FullScanButton.IsEnabled = true;
            AddSelectedButton.IsEnabled =
                _selectedDiscoveryDevice is not null && !_selectedDiscoveryDevice.IsAlreadyAdded;
            AddAllButton.IsEnabled = AldatecDevicesGrid.Items.Count > 0;
        }
    }

    /// <summary>
    /// Row type for both grids. AddedState holds the localized text for IsAlreadyAdded, and
    /// UpdateAddedState sets both fields together.
    /// </summary>
    private sealed record MacDiscoveryDisplay(
        string Ip,
        string Mac,
        string Brand,
        string State,
        bool IsAlreadyAdded,
        string AddedState);
}

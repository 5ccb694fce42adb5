/*
 * Shows the OLT devices from the device list in a grid and, for the selected OLT, runs a live ONU
 * query on demand. Loading the tab and the Refresh button both go through RefreshAsync, each with
 * a fresh token from the shared load guard. Picking an OLT resets the ONU panel. The ONU button
 * then fetches that OLT's ONUs and discards the result if the selection moved meanwhile. The Add
 * button only invokes the discovery-window action handed in by the owner.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs;

public partial class OltTab : UserControl
{
    private readonly IDeviceListClient _client;
    private FleetDevice? _selectedOlt;
    private readonly Action _openDiscoveryWindow;
    private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

    /// <summary>
    /// Looks up a localized string, falling back to the key itself when no catalog is set or the
    /// lookup returns null.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public OltTab(IDeviceListClient client, Action openDiscoveryWindow)
    {
        InitializeComponent();
        _client = client;
        _openDiscoveryWindow = openDiscoveryWindow;
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private void AddOltButton_Click(object sender, RoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    private async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken token)
    {
        try
        {
            StatusText.Text = "Loading...";
            var devices = await _client.GetAllDevicesAsync();

            // The token is checked after the await so that a load whose token was cancelled writes
            // nothing to the grid or status text.
            if (token.IsCancellationRequested)
                return;

            // Device type matches "olt" in any letter case; all other devices are dropped and the
            // remaining OLTs are sorted by name.
            var olts = devices
                .Where(d => string.Equals(d.DeviceType, "olt", System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.Name)
                .ToList();

            OltGrid.ItemsSource = olts;
            EmptyText.Visibility = olts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = $"{olts.Count} OLT(s) -- last updated {System.DateTime.Now:t}";
        }
        catch (DeviceListException ex)
        {
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = "Failed to load devices: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = L("common.offlineError");
        }
    }

    private void OltGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedOlt = OltGrid.SelectedItem as FleetDevice;
        OnuList.ItemsSource = null;
        OnuStatusText.Text = string.Empty;
        OnuEmptyText.Visibility = Visibility.Collapsed;
        RefreshOnusButton.IsEnabled = _selectedOlt != null;
    }

    private async void RefreshOnusButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOlt is null)
            return;

        var oltId = _selectedOlt.Id;
        try
        {
            RefreshOnusButton.IsEnabled = false;
            OnuStatusText.Text = "Discovering ONUs (live query to the OLT, may take a few seconds)...";

            var result = await _client.GetOltOnusAsync(oltId);
            // The id was captured before the await; if the user picked another OLT or cleared the
            // selection while the query ran, the result belongs to the old OLT and is dropped.
            if (!Equals(_selectedOlt?.Id, oltId))
                return;
            OnuList.ItemsSource = result.Onus;
            OnuEmptyText.Visibility = result.Onus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            OnuStatusText.Text = $"{result.Total} ONU(s) discovered on {result.Ip} at {System.DateTime.Now:t}";
        }
        catch (DeviceListException ex)
        {
            OnuEmptyText.Visibility = Visibility.Collapsed;
            OnuStatusText.Text = "Failed to discover ONUs: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            OnuEmptyText.Visibility = Visibility.Collapsed;
            OnuStatusText.Text = L("common.offlineError");
        }
        finally
        {
            // Re-enabled only when an OLT is still selected, the same rule
            // OltGrid_SelectionChanged applies.
            RefreshOnusButton.IsEnabled = _selectedOlt != null;
        }
    }
}

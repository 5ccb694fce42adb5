/*
 * Fills the device and site combo boxes when the window loads, sorting both by name and keeping
 * the sorted lists in fields. Create stays disabled unless at least one device arrives. Picking a
 * device preselects its site when that site is among the loaded ones. Create builds a request from
 * the selections and closes the window with DialogResult true on success. A work-order or HTTP
 * failure keeps the window open with a message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Dispatch;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Sites;
using ZaltaTro.App.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Modal window for creating a work order -- pick an owned device (required), optionally
/// a site (defaults to the device's own site), a priority, and an optional description.
/// </summary>
public partial class WorkOrderCreateWindow : Window
{
    /// <summary>
    /// Falls back to the key itself when no catalog is set or the lookup returns null.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;
    private readonly IWorkOrdersClient _workOrdersClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly IDeviceCache _deviceCache;
    private readonly ISitesClient _sitesClient;

    /// <summary>
    /// Both lists start empty so the count checks and the site lookup work before loading finishes
    /// or after it fails.
    /// </summary>
    private IReadOnlyList<FleetDevice> _devices = System.Array.Empty<FleetDevice>();
    private IReadOnlyList<Site> _sites = System.Array.Empty<Site>();

    public WorkOrderCreateWindow(IWorkOrdersClient workOrdersClient, IDeviceListClient deviceListClient, ISitesClient sitesClient, IDeviceCache deviceCache)
    {
        InitializeComponent();
        _workOrdersClient = workOrdersClient;
        _deviceListClient = deviceListClient;
        _deviceCache = deviceCache;
        _sitesClient = sitesClient;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Only the success path below re-enables Create, so a load failure leaves it disabled.
        CreateButton.IsEnabled = false;
        StatusText.Text = "Loading devices...";
        try
        {
            var devices = await _deviceCache.GetDevicesAsync();
            _devices = devices.OrderBy(d => d.Name).ToArray();

            var sites = await _sitesClient.GetSitesAsync();
            _sites = sites.OrderBy(s => s.Name).ToArray();

            DeviceCombo.ItemsSource = _devices;
            SiteCombo.ItemsSource = _sites;

            StatusText.Text = _devices.Count == 0
                ? "No devices available -- you need at least one owned device to create a work order."
                : "";
            CreateButton.IsEnabled = _devices.Count > 0;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Offline -- could not load devices/sites.";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = "Could not load devices/sites: " + ex.Message;
        }
    }

    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Default the site dropdown to the selected device's own site when there is one.
        if (DeviceCombo.SelectedItem is not FleetDevice device || device.SiteId is null)
        {
            return;
        }

        var siteId = device.SiteId.Value;
        var matchingSite = _sites.FirstOrDefault(s => s.Id == siteId);
        // A site missing from the loaded list leaves the current site selection unchanged.
        if (matchingSite is not null)
        {
            SiteCombo.SelectedItem = matchingSite;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceCombo.SelectedItem is not FleetDevice device)
        {
            StatusText.Text = "Select a device first.";
            return;
        }

        // The priority code comes from the selected item's Tag; no selection or a non-string tag
        // falls back to "P2".
        var priority = (PriorityCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "P2";
        var site = SiteCombo.SelectedItem as Site;
        var description = DescriptionBox.Text?.Trim();

        // Disabled while the request is in flight to block repeat submissions; finally re-enables
        // it after a failure.
        CreateButton.IsEnabled = false;
        StatusText.Text = "Creating...";
        try
        {
            // A blank or whitespace-only description is sent as null, and no chosen site sends a
            // null SiteId.
            await _workOrdersClient.CreateWorkOrderAsync(new WorkOrderCreateRequest(
                DeviceId: device.Id,
                Priority: priority,
                SiteId: site?.Id,
                Description: string.IsNullOrEmpty(description) ? null : description));

            DialogResult = true;
            Close();
        }
        catch (WorkOrderException ex)
        {
            StatusText.Text = "Failed to create work order: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }
}

/*
 * Shows the monitored KVM switches in a grid with summary totals and lets the user poll one or all
 * of them, add a device or delete one, all through the injected IKvmClient. Every successful
 * action ends by calling RefreshAsync with a fresh token from the shared TabLoadGuard, which
 * reloads the grid and the totals. Two fields carry state between handlers: _devices holds the
 * last fetched list, which Poll All reads, and _selectedDevice is set by the grid's selection
 * handler and read by Poll and Delete.
 */
using ZaltaTro.App.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// WPF view-model adapter for one row of the KVM device grid.
/// </summary>
public sealed class KvmDeviceDisplay
{
    /// <summary>
    /// Only keeps a reference, so every property below reads the wrapped device's current values.
    /// </summary>
    public KvmDeviceDisplay(KvmDevice device)
    {
        Device = device;
    }

    public KvmDevice Device { get; }

    public int Id => Device.Id;

    public string Name => Device.Name;

    public string Ip => Device.Ip;

    public string Vendor => Device.Vendor;

    public bool IsOnline => Device.IsOnline;

    /// <summary>
    /// Falls back to English text when the catalog is null or has no entry for the key.
    /// </summary>
    public string OnlineLabel => Device.IsOnline
        ? (LocKeyExtension.Catalog?.Get("kvmTab.statusOnline") ?? "Online")
        : (LocKeyExtension.Catalog?.Get("kvmTab.statusOffline") ?? "Offline");

    public int? ActiveSessions => Device.ActiveSessions;

    public int? ConnectedPorts => Device.ConnectedPorts;

    public int? TotalPorts => Device.TotalPorts;

    public double? CpuPercent => Device.CpuPercent;

    public double? MemPercent => Device.MemPercent;

    public string? LastPolled => Device.LastPolled;
}

/// <summary>
/// Tab listing the monitored KVM (Keyboard/Video/Mouse) switches so you can see which
/// are online, active sessions/ports, trigger an on-demand poll, and add or remove
/// monitored devices.
/// </summary>
public partial class KvmTab : UserControl
{
    private readonly IKvmClient _kvmClient;
    /// <summary>
    /// Stays null until a row is selected, and is cleared again after a successful delete.
    /// </summary>
    private KvmDevice? _selectedDevice;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Starts empty, so Poll All pressed before the first load reports that there are no devices.
    /// </summary>
    private IReadOnlyList<KvmDevice> _devices = Array.Empty<KvmDevice>();

    /// <summary>
    /// Resolves a localized string for <paramref name="key"/> via <c>LocKeyExtension.Catalog</c>;
    /// falls back to the key itself when the catalog isn't initialized yet (e.g. in
    /// isolated tests that construct this tab without the full app startup).
    /// </summary>
    private static string L(string key)
    {
        return LocKeyExtension.Catalog?.Get(key) ?? key;
    }

    /// <summary>
    /// Creates the tab.
    /// </summary>
    /// <param name="kvmClient">The KVM service used for listing, adding, deleting and polling devices.</param>
    public KvmTab(IKvmClient kvmClient)
    {
        InitializeComponent();
        _kvmClient = kvmClient;
        // WPF can raise Loaded more than once, for example when the tab is re-attached, and each
        // time starts a new refresh.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            StatusText.Text = "Loading...";
            // _devices is assigned before the staleness check, so even a superseded load replaces
            // the list that Poll All will use.
            _devices = await _kvmClient.GetKvmDevicesAsync();

            // Stale-load guard: drop this instance if a newer refresh superseded it.
            if (token.IsCancellationRequested)
                return;

            KvmGrid.ItemsSource = _devices.Select(d => new KvmDeviceDisplay(d)).ToList();

            SummaryTotalText.Text = _devices.Count.ToString();
            SummaryOnlineText.Text = _devices.Count(d => d.IsOnline).ToString();
            // Devices that report null are counted as zero. With ConnectedPorts of 3 and null and
            // TotalPorts of 8 and 8, the next line shows "3/16".
            SummaryActiveSessionsText.Text = _devices.Sum(d => d.ActiveSessions ?? 0).ToString();
            SummaryConnectedPortsText.Text =
                $"{_devices.Sum(d => d.ConnectedPorts ?? 0)}/{_devices.Sum(d => d.TotalPorts ?? 0)}";

            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (KvmException ex)
        {
            // Superseded loads leave the status alone so they don't overwrite the newer load's
            // message.
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = "Failed to load KVM devices: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            // Server unreachable: the grid keeps the previously loaded rows.
            if (token.IsCancellationRequested)
                return;
            // _devices also keeps its previous value, because the assignment above never
            // completed.
            StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    /// <summary>
    /// Polls every device in <paramref name="deviceIds"/> via <paramref name="client"/> and
    /// counts successes/failures. Extracted as a static method so tests can drive it
    /// directly against a mocked <see cref="IKvmClient"/> without constructing the full
    /// WPF tab.
    /// </summary>
    internal static async Task<(int Success, int Failure)> PollAllAsync(
        IKvmClient client,
        IReadOnlyList<int> deviceIds)
    {
        // Devices are polled one after another. Only KvmException counts as a failure. Any other
        // exception, such as HttpRequestException, leaves the method, drops the counts and skips
        // the remaining ids. An empty list returns (0, 0).
        var success = 0;
        var failure = 0;

        foreach (var id in deviceIds)
        {
            try
            {
                await client.PollAsync(id);
                success++;
            }
            catch (KvmException)
            {
                failure++;
            }
        }

        return (success, failure);
    }

    private void KvmGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The as cast yields null when nothing is selected, so Poll and Delete then ask for a
        // selection.
        _selectedDevice = (KvmGrid.SelectedItem as KvmDeviceDisplay)?.Device;
    }

    private async void PollButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is null)
        {
            StatusText.Text = "Select a KVM device to poll.";
            return;
        }

        // The id is captured before the await so the status messages name the device that was
        // actually polled, even if the selection changes meanwhile.
        var id = _selectedDevice.Id;
        try
        {
            PollButton.IsEnabled = false;
            await _kvmClient.PollAsync(id);
            StatusText.Text = $"Polled KVM {id} at {DateTime.Now:t}.";
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (KvmException ex)
        {
            StatusText.Text = $"Failed to poll KVM {id}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            // Runs on every path, so the button is re-enabled after a success, a failure or an
            // offline error.
            PollButton.IsEnabled = true;
        }
    }

    private async void PollAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (_devices.Count == 0)
        {
            StatusText.Text = "No KVM devices available to poll.";
            return;
        }

        try
        {
            PollAllButton.IsEnabled = false;
            // ToArray snapshots the ids, so a refresh that replaces _devices during the poll
            // doesn't change what is iterated.
            var (success, failure) = await PollAllAsync(_kvmClient, _devices.Select(device => device.Id).ToArray());
            StatusText.Text = $"Polled {success} KVM device(s); {failure} failed.";
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            PollAllButton.IsEnabled = true;
        }
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = L("common.enterDeviceName");
            return;
        }

        var ip = NewIpBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            StatusText.Text = "Enter a device IP.";
            return;
        }

        // A blank vendor or SNMP community falls back to the same defaults that the form is reset
        // to after a successful add.
        var vendor = string.IsNullOrWhiteSpace(NewVendorBox.Text) ? "raritan" : NewVendorBox.Text.Trim();
        var snmpCommunity = string.IsNullOrWhiteSpace(NewSnmpCommunityBox.Text) ? "public" : NewSnmpCommunityBox.Text.Trim();

        var portCount = 8;
        // The port count stays 8 when the box is blank or unparsable, for example "abc" gives 8
        // and "16" gives 16. Any parsed integer, including zero or a negative number, is accepted
        // as is.
        if (!string.IsNullOrWhiteSpace(NewPortCountBox.Text) && int.TryParse(NewPortCountBox.Text.Trim(), out var parsedPorts))
            portCount = parsedPorts;

        int? siteId = null;
        // The site id is sent as null unless the text parses as an integer.
        if (!string.IsNullOrWhiteSpace(NewSiteIdBox.Text) && int.TryParse(NewSiteIdBox.Text.Trim(), out var parsedSiteId))
            siteId = parsedSiteId;

        var username = NewUsernameBox.Text.Trim();
        // Unlike the text fields, the password is not trimmed.
        var password = NewPasswordBox.Password;

        // An empty username or password is sent as null rather than as an empty string.
        var create = new KvmDeviceCreate(
            name,
            ip,
            vendor,
            string.IsNullOrEmpty(username) ? null : username,
            string.IsNullOrEmpty(password) ? null : password,
            snmpCommunity,
            portCount,
            siteId);

        try
        {
            AddButton.IsEnabled = false;
            await _kvmClient.AddKvmDeviceAsync(create);
            StatusText.Text = $"KVM device \"{name}\" added at {DateTime.Now:t}.";

            // The form is cleared only after the add succeeds, so a failed add keeps the user's
            // input for retrying.
            NewNameBox.Text = string.Empty;
            NewIpBox.Text = string.Empty;
            NewVendorBox.Text = "raritan";
            NewUsernameBox.Text = string.Empty;
            NewPasswordBox.Password = string.Empty;
            NewSnmpCommunityBox.Text = "public";
            NewPortCountBox.Text = "8";
            NewSiteIdBox.Text = string.Empty;

            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (KvmException ex)
        {
            StatusText.Text = "Failed to add KVM device: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is null)
        {
            StatusText.Text = "Select a KVM device to delete.";
            return;
        }

        // If the user declines, nothing is sent and the selection is kept.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm KVM device delete",
                $"Delete KVM device \"{_selectedDevice.Name}\" (id {_selectedDevice.Id})? This only removes the monitoring entry -- it does not change the physical device's own state."))
            return;

        // Captured before the await so the messages and the delete call refer to the same device.
        var deletedId = _selectedDevice.Id;
        try
        {
            DeleteButton.IsEnabled = false;
            await _kvmClient.DeleteAsync(deletedId);
            StatusText.Text = $"KVM device {deletedId} deleted at {DateTime.Now:t}.";
            // Cleared because the row disappears on reload, and a later Poll or Delete must not
            // use the removed device.
            _selectedDevice = null;
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (KvmException ex)
        {
            StatusText.Text = $"Failed to delete KVM device {deletedId}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            DeleteButton.IsEnabled = true;
        }
    }
}

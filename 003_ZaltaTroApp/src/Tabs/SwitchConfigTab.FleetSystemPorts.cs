/*
 * Drives a switch configuration tab: it loads a site-filtered switch list into a picker, shows a
 * fleet overview with per-switch PoE and VLAN detail, and runs load and save actions against one
 * device at a time. Every remote call runs inside RunBusyAsync, and each handler turns its
 * client's own exception type and HttpRequestException into a message in StatusText instead of
 * letting the failure escape. Picking a device writes its id into DeviceIdBox, and nearly every
 * button handler parses that box to choose its target, so the picker selection or a typed id
 * steers all later actions. Each write action asks ConfirmationDialog first. Loading the config
 * and creating or deleting a VLAN all finish by reloading the VLAN grid. Fleet loads check a
 * cancellation token after their await, and overview detail loads compare against the current grid
 * selection, so a late response does not overwrite newer data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl
{
    /// <summary>
    /// Fetches devices from _deviceCache, narrows them to the current site and to switch-shell
    /// devices, and sorts them by Name before publishing them to the picker. The token is only
    /// checked, not passed to the cache call, so a cancelled load still completes its fetch and
    /// then writes nothing.
    /// </summary>
    private async Task LoadFleetAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // When _siteContext is null, a null site id is passed to ApplySiteFilter. ToArray
                // materialises the query once, so the Count used below and the picker both see the
                // same snapshot.
                var devices = DeviceListTab.ApplySiteFilter(await _deviceCache.GetDevicesAsync(), _siteContext?.CurrentSiteId)
                    .Where(IsSwitchShellDevice)
                    .OrderBy(d => d.Name)
                    .ToArray();
                // Cancellation is tested only after the fetch returns. A superseded load leaves
                // the list, the error banner and the status exactly as the newer load set them.
                if (token.IsCancellationRequested) return;
                // Passing null clears any error banner left by an earlier failed load before the
                // fresh list is shown.
                ShowFleetLoadError(null);
                // _switchFleetDevices is assigned only on success. A later network failure
                // therefore still sees the previous list, which is what the offline branch below
                // checks.
                _switchFleetDevices = devices;
                DevicePickerListBox.ItemsSource = _switchFleetDevices;
                StatusText.Text = $"Loaded {_switchFleetDevices.Count} switch candidate(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                // On a network failure the message depends on whether an earlier successful load
                // left devices in the picker. A cancelled load stays silent in this branch as in
                // the others.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                else if (_switchFleetDevices.Count > 0)
                {
                    // Keep rendering the devices the cache already has, flag them as a last-known snapshot.
                    ShowFleetLoadError($"Offline -- showing last known data ({DateTime.Now:t}).");
                    StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t}).";
                }
                else
                {
                    // Nothing cached this session: keep the empty list but flag that it is not "no
                    // switches exist" - it is "could not load".
                    ShowFleetLoadError("Offline -- could not load the switch list. The list below may be incomplete.");
                    StatusText.Text = "Offline -- could not load device list.";
                }
            }
            catch (Exception error)
            {
                // Any other failure shows its message in both the banner and the status, and the
                // existing list stays as it was.
                if (token.IsCancellationRequested) return;
                ShowFleetLoadError($"Could not load the switch list: {error.Message}");
                StatusText.Text = $"Could not load device list: {error.Message}";
            }
        });
    }

    /// <summary>
    /// Asks _fleetOverviewLoadGuard for a token and passes it to the overview load, which checks it
    /// after its await. The method is async void because it is a WPF event handler.
    /// </summary>
    private async void FleetOverviewRefreshButton_Click(object sender, RoutedEventArgs e)
        => await LoadFleetOverviewAsync(_fleetOverviewLoadGuard.BeginLoad());

    private async Task LoadFleetOverviewAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // On success the grid's items are replaced wholesale with the returned list.
                IReadOnlyList<SwitchSummary> switches = await _switchListClient.GetSwitchesAsync();
                if (token.IsCancellationRequested) return;
                FleetOverviewSwitchesGrid.ItemsSource = switches;
                StatusText.Text = $"Loaded {switches.Count} switch(es) at {DateTime.Now:t}.";
            }
            catch (SwitchListException error)
            {
                if (token.IsCancellationRequested) return;
                // If the grid still holds a non-empty collection from an earlier load, the rows
                // stay and the status calls them last known data. Otherwise it reports a plain
                // failure that includes the client's message.
                StatusText.Text = FleetOverviewSwitchesGrid.ItemsSource is IReadOnlyCollection<object> { Count: > 0 }
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {error.Message}"
                    : $"Failed to load switches: {error.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // The network-failure variant uses the same rule, but falls back to the localized
                // offline message when nothing was loaded before.
                StatusText.Text = FleetOverviewSwitchesGrid.ItemsSource is IReadOnlyCollection<object> { Count: > 0 }
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Updates the detail header at once, then fetches PoE and then VLANs for the chosen switch,
    /// one after the other. Each result is applied only if the grid selection still Equals the
    /// captured summary, so rapid clicking cannot let an older switch's response fill the panels
    /// under a newer header.
    /// </summary>
    private async void FleetOverviewSwitchesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        object? selectedItem = FleetOverviewSwitchesGrid.SelectedItem;
        // A cleared selection or a non-SwitchSummary item leaves the header and detail grids
        // unchanged.
        if (selectedItem is not SwitchSummary selected)
            return;

        FleetOverviewDetailHeaderText.Text = $"{selected.Name} ({selected.Ip})";
        await RunBusyAsync(async () =>
        {
            try
            {
                SwitchPoeSummary poe = await _switchListClient.GetPoeAsync(selected.Id);
                if (!Equals(FleetOverviewSwitchesGrid.SelectedItem, selected)) return;
                FleetOverviewPoeGrid.ItemsSource = poe.Ports;
            }
            catch (SwitchListException error)
            {
                if (!Equals(FleetOverviewSwitchesGrid.SelectedItem, selected)) return;
                StatusText.Text = $"Failed to load PoE for {selected.Name}: {error.Message}";
                // The PoE grid is emptied on a client error so ports from the previously selected
                // switch are not shown under the new header.
                FleetOverviewPoeGrid.ItemsSource = null;
            }
            catch (HttpRequestException)
            {
                // A network failure ends the whole handler here, before the VLAN request, and
                // leaves both detail grids as they were.
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }

            try
            {
                // The VLAN request runs only after the PoE step either succeeded or failed with
                // SwitchListException.
                IReadOnlyList<SwitchVlanSummary> vlans = await _switchListClient.GetVlansAsync(selected.Id);
                if (!Equals(FleetOverviewSwitchesGrid.SelectedItem, selected)) return;
                FleetOverviewVlansGrid.ItemsSource = vlans;
            }
            catch (SwitchListException error)
            {
                if (!Equals(FleetOverviewSwitchesGrid.SelectedItem, selected)) return;
                StatusText.Text = $"Failed to load VLANs for {selected.Name}: {error.Message}";
                FleetOverviewVlansGrid.ItemsSource = null;
            }
            catch (HttpRequestException)
            {
                // A network failure here leaves the VLAN grid untouched. No selection check
                // happens before the status is written.
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Copies the chosen FleetDevice into the edit form. DeviceIdBox becomes the target of every
    /// later button, and null optional fields become empty text.
    /// </summary>
    private void DevicePickerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        object? selectedItem = DevicePickerListBox.SelectedItem;
        if (selectedItem is not FleetDevice device)
            return;

        DeviceIdBox.Text = device.Id.ToString();
        NameBox.Text = device.Name;
        IpBox.Text = device.Ip ?? string.Empty;
        // A null port shows as an empty box, which SaveButton_Click later turns back into a null
        // Port.
        PortBox.Text = device.Port?.ToString() ?? string.Empty;
        UsernameBox.Text = device.Username ?? string.Empty;
        InstallLocationBox.Text = device.InstallLocation ?? string.Empty;
        SelectedDeviceTitleText.Text = device.Name;
        // Missing model, IP or status fall back to fixed placeholder words in the meta line.
        SelectedDeviceMetaText.Text = $"{device.Model ?? "Unknown model"} • {device.Ip ?? "No IP"} • {device.Status ?? "unknown"}";

        // Keep the write-path tab and fleet-overview tab in sync off the one shared selection.
        if (FleetOverviewSwitchesGrid.ItemsSource is IEnumerable<SwitchSummary> switches)
        {
            // The overview grid is matched by Id and only when it already holds SwitchSummary
            // items. If there is no match, the overview selection is left alone.
            SwitchSummary? match = switches.FirstOrDefault(item => item.Id == device.Id);
            if (match is not null)
                FleetOverviewSwitchesGrid.SelectedItem = match;
        }

        // The MAC is interpolated as is, so a null value leaves an empty pair of parentheses.
        StatusText.Text = $"Selected {device.Name} ({device.Mac}) from the switch fleet shell.";
    }

    /// <summary>
    /// Loads the stored config for the id in DeviceIdBox into the form and keeps it in
    /// _lastLoadedConfig, then reloads the VLAN grid. A non-numeric id stops before any request.
    /// </summary>
    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                SwitchConfig config = await _switchConfigClient.GetConfigAsync(deviceId);
                NameBox.Text = config.Name ?? string.Empty;
                IpBox.Text = config.Ip ?? string.Empty;
                PortBox.Text = config.Port?.ToString() ?? string.Empty;
                UsernameBox.Text = config.Username ?? string.Empty;
                InstallLocationBox.Text = config.InstallLocation ?? string.Empty;
                MgmtVlanBox.Text = config.MgmtVlanId?.ToString() ?? string.Empty;
                // Clearing the box matters beyond display. After a load, a Save sends a null
                // Password unless the user types one again.
                PasswordBox.Password = string.Empty; // never prefill the password from config
                ModelText.Text = config.Model ?? string.Empty;
                VendorText.Text = config.Vendor ?? string.Empty;
                // Shows identifiers from the config that have no edit box. A null Scheme prints as
                // "unknown".
                ConfigOutputText.Text = $"id={config.Id} backupSrc={config.BackupSrc} scheme={config.Scheme ?? "unknown"}";
                // _lastLoadedConfig is updated only on success, so a failed load keeps the
                // previous config object.
                _lastLoadedConfig = config;
                StatusText.Text = $"Config loaded for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to load config: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Runs after the config attempt whether it succeeded or failed, because only the id parse
        // can stop it.
        await LoadVlansAsync(deviceId);
    }

    /// <summary>
    /// Sends the edited config fields for the device after confirmation. The form is not reloaded
    /// afterwards, so it keeps what the user typed.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The dialog falls back to a generated label when the name box is blank. For example, id
        // 12 with an empty name shows "device 12".
        string deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmConfigUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmConfigUpdateMessage"), deviceName, deviceId)))
        {
            return;
        }

        // Text that does not parse, such as "abc", becomes null just like a blank box, so no error
        // is raised for it. Password uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a
        // password of spaces is sent as typed.
        int? port = int.TryParse(PortBox.Text, out int parsedPort) ? parsedPort : null;
        int? mgmtVlan = int.TryParse(MgmtVlanBox.Text, out int parsedMgmt) ? parsedMgmt : null;
        // Blank or whitespace-only boxes map to null.
        var update = new SwitchConfigUpdate(
            Name: string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text,
            Ip: string.IsNullOrWhiteSpace(IpBox.Text) ? null : IpBox.Text,
            Port: port,
            Username: string.IsNullOrWhiteSpace(UsernameBox.Text) ? null : UsernameBox.Text,
            Password: string.IsNullOrEmpty(PasswordBox.Password) ? null : PasswordBox.Password,
            InstallLocation: string.IsNullOrWhiteSpace(InstallLocationBox.Text) ? null : InstallLocationBox.Text,
            MgmtVlan: mgmtVlan);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _switchConfigClient.UpdateConfigAsync(deviceId, update);
                StatusText.Text = $"Config updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to update config: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Asks for confirmation, then sends the reboot request. The status only records that the
    /// request was accepted and does not wait for the device to come back.
    /// </summary>
    private async void RebootButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        string deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmRebootTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmRebootMessage"), deviceName, deviceId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _switchConfigClient.RebootAsync(deviceId);
                StatusText.Text = $"Reboot requested for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to reboot: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Parses the device id and delegates to LoadVlansAsync, the same routine used after config
    /// load and VLAN create or delete.
    /// </summary>
    private async void LoadVlansButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadVlansAsync(deviceId);
    }

    /// <summary>
    /// Replaces VlansGrid's items with the device's VLAN list. On failure the grid keeps its old
    /// rows and only the status changes, and a success writes no status message of its own.
    /// </summary>
    private async Task LoadVlansAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                IReadOnlyList<Vlan> vlans = await _vlanConfigClient.GetVlansAsync(deviceId);
                VlansGrid.ItemsSource = vlans;
            }
            catch (VlanConfigException error)
            {
                StatusText.Text = $"Failed to load VLANs: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Both the device id and the new VLAN id must be numeric, and each failure shows its own
    /// message. The name may be empty.
    /// </summary>
    private async void CreateVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        if (!int.TryParse(NewVlanIdBox.Text, out int vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }

        // The name is passed through as typed, including an empty string, to both the dialog and
        // the create request.
        string vlanName = NewVlanNameBox.Text ?? string.Empty;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmVlanCreateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmVlanCreateMessage"), vlanId, vlanName, deviceId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vlanConfigClient.CreateVlanAsync(deviceId, new VlanCreate(vlanId, vlanName));
                StatusText.Text = $"VLAN {vlanId} created on device {deviceId} at {DateTime.Now:t}.";
                // The input boxes are cleared only after a successful create, so a rejected entry
                // stays in place for correction.
                NewVlanIdBox.Text = string.Empty;
                NewVlanNameBox.Text = string.Empty;
            }
            catch (VlanConfigException error)
            {
                StatusText.Text = $"Failed to create VLAN: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Reloads the grid after the attempt whether it succeeded or failed, so the grid shows the
        // device's current VLANs.
        await LoadVlansAsync(deviceId);
    }

    /// <summary>
    /// Deletes the VLAN whose id is stored as a boxed int in the clicked button's Tag, then reloads
    /// the grid.
    /// </summary>
    private async void DeleteVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        // The device id is checked first, so a bad id reports an error even when the Tag is
        // unusable. A Tag that is not an int ends the handler silently.
        if (sender is not Button { Tag: int vlanId })
            return;

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmVlanDeleteTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmVlanDeleteMessage"), vlanId, deviceId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vlanConfigClient.DeleteVlanAsync(deviceId, vlanId);
                StatusText.Text = $"VLAN {vlanId} deleted from device {deviceId} at {DateTime.Now:t}.";
            }
            catch (VlanConfigException error)
            {
                StatusText.Text = $"Failed to delete VLAN: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Reloads after the attempt regardless of its outcome.
        await LoadVlansAsync(deviceId);
    }

    /// <summary>
    /// Saves the inventory-style fields from the DeviceInfo boxes, which are separate from the
    /// config form above. Only DeviceIdBox is shared between the two.
    /// </summary>
    private async void SaveDeviceInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        string deviceName = string.IsNullOrWhiteSpace(DeviceInfoNameBox.Text) ? $"device {deviceId}" : DeviceInfoNameBox.Text;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmDeviceInfoUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmDeviceInfoUpdateMessage"), deviceName, deviceId)))
        {
            return;
        }

        // Each blank or whitespace-only box becomes null. With every box blank, the update carries
        // only nulls.
        var update = new DeviceInfoUpdate(
            Name: string.IsNullOrWhiteSpace(DeviceInfoNameBox.Text) ? null : DeviceInfoNameBox.Text,
            Model: string.IsNullOrWhiteSpace(DeviceInfoModelBox.Text) ? null : DeviceInfoModelBox.Text,
            InstallLocation: string.IsNullOrWhiteSpace(DeviceInfoInstallLocationBox.Text) ? null : DeviceInfoInstallLocationBox.Text,
            RackLocation: string.IsNullOrWhiteSpace(RackLocationBox.Text) ? null : RackLocationBox.Text,
            ContactPerson: string.IsNullOrWhiteSpace(ContactPersonBox.Text) ? null : ContactPersonBox.Text,
            ContactPhone: string.IsNullOrWhiteSpace(ContactPhoneBox.Text) ? null : ContactPhoneBox.Text,
            Notes: string.IsNullOrWhiteSpace(DeviceInfoNotesBox.Text) ? null : DeviceInfoNotesBox.Text);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _switchConfigClient.UpdateDeviceInfoAsync(deviceId, update);
                StatusText.Text = $"Device info updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to update device info: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fills the hostname, location and contact boxes from the device. Hostname falls back to
    /// SysName and then to empty text.
    /// </summary>
    private async void LoadSysinfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                SysinfoResult sysinfo = await _switchConfigClient.GetSysinfoAsync(deviceId);
                HostnameBox.Text = sysinfo.Hostname ?? sysinfo.SysName ?? string.Empty;
                SysinfoLocationBox.Text = sysinfo.Location ?? string.Empty;
                SysinfoContactBox.Text = sysinfo.Contact ?? string.Empty;
                // Clears any rejection message left by an earlier save.
                SysinfoResultText.Text = string.Empty;
                StatusText.Text = $"System info loaded for device {deviceId}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to load system info: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Sends hostname, location and contact after confirmation. The confirmation message receives
    /// only the device id.
    /// </summary>
    private async void SaveSysinfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmSystemInfoUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmSystemInfoUpdateMessage"), deviceId)))
        {
            return;
        }

        var update = new SysinfoUpdate(
            Hostname: string.IsNullOrWhiteSpace(HostnameBox.Text) ? null : HostnameBox.Text,
            Location: string.IsNullOrWhiteSpace(SysinfoLocationBox.Text) ? null : SysinfoLocationBox.Text,
            Contact: string.IsNullOrWhiteSpace(SysinfoContactBox.Text) ? null : SysinfoContactBox.Text);

        await RunBusyAsync(async () =>
        {
            try
            {
                SysinfoResult result = await _switchConfigClient.UpdateSysinfoAsync(deviceId, update);
                // A call can succeed and still report rejection through Status, compared
                // case-insensitively. For example, Status "FAILED" with a null Msg and a MsgType
                // of "x" shows "Device rejected the change: x".
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    SysinfoResultText.Text = $"Device rejected the change: {result.Msg ?? result.MsgType ?? "unknown reason"}";
                    StatusText.Text = $"System info save rejected by device {deviceId}.";
                    return;
                }
                // This is reached only when Status is not "failed", and it clears any earlier
                // rejection text.
                SysinfoResultText.Text = string.Empty;
                StatusText.Text = $"System info updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to update system info: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Shows the device's DHCP flag, static address, mask and gateway as read-only text. Missing
    /// values display as "-".
    /// </summary>
    private async void LoadIpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                IpConfigResult ip = await _switchConfigClient.GetIpConfigAsync(deviceId);
                // Dhcp is three-state: null shows "Unknown", true shows "Yes" and false shows
                // "No".
                IpDhcpText.Text = ip.Dhcp is null ? "Unknown" : (ip.Dhcp == true ? "Yes" : "No");
                IpStaticIpText.Text = ip.StaticIp ?? "-";
                IpStaticMaskText.Text = ip.StaticMask ?? "-";
                IpGatewayText.Text = ip.AdminGw ?? "-";
                // A non-null Error still counts as loaded, and its text is appended as a warning
                // while the fields above stay filled.
                StatusText.Text = ip.Error is null
                    ? $"IP config loaded for device {deviceId}."
                    : $"IP config loaded with a warning for device {deviceId}: {ip.Error}";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to load IP config: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Shows SNMP system fields from _nmsClient. Only HttpRequestException is caught here, and a
    /// failed SNMP query instead arrives as Success false with an ErrorMessage.
    /// </summary>
    private async void LoadSnmpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                SnmpSystemInfo snmp = await _nmsClient.GetSystemAsync(deviceId);
                // The fields are written even when Success is false, and only Model has a "-"
                // fallback.
                SnmpDescriptionText.Text = snmp.Description;
                SnmpNameText.Text = snmp.Name;
                SnmpModelText.Text = snmp.Model ?? "-";
                SnmpUptimeText.Text = snmp.Uptime;
                SnmpContactText.Text = snmp.Contact;
                SnmpLocationText.Text = snmp.Location;
                StatusText.Text = snmp.Success
                    ? $"SNMP info loaded for device {deviceId}."
                    : $"SNMP query failed for device {deviceId}: {snmp.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPortsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadPortsAsync(deviceId);
    }

    /// <summary>
    /// Stores the full port list in _allPorts and renders it through the current filter. The count
    /// in the status covers every returned port, including ones the filter or the fiber check
    /// hides.
    /// </summary>
    private async Task LoadPortsAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                IReadOnlyList<PortResult> ports = await _switchConfigClient.GetPortsAsync(deviceId);
                _allPorts = ports;
                RenderPortsGrid();
                StatusText.Text = $"Ports loaded for device {deviceId} ({_allPorts.Count} port(s)).";
            }
            catch (SwitchConfigException error)
            {
                StatusText.Text = $"Failed to load ports: {error.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Uses the clicked toggle's string Tag as the filter key and re-renders from _allPorts without
    /// fetching again. Clicking an already checked toggle keeps it checked.
    /// </summary>
    private void PortFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: string filter } button)
            return;
        _portFilter = filter;
        // The three toggles are unchecked by hand except the clicked one, so exactly one stays
        // checked, like a radio group.
        foreach (var toggle in new[] { PortFilterAllButton, PortFilterUpButton, PortFilterDownButton })
            toggle.IsChecked = toggle == button;
        RenderPortsGrid();
    }

    /// <summary>
    /// Builds the port cards from _allPorts using _portFilter. The "up" key keeps ports whose
    /// OperStatus is true, "down" keeps both false and null, and any other key keeps every port.
    /// </summary>
    private void RenderPortsGrid()
    {
        // The brushes are looked up by resource key on each render, and FindResource throws if a
        // key is absent.
        var successBrush = (Brush)FindResource("SuccessBrush");
        var dangerBrush = (Brush)FindResource("DangerBrush");
        // The up and down labels are set on PortCardItem from the locale before any card is
        // created.
        PortCardItem.SetLabels(_locale.Get("switchConfigTab.portStatusUp"), _locale.Get("switchConfigTab.portStatusDown"));
        IEnumerable<PortResult> filtered = _portFilter switch
        {
            "up" => _allPorts.Where(port => port.OperStatus == true),
            "down" => _allPorts.Where(port => port.OperStatus != true),
            _ => _allPorts.AsEnumerable(),
        };
        // Ports without a number are dropped, since a card carries its port number for the edit
        // form.
        PortsGrid.ItemsSource = filtered
            .Where(port => port.Port is not null && !IsFiberOpticPort(port))
            .Select(port =>
            {
                // Colouring uses the same rule as the filter. Any link state other than up is
                // drawn in the danger brush.
                bool isDown = port.OperStatus != true;
                // Port!.Value is reached only for ports that passed the Port is not null check
                // above.
                return new PortCardItem(port.Port!.Value, port.OperStatus, port.Descp, isDown ? dangerBrush : successBrush);
            })
            .ToList();
    }

    /// <summary>
    /// Fiber (SFP) ports are left off the copper port cards; the device names them in the port's
    /// media field.
    /// </summary>
    private static bool IsFiberOpticPort(PortResult port) =>
        port.Media is { } media
        && (media.Contains("fiber", StringComparison.OrdinalIgnoreCase)
            || media.Contains("fibre", StringComparison.OrdinalIgnoreCase)
            || media.Contains("sfp", StringComparison.OrdinalIgnoreCase));
}

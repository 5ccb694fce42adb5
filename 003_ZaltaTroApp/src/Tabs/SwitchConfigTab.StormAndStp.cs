/*
 * Handles the storm-control, DHCP snooping and STP sections of the switch configuration tab, part
 * of the SwitchConfigTab class. Each save handler follows the same path: parse the device id from
 * DeviceIdBox, ask for confirmation, build an update record from the form controls, send it
 * through _switchConfigClient inside RunBusyAsync, turn the device's answer into result and status
 * text, and then (except for STP) reload that section. The per-port Edit handlers copy one row of
 * a grid's ItemsSource into the edit fields, so a port save works only after a row has been loaded
 * and picked. StatusText and DeviceIdBox are shared by every section.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Saves only the global storm-control enable flag, with the checkbox's nullable state passed
    /// through unchanged. The reload after RunBusyAsync runs after every handled outcome, including
    /// a rejection or a caught error.
    /// </summary>
    private async void SaveStormGlobalButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Only a definite tick reads as enabled; an unticked or indeterminate box shows the
        // disabled wording in the prompt.
        var enableText = StormGlobalEnableBox.IsChecked == true ? _locale.Get("switchConfigTab.enabled") : _locale.Get("switchConfigTab.disabled");
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("switchConfigTab.confirmStormGlobalUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmStormGlobalUpdateMessage"), enableText, deviceId)))
        {
            return;
        }

        var update = new StormGlobalUpdate(StormGlobalEnableBox.IsChecked);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateStormGlobalAsync(deviceId, update);
                // A null Code counts as success and falls through to the flash check; for example,
                // code 3 shows "Device rejected the change (code 3)" and skips the flash check.
                if (result.Code is { } code && code != 0)
                {
                    StormGlobalResultText.Text = $"Device rejected the change (code {code}).";
                    StatusText.Text = $"Global storm control save rejected by device {deviceId}.";
                    return;
                }
                // SavedToFlash is compared with false, so a null value is not treated as a
                // warning. Only an explicit false shows the warning, with "unknown reason" when
                // SaveWarning is null.
                if (result.SavedToFlash == false)
                {
                    StormGlobalResultText.Text = "Applied but flash save may have failed: " + (result.SaveWarning ?? "unknown reason");
                    StatusText.Text = $"Global storm control updated for device {deviceId} (flash save warning).";
                    return;
                }
                StormGlobalResultText.Text = string.Empty;
                StatusText.Text = $"Global storm control updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update global storm control: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Called outside the busy wrapper, so the reload is awaited only after RunBusyAsync's
        // delegate has finished.
        await LoadStormGlobalAsync(deviceId);
    }

    /// <summary>
    /// The button's Tag must hold an int port number that matches a row in StormPortsGrid. A
    /// non-button sender, a non-int tag, a grid whose ItemsSource is not a StormPortResult
    /// sequence, or a missing port all return without touching the form.
    /// </summary>
    private void EditStormPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not int port)
        {
            return;
        }

        var portData = (StormPortsGrid.ItemsSource as IEnumerable<StormPortResult>)?.FirstOrDefault(p => p.Port == port);
        if (portData is null)
        {
            return;
        }

        StormPortNumberBox.Text = port.ToString();
        // Null flags become unticked boxes and null rates become empty text, so a later save sends
        // false and null for them rather than keeping the device's missing values.
        StormBcEnableBox.IsChecked = portData.BcEnable ?? false;
        StormBroadcastBox.Text = portData.Broadcast?.ToString() ?? string.Empty;
        StormUmcEnableBox.IsChecked = portData.UmcEnable ?? false;
        StormUnknownMCBox.Text = portData.UnknownMC?.ToString() ?? string.Empty;
        StormUncEnableBox.IsChecked = portData.UncEnable ?? false;
        StormUnknownUCBox.Text = portData.UnknownUC?.ToString() ?? string.Empty;
        // Only action values 0 and 1 have combo entries; any other value, or null, sets index -1
        // and clears the selection, so a save then sends a null action.
        StormActionBox.SelectedIndex = portData.Action switch { 0 => 0, 1 => 1, _ => -1 };
        StormResultText.Text = string.Empty;
    }

    /// <summary>
    /// Depends on StormPortNumberBox having been filled, normally by EditStormPortButton_Click; an
    /// empty or non-numeric port box stops the save before the confirmation prompt.
    /// </summary>
    private async void SaveStormButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(StormPortNumberBox.Text, out var port))
        {
            StatusText.Text = "Select a port to edit first.";
            return;
        }

        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("switchConfigTab.confirmStormControlUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmStormControlUpdateMessage"), deviceId, port)))
        {
            return;
        }

        // The action value comes from the selected ComboBoxItem's string Tag, not from its index;
        // no selection or a non-numeric tag gives null.
        int? action = StormActionBox.SelectedItem is ComboBoxItem item && item.Tag is string actionTag && int.TryParse(actionTag, out var actionValue)
            ? actionValue
            : null;

        // Each rate field that is empty or not an integer becomes null, for example "abc" or ""
        // for the broadcast rate gives a null broadcast value, while "500" gives 500.
        var update = new StormPortUpdate(
            port,
            StormBcEnableBox.IsChecked,
            int.TryParse(StormBroadcastBox.Text, out var broadcast) ? broadcast : null,
            StormUmcEnableBox.IsChecked,
            int.TryParse(StormUnknownMCBox.Text, out var unknownMC) ? unknownMC : null,
            StormUncEnableBox.IsChecked,
            int.TryParse(StormUnknownUCBox.Text, out var unknownUC) ? unknownUC : null,
            action);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateStormAsync(deviceId, update);
                // This endpoint reports failure through a Status string rather than a numeric
                // code; "FAILED" matches too because the comparison ignores case. The message
                // falls back from Msg to MsgType to "unknown reason".
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    StormResultText.Text = $"Device rejected the change: {result.Msg ?? result.MsgType ?? "unknown reason"}";
                    StatusText.Text = $"Storm control save rejected by device {deviceId} for port {port}.";
                    return;
                }
                StormResultText.Text = string.Empty;
                StatusText.Text = $"Storm control updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update storm control for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await LoadStormAsync(deviceId);
    }

    /// <summary>
    /// Refreshes the global DHCP snooping controls and switches them on or off according to the
    /// outcome, so a failed load leaves the inputs disabled.
    /// </summary>
    private async Task LoadDhcpSnoopingAsync(int deviceId)
    {
        try
        {
            var result = await _switchConfigClient.GetDhcpSnoopingAsync(deviceId);
            DhcpSnoopingEnableBox.IsChecked = result.Enabled ?? false;
            // VLAN ids are shown comma-separated with no spaces, for example [10, 20] becomes
            // "10,20", which the save handler's parser reads back.
            DhcpSnoopingVlansBox.Text = string.Join(",", result.Vlans);
            DhcpSnoopingEnableBox.IsEnabled = true;
            DhcpSnoopingVlansBox.IsEnabled = true;
            DhcpSnoopingResultText.Text = string.Empty;
        }
        catch (SwitchConfigException ex) when (ex.StatusCode == 501)
        {
            DhcpSnoopingEnableBox.IsChecked = false;
            DhcpSnoopingEnableBox.IsEnabled = false;
            DhcpSnoopingVlansBox.Text = string.Empty;
            DhcpSnoopingVlansBox.IsEnabled = false;
            DhcpSnoopingResultText.Text = "DHCP Snooping is not available on this device (AirSwitch/JSON-MQTT switches only).";
        }
        catch (SwitchConfigException ex)
        {
            DhcpSnoopingEnableBox.IsEnabled = false;
            DhcpSnoopingVlansBox.IsEnabled = false;
            DhcpSnoopingResultText.Text = $"Failed to load DHCP Snooping setting: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DhcpSnoopingEnableBox.IsEnabled = false;
            DhcpSnoopingVlansBox.IsEnabled = false;
            DhcpSnoopingResultText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Loads the per-port DHCP snooping rows; on every error the grid is emptied, and a 501 clears
    /// it without any status message.
    /// </summary>
    private async Task LoadDhcpSnoopingPortsAsync(int deviceId)
    {
        try
        {
            var ports = await _switchConfigClient.GetDhcpSnoopingPortsAsync(deviceId);
            DhcpSnoopingPortsGrid.ItemsSource = ports;
        }
        catch (SwitchConfigException ex) when (ex.StatusCode == 501)
        {
            DhcpSnoopingPortsGrid.ItemsSource = null;
        }
        catch (SwitchConfigException ex)
        {
            DhcpSnoopingPortsGrid.ItemsSource = null;
            StatusText.Text = $"Failed to load DHCP Snooping ports: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DhcpSnoopingPortsGrid.ItemsSource = null;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Saves the global DHCP snooping flag together with the VLAN list typed in
    /// DhcpSnoopingVlansBox.
    /// </summary>
    private async void SaveDhcpSnoopingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var enableText = DhcpSnoopingEnableBox.IsChecked == true ? _locale.Get("switchConfigTab.enabled") : _locale.Get("switchConfigTab.disabled");
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("switchConfigTab.confirmDhcpSnoopingGlobalUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmDhcpSnoopingGlobalUpdateMessage"), enableText, deviceId)))
        {
            return;
        }

        // Tokens are trimmed, empty entries dropped and non-integers skipped with no warning, for
        // example " 10, x, 20,," gives [10, 20]; empty text gives an empty list.
        var vlanIds = DhcpSnoopingVlansBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : (int?)null)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        var update = new DhcpSnoopingUpdate(DhcpSnoopingEnableBox.IsChecked, vlanIds);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateDhcpSnoopingAsync(deviceId, update);
                if (result.Code is { } code && code != 0)
                {
                    DhcpSnoopingResultText.Text = $"Device rejected the change (code {code}).";
                    StatusText.Text = $"DHCP Snooping save rejected by device {deviceId}.";
                    return;
                }
                if (result.SavedToFlash == false)
                {
                    DhcpSnoopingResultText.Text = "Applied but flash save may have failed: " + (result.SaveWarning ?? "unknown reason");
                    StatusText.Text = $"DHCP Snooping updated for device {deviceId} (flash save warning).";
                    return;
                }
                DhcpSnoopingResultText.Text = string.Empty;
                StatusText.Text = $"DHCP Snooping updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                // Unlike the storm handlers, a client error here is written to the section's
                // result text instead of StatusText.
                DhcpSnoopingResultText.Text = $"Failed to update DHCP Snooping: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await LoadDhcpSnoopingAsync(deviceId);
    }

    /// <summary>
    /// Copies the chosen DhcpSnoopingPortEntry row into the port edit fields, using the same
    /// tag-and-lookup checks as the storm port editor.
    /// </summary>
    private void EditDhcpSnoopingPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not int port)
        {
            return;
        }

        var portData = (DhcpSnoopingPortsGrid.ItemsSource as IEnumerable<DhcpSnoopingPortEntry>)?.FirstOrDefault(p => p.Port == port);
        if (portData is null)
        {
            return;
        }

        DhcpSnoopingPortNumberBox.Text = port.ToString();
        DhcpSnoopingPortTrustBox.IsChecked = portData.Trust ?? false;
        DhcpSnoopingPortRateLimitBox.Text = portData.RateLimit?.ToString() ?? string.Empty;
        DhcpSnoopingPortResultText.Text = string.Empty;
    }

    /// <summary>
    /// Sends trust and rate limit for one port; an empty or non-numeric rate-limit box is sent as
    /// null.
    /// </summary>
    private async void SaveDhcpSnoopingPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(DhcpSnoopingPortNumberBox.Text, out var port))
        {
            StatusText.Text = "Select a port to edit first.";
            return;
        }

        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("switchConfigTab.confirmDhcpSnoopingPortUpdateTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmDhcpSnoopingPortUpdateMessage"), deviceId, port)))
        {
            return;
        }

        var update = new DhcpSnoopingPortUpdate(
            port,
            DhcpSnoopingPortTrustBox.IsChecked,
            int.TryParse(DhcpSnoopingPortRateLimitBox.Text, out var rateLimit) ? rateLimit : null);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateDhcpSnoopingPortAsync(deviceId, update);
                // Uses the same code and flash checks as the global saves: a null code means
                // success, and only an explicit false from SavedToFlash shows the warning.
                if (result.Code is { } code && code != 0)
                {
                    DhcpSnoopingPortResultText.Text = $"Device rejected the change (code {code}).";
                    StatusText.Text = $"DHCP Snooping port save rejected by device {deviceId} for port {port}.";
                    return;
                }
                if (result.SavedToFlash == false)
                {
                    DhcpSnoopingPortResultText.Text = "Applied but flash save may have failed: " + (result.SaveWarning ?? "unknown reason");
                    StatusText.Text = $"DHCP Snooping updated for port {port} on device {deviceId} (flash save warning).";
                    return;
                }
                DhcpSnoopingPortResultText.Text = string.Empty;
                StatusText.Text = $"DHCP Snooping updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update DHCP Snooping for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Reloads the port grid so it reflects what the device now reports; a failed reload
        // empties the grid.
        await LoadDhcpSnoopingPortsAsync(deviceId);
    }

    private async void LoadStpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadStpAsync(deviceId);
    }

    /// <summary>
    /// Fills the global STP controls and the port grid inside the busy wrapper; on error the
    /// controls keep their earlier values.
    /// </summary>
    private async Task LoadStpAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetStpAsync(deviceId);
                StpEnableBox.IsChecked = result.Global.Enable ?? false;
                // Mode matching is case-sensitive: "stp", "rstp" and "mstp" map to indexes 0 to 2,
                // and anything else, including "RSTP", clears the selection.
                StpModeBox.SelectedIndex = result.Global.Mode switch { "stp" => 0, "rstp" => 1, "mstp" => 2, _ => -1 };
                // The index found in StpPriorityValues is used directly as the combo index, so the
                // combo items must be in the same order as that array; a priority not in the
                // array, or null, gives -1.
                StpPriBox.SelectedIndex = result.Global.Pri is { } pri ? Array.IndexOf(StpPriorityValues, pri) : -1;
                StpHelloTimeBox.Text = result.Global.HelloTime?.ToString() ?? string.Empty;
                StpAgeBox.Text = result.Global.Age?.ToString() ?? string.Empty;
                StpFwdDelayBox.Text = result.Global.FwdDelay?.ToString() ?? string.Empty;
                StpPortsGrid.ItemsSource = result.Ports;
                StpResultText.Text = string.Empty;
                StatusText.Text = $"STP settings loaded for device {deviceId} ({result.Ports.Count} port(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to load STP settings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// STP changes need the typed confirmation, and no reload follows the save, so the form keeps
    /// the values that were sent.
    /// </summary>
    private async void SaveStpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // A blank NameBox falls back to the device id, for example "device 7", and the same text
        // is passed to AskTyped as the expected input.
        var expectedName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            _locale.Get("switchConfigTab.confirmStpTitle"),
            string.Format(_locale.Get("switchConfigTab.confirmStpMessage"), expectedName),
            expectedName))
        {
            return;
        }

        // Mode is sent as the selected item's Tag string, or null when nothing is selected;
        // priority likewise comes from the Tag, parsed to an int.
        var mode = (StpModeBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var enable = StpEnableBox.IsChecked;
        var pri = (StpPriBox.SelectedItem as ComboBoxItem)?.Tag is string priTag && int.TryParse(priTag, out var priValue) ? priValue : (int?)null;
        // Timer fields that are empty or not integers are sent as null, for example a hello time
        // of "2" sends 2 and "" sends null.
        var helloTime = int.TryParse(StpHelloTimeBox.Text, out var helloTimeValue) ? helloTimeValue : (int?)null;
        var age = int.TryParse(StpAgeBox.Text, out var ageValue) ? ageValue : (int?)null;
        var fwdDelay = int.TryParse(StpFwdDelayBox.Text, out var fwdDelayValue) ? fwdDelayValue : (int?)null;

        var update = new StpGlobalUpdate(enable, mode, pri, helloTime, age, fwdDelay);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateStpAsync(deviceId, update);
                // Rejection is detected the same way as for storm port saves: a case-insensitive
                // "failed" Status, with the message falling back from Msg to MsgType to "unknown
                // reason".
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    StpResultText.Text = $"Device rejected the change: {result.Msg ?? result.MsgType ?? "unknown reason"}";
                    StatusText.Text = $"STP save rejected by device {deviceId}.";
                    return;
                }
                StpResultText.Text = string.Empty;
                StatusText.Text = $"STP settings updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update STP settings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }
}

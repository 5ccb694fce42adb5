/*
 * Handles the switch configuration tab's per-port settings, PoE, LAG groups, CPU and memory use,
 * time, LLDP and storm control for the device whose number is in DeviceIdBox. Every device handler
 * first parses that box, and write handlers then ask for confirmation, build an update record from
 * the form fields and call _switchConfigClient inside RunBusyAsync. Each call reports its result
 * in StatusText. SwitchConfigException messages and HttpRequestException offline errors are shown
 * there instead of being thrown. Clicking a port card or PoE row copies one cached entry into the
 * edit form. Saving a port or PoE change reloads that list, so the cache and grid reflect the
 * device afterwards.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl
{
    private void PortCard_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a boxed int port number is handled. Any other sender is
        // ignored.
        if (sender is not Button { Tag: int port })
            return;

        // Looks the port up in the cached _allPorts list instead of querying the device. If the
        // port is no longer in the cache, the form keeps its previous contents.
        var entry = _allPorts.FirstOrDefault(p => p.Port == port);
        if (entry is null)
            return;

        PortNumberBox.Text = port.ToString();
        PortDescpBox.Text = entry.Descp ?? string.Empty;
        // A device that reports no admin status is shown as enabled (checked).
        PortAdminStatusBox.IsChecked = entry.AdminStatus ?? true;

        // These indices must match the order of the speed ComboBox items, because saving reads the
        // Tag of the selected item back. An unrecognised value such as "40000" maps to -1, which
        // clears the selection, so a later save sends a null speed.
        PortAdminSpeedBox.SelectedIndex = entry.AdminSpeed switch
        {
            "auto" => 0,
            "10" => 1,
            "100" => 2,
            "1000" => 3,
            "2500" => 4,
            "10000" => 5,
            _ => -1,
        };

        PortAdminDuplexBox.Text = entry.AdminDuplex ?? string.Empty;
        PortAdminFlowCtrlBox.Text = entry.AdminFlowCtrl ?? string.Empty;
        // Clears any rejection message left from a previous save so it is not shown against the
        // newly selected port.
        PortResultText.Text = string.Empty;
        StatusText.Text = $"Port {port} selected.";
    }

    private async void SaveSwitchPortButton_Click(object sender, RoutedEventArgs e)
    {
        // Every handler reads the device number from the shared DeviceIdBox. Non-numeric text
        // stops the handler before any dialog or request.
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(PortNumberBox.Text, out var port))
        {
            StatusText.Text = "Enter a numeric port number.";
            return;
        }

        // Builds the label for the confirmation. With NameBox blank, deviceId 7 and port 3, target
        // is "device 7 port 3" at that point, and confirmationTarget becomes "device 7 port 3".
        var target = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        var confirmationTarget = $"{target} port {port}";
        // Passes confirmationTarget along with the localized title and message. A false result
        // cancels before any request is made.
        if (!Controls.ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmPortTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmPortMessage"), target, port),
                confirmationTarget))
            return;

        // Blank or whitespace-only text is sent as null rather than as an empty string.
        var descp = string.IsNullOrWhiteSpace(PortDescpBox.Text) ? null : PortDescpBox.Text;
        // IsChecked is a nullable bool, so an indeterminate checkbox is sent as null.
        var adminStatus = PortAdminStatusBox.IsChecked;
        // The speed value comes from the selected item's Tag, not its displayed text. It is null
        // when nothing is selected or the Tag is not a string.
        var adminSpeed = (PortAdminSpeedBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var adminDuplex = string.IsNullOrWhiteSpace(PortAdminDuplexBox.Text) ? null : PortAdminDuplexBox.Text;
        var update = new PortUpdate(
            Port: port,
            Descp: descp,
            AdminStatus: adminStatus,
            AdminSpeed: adminSpeed,
            AdminDuplex: adminDuplex,
            AdminFlowCtrl: string.IsNullOrWhiteSpace(PortAdminFlowCtrlBox.Text) ? null : PortAdminFlowCtrlBox.Text);

        // Runs the request inside RunBusyAsync. Both expected exception types are caught inside
        // the lambda, so they never reach RunBusyAsync.
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdatePortAsync(deviceId, update);
                // A device can refuse a change without an error by returning Status "failed",
                // compared case-insensitively. The reason shown falls back from Msg to MsgType to
                // "unknown reason".
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    PortResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"Port {port} save rejected by device {deviceId}.";
                }
                else
                {
                    PortResultText.Text = string.Empty;
                    StatusText.Text = $"Port {port} updated for device {deviceId} at {DateTime.Now:t}.";
                }
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The port list is reloaded after a success, a rejection or a caught error alike, so the
        // cards show what the device actually holds.
        await LoadPortsAsync(deviceId);
    }

    private async void LoadLagButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetLagAsync(deviceId);
                // Each LAG group is shown through its ToString text. Assigning a new list replaces
                // whatever was loaded before.
                LagGroupsList.ItemsSource = result.Groups.Select(g => g.ToString()).ToList();
                StatusText.Text = result.Groups.Count == 0
                    ? $"No LAG groups for device {deviceId}."
                    : $"{result.Groups.Count} LAG group(s) loaded for device {deviceId}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load LAG groups: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadResourcesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetResourcesAsync(deviceId);
                // The "0.#" format keeps at most one decimal, so 42.35 shows as "42.4%" and 50
                // shows as "50%". A missing value shows "-".
                ResourcesCpuText.Text = result.Cpu is { } cpu ? $"{cpu:0.#}%" : "-";
                ResourcesMemText.Text = result.Mem is { } mem ? $"{mem:0.#}%" : "-";
                StatusText.Text = $"Resources loaded for device {deviceId}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load resources: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPoeGridButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadPoeGridAsync(deviceId);
    }

    private async Task LoadPoeGridAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var results = await _switchConfigClient.GetPoeAsync(deviceId);
                // The full result is cached before rendering, so the filter buttons and PoE row
                // edit button can work from it without another request.
                _allPoePorts = results;
                RenderPoeGrid();
                StatusText.Text = $"PoE state loaded for device {deviceId} ({_allPoePorts.Count} port(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load PoE state: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void PoeFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // The ToggleButton's Tag holds the filter key used by RenderPoeGrid.
        if (sender is not ToggleButton { Tag: string filter } clicked)
            return;

        _poeFilter = filter;
        // The three buttons act as one exclusive group. Only the clicked button ends up checked,
        // and clicking an already-checked button keeps it checked.
        foreach (var button in new[] { PoeFilterAllButton, PoeFilterOnButton, PoeFilterOffButton })
        {
            button.IsChecked = ReferenceEquals(button, clicked);
        }

        RenderPoeGrid();
    }

    private void RenderPoeGrid()
    {
        // The row labels are set on PoeGridRow before any rows are built, so each rendered row
        // uses the current locale strings.
        PoeGridRow.SetLabels(_locale.Get("switchConfigTab.enabled"), _locale.Get("switchConfigTab.disabled"), _locale.Get("switchConfigTab.noLimit"));

        // Filter "on" keeps only ports with PortEnable true, and "off" keeps only false. Ports
        // with an unknown (null) state appear only when any other filter value, such as "all", is
        // active.
        IEnumerable<PoePortResult> filtered = _poeFilter switch
        {
            "on" => _allPoePorts.Where(p => p.PortEnable == true),
            "off" => _allPoePorts.Where(p => p.PortEnable == false),
            _ => _allPoePorts,
        };

        // Entries without a port number are dropped, because a row needs an int port. ToList fixes
        // the row set, so the grid does not re-run the query.
        PoeGrid.ItemsSource = filtered
            .Where(p => p.Port is not null)
            .Select(p => new PoeGridRow(p.Port!.Value, p.PortEnable, p.PortType, p.PortPowerLimit, p.PortWatchDog))
            .ToList();
    }

    private void EditPoePortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int port })
            return;

        // The search covers the full cached list, not the filtered rows, so any port the grid
        // shows can be found.
        var entry = _allPoePorts.FirstOrDefault(p => p.Port == port);
        if (entry is null)
            return;

        PoePortNumberBox.Text = port.ToString();
        // Unknown enable and watchdog states are shown as checked.
        PoePortEnableBox.IsChecked = entry.PortEnable ?? true;
        PoePortTypeBox.Text = entry.PortType ?? string.Empty;
        // A missing power limit shows as an empty box. On save, an empty box parses to a null
        // limit.
        PoePortPowerLimitBox.Text = entry.PortPowerLimit?.ToString() ?? string.Empty;
        PoePortWatchDogBox.IsChecked = entry.PortWatchDog ?? true;
        PoeResultText.Text = string.Empty;
        StatusText.Text = $"PoE port {port} selected.";
    }

    private async void SaveSwitchPoeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(PoePortNumberBox.Text, out var port))
        {
            StatusText.Text = "Enter a numeric port number.";
            return;
        }

        var target = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        var confirmationTarget = $"{target} port {port}";
        // Uses the same typed confirmation as the port save, with PoE-specific title and message
        // keys.
        if (!Controls.ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmPoeTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmPoeMessage"), target, port),
                confirmationTarget))
            return;

        // Text that is not a plain integer becomes null. For example, "30" gives 30, while "15W"
        // or a blank box gives null.
        int? powerLimit = int.TryParse(PoePortPowerLimitBox.Text, out var pl) ? pl : null;
        var update = new PoePortUpdateRequest(
            Port: port,
            PortEnable: PoePortEnableBox.IsChecked,
            PortType: string.IsNullOrWhiteSpace(PoePortTypeBox.Text) ? null : PoePortTypeBox.Text,
            PortPowerLimit: powerLimit,
            PortWatchDog: PoePortWatchDogBox.IsChecked);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdatePoeAsync(deviceId, update);
                // A device rejection is reported in PoeResultText. A success clears that text.
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    PoeResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"PoE save rejected by device {deviceId} for port {port}.";
                }
                else
                {
                    PoeResultText.Text = string.Empty;
                    StatusText.Text = $"PoE updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
                }
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update PoE for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The PoE grid is reloaded after any outcome. The current _poeFilter is kept because
        // RenderPoeGrid reads it again.
        await LoadPoeGridAsync(deviceId);
    }

    private async void LoadTimeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetTimeAsync(deviceId);
                // Each missing numeric value is shown as an empty box, and an empty box is sent
                // back as null on save.
                TimeSntpBox.Text = result.Sntp?.ToString() ?? string.Empty;
                TimeSrvHostBox.Text = result.SrvHost ?? string.Empty;
                TimePortBox.Text = result.Port?.ToString() ?? string.Empty;
                TimeTimezoneBox.Text = result.Timezone?.ToString() ?? string.Empty;
                TimeResultText.Text = string.Empty;
                StatusText.Text = $"Time config loaded for device {deviceId}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load time config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveTimeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // A plain confirmation is used here, with the three nulls left for the dialog's optional
        // arguments, instead of the typed confirmation used for per-port changes.
        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmTimeSettingsUpdateTitle"), string.Format(_locale.Get("switchConfigTab.confirmTimeSettingsUpdateMessage"), deviceId), null, null, null))
            return;

        // Each numeric time field that fails to parse, including a blank one, is sent as null.
        int? sntp = int.TryParse(TimeSntpBox.Text, out var sntpVal) ? sntpVal : null;
        int? port = int.TryParse(TimePortBox.Text, out var portVal) ? portVal : null;
        int? timezone = int.TryParse(TimeTimezoneBox.Text, out var tzVal) ? tzVal : null;
        var update = new TimeUpdate(
            Sntp: sntp,
            SrvHost: string.IsNullOrWhiteSpace(TimeSrvHostBox.Text) ? null : TimeSrvHostBox.Text,
            Port: port,
            Timezone: timezone);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateTimeAsync(deviceId, update);
                // A rejection is reported in TimeResultText, and a success clears that text.
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    TimeResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"Time settings save rejected by device {deviceId}.";
                }
                else
                {
                    TimeResultText.Text = string.Empty;
                    StatusText.Text = $"Time settings updated for device {deviceId} at {DateTime.Now:t}.";
                }
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to update time settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadLldpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetLldpAsync(deviceId);
                // As with ports, an unknown LLDP status is shown as checked.
                LldpStatusBox.IsChecked = result.LldpStatus ?? true;
                LldpTlvAdvIntvBox.Text = result.TlvAdvIntv?.ToString() ?? string.Empty;
                LldpHoldMultiBox.Text = result.HoldMulti?.ToString() ?? string.Empty;
                // The neighbor collection is bound directly as returned. Its Count also feeds the
                // status message.
                LldpNeighborsGrid.ItemsSource = result.Neighbors;
                LldpResultText.Text = string.Empty;
                StatusText.Text = $"LLDP settings loaded for device {deviceId} ({result.Neighbors.Count} neighbor(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load LLDP settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveLldpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // A plain confirmation is used here as well, with only the device number filled into the
        // message.
        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmLldpUpdateTitle"), string.Format(_locale.Get("switchConfigTab.confirmLldpUpdateMessage"), deviceId), null, null, null))
            return;

        var status = LldpStatusBox.IsChecked;
        // A non-numeric interval or hold multiplier is sent as null.
        int? tlvAdvIntv = int.TryParse(LldpTlvAdvIntvBox.Text, out var tlvVal) ? tlvVal : null;
        int? holdMulti = int.TryParse(LldpHoldMultiBox.Text, out var holdVal) ? holdVal : null;
        var update = new LldpUpdate(
            LldpStatus: status,
            TlvAdvIntv: tlvAdvIntv,
            HoldMulti: holdMulti);

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateLldpAsync(deviceId, update);
                // A device rejection is reported in LldpResultText. A success clears that text.
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    LldpResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"LLDP save rejected by device {deviceId}.";
                }
                else
                {
                    LldpResultText.Text = string.Empty;
                    StatusText.Text = $"LLDP settings updated for device {deviceId} at {DateTime.Now:t}.";
                }
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to update LLDP settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadStormButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadStormAsync(deviceId);
    }

    /// <summary>
    /// Loads storm control ports inside the busy wrapper, then DHCP snooping, snooping ports and
    /// the global storm switch in that order. The later three run even when the storm port request
    /// failed, because that failure is caught inside the lambda.
    /// </summary>
    private async Task LoadStormAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetStormAsync(deviceId);
                StormPortsGrid.ItemsSource = result.Ports;
                StatusText.Text = $"Storm control loaded for device {deviceId} ({result.Ports.Count} port(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load storm control settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await LoadDhcpSnoopingAsync(deviceId);
        await LoadDhcpSnoopingPortsAsync(deviceId);

        await LoadStormGlobalAsync(deviceId);
    }

    /// <summary>
    /// Not wrapped in RunBusyAsync and writes only to the global storm controls. It catches its own
    /// errors, so a failure here never changes StatusText.
    /// </summary>
    private async Task LoadStormGlobalAsync(int deviceId)
    {
        try
        {
            var result = await _switchConfigClient.GetStormGlobalAsync(deviceId);
            // A missing Enabled value shows as unchecked.
            StormGlobalEnableBox.IsChecked = result.Enabled ?? false;
            // Re-enables the checkbox in case an earlier load had disabled it.
            StormGlobalEnableBox.IsEnabled = true;
            StormGlobalResultText.Text = string.Empty;
        }
        catch (SwitchConfigException ex) when (ex.StatusCode == 501)
        {
            StormGlobalEnableBox.IsChecked = false;
            StormGlobalEnableBox.IsEnabled = false;
            StormGlobalResultText.Text = "Global storm control is not available on this device (AirSwitch/JSON-MQTT switches only).";
        }
        catch (SwitchConfigException ex)
        {
            // Other failures disable the checkbox but keep its previous checked state. Only the
            // result text explains the error.
            StormGlobalEnableBox.IsEnabled = false;
            StormGlobalResultText.Text = "Failed to load global storm control setting: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            // The checkbox is disabled when offline as well, so no change can be made from a value
            // that was never loaded.
            StormGlobalEnableBox.IsEnabled = false;
            StormGlobalResultText.Text = _locale.Get("common.offlineError");
        }
    }
}

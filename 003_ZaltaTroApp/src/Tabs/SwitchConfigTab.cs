/*
 * Wires the switch configuration tab's buttons, lists and toggles to device work. Most handlers
 * either call a loader method or call SubmitCommand with a command name, a parameter dictionary
 * read from the form, success and failure messages, and optionally a result text block, a
 * follow-up reload and an undo. Typed values are parsed with TryParse, and each one has a fixed
 * fallback when the box is empty or out of range. Diagnostics such as ping, DNS resolve and proxy
 * test go through SendControlAction. Loaders call LiveDataOrPlaceholderAsync with a callback that
 * copies named string fields into the form's boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using ZaltaTro.App;
using ZaltaTro.App.Diagnostics;
namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl, IDisposable
{
    private void LoadFleetButton_Click(object sender, RoutedEventArgs e) => LoadDeviceList();

    /// <summary>
    /// Starts discovery with manualScan set to true; the handler itself reads nothing from the
    /// form.
    /// </summary>
    private void DiscoverDevicesButton_Click(object sender, RoutedEventArgs e) => RunDiscoveryStart(manualScan: true);

    private void DevicePickerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a DeviceListItem whose DeviceId differs from the current _deviceId (ignoring case)
        // triggers a load, so reselecting the device already shown does nothing.
        if (DevicePickerListBox.SelectedItem is DeviceListItem item &&
            !string.Equals(_deviceId, item.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            // The load is queued on the list box's dispatcher instead of running inside the
            // selection change, so it starts after this handler returns; the item is captured by
            // the closure.
            DevicePickerListBox.Dispatcher.BeginInvoke(new Action(
                () => PerformVendorLoad(item.DeviceId, item.DisplayName, item.SwitchIp)));
        }
    }

    private void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        // The ID is trimmed and lowercased before the shape check, so case in the typed text does
        // not matter.
        var deviceId = DeviceIdBox.Text.Trim().ToLower();
        // The list pattern needs exactly 29 characters: six groups of four characters with colons
        // at indexes 4, 9, 14, 19 and 24. Any other shape is ignored with no message, e.g. a
        // trailing extra character fails the length check.
        if (deviceId is [_, _, _, _, ':', _, _, _, _, ':', _, _, _, _, ':', _, _, _, _, ':', _, _, _, _, ':', _, _, _, _])
        {
            // Only the ID is known from typed input, so display name and switch IP are passed as
            // null.
            PerformVendorLoad(deviceId, null, null);
        }
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The new mode is stored in the shared preferences first, and only then is the category
        // bar rebuilt.
        UiPreferences.Current.AdvancedMode = ModeToggle.IsChecked == true;
        RefreshCategoryBar();
    }

    private void FleetOverviewSwitchesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (SelectedItem null) loads nothing.
        if (FleetOverviewSwitchesGrid.SelectedItem is FleetOverviewSwitchRow row)
        {
            // The returned task is not awaited, so this handler returns while the detail load is
            // still running.
            LoadFleetOverviewDetailAsync(row);
        }
    }

    private async void FleetOverviewRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // On the fleet overview page the button refreshes the overview; on a switch page it
        // depends on the active sub-tab.
        if (_listPage == ListPage.FleetOverview)
        {
            await RefreshFleetOverviewAsync();
        }
        else
        {
            // On a switch sub-page the toolbar's button refreshes the sub-page. If the current sub-page
            // is Configuration, re-fetch BOTH halves.
            switch (_activeSubTab)
            {
                case SubTab.Configuration:
                    // The line configuration is awaited first; the switch configuration load that
                    // follows is started but not awaited.
                    await LoadSullotlLineConfigAsync();
                    LoadSwitchConfigFromDeviceAsync();
                    // Awaiting this keeps the handler running until any active configuration save
                    // has finished, after both loads have been started.
                    await WaitForActiveConfigSaveAsync();
                    break;
                case SubTab.TargetedActions:
                    // The telemetry refresh is fire-and-forget; sub-tabs other than these two do
                    // nothing on refresh.
                    _ = RefreshLiveTelemetryCacheAsync();
                    break;
            }
        }
    }

    /// <summary>
    /// Management port falls back to 41790 when the box is empty, not a number, zero or above
    /// 65535. The VLAN must be 1 to 4094, else 1 is sent, e.g. "5000" becomes 1. The password is
    /// sent untrimmed, and the mask and gateway come from the boxes that LoadIpConfig fills.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_save",
        new Dictionary<string, object?>
        {
            ["SystemLabel"] = NameBox.Text.Trim(),
            ["ManagementIpAddress"] = IpBox.Text.Trim(),
            ["ManagementSubnetMask"] = IpStaticMaskText.Text.Trim(),
            ["ManagementGateway"] = IpGatewayText.Text.Trim(),
            ["ManagementPort"] = ushort.TryParse(PortBox.Text.Trim(), out var mgmtPort) && mgmtPort > 0 ? mgmtPort : (ushort)41790,
            ["Username"] = UsernameBox.Text.Trim(),
            ["Password"] = PasswordBox.Password,
            ["InstallLocation"] = InstallLocationBox.Text.Trim(),
            ["ManagementVlan"] = ushort.TryParse(MgmtVlanBox.Text.Trim(), out var vlan) && vlan is >= 1 and <= 4094
                ? vlan
                : (ushort)1,
        },
        "Switch configuration saved.",
        "Save failed.");

    /// <summary>
    /// Sends one fixed parameter and reads nothing from the form.
    /// </summary>
    private void RebootButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_reboot",
        new Dictionary<string, object?>
        {
            ["DeviceName"] = "Switch reboot requested",
        },
        "Switch reboot requested.",
        "Reboot request failed.");

    private void LoadVlansButton_Click(object sender, RoutedEventArgs e) => LoadVlans();

    /// <summary>
    /// An empty, unparsable or out-of-range VLAN ID (outside 1 to 4094) is sent as 0. LoadVlans is
    /// passed as the follow-up.
    /// </summary>
    private void CreateVlanButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_vlan_create",
        new Dictionary<string, object?>
        {
            ["VlanId"] = ushort.TryParse(NewVlanIdBox.Text.Trim(), out var id) && id is >= 1 and <= 4094
                ? id
                : (ushort)0,
            ["VlanName"] = NewVlanNameBox.Text.Trim(),
        },
        "VLAN created.",
        "VLAN create failed.",
        followUp: LoadVlans);

    /// <summary>
    /// Every field is trimmed text and empty strings are sent as they are.
    /// </summary>
    private void SaveDeviceInfoButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_device_info_save",
        new Dictionary<string, object?>
        {
            ["SystemLabel"] = DeviceInfoNameBox.Text.Trim(),
            ["RackLocation"] = RackLocationBox.Text.Trim(),
            ["ContactPerson"] = ContactPersonBox.Text.Trim(),
            ["ContactPhone"] = ContactPhoneBox.Text.Trim(),
            ["Notes"] = DeviceInfoNotesBox.Text.Trim(),
            ["DeviceModel"] = DeviceInfoModelBox.Text.Trim(),
            ["InstallLocation"] = DeviceInfoInstallLocationBox.Text.Trim(),
        },
        "Device info saved.",
        "Device info save failed.");

    private void LoadSysinfoButton_Click(object sender, RoutedEventArgs e) => LoadSysinfoForm();

    private void SaveSysinfoButton_Click(object sender, RoutedEventArgs e)
    {
        // LoadSysinfoForm is passed as the follow-up, so the form can be re-read from the device
        // after the save.
        SubmitCommand("switches_sysinfo_save",
            new Dictionary<string, object?>
            {
                ["SysName"] = HostnameBox.Text.Trim(),
                ["SysLocation"] = SysinfoLocationBox.Text.Trim(),
                ["SysContact"] = SysinfoContactBox.Text.Trim(),
            },
            "System info saved.",
            "System info save failed.",
            followUp: LoadSysinfoForm);
    }

    private void LoadIpButton_Click(object sender, RoutedEventArgs e) => LoadIpConfig();

    /// <summary>
    /// Unlike the loaders, SNMP info goes through SendControlAction, which writes into
    /// SnmpDescriptionText.
    /// </summary>
    private void LoadSnmpButton_Click(object sender, RoutedEventArgs e) =>
        SendControlAction("LoadSnmpInfo", SnmpDescriptionText);

    private void LoadPortsButton_Click(object sender, RoutedEventArgs e) => LoadPorts();

    /// <summary>
    /// The Tag must parse as a PortStatusFilter name or number; the generic Enum.TryParse used here
    /// is case-sensitive for names.
    /// </summary>
    private void PortFilterButton_Click(object? sender, RoutedEventArgs e)
    {
        // The three filter buttons form one mutually-exclusive toggle group.
        if (sender is not ToggleButton tb ||
            tb.Tag is not string tag ||
            !Enum.TryParse(tag, out PortStatusFilter requested))
        {
            // Clicks from anything other than a tagged ToggleButton, or with an unknown tag, are
            // ignored and leave the current filter unchanged.
            return;
        }

        // Force-check the clicked button (WPF radio behavior) and uncheck its siblings, then
        // re-apply the live view.
        _portFilter = requested;
        // Forcing IsChecked back to true stops a second click on the active button from leaving
        // the group with no button checked.
        tb.IsChecked = true;
        if (!ReferenceEquals(tb, PortFilterAllButton)) PortFilterAllButton.IsChecked = false;
        if (!ReferenceEquals(tb, PortFilterUpButton)) PortFilterUpButton.IsChecked = false;
        if (!ReferenceEquals(tb, PortFilterDownButton)) PortFilterDownButton.IsChecked = false;
        // The filter field is set before this call, so the reapplied view uses the new value.
        ApplyPortFilter();
    }

    /// <summary>
    /// Port number defaults to 1 when it is zero or invalid. Speed takes the selected item's Tag,
    /// then its Content if that is a string, else "auto". Duplex and flow control are sent as free
    /// text.
    /// </summary>
    private void SaveSwitchPortButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_ports_save",
        new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(PortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? pn : (ushort)1,
            ["PortDescp"] = PortDescpBox.Text.Trim(),
            ["PortAdminStatus"] = PortAdminStatusBox.IsChecked == true ? "up" : "down",
            ["PortAdminSpeed"] = (PortAdminSpeedBox.SelectedItem as ComboBoxItem)?.Tag as string
                ?? (PortAdminSpeedBox.SelectedItem as ComboBoxItem)?.Content as string
                ?? "auto",
            ["PortAdminDuplex"] = PortAdminDuplexBox.Text.Trim(),
            ["PortAdminFlowCtrl"] = PortAdminFlowCtrlBox.Text.Trim(),
        },
        "Port configuration saved.",
        "Port configuration save failed.",
        resultText: PortResultText);

    private void LoadLagButton_Click(object sender, RoutedEventArgs e) => LoadLagConfig();

    private void LoadResourcesButton_Click(object sender, RoutedEventArgs e) => LoadResources();

    private void LoadPoeGridButton_Click(object sender, RoutedEventArgs e) => LoadPoeGrid();

    private void PoeFilterButton_Click(object? sender, RoutedEventArgs e)
    {
        // Works the same way as the port filter group, with PoeFilter values and the three PoE
        // buttons.
        if (sender is not ToggleButton tb || tb.Tag is not string tag ||
            !Enum.TryParse(tag, out PoeFilter requested))
            return;

        _poeFilter = requested;
        // Keeps the clicked button checked even if the click would have toggled it off.
        tb.IsChecked = true;
        if (!ReferenceEquals(tb, PoeFilterAllButton)) PoeFilterAllButton.IsChecked = false;
        if (!ReferenceEquals(tb, PoeFilterOnButton)) PoeFilterOnButton.IsChecked = false;
        if (!ReferenceEquals(tb, PoeFilterOffButton)) PoeFilterOffButton.IsChecked = false;
        ApplyPoeFilter();
    }

    /// <summary>
    /// An unparsable power limit is sent as 0u, and the two check boxes become plain booleans.
    /// </summary>
    private void SaveSwitchPoeButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_poe_save",
        new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(PoePortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? pn : (ushort)1,
            ["PortEnabled"] = PoePortEnableBox.IsChecked == true,
            ["PortType"] = PoePortTypeBox.Text.Trim(),
            ["PortPowerLimit"] = uint.TryParse(PoePortPowerLimitBox.Text.Trim(), out var pl) ? pl : 0u,
            ["PortWatchDogEnabled"] = PoePortWatchDogBox.IsChecked == true,
        },
        "PoE port configuration saved.",
        "PoE port configuration save failed.",
        resultText: PoeResultText);

    private void LoadTimeButton_Click(object sender, RoutedEventArgs e) => LoadTimeConfig();

    /// <summary>
    /// SntpEnabled is sent as trimmed text, not a boolean. The server port falls back to 123, the
    /// standard NTP port, when it is zero or invalid.
    /// </summary>
    private void SaveTimeButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_time_save",
        new Dictionary<string, object?>
        {
            ["SntpEnabled"] = TimeSntpBox.Text.Trim(),
            ["SrvHost"] = TimeSrvHostBox.Text.Trim(),
            ["SrvPort"] = ushort.TryParse(TimePortBox.Text.Trim(), out var tp) && tp > 0 ? tp : (ushort)123,
            ["Timezone"] = TimeTimezoneBox.Text.Trim(),
        },
        "Time configuration saved.",
        "Time configuration save failed.",
        resultText: TimeResultText);

    private void LoadLldpButton_Click(object sender, RoutedEventArgs e) => LoadLldpConfig();

    /// <summary>
    /// A zero or invalid advertise interval becomes 30 and the hold multiplier becomes 4.
    /// </summary>
    private void SaveLldpButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_lldp_save",
        new Dictionary<string, object?>
        {
            ["LldpStatus"] = LldpStatusBox.IsChecked == true,
            ["LldpTlvAdvInterval"] = ushort.TryParse(LldpTlvAdvIntvBox.Text.Trim(), out var adv) && adv > 0
                ? adv : (ushort)30,
            ["LldpHoldMultiplier"] = ushort.TryParse(LldpHoldMultiBox.Text.Trim(), out var hold) && hold > 0
                ? hold : (ushort)4,
        },
        "LLDP configuration saved.",
        "LLDP configuration save failed.",
        resultText: LldpResultText);

    private void LoadStormButton_Click(object sender, RoutedEventArgs e) => LoadStormControlConfig();

    private void SaveStormGlobalButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_storm_global_save",
        new Dictionary<string, object?>
        {
            ["StormState"] = StormGlobalEnableBox.IsChecked == true,
        },
        "Storm control global setting saved.",
        "Storm control global save failed.",
        resultText: StormGlobalResultText);

    private void SaveStormButton_Click(object sender, RoutedEventArgs e)
    {
        // The action comes from the selected ComboBoxItem's Tag, then its string Content, and is
        // "none" when nothing usable is selected.
        var action = (StormActionBox.SelectedItem as ComboBoxItem)?.Tag as string
                     ?? (StormActionBox.SelectedItem as ComboBoxItem)?.Content as string
                     ?? "none";
        // Each threshold that fails to parse as uint (empty, negative or too large) is sent as 0u,
        // whatever its enable box says.
        SubmitCommand("switches_config_storm_save",
            new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(StormPortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? pn : (ushort)1,
            ["BcEnabled"] = StormBcEnableBox.IsChecked == true,
            ["BroadcastThreshold"] = uint.TryParse(StormBroadcastBox.Text.Trim(), out var bc) ? bc : 0u,
            ["UmcEnabled"] = StormUmcEnableBox.IsChecked == true,
            ["UnknownMulticastThreshold"] = uint.TryParse(StormUnknownMCBox.Text.Trim(), out var umc) ? umc : 0u,
            ["UncEnabled"] = StormUncEnableBox.IsChecked == true,
            ["UnknownUnicastThreshold"] = uint.TryParse(StormUnknownUCBox.Text.Trim(), out var unc) ? unc : 0u,
            ["ActionMode"] = action,
        },
        "Storm control port settings saved.",
        "Storm control port save failed.",
        resultText: StormResultText);
    }

    private void SaveDhcpSnoopingButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_dhcp_snooping_global_save",
        new Dictionary<string, object?>
        {
            ["DhcpSnoopingState"] = DhcpSnoopingEnableBox.IsChecked == true,
        },
        "DHCP snooping global setting saved.",
        "DHCP snooping global save failed.",
        resultText: DhcpSnoopingResultText);

    /// <summary>
    /// The rate limit is a signed int, so a negative value such as "-5" passes through; unparsable
    /// text becomes 0.
    /// </summary>
    private void SaveDhcpSnoopingPortButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_dhcp_snooping_port_save",
        new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(DhcpSnoopingPortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? pn : (ushort)1,
            ["IsTrustedPort"] = DhcpSnoopingPortTrustBox.IsChecked == true,
            ["RateLimit"] = int.TryParse(DhcpSnoopingPortRateLimitBox.Text.Trim(), out var rl) ? rl : 0,
        },
        "Port trust setting saved.",
        "Port trust save failed.",
        resultText: DhcpSnoopingPortResultText);

    private void LoadStpButton_Click(object sender, RoutedEventArgs e) => LoadStpConfig();

    /// <summary>
    /// Mode falls back to "disable". Priority, hello time, max age and forward delay become 0 when
    /// unparsable and are not range-checked here.
    /// </summary>
    private void SaveStpButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_stp_save",
        new Dictionary<string, object?>
        {
            ["StpState"] = StpEnableBox.IsChecked == true,
            ["StpMode"] = (StpModeBox.SelectedItem as ComboBoxItem)?.Tag as string
                          ?? (StpModeBox.SelectedItem as ComboBoxItem)?.Content as string
                          ?? "disable",
            ["Priority"] = int.TryParse(StpPriBox.Text.Trim(), out var pri) ? pri : 0,
            ["HelloTime"] = int.TryParse(StpHelloTimeBox.Text.Trim(), out var ht) ? ht : 0,
            ["MaxAge"] = int.TryParse(StpAgeBox.Text.Trim(), out var ma) ? ma : 0,
            ["FwdDelay"] = int.TryParse(StpFwdDelayBox.Text.Trim(), out var fd) ? fd : 0,
        },
        "STP global settings saved.",
        "STP global save failed.",
        resultText: StpResultText);

    /// <summary>
    /// The P2P link mode uses the same Tag, then Content, then "auto" fallback as the other combo
    /// boxes.
    /// </summary>
    private void SaveStpPortButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_stp_port_save",
        new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(StpPortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? pn : (ushort)1,
            ["IsAdminEdge"] = StpAdminEdgeBox.IsChecked == true,
            ["P2pAdminLink"] = (StpP2pAdminLinkBox.SelectedItem as ComboBoxItem)?.Tag as string
                               ?? (StpP2pAdminLinkBox.SelectedItem as ComboBoxItem)?.Content as string
                               ?? "auto",
        },
        "Port STP settings saved.",
        "Port STP save failed.",
        resultText: StpPortResultText);

    private void LoadQosButton_Click(object sender, RoutedEventArgs e) => LoadQosConfig();

    /// <summary>
    /// Both the mode and the queue type default to "wrr" when no usable item is selected.
    /// </summary>
    private void SaveQosButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_qos_save",
        new Dictionary<string, object?>
        {
            ["QosMode"] = (QosModeBox.SelectedItem as ComboBoxItem)?.Tag as string
                          ?? (QosModeBox.SelectedItem as ComboBoxItem)?.Content as string
                          ?? "wrr",
            ["QueueType"] = (QosTypeBox.SelectedItem as ComboBoxItem)?.Tag as string
                            ?? (QosTypeBox.SelectedItem as ComboBoxItem)?.Content as string
                            ?? "wrr",
        },
        "QoS settings saved.",
        "QoS save failed.",
        resultText: QosResultText);

    private void SaveQosPortButton_Click(object sender, RoutedEventArgs e)
    {
        // The port number is widened to uint here, so this command gets a uint PortNumber while
        // most other port commands send ushort.
        var portNumber = ushort.TryParse(QosPortNumberBox.Text.Trim(), out var pn) && pn > 0
            ? (uint)pn : 1u;

        // Two issue classes to refuse client-side before we pay the round-trip:
        //   1) CoS > 7 — 802.1p only defines eight priority values (0..7).
        //   2) Empty CoS box — the QoS-per-port contract needs an explicit numeric CoS value;
        //      a blank box is user error, not an intent.
        var cosText = QosCosBox.Text.Trim();
        // An empty CoS box is rejected before parsing, with its own message.
        if (cosText.Length == 0)
        {
            SetResultText(QosPortResultText, "CoS cannot be empty.");
            return;
        }

        // Text that does not parse as uint is rejected, and so is any value above 7: "-1" fails
        // the parse, and "9" parses but fails the range check.
        if (!uint.TryParse(cosText, out var cos) || cos > 7)
        {
            SetResultText(QosPortResultText, "CoS must be a number between 0 and 7.");
            return;
        }

        // The two remark flags are sent as "yes"/"no" strings, while QosState is a boolean.
        SubmitCommand("switches_config_qos_port_save",
            new Dictionary<string, object?>
            {
                ["PortNumber"] = portNumber,
                ["QosCos"] = cos,
                ["QosState"] = QosStateBox.IsChecked == true,
                ["QosRemarkCos"] = QosRemarkCosBox.IsChecked == true ? "yes" : "no",
                ["QosRemarkDscp"] = QosRemarkDscpBox.IsChecked == true ? "yes" : "no",
            },
            "QoS port settings saved.",
            "QoS port save failed.",
            resultText: QosPortResultText);
    }

    /// <summary>
    /// It reads the same QosPortNumberBox as the per-port QoS save, so both commands target the
    /// port typed there.
    /// </summary>
    private void SaveQosRateButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_qos_port_rate_save",
        new Dictionary<string, object?>
        {
            ["PortNumber"] = ushort.TryParse(QosPortNumberBox.Text.Trim(), out var pn) && pn > 0
                ? (uint)pn : 1u,
            ["IngressEnabled"] = QosIngressEnableBox.IsChecked == true,
            ["IngressRate"] = uint.TryParse(QosIngressRateBox.Text.Trim(), out var ir) ? ir : 0u,
            ["EgressEnabled"] = QosEgressEnableBox.IsChecked == true,
            ["EgressRate"] = uint.TryParse(QosEgressRateBox.Text.Trim(), out var er) ? er : 0u,
        },
        "QoS bandwidth limits saved.",
        "QoS bandwidth save failed.",
        resultText: QosRateResultText);

    private void LoadSyslogButton_Click(object sender, RoutedEventArgs e) => LoadSyslogConfig();

    private void SaveSyslogButton_Click(object sender, RoutedEventArgs e)
    {
        // Each of the three severities falls back to "informational" when nothing usable is
        // selected.
        SubmitCommand("switches_config_syslog_save",
            new Dictionary<string, object?>
        {
            ["LogState"] = SyslogLogStateBox.IsChecked == true,
            ["ConsoleState"] = SyslogConsoleStateBox.IsChecked == true,
            ["ConsoleSeverity"] = (SyslogConsoleSevBox.SelectedItem as ComboBoxItem)?.Tag as string
                                  ?? (SyslogConsoleSevBox.SelectedItem as ComboBoxItem)?.Content as string
                                  ?? "informational",
            ["RamState"] = SyslogRamStateBox.IsChecked == true,
            ["RamSeverity"] = (SyslogRamSevBox.SelectedItem as ComboBoxItem)?.Tag as string
                              ?? (SyslogRamSevBox.SelectedItem as ComboBoxItem)?.Content as string
                              ?? "informational",
            ["FileState"] = SyslogFileStateBox.IsChecked == true,
            ["FileSeverity"] = (SyslogFileSevBox.SelectedItem as ComboBoxItem)?.Tag as string
                               ?? (SyslogFileSevBox.SelectedItem as ComboBoxItem)?.Content as string
                               ?? "informational",
        },
            "Syslog / Flash Log settings saved.",
            "Syslog / Flash Log save failed.",
            resultText: SyslogResultText);
    }

    private void LoadAccountsButton_Click(object sender, RoutedEventArgs e) => LoadAccountsPanel();

    /// <summary>
    /// Privilege defaults to "user". The result box is passed by position, and LoadAccountsPanel
    /// reloads the grid as the follow-up.
    /// </summary>
    private void AddAccountButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_accounts_add",
        new Dictionary<string, object?>
        {
            ["Username"] = AccountUserBox.Text.Trim(),
            ["Password"] = AccountPasswordBox.Password,
            ["Privilege"] = (AccountPrivBox.SelectedItem as ComboBoxItem)?.Tag as string
                            ?? (AccountPrivBox.SelectedItem as ComboBoxItem)?.Content as string
                            ?? "user",
        },
        "Account created.",
        "Account creation failed.",
        AccountsResultText,
        followUp: LoadAccountsPanel);

    private void EditAccountSaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The username comes from the row chosen earlier in the accounts grid, not from a text
        // box.
        var u = _editAccountUsername;
        if (string.IsNullOrEmpty(u))
        {
            SetResultText(AccountEditResultText, "No account selected. Pick a user from the Manage Accounts grid above.");
            return;
        }

        // The selected Tag is turned into display form before an ordinal compare with the stored
        // original. When the original is null, nothing counts as a privilege change.
        var hasPrivilegeChange = _originalEditAccountPrivilege is not null &&
            !string.Equals(
                UiPreferences.Current.DisplayPrivilegeLevel((AccountPrivBox.SelectedItem as ComboBoxItem)?.Tag as string),
                _originalEditAccountPrivilege,
                StringComparison.Ordinal);
        // When the privilege changed, the raw Tag (API form) is what gets sent, not the display
        // text.
        var privilegeChanged = hasPrivilegeChange
            ? (AccountPrivBox.SelectedItem as ComboBoxItem)?.Tag as string
            : null;

        var password = AccountPasswordBox.Password;
        // A password is sent only if the user edited the box and it is not blank or whitespace;
        // otherwise null is sent.
        var passwordChanged = !_accountPasswordUserEdited || string.IsNullOrWhiteSpace(password)
            ? null
            : password;

        // With neither change, nothing is submitted.
        if (privilegeChanged is null && passwordChanged is null)
        {
            SetResultText(AccountEditResultText, "Change the privilege or type a new password before saving.");
            return;
        }

        // The switch's existing-account identity is `username`; this form doesn't expose a rename
        // box, so User is always sent equal to the currently-selected row's original account identity.
        SubmitCommand("switches_accounts_modify",
            new Dictionary<string, object?>
            {
                ["User"] = u,
                ["Password"] = passwordChanged,
                ["Privilege"] = privilegeChanged,
            },
            $"Account '{u}' updated.",
            $"Account '{u}' update failed.",
            AccountEditResultText,
            followUp: () =>
            {
                // The edit flag is cleared before the reload, so the reloaded form starts with an
                // unedited password box.
                _accountPasswordUserEdited = false;
                LoadAccountsPanel();
            },
            undoAction: async () =>
            {
                // The revert always sends Password as null; only Privilege may get a value.
                var revert = new Dictionary<string, object?>
                {
                    ["User"] = u,
                    ["Password"] = null,
                    ["Privilege"] = null,
                };
                // hasPrivilegeChange is captured when Save is clicked, but
                // _originalEditAccountPrivilege is read when the undo runs. The stored display
                // value is mapped back to API form, falling back to "user".
                if (hasPrivilegeChange && _originalEditAccountPrivilege is not null)
                {
                    revert["Privilege"] = UiPreferences.Current.ApiPrivilegeLevel(_originalEditAccountPrivilege) ?? "user";
                }
                // The undo queues the command directly and returns that call's result, without the
                // SubmitCommand messages.
                return await QueueDeviceCommandAsync("switches_accounts_modify", revert);
            });
    }

    private void LoadMacTableButton_Click(object sender, RoutedEventArgs e) => LoadMacTableData();

    /// <summary>
    /// An unparsable aging time is sent as 0u.
    /// </summary>
    private void SaveMacAgingButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_mac_table_save",
        new Dictionary<string, object?>
        {
            ["AgingTime"] = uint.TryParse(MacAgingTimeBox.Text.Trim(), out var at) ? at : 0u,
        },
        "MAC address table configuration saved.",
        "MAC address table save failed.");

    private void RunPingButton_Click(object sender, RoutedEventArgs e)
    {
        var host = PingHostBox.Text.Trim();
        // A blank host stops here with a message and no request.
        if (string.IsNullOrEmpty(host))
        {
            SetResultText(PingResultText, "Enter an IP address or hostname to ping.");
            return;
        }

        var parameters = new Dictionary<string, object?> { ["Host"] = host };
        // Count is added only for a positive integer; otherwise the key is left out of the
        // parameters.
        if (uint.TryParse(PingCountBox.Text.Trim(), out var count) && count > 0)
        {
            parameters["Count"] = count;
        }

        SendControlAction("Ping", PingResultText, parameters);
    }

    private void LoadDnsButton_Click(object sender, RoutedEventArgs e) => LoadDnsConfig();

    /// <summary>
    /// State falls back to "enable", and DnsResultText is passed by position as the result target.
    /// </summary>
    private void SaveDnsButton_Click(object sender, RoutedEventArgs e) => SubmitCommand("switches_config_dns_save",
        new Dictionary<string, object?>
        {
            ["State"] = (DnsStateBox.SelectedItem as ComboBoxItem)?.Tag as string
                        ?? (DnsStateBox.SelectedItem as ComboBoxItem)?.Content as string
                        ?? "enable",
            ["Hostname"] = DnsHostnameBox.Text.Trim(),
        },
        "DNS settings saved.",
        "DNS save failed.",
        DnsResultText);

    private void RunDnsResolveButton_Click(object sender, RoutedEventArgs e)
    {
        var hostname = DnsResolveHostnameBox.Text.Trim();
        if (string.IsNullOrEmpty(hostname))
        {
            SetResultText(DnsResolveResultText, "Enter a hostname to resolve.");
            return;
        }

        // The previous result is cleared before sending, so an old resolve result does not remain
        // if this call fails.
        _dnsResolveResultText = null;
        SendControlAction("DnsResolve", new Dictionary<string, object?> { ["Hostname"] = hostname },
            (r, _) =>
            {
                // The callback only stores the raw result string and completes at once.
                _dnsResolveResultText = r;
                return Task.CompletedTask;
            },
            (r, exName) => r is null && string.Equals(exName, "ManagedPowerShellCommandException", StringComparison.OrdinalIgnoreCase)
                ? "DNS client is disabled on this device. Enable DNS first, then try again."
                : null,
            DnsResolveResultText);
    }

    private void RunProxyTestButton_Click(object sender, RoutedEventArgs e)
    {
        var targetUrl = ProxyTargetUrlBox.Text.Trim();
        if (string.IsNullOrEmpty(targetUrl))
        {
            SetResultText(ProxyTestResultText, "Enter a target URL (e.g. https://8.8.8.8).");
            return;
        }

        var host = ProxyHostBox.Text.Trim();
        // A port that is not a positive integer is sent as 0; the host and port are sent under the
        // keys shown.
        var port = int.TryParse(ProxyPortBox.Text.Trim(), out var parsedPort) && parsedPort > 0 ? parsedPort : 0;

        SendControlAction("ProxyTest",
            new Dictionary<string, object?>
            {
                ["TargetUrl"] = targetUrl,
                ["DeviceName"] = host,
                ["PrivilegeLevel"] = port,
            },
            ProxyTestResultText);
    }

    /// <summary>
    /// The command takes an empty parameter collection.
    /// </summary>
    private void SaveConfigToFlashButton_Click(object sender, RoutedEventArgs e) => SubmitCommand(
        "switches_config_save_to_flash",
        [],
        "Configuration saved to flash.",
        "Save to flash failed.",
        resultText: SaveConfigResultText);

    private void LoadConfigVersionsButton_Click(object sender, RoutedEventArgs e) => LoadConfigVersionsData();

    private void LoadSysinfoForm()
    {
        // The returned task is discarded. The callback writes each box from the "SystemInfo" data,
        // using "" when a key is missing, and SysinfoResultText is given as the status target.
        _ = LiveDataOrPlaceholderAsync("SystemInfo", SystemInfoPanel, (d, _) =>
        {
            HostnameBox.Text = d.GetValueOrDefault("SysName") ?? "";
            SysinfoLocationBox.Text = d.GetValueOrDefault("SysLocation") ?? "";
            SysinfoContactBox.Text = d.GetValueOrDefault("SysContact") ?? "";
            return Task.CompletedTask;
        }, statusText: SysinfoResultText);
    }

    private void LoadIpConfig()
    {
        // The "Settings" data fills these boxes, and IpStaticMaskText and IpGatewayText are the
        // same boxes SaveButton_Click reads. A missing key clears its box.
        _ = LiveDataOrPlaceholderAsync("Settings", IpPanel, (d, _) =>
        {
            IpDhcpText.Text = d.GetValueOrDefault("DHCP") ?? "";
            IpStaticIpText.Text = d.GetValueOrDefault("IP") ?? "";
            IpStaticMaskText.Text = d.GetValueOrDefault("Mask") ?? "";
            IpGatewayText.Text = d.GetValueOrDefault("Gateway") ?? "";
            return Task.CompletedTask;
        });
    }

}

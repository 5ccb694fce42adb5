/*
 * Code-behind for an access-point configuration tab. Each Load handler parses a device id from its
 * sub-tab's text box, fetches one named config section through _apConfigClient and copies the
 * fields into controls. Each Save handler reads the controls back, builds a JsonElement and pushes
 * it under the same section name. Network work runs inside RunBusyAsync, where ApConfigException
 * and HttpRequestException are turned into StatusText messages. The device picker fills from the
 * device cache, filtered by site and AP shell type, and sub-tab navigation keeps
 * _selectedSubTabId, _subTabPanels visibility and the SubTabBar radio buttons in agreement.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : System.Windows.Controls.UserControl
{
    // -------------------------------------------------------------------------
    // Portal Config sub-tab.
    // -------------------------------------------------------------------------
    private async void LoadPortalConfigButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Portal and rate-limit handlers read ServicesDeviceIdBox or SecurityDeviceIdBox, not the
        // main DeviceIdBox. Text that is not an int, including a number beyond int range, stops
        // here before any request is made.
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Only ApConfigException (its message is shown) and HttpRequestException (the localized
        // offline text is shown) are caught inside the busy wrapper.
        await RunBusyAsync(async () =>
        {
            try
            {
                // "portal-config" is the route segment that names the section on the device.
                var config = await _apConfigClient.GetConfigAsync(deviceId, "portal-config");
                // Only a JSON true checks the box. A missing key, false, or a string such as "1"
                // leaves it unchecked, unlike the DMZ and LAN loaders, which compare against the
                // string "1".
                PortalConfigEnableCheck.IsChecked = config.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
                PortalRedirectUrlBox.Text = TryGetString(config, "redirect_url") ?? "";
                // A timeout that is missing or not a JSON number falls back to 480 or 30. GetInt32
                // expects an integral value that fits in an int.
                PortalSessionTimeoutBox.Text = config.TryGetProperty("session_timeout_minutes", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetInt32().ToString() : "480";
                PortalIdleTimeoutBox.Text = config.TryGetProperty("idle_timeout_minutes", out var it) && it.ValueKind == JsonValueKind.Number ? it.GetInt32().ToString() : "30";
                // Bandwidth limits default to 0 when the keys are absent or not numbers.
                PortalBandwidthUpBox.Text = config.TryGetProperty("bandwidth_limit_up_kbps", out var up) && up.ValueKind == JsonValueKind.Number ? up.GetInt32().ToString() : "0";
                PortalBandwidthDownBox.Text = config.TryGetProperty("bandwidth_limit_down_kbps", out var dn) && dn.ValueKind == JsonValueKind.Number ? dn.GetInt32().ToString() : "0";

                // The combo is cleared first so repeated loads don't stack duplicate entries. If
                // available_portals is missing or not an array, the combo stays empty.
                PortalSelectCombo.Items.Clear();
                // currentPortalId is null when portal_id is absent or not a number, so no item
                // gets preselected below.
                var currentPortalId = config.TryGetProperty("portal_id", out var pid) && pid.ValueKind == JsonValueKind.Number ? pid.GetInt32() : (int?)null;
                if (config.TryGetProperty("available_portals", out var portals) && portals.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in portals.EnumerateArray())
                    {
                        // An entry without a numeric id gets an empty-string Tag, and because its
                        // id is null it can never become the selected item.
                        var id = p.TryGetProperty("id", out var pi) && pi.ValueKind == JsonValueKind.Number ? pi.GetInt32() : (int?)null;
                        var name = TryGetString(p, "name") ?? "";
                        var item = new ComboBoxItem { Content = name, Tag = id?.ToString() ?? "" };
                        PortalSelectCombo.Items.Add(item);
                        // If several entries share the current id, the last one wins, because
                        // SelectedItem is reassigned each time.
                        if (id != null && id == currentPortalId) PortalSelectCombo.SelectedItem = item;
                    }
                }
                // The :t format gives the short time in the current culture, for example "14:05".
                StatusText.Text = $"Loaded portal config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load portal config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SavePortalConfigButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The payload carries the types the load reads back (a JSON boolean, numbers, a numeric portal_id); it is
        // built and pushed by PushPortalConfigAsync in ApConfigTab.PortalRouteAndSaves.cs.
        await PushPortalConfigAsync(deviceId);
    }

    // -------------------------------------------------------------------------
    // Security > Rate Limit sub-tab.
    // -------------------------------------------------------------------------
    private async void LoadRateLimitButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "rate-limit");
                // Parsing the rate-limit body is left entirely to RateLimitEditor.
                RateLimitEditor.LoadFromJson(config);
                StatusText.Text = $"Loaded rate limit config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load rate limit config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveRateLimitButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var payload = RateLimitEditor.ToJsonConfig();
                // The editor's JSON is turned into text and parsed back so the client receives a
                // JsonElement. The element is only valid while doc is undisposed, so the push must
                // finish inside this using scope.
                using var doc = JsonDocument.Parse(payload.ToJsonString());
                await _apConfigClient.PushConfigAsync(deviceId, "rate-limit", doc.RootElement);
                StatusText.Text = $"Pushed rate limit config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push rate limit config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // -------------------------------------------------------------------------
    // Sub-tab strip navigation. Selecting a sub-tab swaps which per-route
    // panel is visible.
    // -------------------------------------------------------------------------
    private void BuildSubTabBar(ApConfigCategory category)
    {
        // The strip is rebuilt per category, so old buttons and their Checked handlers go away. No
        // button starts checked.
        SubTabBar.Children.Clear();
        foreach (var subTab in category.SubTabs)
        {
            // The shared GroupName makes checking one button uncheck the others. Tag carries the
            // sub-tab id that the Checked handler reads back.
            var button = new System.Windows.Controls.RadioButton
            {
                Style = (System.Windows.Style)FindResource("SubTabBarButtonStyle"),
                GroupName = "ApConfigSubTabBar",
                Tag = subTab.Id,
                Content = new System.Windows.Controls.TextBlock { Text = _locale.Get(subTab.DisplayNameKey) }
            };
            // This handler also fires when ShowSubTab sets IsChecked programmatically.
            button.Checked += SubTabBarButton_Checked;
            SubTabBar.Children.Add(button);
        }
    }

    private void SubTabBarButton_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Senders that aren't radio buttons, or that carry a non-string Tag, are ignored.
        if (sender is System.Windows.Controls.RadioButton button && button.Tag is string subTabId) ShowSubTab(subTabId);
    }

    private void ShowSubTab(string subTabId)
    {
        // Recording the id before changing visibility keeps _selectedSubTabId matching whichever
        // panel is shown.
        _selectedSubTabId = subTabId;
        EmptyCategoryPlaceholderText.Visibility = System.Windows.Visibility.Collapsed;
        // Exactly the panel whose key equals subTabId becomes visible. Every other panel is
        // collapsed.
        foreach (var (id, panel) in _subTabPanels) panel.Visibility = id == subTabId ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Keep the inner sub-tab strip's own selection state in sync when
        // navigation is triggered from somewhere other than the strip itself.
        foreach (var child in SubTabBar.Children)
        {
            // Checking the target button here raises Checked, which calls ShowSubTab again with
            // the same id. On that second pass the button is already checked, so no further event
            // fires and the recursion stops after one level.
            if (child is System.Windows.Controls.RadioButton button && button.Tag is string tag) button.IsChecked = tag == subTabId;
        }
    }

    private void ShowEmptyPlaceholder()
    {
        // A null value means no sub-tab is selected, which is the state this placeholder view
        // stands for.
        _selectedSubTabId = null;
        foreach (var panel in _subTabPanels.Values) panel.Visibility = System.Windows.Visibility.Collapsed;
        EmptyCategoryPlaceholderText.Visibility = System.Windows.Visibility.Visible;
    }

    public static bool IsApShellDevice(FleetDevice device)
    {
        // A null DeviceType becomes empty, and the value is trimmed and lower-cased before the set
        // lookup. For example, " AP " is looked up as "ap".
        var type = (device.DeviceType ?? string.Empty).Trim().ToLowerInvariant();
        return ApShellDeviceTypes.Contains(type);
    }

    // -------------------------------------------------------------------------
    // Device picker
    // -------------------------------------------------------------------------

    private void DiscoverDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // The discovery window comes from a delegate supplied to this tab rather than being
        // created here.
        _openDiscoveryWindow();
    }

    private async void LoadFleetButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // BeginLoad supplies the cancellation token that LoadFleetAsync checks after its awaits.
        await LoadFleetAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadFleetAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var devices = await _deviceCache.GetDevicesAsync();
                // The site filter runs first, with a null site id when there is no site context.
                var siteFiltered = DeviceListTab.ApplySiteFilter(devices, _siteContext?.CurrentSiteId);
                // ToArray materialises the filtered, name-sorted list once, so the counts below
                // don't re-run the query.
                var apDevices = siteFiltered
                    .Where(IsApShellDevice)
                    .OrderBy(d => d.Name)
                    .ToArray();
                // The token is checked after the await. If the load has been cancelled by then,
                // the previous lists and summary are left untouched.
                if (token.IsCancellationRequested) return;
                _apFleetDevices = apDevices;
                // The same array backs both the device picker and the template applicability list,
                // so the two always show the same devices.
                DevicePickerListBox.ItemsSource = _apFleetDevices;
                // Also populate the Configuration Templates tab's device-
                // applicability picker from the same list.
                ConfigTemplateApplyDevicesListBox.ItemsSource = _apFleetDevices;
                StatusText.Text = $"Loaded {_apFleetDevices.Count} AP/AC candidate device(s) at {DateTime.Now:t}.";
                SummaryTotalText.Text = _apFleetDevices.Count.ToString();
                // Any status other than a case-insensitive "online", including null, counts as
                // offline, so online plus offline always equals the total. For example, statuses
                // "Online", null and "offline" give 1 online and 2 offline.
                SummaryOnlineText.Text = _apFleetDevices.Count(d => string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString();
                SummaryOfflineText.Text = _apFleetDevices.Count(d => !string.Equals(d.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString();
            }
            catch (HttpRequestException)
            {
                // A cancelled load also suppresses the offline message.
                if (token.IsCancellationRequested) return;
                StatusText.Text = "Offline -- could not load device list.";
            }
        });
    }

    private void DevicePickerListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection (null) returns early and keeps the previous field values.
        if (DevicePickerListBox.SelectedItem is not FleetDevice device) return;

        DeviceIdBox.Text = device.Id.ToString();
        MacBox.Text = device.Mac;
        // A missing serial number becomes an empty box. The MAC is copied as is.
        AcSnBox.Text = device.Sn ?? string.Empty;

        SelectedDeviceTitleText.Text = device.Name;
        // Each missing part gets its own fallback text, so the meta line always has three parts.
        SelectedDeviceMetaText.Text = $"{device.Model ?? "Unknown model"} • {device.Ip ?? "No IP"} • {device.Status ?? "unknown"}";

        var model = device.Model ?? string.Empty;
        // The MAC route is chosen when the model contains either of two model substrings, ignoring
        // case. Any other model, or no model at all, defaults to the device-id route.
        var macMode = model.Contains("TOP-18AX", StringComparison.OrdinalIgnoreCase) || model.Contains("WLAN-64GM", StringComparison.OrdinalIgnoreCase);
        MacRouteRadio.IsChecked = macMode;
        DeviceIdRouteRadio.IsChecked = !macMode;
        RoutingText.Text = macMode
            ? $"{device.Name} ({device.Model}) looks like a MAC-keyed AP; the selector prefilled MAC + AC SN and defaulted to the MAC route."
            : $"{device.Name} ({device.Model}) looks like a device-id AP; the selector prefilled device id + MAC and defaulted to the LuCI route.";
    }

    // -------------------------------------------------------------------------
    // Fetch config section
    // -------------------------------------------------------------------------

    private async void LoadButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Fetch section reads the main DeviceIdBox, the same box that SelectDevice and the
        // picker fill.
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Looks the device up, prefills its MAC and picks the MAC or device-id route (DetectDeviceRouteAsync in
        // ApConfigTab.PortalRouteAndSaves.cs); each sub-tab then loads its own section.
        await RunBusyAsync(() => DetectDeviceRouteAsync(deviceId));
    }

    // -------------------------------------------------------------------------
    // Cross-tab navigation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Puts a device id handed off by another tab into the Device ID box.
    /// </summary>
    public void SelectDevice(int deviceId)
    {
        // Only the text is set. No load or route detection is started by this call.
        DeviceIdBox.Text = deviceId.ToString();
    }

    private void RouteRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
    }

    // -------------------------------------------------------------------------
    // Config Tab editor (arbitrary tab push)
    // -------------------------------------------------------------------------

    private async void PushTabConfigButton_Click(object sender, RoutedEventArgs e)
    {
        // The arbitrary push uses the trimmed tab name verbatim as the route segment, so it can
        // target any section name.
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId)) { StatusText.Text = _locale.Get("common.enterNumericDeviceId"); return; }
        var tab = TabNameBox.Text.Trim();
        if (string.IsNullOrEmpty(tab)) { StatusText.Text = "Enter a tab name (route segment)."; return; }

        JsonElement config;
        // A blank body becomes an empty JSON object. Invalid JSON is reported before the
        // confirmation dialog ever appears.
        try { config = JsonDocument.Parse(string.IsNullOrWhiteSpace(ConfigJsonBox.Text) ? "{}" : ConfigJsonBox.Text).RootElement; }
        catch (JsonException) { StatusText.Text = "Config body is not valid JSON."; return; }

        // Declining the dialog returns without changing StatusText and without sending anything.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm AP config push",
            $"Push \"{tab}\" config to device {deviceId}?")) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                // The config parsed before the dialog is the one captured and sent, not a fresh
                // read of the box.
                await _apConfigClient.PushConfigAsync(deviceId, tab, config);
                StatusText.Text = $"Pushed \"{tab}\" config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // -------------------------------------------------------------------------
    // Network > WAN sub-tab
    // -------------------------------------------------------------------------

    private async void LoadWanButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // WAN fields are only loaded here. No save handler for WAN appears alongside.
                var config = await _apConfigClient.GetConfigAsync(deviceId, "wan");
                // A missing wan_type defaults to "pppoe", and the combo item whose Tag matches is
                // selected.
                var wanType = TryGetString(config, "wan_type") ?? "pppoe";
                SetComboByTag(WanTypeCombo, wanType);
                WanPppoeUserBox.Text = TryGetString(config, "pppoe_user") ?? "";
                // The PPPoE password goes into a PasswordBox through its Password property, not
                // Text.
                WanPppoePassBox.Password = TryGetString(config, "pppoe_pass") ?? "";
                WanStaticIpBox.Text = TryGetString(config, "static_ip") ?? "";
                // Missing netmask, MTU and DNS values fall back to the fixed defaults shown.
                WanStaticNetmaskBox.Text = TryGetString(config, "static_netmask") ?? "255.255.255.0";
                WanStaticGatewayBox.Text = TryGetString(config, "static_gateway") ?? "";
                WanMtuBox.Text = TryGetString(config, "mtu") ?? "1500";
                WanDns1Box.Text = TryGetString(config, "dns1") ?? "8.8.8.8";
                WanDns2Box.Text = TryGetString(config, "dns2") ?? "8.8.4.4";
                // Visibility is applied directly from the loaded value rather than relying on the
                // combo's SelectionChanged.
                ApplyWanTypeVisibility(wanType);
                StatusText.Text = $"Loaded WAN config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load WAN config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private void WanTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Items without a string Tag leave the panels unchanged.
        if (WanTypeCombo.SelectedItem is ComboBoxItem item && item.Tag is string wanType) ApplyWanTypeVisibility(wanType);
    }

    private void ApplyWanTypeVisibility(string wanType)
    {
        // Any type other than "pppoe" or "static", for example "dhcp", hides both field panels.
        WanPppoeFieldsPanel.Visibility = wanType == "pppoe" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        WanStaticFieldsPanel.Visibility = wanType == "static" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    // -------------------------------------------------------------------------
    // Network > LAN sub-tab
    // -------------------------------------------------------------------------

    private async void LoadLanButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "lan");
                LanIpBox.Text = TryGetString(config, "ip") ?? "";
                LanNetmaskBox.Text = TryGetString(config, "netmask") ?? "255.255.255.0";
                // Only the string "1" enables DHCP. Anything else, or a missing key, unchecks the
                // box and hides the range panel.
                var dhcpEnable = TryGetString(config, "dhcp_enable");
                LanDhcpEnableCheck.IsChecked = dhcpEnable == "1";
                LanDhcpRangePanel.Visibility = dhcpEnable == "1" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // The DHCP start and end fall back to 100 and 249 when absent.
                LanDhcpStartBox.Text = TryGetString(config, "dhcp_start") ?? "100";
                LanDhcpEndBox.Text = TryGetString(config, "dhcp_end") ?? "249";
                LanDns1Box.Text = TryGetString(config, "dns1") ?? "8.8.8.8";
                LanDns2Box.Text = TryGetString(config, "dns2") ?? "8.8.4.4";
                StatusText.Text = $"Loaded LAN config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load LAN config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private void LanDhcpEnableCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate state counts as off and hides the range.
        LanDhcpRangePanel.Visibility = LanDhcpEnableCheck.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private async void SaveLanButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // An empty IP is allowed through. A non-empty one must pass IPAddress.TryParse, which also
        // accepts IPv6 text and shortened IPv4 such as "10.1".
        if (!string.IsNullOrEmpty(LanIpBox.Text) && !IPAddress.TryParse(LanIpBox.Text, out _))
        {
            StatusText.Text = "Enter a valid router IP address.";
            return;
        }

        // Validation runs before the dialog, so the user is only asked to confirm an address that
        // parsed.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm LAN config change",
            $"Push LAN config to device {deviceId}? This changes the device's OWN management IP/subnet -- a mistake here can disconnect this device from the network immediately.")) return;

        // Every value is sent as a string, matching the string forms the loader reads back. DHCP
        // on or off becomes "1" or "0".
        var payload = new System.Collections.Generic.Dictionary<string, object>
        {
            ["ip"] = LanIpBox.Text,
            ["netmask"] = LanNetmaskBox.Text,
            ["dhcp_enable"] = LanDhcpEnableCheck.IsChecked == true ? "1" : "0",
            ["dhcp_start"] = LanDhcpStartBox.Text,
            ["dhcp_end"] = LanDhcpEndBox.Text,
            ["dns1"] = LanDns1Box.Text,
            ["dns2"] = LanDns2Box.Text
        };
        // The dictionary is serialized and reparsed because the client takes a JsonElement.
        var config = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "lan", config);
                StatusText.Text = $"Pushed LAN config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push LAN config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // -------------------------------------------------------------------------
    // Network > DMZ sub-tab
    // -------------------------------------------------------------------------

    private async void LoadDmzButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "dmz");
                DmzEnabledCheck.IsChecked = TryGetString(config, "enabled") == "1";
                DmzHostIpBox.Text = TryGetString(config, "ip") ?? "";
                StatusText.Text = $"Loaded DMZ config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load DMZ config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveDmzButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The host IP is only validated when DMZ is being enabled. A disabled push sends whatever
        // text is in the box, even empty.
        var enabled = DmzEnabledCheck.IsChecked == true;
        if (enabled && !IPAddress.TryParse(DmzHostIpBox.Text, out _))
        {
            StatusText.Text = "Enter a valid DMZ host IP address.";
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm DMZ config change",
            $"Push DMZ config to device {deviceId}? Enabling DMZ forwards ALL unmatched inbound traffic to the specified host.")) return;

        // "enabled" uses the same "1"/"0" strings that LoadDmzButton_Click compares against.
        var payload = new System.Collections.Generic.Dictionary<string, object>
        {
            ["enabled"] = enabled ? "1" : "0",
            ["ip"] = DmzHostIpBox.Text
        };
        var config = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "dmz", config);
                StatusText.Text = $"Pushed DMZ config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push DMZ config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // -------------------------------------------------------------------------
    // Network > MAC Clone sub-tab
    // -------------------------------------------------------------------------

    private async void LoadMacCloneButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "mac-clone");
                // A missing macType defaults to "0". Only "1" reveals the custom MAC field.
                var macType = TryGetString(config, "macType") ?? "0";
                SetComboByTag(MacCloneTypeCombo, macType);
                // The custom MAC is filled even when the field stays hidden, so switching the type
                // to "1" shows the loaded value.
                MacCloneCustomMacBox.Text = TryGetString(config, "set_new_mac") ?? "";
                MacCloneCustomFieldPanel.Visibility = macType == "1" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                StatusText.Text = $"Loaded MAC Clone config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load MAC Clone config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private void MacCloneTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // No selection, or a non-string Tag, yields null and hides the custom field.
        var macType = (MacCloneTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        MacCloneCustomFieldPanel.Visibility = macType == "1" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private static bool IsValidMac(string value)
    {
        // The pattern is anchored and needs exactly six colon-separated hex pairs, in either case.
        // "aa:BB:cc:00:11:22" matches, while "aa-bb-cc-00-11-22" and "aabbcc001122" do not.
        return Regex.IsMatch(value, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$");
    }
}

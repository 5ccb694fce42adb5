/*
 * Event handlers for a settings tab that read and write one device's config sections through
 * _apConfigClient: NAT, DHCP static bindings, IGMP/MLD, UPnP, basic, guest and advanced WiFi, WPS
 * and country code. Each handler first parses a device id from one of two text boxes, the network
 * box or the wireless box, and stops with a status message if the text is not an integer. It then
 * does its work in a lambda passed to RunBusyAsync. Load handlers call GetConfigAsync with a
 * section name and copy JSON fields into controls. Save handlers build a dictionary, serialize it
 * and parse it back into a JsonElement, push it, and report the device's "success" and "message".
 * _dhcpBindings is the one field this code keeps: add and delete edit it, push the whole list, and
 * undo the edit if the push throws.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Shows the NAT rules for the device in the network id box. A response without a "rules" array
    /// gives an empty grid and "Loaded 0 NAT rule(s)" instead of an error.
    /// </summary>
    private async void LoadNatButton_Click(object sender, RoutedEventArgs e)
    {
        // int.TryParse accepts surrounding whitespace, so " 12 " gives 12. It rejects empty text,
        // letters and values outside the Int32 range such as "3000000000".
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The ApConfigException and HttpRequestException handlers sit inside the lambda, so both
        // failures end as status text and not as exceptions from RunBusyAsync.
        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "nat");
                var rows = new List<NatRuleRow>();
                if (config.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
                {
                    // Each array element becomes one row, and any missing field becomes "". A rule
                    // that lacks "dport" still shows, with an empty column.
                    foreach (var r in rulesEl.EnumerateArray())
                        rows.Add(new NatRuleRow(TryGetString(r, "name") ?? "", TryGetString(r, "proto") ?? "",
                            TryGetString(r, "sport") ?? "", TryGetString(r, "ip") ?? "", TryGetString(r, "dport") ?? ""));
                }
                // A new list is assigned on each load and no field keeps it. The grid shows only
                // what this response held, unlike the DHCP bindings.
                NatRulesGrid.ItemsSource = rows;
                // The "t" format is the short time in the current culture, for example "3:45 PM".
                StatusText.Text = $"Loaded {rows.Count} NAT rule(s) for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load NAT rules: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // AddNatRuleButton_Click: single copy built in ApConfigTab.PortalRouteAndSaves.cs (port range checks, confirmation, and the
    // rule sent as the JSON object IApConfigClient.CreateNatRuleAsync takes).

    private async void DeleteNatRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries that grid line's row. Clicks from another sender, or a
        // Tag that is not a NatRuleRow, return without any status message.
        if (sender is not Button button || button.Tag is not NatRuleRow row) return;
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId)) { StatusText.Text = _locale.Get("common.enterNumericDeviceId"); return; }
        // Confirmation comes before any request. Cancelling returns without touching the status
        // text.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm delete NAT rule", $"Delete NAT rule \"{row.Name}\" from device {deviceId}?")) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                // The rule is identified to the device only by its name, so row.Name must match
                // the name the device returned on load.
                await _apConfigClient.DeleteNatRuleAsync(deviceId, row.Name);
                StatusText.Text = $"Deleted NAT rule \"{row.Name}\" at {DateTime.Now:t}.";
                // Reuses the load handler to refresh the grid from the device. That handler parses
                // NetworkDeviceIdBox again and starts its own RunBusyAsync call.
                LoadNatButton_Click(sender, e);
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to delete NAT rule: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // --- DHCP static bindings ---

    private async void LoadDhcpBindButton_Click(object sender, RoutedEventArgs e)
    {
        // Loads the bindings into _dhcpBindings, which the add and delete handlers edit and then
        // push in full. Every push sends only what this list holds.
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "dhcp-bind");
                // Cleared only after GetConfigAsync returns. If the call throws, the previous list
                // stays. If the response has no "bindings" array, the list ends empty.
                _dhcpBindings = [];
                if (config.TryGetProperty("bindings", out var bindingsEl) && bindingsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var b in bindingsEl.EnumerateArray())
                        _dhcpBindings.Add(new DhcpBindRow(TryGetString(b, "name") ?? "", TryGetString(b, "mac") ?? "", TryGetString(b, "ip") ?? ""));
                }
                // The grid gets a copy made by ToList, so later changes to _dhcpBindings do not
                // appear until ItemsSource is reassigned. That is why add and delete assign it
                // again after a successful push.
                DhcpBindGrid.ItemsSource = _dhcpBindings.ToList();
                StatusText.Text = $"Loaded {_dhcpBindings.Count} DHCP binding(s) for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load DHCP bindings: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async Task PushDhcpBindingsAsync(int deviceId)
    {
        // Produces {"bindings":[{"mac":…,"ip":…,"name":…},…]} from the whole list. An empty list
        // is sent as "bindings":[]. The round trip through a string yields the JsonElement that
        // PushConfigAsync takes.
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["bindings"] = _dhcpBindings.Select(b => new Dictionary<string, object?> { ["mac"] = b.Mac, ["ip"] = b.Ip, ["name"] = b.Name }).ToList()
        });
        var config = JsonDocument.Parse(json).RootElement;
        // Success here means only that no exception was thrown. This push does not read a
        // "success" flag, unlike the other saves.
        await _apConfigClient.PushConfigAsync(deviceId, "dhcp-bind", config);
    }

    private async void AddDhcpBindButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId)) { StatusText.Text = _locale.Get("common.enterNumericDeviceId"); return; }
        // MAC and IP are trimmed before validation, and the trimmed values are what get stored and
        // pushed.
        var mac = DhcpBindMacBox.Text.Trim();
        var ip = DhcpBindIpBox.Text.Trim();
        // The MAC is checked before the IP. The first failure shows its message and leaves the
        // list and the device unchanged.
        if (!IsValidMac(mac)) { StatusText.Text = "Enter a valid MAC address (AA:BB:CC:DD:EE:FF)."; return; }
        if (!IPAddress.TryParse(ip, out _)) { StatusText.Text = "Enter a valid IP address."; return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The row is appended before the push because PushDhcpBindingsAsync serializes
                // straight from _dhcpBindings. An empty name is stored as "".
                _dhcpBindings.Add(new DhcpBindRow(DhcpBindNameBox.Text.Trim(), mac, ip));
                await PushDhcpBindingsAsync(deviceId);
                DhcpBindGrid.ItemsSource = _dhcpBindings.ToList();
                StatusText.Text = $"Added DHCP binding for {mac} at {DateTime.Now:t}.";
                // The inputs are cleared only after a successful push, so after a failure the
                // typed values remain for a retry.
                DhcpBindNameBox.Text = ""; DhcpBindMacBox.Text = ""; DhcpBindIpBox.Text = "";
            }
            catch (ApConfigException ex)
            {
                // Undoes the optimistic add. This relies on the new row still being the last
                // element. The grid was not reassigned, so it already matches the restored list.
                _dhcpBindings.RemoveAt(_dhcpBindings.Count - 1);
                StatusText.Text = "Failed to add DHCP binding: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                _dhcpBindings.RemoveAt(_dhcpBindings.Count - 1);
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteDhcpBindButton_Click(object sender, RoutedEventArgs e)
    {
        // Same Tag pattern as the NAT delete. There is no confirmation dialog for bindings.
        if (sender is not Button button || button.Tag is not DhcpBindRow row) return;
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId)) { StatusText.Text = _locale.Get("common.enterNumericDeviceId"); return; }

        // The row is removed before the push so the pushed list omits it. If Remove finds no
        // match, nothing is pushed and no status is shown.
        if (!_dhcpBindings.Remove(row)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                await PushDhcpBindingsAsync(deviceId);
                DhcpBindGrid.ItemsSource = _dhcpBindings.ToList();
                StatusText.Text = $"Removed DHCP binding for {row.Mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                // On failure the row is appended at the end, so its position in _dhcpBindings can
                // differ from before. The grid still holds the older copy that includes it.
                _dhcpBindings.Add(row);
                StatusText.Text = "Failed to remove DHCP binding: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                _dhcpBindings.Add(row);
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // --- IGMP / MLD snooping and proxy ---

    private async void LoadIgmpButton_Click(object sender, RoutedEventArgs e)
    {
        // Each flag is checked only when its field is exactly "1". A missing field or any other
        // value unchecks the box. Text fields fall back to "".
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "igmp");
                IgmpSnoopingCheck.IsChecked = TryGetString(config, "igmp_snooping") == "1";
                IgmpSnoopingTimeoutBox.Text = TryGetString(config, "igmp_snooping_timeout") ?? "";
                IgmpProxyCheck.IsChecked = TryGetString(config, "igmp_proxy") == "1";
                IgmpProxyWanBox.Text = TryGetString(config, "igmp_proxy_wan") ?? "";
                MldMonitorCheck.IsChecked = TryGetString(config, "mld_monitor") == "1";
                MldProxyCheck.IsChecked = TryGetString(config, "mld_proxy") == "1";
                MldProxyWanBox.Text = TryGetString(config, "mld_proxy_wan") ?? "";
                StatusText.Text = $"Loaded IGMP/MLD config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load IGMP/MLD config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveIgmpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Built from the controls before RunBusyAsync starts. Checkboxes become "1" or "0", and an
        // indeterminate (null) state sends "0". The timeout and WAN boxes are sent as typed,
        // without trimming or parsing.
        var updates = new Dictionary<string, object?>
        {
            ["igmp_snooping"] = IgmpSnoopingCheck.IsChecked == true ? "1" : "0",
            ["igmp_snooping_timeout"] = IgmpSnoopingTimeoutBox.Text,
            ["igmp_proxy"] = IgmpProxyCheck.IsChecked == true ? "1" : "0",
            ["igmp_proxy_wan"] = IgmpProxyWanBox.Text,
            ["mld_monitor"] = MldMonitorCheck.IsChecked == true ? "1" : "0",
            ["mld_proxy"] = MldProxyCheck.IsChecked == true ? "1" : "0",
            ["mld_proxy_wan"] = MldProxyWanBox.Text
        };
        var config = JsonDocument.Parse(JsonSerializer.Serialize(updates)).RootElement;
        await RunBusyAsync(async () =>
        {
            try
            {
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "igmp", config);
                // Success requires "success" to be the JSON literal true. A missing value, false,
                // or the string "true" all lead to the "Device reported a problem" text, using
                // "message" when it is present.
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed IGMP/MLD config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "some settings may not have been applied")}";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push IGMP/MLD config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // --- UPnP ---

    private async void LoadUpnpButton_Click(object sender, RoutedEventArgs e)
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
                var config = await _apConfigClient.GetConfigAsync(deviceId, "upnp");
                // The enabled flag follows the same rule: only "1" checks it.
                UpnpEnabledCheck.IsChecked = TryGetString(config, "enabled") == "1";
                var mappings = new List<UpnpPortMapping>();
                // The port table is only displayed. The save handler sends nothing but "enabled",
                // so edits to these mappings are never pushed.
                if (config.TryGetProperty("port_table", out var tableEl) && tableEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in tableEl.EnumerateArray())
                        mappings.Add(new UpnpPortMapping(TryGetString(m, "exPort") ?? "", TryGetString(m, "inPort") ?? "",
                            TryGetString(m, "proto") ?? "", TryGetString(m, "host") ?? ""));
                }
                UpnpPortTableGrid.ItemsSource = mappings;
                StatusText.Text = $"Loaded UPnP config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load UPnP config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveUpnpButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The config holds a single key, "enabled", sent as "1" or "0".
        var config = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, object?> { ["enabled"] = UpnpEnabledCheck.IsChecked == true ? "1" : "0" })).RootElement;
        await RunBusyAsync(async () =>
        {
            try
            {
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "upnp", config);
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed UPnP config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "UPnP setting may not have changed")}";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push UPnP config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // --- WiFi Basic ---

    private async void LoadWifiButton_Click(object sender, RoutedEventArgs e)
    {
        // The wireless handlers read WirelessDeviceIdBox and not NetworkDeviceIdBox, so the
        // network and wireless sections can target different devices.
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "wifi");
                Wifi2gSsidBox.Text = TryGetString(config, "ssid_2g") ?? "";
                Wifi5gSsidBox.Text = TryGetString(config, "ssid_5g") ?? "";
                Wifi2gPasswordBox.Password = TryGetString(config, "password_2g") ?? "";
                Wifi5gPasswordBox.Password = TryGetString(config, "password_5g") ?? "";
                // The "psk-mixed" default applies only when the field is missing (null). An empty
                // string is passed to SetComboByTag unchanged, unlike the guest load, which also
                // replaces empty values.
                SetComboByTag(Wifi2gEncryptionCombo, TryGetString(config, "encryption_2g") ?? "psk-mixed");
                SetComboByTag(Wifi5gEncryptionCombo, TryGetString(config, "encryption_5g") ?? "psk-mixed");
                // An empty or missing channel shows "auto". For example, "" becomes "auto" and
                // "36" stays "36". The save sends whatever the box then holds, including "auto".
                Wifi2gChannelBox.Text = string.IsNullOrEmpty(TryGetString(config, "channel_2g")) ? "auto" : TryGetString(config, "channel_2g")!;
                Wifi5gChannelBox.Text = string.IsNullOrEmpty(TryGetString(config, "channel_5g")) ? "auto" : TryGetString(config, "channel_5g")!;
                // Defaults when the field is missing: 20 for 2.4 GHz bandwidth and 80 for 5 GHz.
                SetComboByTag(Wifi2gBandwidthCombo, TryGetString(config, "bandwidth_2g") ?? "20");
                SetComboByTag(Wifi5gBandwidthCombo, TryGetString(config, "bandwidth_5g") ?? "80");
                // Transmit power shows "100" and max clients show "0" whenever the field is empty
                // or missing.
                Wifi2gTxPowerBox.Text = string.IsNullOrEmpty(TryGetString(config, "txpower_2g")) ? "100" : TryGetString(config, "txpower_2g")!;
                Wifi5gTxPowerBox.Text = string.IsNullOrEmpty(TryGetString(config, "txpower_5g")) ? "100" : TryGetString(config, "txpower_5g")!;
                Wifi2gMaxClientsBox.Text = string.IsNullOrEmpty(TryGetString(config, "max_clients_2g")) ? "0" : TryGetString(config, "max_clients_2g")!;
                Wifi5gMaxClientsBox.Text = string.IsNullOrEmpty(TryGetString(config, "max_clients_5g")) ? "0" : TryGetString(config, "max_clients_5g")!;
                Wifi2gHiddenCheck.IsChecked = TryGetString(config, "hidden_2g") == "1";
                Wifi5gHiddenCheck.IsChecked = TryGetString(config, "hidden_5g") == "1";
                Wifi2gDisabledCheck.IsChecked = TryGetString(config, "disabled_2g") == "1";
                Wifi5gDisabledCheck.IsChecked = TryGetString(config, "disabled_5g") == "1";
                Wifi2gIsolationCheck.IsChecked = TryGetString(config, "client_isolation_2g") == "1";
                Wifi5gIsolationCheck.IsChecked = TryGetString(config, "client_isolation_5g") == "1";
                WifiBandSteeringCheck.IsChecked = TryGetString(config, "band_steering") == "1";
                StatusText.Text = $"Loaded WiFi config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load WiFi config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Each band's combo tag is read separately. They are sent as encryption_2g and
        // encryption_5g below, and each band's password rules are checked against its own mode.
        var key = ((ComboBoxItem?)Wifi2gEncryptionCombo.SelectedItem)?.Tag as string;
        var key5g = ((ComboBoxItem?)Wifi5gEncryptionCombo.SelectedItem)?.Tag as string;
        // Open and WEP modes take no password here, so for them the password field is neither
        // checked nor sent, and the device keeps whatever it has. A null key (no selection) also
        // counts as no password.
        var canEditPassword = key is not null and not "none" and not "wep-open" and not "wep-shared";
        // For example, "psk2" gives true, while "wep-open", "none" and a null key give false.
        var canEditPassword5g = key5g is not null and not "none" and not "wep-open" and not "wep-shared";
        string? password2g = null;
        string? password5g = null;
        // 2.4 GHz is validated first. If both bands fail, only the 2.4 GHz message appears; the 5
        // GHz one shows on the next attempt. Validation comes before the confirmation dialog, so
        // an invalid password never reaches the prompt.
        if (canEditPassword)
        {
            password2g = Wifi2gPasswordBox.Password;
            if (WifiPasswordRuleError(password2g, key) is { } error2g)
            {
                StatusText.Text = error2g;
                return;
            }
        }
        if (canEditPassword5g)
        {
            password5g = Wifi5gPasswordBox.Password;
            if (WifiPasswordRuleError(password5g, key5g) is { } error5g)
            {
                StatusText.Text = error5g;
                return;
            }
        }

        // The confirmation follows validation, so cancelling here discards nothing but the click.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm WiFi save",
                $"Push WiFi Basic changes to device {deviceId}? A bad SSID, password, or channel can drop lab connectivity."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Built inside the busy run, so the controls are read after confirmation. The
                // passwords were captured earlier. SSIDs and numeric fields are trimmed. A combo
                // with no selection sends JSON null for that key.
                var updates = new Dictionary<string, object?>
                {
                    ["ssid_2g"] = Wifi2gSsidBox.Text.Trim(),
                    ["ssid_5g"] = Wifi5gSsidBox.Text.Trim(),
                    ["encryption_2g"] = key,
                    ["encryption_5g"] = key5g,
                    ["channel_2g"] = Wifi2gChannelBox.Text.Trim(),
                    ["channel_5g"] = Wifi5gChannelBox.Text.Trim(),
                    ["bandwidth_2g"] = ((ComboBoxItem?)Wifi2gBandwidthCombo.SelectedItem)?.Tag as string,
                    ["bandwidth_5g"] = ((ComboBoxItem?)Wifi5gBandwidthCombo.SelectedItem)?.Tag as string,
                    ["txpower_2g"] = Wifi2gTxPowerBox.Text.Trim(),
                    ["txpower_5g"] = Wifi5gTxPowerBox.Text.Trim(),
                    ["max_clients_2g"] = Wifi2gMaxClientsBox.Text.Trim(),
                    ["max_clients_5g"] = Wifi5gMaxClientsBox.Text.Trim(),
                    ["hidden_2g"] = Wifi2gHiddenCheck.IsChecked == true ? "1" : "0",
                    ["hidden_5g"] = Wifi5gHiddenCheck.IsChecked == true ? "1" : "0",
                    ["disabled_2g"] = Wifi2gDisabledCheck.IsChecked == true ? "1" : "0",
                    ["disabled_5g"] = Wifi5gDisabledCheck.IsChecked == true ? "1" : "0",
                    ["client_isolation_2g"] = Wifi2gIsolationCheck.IsChecked == true ? "1" : "0",
                    ["client_isolation_5g"] = Wifi5gIsolationCheck.IsChecked == true ? "1" : "0",
                    ["band_steering"] = WifiBandSteeringCheck.IsChecked == true ? "1" : "0"
                };
                // When a band cannot take a password, its key is left out rather than sent as
                // null, so the push carries no password for that band at all.
                if (canEditPassword)
                {
                    updates["password_2g"] = password2g;
                }
                if (canEditPassword5g)
                {
                    updates["password_5g"] = password5g;
                }
                var config = JsonDocument.Parse(JsonSerializer.Serialize(updates)).RootElement;
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "wifi", config);
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed WiFi Basic config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "some settings may not have been applied")}";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push WiFi: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The message that refuses a band's password under its encryption mode, or null when the
    /// password passes.
    /// </summary>
    private static string? WifiPasswordRuleError(string password, string? mode)
    {
        // Allows only characters 0x21 through 0x7E: printable ASCII without the space.
        if (Regex.IsMatch(password, "[^\x21-\x7e]"))
        {
            // The character rule runs before the length rule. Under "psk", "ab cd" reports this
            // message and not the length message.
            return "Passwords may only contain printable ASCII characters (no spaces or non-ASCII).";
        }
        // The minimum length is 5 for "psk" and 8 for every other mode that takes a password.
        var minLength = mode == "psk" ? 5 : 8;
        // Examples: under "psk", "abcd" (4 characters) fails and "abcde" passes; under "psk2",
        // "abcdefg" (7 characters) fails. An empty password fails here in every mode, because the
        // regex finds nothing in it.
        if (password.Length < minLength)
        {
            return mode == "psk"
                ? "PSK encryption requires a password of at least 5 ASCII characters."
                : "This encryption mode requires a password of at least 8 ASCII characters.";
        }
        // Null means the password passes. Callers test the result with the pattern "is { }".
        return null;
    }

    // --- Guest WiFi ---

    private async void LoadGuestWifiButton_Click(object sender, RoutedEventArgs e)
    {
        // Guest load reads the "guest-wifi" section, with the same field names per band as the
        // basic WiFi section.
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "guest-wifi");
                Guest2gSsidBox.Text = TryGetString(config, "ssid_2g");
                Guest5gSsidBox.Text = TryGetString(config, "ssid_5g");
                Guest2gPasswordBox.Password = TryGetString(config, "password_2g");
                Guest5gPasswordBox.Password = TryGetString(config, "password_5g");
                // Here the "psk-mixed" fallback applies to empty values as well as missing ones.
                SetComboByTag(Guest2gEncryptionCombo, string.IsNullOrEmpty(TryGetString(config, "encryption_2g")) ? "psk-mixed" : TryGetString(config, "encryption_2g")!);
                SetComboByTag(Guest5gEncryptionCombo, string.IsNullOrEmpty(TryGetString(config, "encryption_5g")) ? "psk-mixed" : TryGetString(config, "encryption_5g")!);
                Guest2gHiddenCheck.IsChecked = TryGetString(config, "hidden_2g") == "1";
                Guest5gHiddenCheck.IsChecked = TryGetString(config, "hidden_5g") == "1";
                Guest2gDisabledCheck.IsChecked = TryGetString(config, "disabled_2g") == "1";
                Guest5gDisabledCheck.IsChecked = TryGetString(config, "disabled_5g") == "1";
                StatusText.Text = $"Loaded Guest WiFi config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load Guest WiFi config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    /// <summary>
    /// Unlike the basic save, this one sends both passwords for every encryption mode, untrimmed
    /// and without WifiPasswordRuleError. SSIDs are also sent as typed.
    /// </summary>
    private async void SaveGuestWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm Guest WiFi save",
                $"Push Guest WiFi config to device {deviceId}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Read inside the busy run, after confirmation. A combo with no selection sends
                // null for its encryption key.
                var updates = new Dictionary<string, object?>
                {
                    ["ssid_2g"] = Guest2gSsidBox.Text,
                    ["ssid_5g"] = Guest5gSsidBox.Text,
                    ["password_2g"] = Guest2gPasswordBox.Password,
                    ["password_5g"] = Guest5gPasswordBox.Password,
                    ["encryption_2g"] = ((ComboBoxItem?)Guest2gEncryptionCombo.SelectedItem)?.Tag as string,
                    ["encryption_5g"] = ((ComboBoxItem?)Guest5gEncryptionCombo.SelectedItem)?.Tag as string,
                    ["hidden_2g"] = Guest2gHiddenCheck.IsChecked == true ? "1" : "0",
                    ["hidden_5g"] = Guest5gHiddenCheck.IsChecked == true ? "1" : "0",
                    ["disabled_2g"] = Guest2gDisabledCheck.IsChecked == true ? "1" : "0",
                    ["disabled_5g"] = Guest5gDisabledCheck.IsChecked == true ? "1" : "0"
                };
                var config = JsonDocument.Parse(JsonSerializer.Serialize(updates)).RootElement;
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "guest-wifi", config);
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed Guest WiFi config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "some settings may not have been applied")}";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push Guest WiFi config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // --- WiFi Advanced ---

    private async void LoadWifiAdvButton_Click(object sender, RoutedEventArgs e)
    {
        // Each advanced setting is a combo whose item Tag holds the device value. A missing field
        // selects the item tagged "0".
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "wifi-adv");
                SetComboByTag(WifiAdvIsolateCombo, TryGetString(config, "isolate") ?? "0");
                SetComboByTag(WifiAdvStbcCombo, TryGetString(config, "stbc") ?? "0");
                SetComboByTag(WifiAdv80211hCombo, TryGetString(config, "80211h") ?? "0");
                SetComboByTag(WifiAdvWmmCombo, TryGetString(config, "wmm") ?? "0");
                StatusText.Text = $"Loaded WiFi Advanced config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load WiFi Advanced config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    /// <summary>
    /// This save has no confirmation dialog, unlike the basic and guest WiFi saves.
    /// </summary>
    private async void SaveWifiAdvButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The four tags are sent as they are. A combo with no selection sends JSON null.
                var updates = new Dictionary<string, object?>
                {
                    ["isolate"] = ((ComboBoxItem?)WifiAdvIsolateCombo.SelectedItem)?.Tag as string,
                    ["stbc"] = ((ComboBoxItem?)WifiAdvStbcCombo.SelectedItem)?.Tag as string,
                    ["80211h"] = ((ComboBoxItem?)WifiAdv80211hCombo.SelectedItem)?.Tag as string,
                    ["wmm"] = ((ComboBoxItem?)WifiAdvWmmCombo.SelectedItem)?.Tag as string
                };
                var config = JsonDocument.Parse(JsonSerializer.Serialize(updates)).RootElement;
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "wifi-adv", config);
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed WiFi Advanced config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "some settings may not have been applied")}";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push WiFi Advanced config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // --- WPS ---

    private async void LoadWpsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "wps");
                // The WPS state is one combo selected by tag, falling back to "0" when
                // "wps_enable" is missing.
                SetComboByTag(WpsEnableCombo, TryGetString(config, "wps_enable") ?? "0");
                StatusText.Text = $"Loaded WPS config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load WPS config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void SaveWpsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Built inside the busy run from the selected item's Tag. A missing selection
                // sends null.
                var updates = new Dictionary<string, object?> { ["wps_enable"] = ((ComboBoxItem?)WpsEnableCombo.SelectedItem)?.Tag as string };
                var config = JsonDocument.Parse(JsonSerializer.Serialize(updates)).RootElement;
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "wps", config);
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                var message = TryGetString(response, "message");
                StatusText.Text = success
                    ? $"Pushed WPS config to device {deviceId} at {DateTime.Now:t}."
                    : $"Device reported a problem: {(message ?? "some settings may not have been applied")}";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to push WPS config: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    // --- Country code ---

    private async void LoadCountryCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "country-code");
                // A missing "code" field leaves the box empty. The value is shown as the device
                // returned it, without checking its format.
                CountryCodeBox.Text = TryGetString(config, "code") ?? "";
                StatusText.Text = $"Loaded country code for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex) { StatusText.Text = "Failed to load country code: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }
}

/*
 * Part of ApConfigTab that reads this tab's form controls, checks the input and asks for
 * confirmation before risky changes. It then turns the values into JSON and sends them through
 * _apConfigClient or _deviceGroupsClient. Each JSON payload is built by serializing a dictionary
 * and parsing the result back into a JsonElement. Results go to StatusText, RoutingText or
 * DeviceGroupResultText. Service exceptions show their message, and HttpRequestException shows the
 * localized offline text. Most push handlers run their network call inside RunBusyAsync; the two
 * helper methods take the device id from their caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Builds the portal payload from the form and pushes it as the "portal-config" section. Any
    /// box that does not parse falls back to a default: session timeout 480, idle timeout 30 and
    /// both bandwidth limits 0. For example, "abc" in the session box sends 480. If the selected
    /// item has no numeric tag, portal_id is sent as JSON null.
    /// </summary>
    private async Task PushPortalConfigAsync(int deviceId)
    {
        try
        {
            var portalTag = (PortalSelectCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            var payload = new Dictionary<string, object?>
            {
                ["portal_id"] = int.TryParse(portalTag, out var portalId) ? portalId : (int?)null,
                ["enabled"] = PortalConfigEnableCheck.IsChecked == true,
                ["redirect_url"] = PortalRedirectUrlBox.Text,
                ["session_timeout_minutes"] = int.TryParse(PortalSessionTimeoutBox.Text, out var sessionTimeout) ? sessionTimeout : 480,
                ["idle_timeout_minutes"] = int.TryParse(PortalIdleTimeoutBox.Text, out var idleTimeout) ? idleTimeout : 30,
                ["bandwidth_limit_up_kbps"] = int.TryParse(PortalBandwidthUpBox.Text, out var bandwidthUp) ? bandwidthUp : 0,
                ["bandwidth_limit_down_kbps"] = int.TryParse(PortalBandwidthDownBox.Text, out var bandwidthDown) ? bandwidthDown : 0,
            };
            // The serialize-then-parse round trip produces the JsonElement that PushConfigAsync
            // takes. The using keeps the document alive until the awaited push has finished with
            // its RootElement.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
            await _apConfigClient.PushConfigAsync(deviceId, "portal-config", doc.RootElement);
            StatusText.Text = $"Pushed portal config to device {deviceId} at {DateTime.Now:t}.";
        }
        catch (ApConfigException ex)
        {
            StatusText.Text = $"Failed to push portal config: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            // Only these two exception types are caught; any other failure propagates to the
            // caller.
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Looks up the device in the cached device list, copies its MAC into MacBox and pre-selects a
    /// push route from the model string.
    /// </summary>
    private async Task DetectDeviceRouteAsync(int deviceId)
    {
        try
        {
            var devices = await _deviceCache.GetDevicesAsync();
            var device = devices.FirstOrDefault(d => d.Id == deviceId);
            if (device is null)
            {
                // The visible-device count helps tell an empty or offline-stale list apart from a
                // wrong id.
                RoutingText.Text = $"Device {deviceId} is not in the {devices.Count} devices this account can see.";
                return;
            }

            MacBox.Text = device.Mac;
            // A null model becomes empty, matches neither pattern and so defaults to the device-id
            // route.
            var model = device.Model ?? string.Empty;
            // The match is a case-insensitive substring test, so a model such as "x-top-18ax-2"
            // also selects the MAC route.
            var macKeyed = model.Contains("TOP-18AX", StringComparison.OrdinalIgnoreCase)
                || model.Contains("WLAN-64GM", StringComparison.OrdinalIgnoreCase);
            // Both radios are set explicitly so exactly one ends up checked, whatever the previous
            // state was.
            MacRouteRadio.IsChecked = macKeyed;
            DeviceIdRouteRadio.IsChecked = !macKeyed;
            RoutingText.Text = macKeyed
                ? device.Name + " (model \"" + device.Model + "\") looks like a MAC-keyed device (TOP-18AX/WLAN-64GM-class) -- defaulted to the MAC section-push route. This is a guess based on the model string; switch the radio button below if it's wrong."
                : device.Name + " (model \"" + device.Model + "\") defaulted to the device-id/LuCI route. This is a guess based on the model string; switch the radio button below if it's wrong.";
        }
        catch (HttpRequestException)
        {
            RoutingText.Text = "Offline -- could not load device list.";
        }
    }

    /// <summary>
    /// Checks fields in a fixed order and stops at the first failure with its own message. All of
    /// these checks run before the confirmation dialog, so the user is asked only about a complete
    /// rule.
    /// </summary>
    private async void AddNatRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var name = NatNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a rule name.";
            return;
        }
        // Ports must parse and lie in 1–65535, so "0", "70000" and "80a" are all rejected.
        if (!int.TryParse(NatSportBox.Text, out var externalPort) || externalPort < 1 || externalPort > 65535)
        {
            StatusText.Text = "External port must be a number between 1 and 65535.";
            return;
        }
        if (!int.TryParse(NatDportBox.Text, out var internalPort) || internalPort < 1 || internalPort > 65535)
        {
            StatusText.Text = "Internal port must be a number between 1 and 65535.";
            return;
        }
        // IPAddress.TryParse accepts both IPv4 and IPv6 text; only the validity result is used.
        if (!IPAddress.TryParse(NatIpBox.Text, out _))
        {
            StatusText.Text = "Enter a valid internal IP address.";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm add NAT rule",
                $"Add NAT rule \"{name}\" to device {deviceId}? This opens inbound access from the WAN side."))
        {
            return;
        }

        // Falls back to "tcp" when no protocol item is selected or the item has no string tag.
        var proto = (NatProtoCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "tcp";
        // The ports and IP are sent as the raw box text rather than the parsed integers, so "8080"
        // goes out as a JSON string, not a number.
        var payload = new Dictionary<string, object>
        {
            ["name"] = name,
            ["proto"] = proto,
            ["sport"] = NatSportBox.Text,
            ["ip"] = NatIpBox.Text,
            ["dport"] = NatDportBox.Text,
        };
        var rule = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.CreateNatRuleAsync(deviceId, rule);
                StatusText.Text = $"Added NAT rule \"{name}\" at {DateTime.Now:t}.";
                // Fields are cleared only after a successful create, so a failed attempt keeps the
                // user's input for retry.
                NatNameBox.Text = "";
                NatSportBox.Text = "";
                NatIpBox.Text = "";
                NatDportBox.Text = "";
                // Reuses the load handler with the same arguments to refresh the NAT list after
                // adding.
                LoadNatButton_Click(sender, e);
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to add NAT rule: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Creates a group when _selectedDeviceGroup is null, otherwise updates that group by its Id.
    /// Unlike the other handlers, this save is not wrapped in RunBusyAsync.
    /// </summary>
    private async void SaveDeviceGroupButton_Click(object sender, RoutedEventArgs e)
    {
        var name = DgNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            DeviceGroupResultText.Text = "Group name is required.";
            return;
        }

        var isNew = _selectedDeviceGroup is null;
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                isNew ? "Create device group?" : $"Update device group \"{_selectedDeviceGroup!.Name}\"?",
                $"Name: {name}"))
        {
            return;
        }

        // templateId is null when nothing is picked. autoApply is the raw SelectedIndex, so it is
        // -1 when no item is selected.
        var templateId = (DgTemplateCombo.SelectedItem as TemplatePickerOption)?.Id;
        var autoApply = DgAutoApplyCombo.SelectedIndex;

        try
        {
            if (isNew)
            {
                // The third request argument is null in both the create and update calls.
                await _deviceGroupsClient.CreateGroupAsync(
                    new DeviceGroupCreateRequest(name, DgDescriptionBox.Text.Trim(), null, templateId, autoApply));
                DeviceGroupResultText.Text = $"Group \"{name}\" created.";
            }
            else
            {
                await _deviceGroupsClient.UpdateGroupAsync(
                    _selectedDeviceGroup!.Id,
                    new DeviceGroupUpdateRequest(name, DgDescriptionBox.Text.Trim(), null, templateId, autoApply));
                DeviceGroupResultText.Text = $"Group \"{name}\" updated.";
            }

            // The group list is reloaded only after a successful save; on failure the list is left
            // as it was.
            await LoadDeviceGroupsAsync();
        }
        catch (DeviceGroupsException ex)
        {
            DeviceGroupResultText.Text = $"Save failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DeviceGroupResultText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Pushes the "mac-clone" section. The MAC format is checked only when type tag "1" (custom) is
    /// selected; the default type is "0".
    /// </summary>
    private async void SaveMacCloneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var macType = (MacCloneTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0";
        if (macType == "1" && !IsValidMac(MacCloneCustomMacBox.Text))
        {
            StatusText.Text = "Enter a valid MAC address (AA:BB:CC:DD:EE:FF).";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm MAC Clone config change",
                $"Push MAC Clone config to device {deviceId}? A bad WAN MAC address can disconnect this device from its ISP."))
        {
            return;
        }

        // set_new_mac carries the box text for every type, including when no custom MAC was
        // validated.
        var payload = new Dictionary<string, object>
        {
            ["macType"] = macType,
            ["set_new_mac"] = MacCloneCustomMacBox.Text,
        };
        var config = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "mac-clone", config);
                StatusText.Text = $"Pushed MAC Clone config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to push MAC Clone config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Pushes the "wan" section, defaulting to "pppoe" when no type tag is selected. Only the
    /// static IP is validated, and only for the "static" type. Netmask, gateway, MTU and DNS are
    /// sent unchecked.
    /// </summary>
    private async void SaveWanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NetworkDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var wanType = (WanTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pppoe";
        if (wanType == "static" && !IPAddress.TryParse(WanStaticIpBox.Text, out _))
        {
            StatusText.Text = "Enter a valid static IP address.";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm WAN config change",
                $"Push WAN config to device {deviceId}? A misconfigured WAN can disconnect this device from the internet."))
        {
            return;
        }

        // Every field is sent whatever the WAN type, including the PPPoE password read from the
        // PasswordBox.
        var payload = new Dictionary<string, object>
        {
            ["wan_type"] = wanType,
            ["pppoe_user"] = WanPppoeUserBox.Text,
            ["pppoe_pass"] = WanPppoePassBox.Password,
            ["static_ip"] = WanStaticIpBox.Text,
            ["static_netmask"] = WanStaticNetmaskBox.Text,
            ["static_gateway"] = WanStaticGatewayBox.Text,
            ["mtu"] = WanMtuBox.Text,
            ["dns1"] = WanDns1Box.Text,
            ["dns2"] = WanDns2Box.Text,
        };
        var config = JsonDocument.Parse(JsonSerializer.Serialize(payload)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "wan", config);
                StatusText.Text = $"Pushed WAN config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to push WAN config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }
}

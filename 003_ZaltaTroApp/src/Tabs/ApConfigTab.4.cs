using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZaltaTro.App.Tabs;

/// <summary>One row of the config template list, with the ownership label already localized.</summary>
internal record ConfigTemplateRow(ConfigTemplate Template, string Model, string DeviceType, string Vendor, bool AutoApply, string OwnershipLabel)
{
    public static ConfigTemplateRow From(ConfigTemplate t, LocaleCatalog locale) =>
        new(t, t.Model, t.DeviceType, t.Vendor, t.AutoApply,
            t.CanEdit
                ? locale.Get("apConfigTab.configTemplates.ownershipYours")
                : locale.Get("apConfigTab.configTemplates.ownershipSharedReadOnly"));
}

/// <summary>One VPN entry as shown in the VPN list.</summary>
internal sealed record VpnEntryRow(string Oname, string Proto, string Server);

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Parses the device id and asks for confirmation before anything is built or sent. A cancel or
    /// a non-numeric id returns with no request made.
    /// </summary>
    private async void WifiSaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm WiFi save",
                $"Push WiFi config to device {deviceId}? A bad SSID/channel/disabled change can disconnect the AP a technician is currently connected through.",
                null, null, null))
        {
            return;
        }

        // Unselected combos fall back to a default tag, so the payload always carries every
        // encryption and bandwidth key. For example, 2.4 GHz bandwidth becomes "20" and 5 GHz
        // becomes "80".
        static string TagOf(Selector combo, string fallback) =>
            (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

        // Checkboxes are sent as the strings "1" or "0". An indeterminate (null) state counts as
        // "0".
        static string Flag(ToggleButton check) =>
            check.IsChecked.GetValueOrDefault() ? "1" : "0";

        // Channel, tx power and max clients go out as raw text with no parsing, so an empty box
        // sends "".
        var values = new Dictionary<string, object>
        {
            ["ssid_2g"] = Wifi2gSsidBox.Text,
            ["ssid_5g"] = Wifi5gSsidBox.Text,
            ["password_2g"] = Wifi2gPasswordBox.Password,
            ["password_5g"] = Wifi5gPasswordBox.Password,
            ["encryption_2g"] = TagOf(Wifi2gEncryptionCombo, "psk-mixed"),
            ["encryption_5g"] = TagOf(Wifi5gEncryptionCombo, "psk-mixed"),
            ["channel_2g"] = Wifi2gChannelBox.Text,
            ["channel_5g"] = Wifi5gChannelBox.Text,
            ["bandwidth_2g"] = TagOf(Wifi2gBandwidthCombo, "20"),
            ["bandwidth_5g"] = TagOf(Wifi5gBandwidthCombo, "80"),
            ["txpower_2g"] = Wifi2gTxPowerBox.Text,
            ["txpower_5g"] = Wifi5gTxPowerBox.Text,
            ["max_clients_2g"] = Wifi2gMaxClientsBox.Text,
            ["max_clients_5g"] = Wifi5gMaxClientsBox.Text,
            ["hidden_2g"] = Flag(Wifi2gHiddenCheck),
            ["hidden_5g"] = Flag(Wifi5gHiddenCheck),
            ["disabled_2g"] = Flag(Wifi2gDisabledCheck),
            ["disabled_5g"] = Flag(Wifi5gDisabledCheck),
            ["client_isolation_2g"] = Flag(Wifi2gIsolationCheck),
            ["client_isolation_5g"] = Flag(Wifi5gIsolationCheck),
            ["band_steering"] = Flag(WifiBandSteeringCheck),
        };

        // Round-trips the dictionary through JSON to get the JsonElement that PushConfigAsync
        // takes.
        var config = JsonDocument.Parse(JsonSerializer.Serialize(values)).RootElement;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "wifi", config);
                StatusText.Text = $"Pushed WiFi config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                // Only ApConfigException and HttpRequestException are shown in the status line.
                // Any other exception propagates out of the async void handler.
                StatusText.Text = "Failed to push WiFi config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }
}

/*
 * Gathers the roaming, mesh and VPN controls of this tab into string-valued payloads, sends them
 * to the device through _apConfigClient, and reports each outcome in StatusText. Each push method
 * builds a dictionary, turns it into a JsonElement, and awaits one client call. An
 * ApConfigException shows its own message, while an HttpRequestException shows the localized
 * offline text. Only the roaming push reads the device's reply. Loading VPN entries replaces the
 * grid's rows on success and leaves them untouched on failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs
{
    public partial class ApConfigTab : UserControl, IDisposable
    {
        // PushWifiAdvancedAsync, PushWpsAsync: single copy built in ApConfigTab.NetworkWireless.cs (SaveWifiAdvButton_Click,
        // SaveWpsButton_Click, which also read the device's reply).

        private async Task PushRoamingAsync(int deviceId)
        {
            try
            {
                // An unselected combo, or an item whose Tag is not a string, sends "0". Text boxes
                // are sent exactly as typed, with no range or format check.
                var payload = new Dictionary<string, object>
                {
                    ["ft_enabled"] = (RoamingFtEnableCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0",
                    ["ft_over_ds"] = (RoamingFtOverDsCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0",
                    ["mobility_domain"] = RoamingMobilityDomainBox.Text,
                    ["ieee80211k"] = (Roaming80211kCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0",
                    ["ieee80211v"] = (Roaming80211vCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0",
                    ["rssi_threshold"] = RoamingRssiThresholdBox.Text
                };
                // Serializing and then parsing turns the dictionary into the JsonElement the
                // client takes. The using keeps the document alive across the await, because
                // RootElement is backed by it.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
                var response = await _apConfigClient.PushConfigAndGetResponseAsync(deviceId, "roaming", doc.RootElement);

                // Success requires a JSON true. A missing property, false, or the string "true"
                // all count as not applied.
                var success = response.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                // A message is only taken when it is a JSON string. Any other kind falls back to
                // the generic text below.
                var message = response.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                StatusText.Text = success
                    ? $"Pushed roaming config to device {deviceId} at {DateTime.Now:t}."
                    : $"Roaming push not applied: {message ?? "this device does not support roaming config via its current management driver"}";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to push roaming config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }

        private async Task PushMeshAsync(int deviceId)
        {
            try
            {
                // A checkbox that is unchecked or indeterminate (null) sends "0". A missing role
                // falls back to "master".
                var payload = new Dictionary<string, object>
                {
                    ["mesh_enable"] = MeshEnableCheck.IsChecked == true ? "1" : "0",
                    ["mesh_device_role"] = (MeshRoleCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "master",
                    ["mesh_steering"] = MeshSteeringCheck.IsChecked == true ? "1" : "0",
                    ["meshid"] = MeshIdBox.Text,
                    ["meshpwd"] = MeshPasswordBox.Password
                };
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
                // Nothing in the reply is checked, so the push counts as done once the call
                // returns without throwing.
                await _apConfigClient.PushConfigAsync(deviceId, "mesh", doc.RootElement);
                StatusText.Text = $"Pushed mesh config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to push mesh config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }

        private async Task LoadVpnEntriesAsync(int deviceId)
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "vpn");
                var rows = new List<VpnEntryRow>();
                // A missing or non-array vpn_list leaves rows empty, so the grid is cleared and
                // the status reports 0 entries.
                if (config.TryGetProperty("vpn_list", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        // Fields that TryGetString cannot read become empty strings, so one
                        // incomplete item still produces a row.
                        rows.Add(new VpnEntryRow(
                            TryGetString(item, "oname") ?? "",
                            TryGetString(item, "proto") ?? "",
                            TryGetString(item, "server") ?? ""));
                    }
                }
                VpnEntriesGrid.ItemsSource = rows;
                // A count of 1 gives "entry"; 0 or 3 give "entries".
                StatusText.Text = $"Loaded {rows.Count} VPN entr{(rows.Count == 1 ? "y" : "ies")} for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                // ItemsSource is not changed on failure, so rows from an earlier load stay
                // visible. The wording then tells the user the data is stale.
                var shown = VpnEntriesGrid.ItemsSource as IReadOnlyCollection<object>;
                StatusText.Text = shown != null && shown.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : $"Failed to load VPN config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                var shown = VpnEntriesGrid.ItemsSource as IReadOnlyCollection<object>;
                StatusText.Text = shown != null && shown.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : _locale.Get("common.offlineError");
            }
        }

        private async Task AddVpnEntryAsync(int deviceId)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["oname"] = VpnNameBox.Text,
                    ["proto"] = (VpnProtoCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pptp",
                    ["server"] = VpnServerBox.Text,
                    ["username"] = VpnUsernameBox.Text,
                    ["password"] = VpnPasswordBox.Password,
                    ["enabled"] = "1"
                };
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
                await _apConfigClient.CreateVpnEntryAsync(deviceId, doc.RootElement);
                // The status line reads VpnNameBox before it is cleared below, so these two steps
                // must stay in this order.
                StatusText.Text = $"Added VPN entry \"{VpnNameBox.Text}\" to device {deviceId} at {DateTime.Now:t}.";
                // The inputs are cleared only after a successful create, so a failed add keeps
                // what the user typed for a retry.
                VpnNameBox.Text = "";
                VpnServerBox.Text = "";
                VpnUsernameBox.Text = "";
                VpnPasswordBox.Password = "";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to add VPN entry: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }
    }
}

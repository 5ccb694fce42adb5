/*
 * Event handlers for a WPF switch-configuration tab, each acting on the device whose numeric id is
 * re-read from DeviceIdBox at every click. They cover account edits and deletes, VLAN port
 * membership, the MAC table and its aging time, ping, DNS, proxy tests, saving to flash and
 * listing config versions. Each handler checks its input first and asks for confirmation before
 * any write; deletes, VLAN saves and flash saves require a typed phrase. The client call then runs
 * inside RunBusyAsync. A reply whose Status is "failed" shows in that section's result text, while
 * SwitchConfigException and HttpRequestException become status-bar messages; account writes reload
 * the account list and VLAN saves reload the port list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs
{
    public partial class SwitchConfigTab : UserControl
    {
        /// <summary>
        /// Fills the account edit form from the grid row whose User equals the button's Tag. This
        /// handler makes no device call and changes nothing on the device; the user saves the form
        /// separately.
        /// </summary>
        private void EditAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // The username comes from the clicked button's Tag, so a button without a string Tag
            // does nothing.
            var user = (sender as Button)?.Tag as string;
            if (user is null) return;

            // The match is an exact, case-sensitive string comparison. If the grid's source is not
            // a sequence of AccountResult, or no row matches, the form is left as it was.
            var row = (AccountsGrid.ItemsSource as IEnumerable<AccountResult>)?.FirstOrDefault(a => a.User == user);
            if (row is null) return;

            AccountUserBox.Text = user;
            // The password box is always cleared, so the form never carries a password typed for
            // an earlier edit. An empty box is later sent as null.
            AccountPasswordBox.Password = string.Empty;
            // Only privilege levels 15 and 1 have a list entry: 15 selects index 0 and 1 selects
            // index 1. Any other level, such as 7, gives -1, which leaves the list with no
            // selection.
            AccountPrivBox.SelectedIndex = row.Priv switch { 15 => 0, 1 => 1, _ => -1 };
            AccountEditResultText.Text = string.Empty;
        }

        /// <summary>
        /// Sends the edit form to the device after confirmation, then reloads the account list
        /// whatever the outcome.
        /// </summary>
        private async void EditAccountSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The device id is validated before the username so that a bad id is reported in the
            // status bar, not in the form.
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            if (string.IsNullOrWhiteSpace(AccountUserBox.Text))
            {
                AccountEditResultText.Text = "Select or enter a username to edit first.";
                return;
            }

            // The device name used in the dialog falls back to "device <id>" when NameBox is
            // blank. For example, a blank box and id 12 give "device 12".
            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            var confirmed = ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmAccountEditTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmAccountEditMessage"), deviceName, AccountUserBox.Text));
            if (!confirmed) return;

            // The privilege comes from the selected item's string Tag. It is null when nothing is
            // selected, when the item is not a ComboBoxItem, or when the Tag does not parse as an
            // int.
            int? priv = (AccountPrivBox.SelectedItem as ComboBoxItem)?.Tag is string s && int.TryParse(s, out var p) ? p : null;
            // An empty password is sent as null, not as an empty string. Only the username is
            // always filled in the request.
            var body = new AccountEdit(AccountUserBox.Text,
                string.IsNullOrEmpty(AccountPasswordBox.Password) ? null : AccountPasswordBox.Password,
                priv);

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.EditAccountAsync(deviceId, body);
                    // The reply's Status is compared without regard to case, so "FAILED" and
                    // "failed" both count as a rejection. Any other value, including null, is
                    // treated as success.
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // The reason falls back from Msg to MsgType to a fixed "unknown reason".
                        // The same chain is used by every write handler in this file.
                        AccountEditResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                        StatusText.Text = $"Account edit rejected by device {deviceId}.";
                        return;
                    }
                    AccountEditResultText.Text = string.Empty;
                    StatusText.Text = $"Account '{body.User}' updated on device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to update account: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            // This reload sits outside RunBusyAsync and its try block, so it runs after a success,
            // a rejection or a caught exception alike.
            await LoadAccountsAsync(deviceId);
        }

        /// <summary>
        /// Deletes the account named by the clicked button's Tag, behind a typed confirmation, then
        /// reloads the account list.
        /// </summary>
        private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
        {
            var username = (sender as Button)?.Tag as string;
            if (username is null) return;
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            // The user must type this exact phrase to confirm. For example, a blank NameBox, id 7
            // and user "admin" give "device 7 delete admin".
            var requiredText = deviceName + " delete " + username;
            var confirmed = ConfirmationDialog.AskTyped(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmAccountDeleteTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmAccountDeleteMessage"), deviceName, username),
                requiredText);
            if (!confirmed) return;

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.DeleteAccountAsync(deviceId, username);
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // Delete results go to AccountsResultText, the grid's own result area, not
                        // to the edit form's text.
                        AccountsResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                        StatusText.Text = $"Account delete rejected by device {deviceId}.";
                        return;
                    }
                    AccountsResultText.Text = string.Empty;
                    StatusText.Text = $"Account '{username}' deleted on device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    // The username is included in this message because the form may show a
                    // different account than the one being deleted.
                    StatusText.Text = "Failed to delete account '" + username + "': " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            await LoadAccountsAsync(deviceId);
        }

        /// <summary>
        /// Raised by the VLAN membership editor to fetch the device's per-port membership. The
        /// result is handed straight to the editor, and its Count is used for the status message.
        /// </summary>
        private async void VlanMembershipEditor_LoadRequested(object sender, EventArgs e)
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
                    var result = await _switchConfigClient.GetVlanMembershipAsync(deviceId);
                    VlanMembershipEditor.ShowPorts(result);
                    StatusText.Text = $"VLAN membership loaded for device {deviceId} ({result.Count} port(s)).";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to load VLAN membership: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Saves one port's membership change from the editor. The typed phrase includes the port,
        /// so confirming one port does not confirm another.
        /// </summary>
        private async void VlanMembershipEditor_SaveRequested(object sender, VlanPortUpdate update)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            // For example, a device named "core-1" and port 5 give the phrase "core-1 port 5".
            var requiredText = $"{deviceName} port {update.Port}";
            var confirmed = ConfirmationDialog.AskTyped(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmVlanMembershipTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmVlanMembershipMessage"), deviceName, update.Port),
                requiredText);
            if (!confirmed) return;

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.UpdateVlanMembershipAsync(deviceId, update);
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // Rejections and clearing go through the editor's own result area, not
                        // through a text block on this tab.
                        VlanMembershipEditor.ShowResult("Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason"));
                        StatusText.Text = $"VLAN membership save rejected by device {deviceId} for port {update.Port}.";
                        return;
                    }
                    VlanMembershipEditor.ClearResult();
                    StatusText.Text = $"VLAN membership updated for port {update.Port} on device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = $"Failed to update VLAN membership for port {update.Port}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            // The id is parsed from DeviceIdBox again here, so the reload uses whatever the box
            // holds once the save has finished. If the box is no longer numeric, the reload is
            // skipped.
            if (int.TryParse(DeviceIdBox.Text, out var reloadDeviceId))
            {
                // Unlike the other calls in this file, this reload has no try block around it, so
                // its failures are not turned into status messages here.
                await RunBusyAsync(async () =>
                {
                    var result = await _switchConfigClient.GetVlanMembershipAsync(reloadDeviceId);
                    VlanMembershipEditor.ShowPorts(result);
                });
            }
        }

        /// <summary>
        /// Loads the dynamic and static MAC entries as untyped rows, so the grids show whatever
        /// fields the device returns, along with the current aging time.
        /// </summary>
        private async void LoadMacTableButton_Click(object sender, RoutedEventArgs e)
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
                    var result = await _switchConfigClient.GetMacTableAsync(deviceId);
                    // Each JSON entry becomes a dictionary, which is then padded with the display
                    // keys so every row exposes the same set of keys.
                    MacDynamicGrid.ItemsSource = result.Dynamic.Select(ToRowDictionary).Select(EnsureDisplayKeys).ToList();
                    MacStaticGrid.ItemsSource = result.Static.Select(ToRowDictionary).Select(EnsureDisplayKeys).ToList();
                    // A missing aging time leaves the box empty, which makes a later save stop at
                    // the numeric check.
                    MacAgingTimeBox.Text = result.AgingTime?.ToString() ?? string.Empty;
                    MacTableResultText.Text = string.Empty;
                    StatusText.Text = $"MAC table loaded for device {deviceId} ({result.Dynamic.Count} dynamic, {result.Static.Count} static).";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to load MAC table: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Adds each key in MacTableDisplayKeys that the row lacks, with a null value. Keys the row
        /// already has keep their values. The same dictionary is changed in place and returned.
        /// </summary>
        private static Dictionary<string, object?> EnsureDisplayKeys(Dictionary<string, object?> row)
        {
            foreach (var key in MacTableDisplayKeys)
                if (!row.ContainsKey(key)) row[key] = null;
            return row;
        }

        /// <summary>
        /// Flattens one JSON object into a key-to-value dictionary for grid display. Anything that
        /// is not an object yields an empty row.
        /// </summary>
        private static Dictionary<string, object?> ToRowDictionary(JsonElement e)
        {
            var row = new Dictionary<string, object?>();
            if (e.ValueKind != JsonValueKind.Object) return row;
            foreach (var p in e.EnumerateObject())
            {
                // A repeated property name overwrites the earlier value. Numbers stay as their raw
                // text, so 300 becomes "300" and 1.50 keeps its trailing zero. Booleans become
                // bool values. Nested objects, arrays and JSON null fall to the raw text, so null
                // shows as the text "null".
                row[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.GetRawText(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => p.Value.GetRawText(),
                };
            }
            return row;
        }

        /// <summary>
        /// Writes the aging time typed in MacTableAgingTimeBox to the device after a plain yes/no
        /// confirmation.
        /// </summary>
        private async void SaveMacAgingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            // The aging time must parse as an int before the dialog is shown. The value is sent as
            // typed, with no range check here.
            if (!int.TryParse(MacAgingTimeBox.Text, out var agingTime))
            {
                MacTableResultText.Text = "Enter a numeric aging time first.";
                return;
            }

            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            var confirmed = ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmMacAgingTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmMacAgingMessage"), deviceName));
            if (!confirmed) return;

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.SetMacAgingAsync(deviceId, agingTime);
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        MacTableResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                        StatusText.Text = $"MAC aging save rejected by device {deviceId}.";
                        return;
                    }
                    MacTableResultText.Text = string.Empty;
                    StatusText.Text = $"MAC aging time updated for device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to update MAC aging time: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Asks the device to ping a host and summarises the counts it returns. No confirmation is
        /// asked, since nothing is written.
        /// </summary>
        private async void RunPingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            if (string.IsNullOrWhiteSpace(PingHostBox.Text))
            {
                PingResultText.Text = "Enter a host to ping first.";
                return;
            }

            // An empty or non-numeric count falls back to 4. Any value that parses, including 0 or
            // a negative number, is sent as is.
            var count = int.TryParse(PingCountBox.Text, out var p) ? p : 4;

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.PingAsync(deviceId, new PingRequest(PingHostBox.Text, count));
                    // Missing counts print as 0, and the average round-trip time is appended only
                    // when present. For example, 4 sent, 3 received, 25% loss and an average of
                    // 1.2 give "4 transmitted, 3 received, 25% loss, avg rtt 1.2ms".
                    PingResultText.Text = $"{result.Transmitted.GetValueOrDefault()} transmitted, {result.Received.GetValueOrDefault()} received, {result.LossPct.GetValueOrDefault()}% loss" +
                                          (result.RttAvg.HasValue ? $", avg rtt {result.RttAvg}ms" : string.Empty);
                    StatusText.Text = $"Ping to {PingHostBox.Text} completed for device {deviceId}.";
                }
                catch (SwitchConfigException ex)
                {
                    PingResultText.Text = "Ping failed: " + ex.Message;
                    StatusText.Text = $"Ping failed for device {deviceId}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Reads the device's DNS state and hostname into the form.
        /// </summary>
        private async void LoadDnsButton_Click(object sender, RoutedEventArgs e)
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
                    var result = await _switchConfigClient.GetDnsAsync(deviceId);
                    // Only states 0, 1 and 2 map to list entries at the same index. Any other
                    // state, such as 3, leaves the list unselected. A null hostname shows as an
                    // empty box.
                    DnsStateBox.SelectedIndex = result.State switch { 0 => 0, 1 => 1, 2 => 2, _ => -1 };
                    DnsHostnameBox.Text = result.Hostname ?? string.Empty;
                    DnsResultText.Text = string.Empty;
                    StatusText.Text = $"DNS config loaded for device {deviceId}.";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to load DNS config: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Saves the DNS state and hostname from the form after confirmation.
        /// </summary>
        private async void SaveDnsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            var confirmed = ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmDnsTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmDnsMessage"), deviceName));
            if (!confirmed) return;

            // The form is read only after the dialog closes. An unselected state or a non-numeric
            // Tag becomes null, and a blank hostname is sent as null, not as an empty string.
            int? state = (DnsStateBox.SelectedItem as ComboBoxItem)?.Tag is string s && int.TryParse(s, out var val) ? val : null;
            var update = new DnsUpdate(state, string.IsNullOrWhiteSpace(DnsHostnameBox.Text) ? null : DnsHostnameBox.Text);

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.UpdateDnsAsync(deviceId, update);
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        DnsResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                        StatusText.Text = $"DNS config save rejected by device {deviceId}.";
                        return;
                    }
                    DnsResultText.Text = string.Empty;
                    StatusText.Text = $"DNS config updated for device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = "Failed to update DNS config: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Asks the device side to resolve a hostname and shows the addresses, the primary address
        /// and the answer's source.
        /// </summary>
        private async void RunDnsResolveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            if (string.IsNullOrWhiteSpace(DnsResolveHostnameBox.Text))
            {
                DnsResolveResultText.Text = "Enter a hostname to resolve first.";
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    // The request carries the typed hostname and a fixed 5 as its second argument.
                    var result = await _switchConfigClient.ResolveDnsAsync(deviceId, new SwitchDnsResolveRequest(DnsResolveHostnameBox.Text, 5));
                    var summary = result.Ok == true
                        ? $"Resolved: {string.Join(", ", result.Ips)} (primary {result.PrimaryIp}, via {result.Source})"
                        : "Resolution failed for " + DnsResolveHostnameBox.Text + ".";

                    // A successful lookup whose address is unroutable gets a warning placed before
                    // the summary. The source "server", in any case, is shown as the FenvoRix
                    // server; a null source is shown as the device.
                    DnsResolveResultText.Text = result.Ok == true && result.Unroutable
                        ? $"DNS answered, but the address cannot be reached.{Environment.NewLine}" +
                          $"{result.UnroutableReason}{Environment.NewLine}" +
                          $"(This lookup ran on the {(string.Equals(result.Source, "server", StringComparison.OrdinalIgnoreCase) ? "FenvoRix server" : result.Source ?? "device")}, " +
                          $"so check that machine's DNS/hosts first.){Environment.NewLine}" + summary
                        : summary;
                    StatusText.Text = $"DNS resolve test completed for device {deviceId}.";
                }
                catch (SwitchConfigException ex)
                {
                    DnsResolveResultText.Text = "DNS resolve failed: " + ex.Message;
                    StatusText.Text = $"DNS resolve failed for device {deviceId}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Asks the device to fetch a target URL through the given proxy and shows the outcome.
        /// </summary>
        private async void RunProxyTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            if (string.IsNullOrWhiteSpace(ProxyHostBox.Text))
            {
                ProxyTestResultText.Text = "Enter a proxy host first.";
                return;
            }

            // A non-numeric port falls back to 8080. A blank target URL falls back to
            // ServerEndpoint.BaseUrl.
            var proxyPort = int.TryParse(ProxyPortBox.Text, out var p) ? p : 8080;
            var targetUrl = string.IsNullOrWhiteSpace(ProxyTargetUrlBox.Text) ? ServerEndpoint.BaseUrl : ProxyTargetUrlBox.Text;

            await RunBusyAsync(async () =>
            {
                try
                {
                    // The request passes the target, host, port and a fixed 5, in that order.
                    var result = await _switchConfigClient.ProxyTestAsync(deviceId, new SwitchProxyTestRequest(targetUrl, ProxyHostBox.Text, proxyPort, 5));
                    // The device's own Message takes priority. Only without one is the text chosen
                    // from Ok, where null counts as failed.
                    ProxyTestResultText.Text = result.Message ?? (result.Ok == true ? "Proxy test succeeded." : "Proxy test failed.");
                    StatusText.Text = $"Proxy test completed for device {deviceId}.";
                }
                catch (SwitchConfigException ex)
                {
                    ProxyTestResultText.Text = "Proxy test failed: " + ex.Message;
                    StatusText.Text = $"Proxy test failed for device {deviceId}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Asks the device to save its running configuration to flash, behind a typed confirmation.
        /// For example, id 3 with a blank name needs "device 3 save to flash".
        /// </summary>
        private async void SaveConfigToFlashButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            var deviceName = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            var requiredText = deviceName + " save to flash";
            var confirmed = ConfirmationDialog.AskTyped(Window.GetWindow(this),
                _locale.Get("switchConfigTab.confirmSaveConfigTitle"),
                string.Format(_locale.Get("switchConfigTab.confirmSaveConfigMessage"), deviceName),
                requiredText);
            if (!confirmed) return;

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.SaveConfigAsync(deviceId);
                    if (result.SavedToFlash == false)
                    {
                        SaveConfigResultText.Text = "Device rejected the save to flash.";
                        StatusText.Text = $"Save to flash rejected by device {deviceId}.";
                        return;
                    }
                    // SaveNote, when present, is appended to the success text. A SavedToFlash of
                    // false is reported above; any other returned result counts as saved.
                    SaveConfigResultText.Text = result.SaveNote != null ? "Saved to flash. " + result.SaveNote : "Config saved to flash.";
                    StatusText.Text = $"Config saved to flash for device {deviceId} at {DateTime.Now:t}.";
                }
                catch (SwitchConfigException ex)
                {
                    SaveConfigResultText.Text = "Save to flash failed: " + ex.Message;
                    StatusText.Text = $"Save to flash failed for device {deviceId}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Button entry point: validates the device id, then delegates to LoadConfigVersionsAsync.
        /// </summary>
        private async void LoadConfigVersionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }
            await LoadConfigVersionsAsync(deviceId);
        }

        /// <summary>
        /// Shared loader that fills ConfigVersionsGrid with the device's stored versions and puts
        /// the count in the status bar.
        /// </summary>
        private async Task LoadConfigVersionsAsync(int deviceId)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    var versions = await _switchConfigClient.GetConfigVersionsAsync(deviceId);
                    ConfigVersionsGrid.ItemsSource = versions;
                    ConfigVersionsResultText.Text = string.Empty;
                    StatusText.Text = $"Config versions loaded for device {deviceId} ({versions.Count} version(s)).";
                }
                catch (SwitchConfigException ex)
                {
                    // On failure the grid is emptied, so versions of an earlier device or an
                    // earlier load are not left on screen. This path reports only in
                    // ConfigVersionsResultText and leaves StatusText unchanged.
                    ConfigVersionsGrid.ItemsSource = null;
                    ConfigVersionsResultText.Text = "Failed to load config versions: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    // When the service cannot be reached, the grid is cleared too, and the offline
                    // message goes to the status bar.
                    ConfigVersionsGrid.ItemsSource = null;
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }
    }
}

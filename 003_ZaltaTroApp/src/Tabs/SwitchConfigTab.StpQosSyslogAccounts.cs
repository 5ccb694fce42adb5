/*
 * Handles the switch tab's sections for per-port spanning tree (STP), QoS (global, per port and
 * rate limits), syslog and device accounts. Each save handler runs the same steps: it parses the
 * device id from DeviceIdBox, asks for confirmation, builds an update record from the form
 * controls, and sends it through _switchConfigClient inside RunBusyAsync. Outcomes go to
 * StatusText and to the section's own result text. A reply whose Status is "failed" counts as a
 * rejection by the device, and SwitchConfigException and HttpRequestException are caught and
 * reported. Edit buttons copy a grid row into a form that the matching save handler then reads,
 * and several saves reload their grid afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl
{
    /// <summary>
    /// Fills the STP edit form from one grid row. The clicked button's Tag must be an int port
    /// number, and the row is found by that number in the grid's current ItemsSource. If the grid
    /// was never loaded, or the port is not in it, the handler returns without changing the form.
    /// </summary>
    private void EditStpPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not int port)
        {
            return;
        }
        // If ItemsSource is not an IEnumerable<StpPortResult>, the 'as' cast gives null and the
        // null-conditional gives null. If several rows share the port, the first one wins.
        var row = (StpPortsGrid.ItemsSource as IEnumerable<StpPortResult>)?.FirstOrDefault(p => p.Port == port);
        if (row is null)
        {
            return;
        }

        StpPortNumberBox.Text = port.ToString();
        // A null AdminEdge shows as unchecked, so saving unchanged sends false rather than null.
        StpAdminEdgeBox.IsChecked = row.AdminEdge ?? false;
        // Values 0 to 2 become combo indexes directly, and anything else, including null, becomes
        // -1, which leaves no item selected. Loading relies on item position equalling the value,
        // while saving reads the item's Tag, so the two must match.
        StpP2pAdminLinkBox.SelectedIndex = row.P2pAdminLink switch
        {
            0 => 0,
            1 => 1,
            2 => 2,
            _ => -1,
        };
        // Clears a rejection message left over from an earlier save, which may have been for a
        // different port.
        StpPortResultText.Text = string.Empty;
    }

    /// <summary>
    /// Saves the STP form for the port in StpPortNumberBox, which is normally filled by
    /// EditStpPortButton_Click. The STP grid is reloaded afterwards whatever the outcome.
    /// </summary>
    private async void SaveStpPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        if (!int.TryParse(StpPortNumberBox.Text, out var port))
        {
            StatusText.Text = "Select a port to edit first.";
            return;
        }
        // Falls back to a generic label when the name is blank. For example, id 7 with an empty
        // name gives "device 7".
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        var summary = $"{deviceLabel} port {port}";
        // The summary, for example "device 7 port 3", is the last argument to AskTyped. If the
        // dialog returns false, nothing is sent.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmStpPortTitle"), string.Format(_locale.Get("switchConfigTab.confirmStpPortMessage"), deviceLabel, port), summary))
        {
            return;
        }

        // Parses the selected item's string Tag. No selection, a non-string Tag or a non-numeric
        // Tag all give null instead of an error.
        int? p2pAdminLink = (StpP2pAdminLinkBox.SelectedItem as ComboBoxItem)?.Tag is string tag && int.TryParse(tag, out var v) ? v : null;
        var update = new StpPortUpdate(port, StpAdminEdgeBox.IsChecked, p2pAdminLink);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateStpPortAsync(deviceId, update);
                // The device can reject a change inside a normal reply, so the Status string is
                // compared without regard to case. The message shown prefers Msg, then MsgType,
                // then a fixed text.
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    StpPortResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"STP port save rejected by device {deviceId} for port {port}.";
                    return;
                }
                StpPortResultText.Text = string.Empty;
                StatusText.Text = $"STP settings updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update STP for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // Runs after RunBusyAsync returns, so the reload happens after successes, rejections and
        // caught exceptions alike.
        await LoadStpAsync(deviceId);
    }

    /// <summary>
    /// Checks the device id and hands off to LoadQosAsync, which the per-port and rate saves also
    /// call.
    /// </summary>
    private async void LoadQosButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        await LoadQosAsync(deviceId);
    }

    /// <summary>
    /// Reads global QoS and per-port data for one device, fills the mode and type combos, and binds
    /// the grid to rows that merge each port's settings with its rate limits.
    /// </summary>
    private async Task LoadQosAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.GetQosAsync(deviceId);
                // Uses the same value-to-index mapping as STP: 0 to 2 select that item, and any
                // other value clears the selection.
                QosModeBox.SelectedIndex = result.Mode switch
                {
                    0 => 0,
                    1 => 1,
                    2 => 2,
                    _ => -1,
                };
                // Type has only two accepted values, so 2 or higher gives -1 here.
                QosTypeBox.SelectedIndex = result.Type switch
                {
                    0 => 0,
                    1 => 1,
                    _ => -1,
                };
                // Each entry in Ports becomes one row, in the same order. A port with no matching
                // rate entry gets null rate fields, and rate entries whose port is not in Ports
                // are dropped.
                var rows = result.Ports.Select(p =>
                {
                    // Rate limits come back in their own list, matched to the port by number.
                    var rate = result.Rate.FirstOrDefault(r => r.Port == p.Port);
                    return new QosPortRow(
                        Port: p.Port,
                        Cos: p.Cos,
                        State: p.State,
                        RemarkCos: p.RemarkCos,
                        RemarkDscp: p.RemarkDscp,
                        IngressEnable: rate?.IngressEnable,
                        IngressRate: rate?.IngressRate,
                        EgressEnable: rate?.EgressEnable,
                        EgressRate: rate?.EgressRate);
                }).ToList();
                // ToList fixes the rows in a List<QosPortRow>, which EditQosPortButton_Click can
                // cast to IEnumerable<QosPortRow> when it looks up a port.
                QosPortsGrid.ItemsSource = rows;
                QosResultText.Text = string.Empty;
                // The count is the number of merged rows. For example, three ports give "(3
                // port(s))".
                StatusText.Text = $"QoS settings loaded for device {deviceId} ({rows.Count} port(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load QoS settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Saves only the global QoS mode and type. The device label serves as both the message
    /// argument and the AskTyped summary. Unlike the per-port saves, this handler does not reload
    /// the grid afterwards.
    /// </summary>
    private async void SaveQosButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmQosTitle"), string.Format(_locale.Get("switchConfigTab.confirmQosMessage"), deviceLabel), deviceLabel))
        {
            return;
        }

        // An unselected combo gives null for mode or type, and the record carries that null
        // through unchanged.
        int? mode = (QosModeBox.SelectedItem as ComboBoxItem)?.Tag is string modeTag && int.TryParse(modeTag, out var m) ? m : null;
        int? type = (QosTypeBox.SelectedItem as ComboBoxItem)?.Tag is string typeTag && int.TryParse(typeTag, out var t) ? t : null;
        var update = new QosGlobalUpdate(mode, type);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateQosAsync(deviceId, update);
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    QosResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"QoS save rejected by device {deviceId}.";
                    return;
                }
                QosResultText.Text = string.Empty;
                StatusText.Text = $"QoS settings updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to update QoS settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fills both the per-port QoS form and the rate-limit form from one row. Both forms then save
    /// against the port held in QosPortNumberBox.
    /// </summary>
    private void EditQosPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not int port)
        {
            return;
        }
        var row = (QosPortsGrid.ItemsSource as IEnumerable<QosPortRow>)?.FirstOrDefault(p => p.Port == port);
        if (row is null)
        {
            return;
        }

        QosPortNumberBox.Text = port.ToString();
        // A null CoS shows as an empty box, and SaveQosPortButton_Click turns an empty box back
        // into null.
        QosCosBox.Text = row.Cos?.ToString() ?? string.Empty;
        QosStateBox.IsChecked = row.State ?? false;
        QosRemarkCosBox.IsChecked = row.RemarkCos ?? false;
        QosRemarkDscpBox.IsChecked = row.RemarkDscp ?? false;

        // Pre-populate the rate-limit fields from this row's ingress/egress values.
        QosIngressEnableBox.IsChecked = row.IngressEnable ?? false;
        // Rates are shown as plain integers. A null rate gives an empty box, which the rate save
        // then sends as null.
        QosIngressRateBox.Text = row.IngressRate?.ToString() ?? string.Empty;
        QosEgressEnableBox.IsChecked = row.EgressEnable ?? false;
        QosEgressRateBox.Text = row.EgressRate?.ToString() ?? string.Empty;

        // Clears the result texts of both forms, because they now refer to the newly selected
        // port.
        QosPortResultText.Text = string.Empty;
        QosRateResultText.Text = string.Empty;
    }

    /// <summary>
    /// Saves CoS, state and remark flags for the selected port, then reloads QoS. The reload
    /// refreshes both the settings and the rate columns, since one grid shows both.
    /// </summary>
    private async void SaveQosPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        if (!int.TryParse(QosPortNumberBox.Text, out var port))
        {
            StatusText.Text = "Select a port to edit first.";
            return;
        }
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        var summary = $"{deviceLabel} port {port}";
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmQosPortTitle"), string.Format(_locale.Get("switchConfigTab.confirmQosPortMessage"), deviceLabel, port), summary))
        {
            return;
        }

        // Any text that does not parse as an int becomes null. For example, "5" gives 5, while ""
        // or "abc" gives null.
        int? cos = int.TryParse(QosCosBox.Text, out var c) ? c : null;
        // IsChecked values pass through as bool?, so an unset three-state box sends null.
        var update = new QosPortUpdate(port, cos, QosStateBox.IsChecked, QosRemarkCosBox.IsChecked, QosRemarkDscpBox.IsChecked);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateQosPortAsync(deviceId, update);
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    QosPortResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"QoS port save rejected by device {deviceId} for port {port}.";
                    return;
                }
                QosPortResultText.Text = string.Empty;
                StatusText.Text = $"QoS updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update QoS for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The reload runs even after a rejection or a caught exception, so the grid shows what the
        // device reports.
        await LoadQosAsync(deviceId);
    }

    /// <summary>
    /// Saves the ingress and egress limits for the port in QosPortNumberBox. It uses the same
    /// confirmation pattern and reload as the per-port save, but sends a QosRateUpdate instead.
    /// </summary>
    private async void SaveQosRateButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        if (!int.TryParse(QosPortNumberBox.Text, out var port))
        {
            StatusText.Text = "Select a port to edit first.";
            return;
        }
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        var summary = $"{deviceLabel} port {port}";
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmQosRateTitle"), string.Format(_locale.Get("switchConfigTab.confirmQosRateMessage"), deviceLabel, port), summary))
        {
            return;
        }

        bool? ingressEnable = QosIngressEnableBox.IsChecked;
        // An empty or non-numeric rate becomes null, and "1000" becomes 1000. The enable flags are
        // sent as they are, whatever the rate box holds.
        int? ingressRate = int.TryParse(QosIngressRateBox.Text, out var ir) ? ir : null;
        bool? egressEnable = QosEgressEnableBox.IsChecked;
        int? egressRate = int.TryParse(QosEgressRateBox.Text, out var er) ? er : null;
        var update = new QosRateUpdate(port, ingressEnable, ingressRate, egressEnable, egressRate);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateQosRateAsync(deviceId, update);
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    QosRateResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"QoS rate save rejected by device {deviceId} for port {port}.";
                    return;
                }
                QosRateResultText.Text = string.Empty;
                StatusText.Text = $"QoS rate limits updated for port {port} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update QoS rate limits for port {port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        await LoadQosAsync(deviceId);
    }

    /// <summary>
    /// Loads syslog settings directly rather than through a separate load method, since no save
    /// handler in this section reloads afterwards.
    /// </summary>
    private async void LoadSyslogButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _switchConfigClient.GetSyslogAsync(deviceId);
                // Null states show as unchecked, so a later save sends false for them.
                SyslogLogStateBox.IsChecked = result.LogState ?? false;
                SyslogConsoleStateBox.IsChecked = result.ConsoleState ?? false;
                // The severity value is used directly as the combo index, and null gives -1,
                // meaning no selection. SaveSyslogButton_Click reads each item's Tag, so item
                // position must equal the severity value.
                SyslogConsoleSevBox.SelectedIndex = result.ConsoleSev ?? -1;
                SyslogRamStateBox.IsChecked = result.RamState ?? false;
                SyslogRamSevBox.SelectedIndex = result.RamSev ?? -1;
                SyslogFileStateBox.IsChecked = result.FileState ?? false;
                SyslogFileSevBox.SelectedIndex = result.FileSev ?? -1;
                SyslogResultText.Text = string.Empty;
                StatusText.Text = $"Syslog settings loaded for device {deviceId}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load syslog settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Saves syslog with a plain Ask confirmation rather than AskTyped, and does not reload
    /// afterwards.
    /// </summary>
    private async void SaveSyslogButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmSyslogTitle"), string.Format(_locale.Get("switchConfigTab.confirmSyslogMessage"), deviceLabel)))
        {
            return;
        }

        // Each state is read as bool?, so a three-state checkbox left indeterminate sends null.
        bool? logState = SyslogLogStateBox.IsChecked;
        bool? consoleState = SyslogConsoleStateBox.IsChecked;
        bool? ramState = SyslogRamStateBox.IsChecked;
        bool? fileState = SyslogFileStateBox.IsChecked;
        // Each severity comes from the selected item's Tag, and a missing or non-numeric Tag sends
        // null for that target.
        int? consoleSev = (SyslogConsoleSevBox.SelectedItem as ComboBoxItem)?.Tag is string ct && int.TryParse(ct, out var cs) ? cs : null;
        int? ramSev = (SyslogRamSevBox.SelectedItem as ComboBoxItem)?.Tag is string rt && int.TryParse(rt, out var rs) ? rs : null;
        int? fileSev = (SyslogFileSevBox.SelectedItem as ComboBoxItem)?.Tag is string ft && int.TryParse(ft, out var fs) ? fs : null;
        var update = new SyslogUpdate(logState, consoleState, ramState, fileState, consoleSev, ramSev, fileSev);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateSyslogAsync(deviceId, update);
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    SyslogResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"Syslog save rejected by device {deviceId}.";
                    return;
                }
                SyslogResultText.Text = string.Empty;
                StatusText.Text = $"Syslog settings updated for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to update syslog settings: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Checks the device id and hands off to LoadAccountsAsync, which AddAccountButton_Click also
    /// calls after adding.
    /// </summary>
    private async void LoadAccountsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        await LoadAccountsAsync(deviceId);
    }

    private async Task LoadAccountsAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var accounts = await _switchConfigClient.GetAccountsAsync(deviceId);
                // The returned collection is bound to the grid as is, and its Count goes into the
                // status message.
                AccountsGrid.ItemsSource = accounts;
                AccountsResultText.Text = string.Empty;
                StatusText.Text = $"Accounts loaded for device {deviceId} ({accounts.Count} account(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to load accounts: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Adds a device account after three checks in order: device id, then username and password,
    /// then privilege level. Failures of the last two checks are reported in AccountEditResultText
    /// rather than StatusText.
    /// </summary>
    private async void AddAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        // A username of only whitespace is refused, but the password is only checked for being
        // empty, so a password of spaces passes.
        if (string.IsNullOrWhiteSpace(AccountUserBox.Text) || string.IsNullOrEmpty(AccountPasswordBox.Password))
        {
            AccountEditResultText.Text = "Enter a username and password first.";
            return;
        }
        // With nothing selected, or a tag that is not numeric, the account is not created.
        if ((AccountPrivBox.SelectedItem as ComboBoxItem)?.Tag is not string tag || !int.TryParse(tag, out var priv))
        {
            AccountEditResultText.Text = "Select a privilege level first.";
            return;
        }
        // The confirmation message shows the username as typed.
        var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmAccountAddTitle"), string.Format(_locale.Get("switchConfigTab.confirmAccountAddMessage"), deviceLabel, AccountUserBox.Text)))
        {
            return;
        }

        // The username is sent without trimming, and the password is read from the PasswordBox's
        // Password property.
        var body = new AccountAdd(AccountUserBox.Text, AccountPasswordBox.Password, priv);
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.AddAccountAsync(deviceId, body);
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    AccountEditResultText.Text = "Device rejected the change: " + (result.Msg ?? result.MsgType ?? "unknown reason");
                    StatusText.Text = $"Account add rejected by device {deviceId}.";
                    return;
                }
                AccountEditResultText.Text = string.Empty;
                // The status message shows the username taken from the sent record.
                StatusText.Text = $"Account '{body.User}' added on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = "Failed to add account: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // Reloads the account list after every attempt, so the grid shows what the device returned
        // whether or not the add succeeded.
        await LoadAccountsAsync(deviceId);
    }
}

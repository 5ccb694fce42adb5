/*
 * Drives the config-template and device-group editors of the AP config tab, and polls one sub-AP
 * command until it finishes. The template form is filled from a template and read back into a
 * ConfigTemplateCreate. Blank inputs either fall back to the same defaults the loader shows or
 * become null. Save, delete and apply each ask for confirmation, then run their client call inside
 * RunBusyAsync and report ConfigTemplateException and HttpRequestException as text. The
 * device-group handlers share _selectedDeviceGroup: grid selection sets it, and delete, add-member
 * and remove-member read it. After a member change only that group is re-fetched, and it is
 * re-rendered only if it is still the selected one.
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
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab
{
    // Populate the Templates-refactor "Full configuration template" form from a selected template.
    private void LoadConfigTemplateIntoUi(ConfigTemplate t)
    {
        // Model, device type, port, username, password and auto-apply are copied without a null
        // fallback; the fields after them fall back to a default when the template value is null.
        CtModelBox.Text = t.Model;
        CtDeviceTypeBox.Text = t.DeviceType;
        CtVendorText.Text = t.Vendor ?? string.Empty;
        CtDefaultPortBox.Text = t.DefaultPort.ToString();
        // Combo boxes are set through their item tags, the same key that SelectedTag reads back
        // when saving.
        SelectByTag(CtLoginProtocolBox, t.LoginProtocol);
        CtDefaultUsernameBox.Text = t.DefaultUsername;
        CtDefaultPasswordBox.Password = t.DefaultPassword;
        CtAutoApplyCheck.IsChecked = t.AutoApply;
        // Treat a missing capability list as "no capabilities".
        var caps = t.ConfigCapabilities ?? Array.Empty<string>();
        // These three capability names must match the strings the save handler adds, or a saved
        // capability would not re-check its box.
        CtCapVlanCheck.IsChecked = caps.Contains("vlan");
        CtCapPoeCheck.IsChecked = caps.Contains("poe");
        CtCapLldpCheck.IsChecked = caps.Contains("lldp");
        CtNotesBox.Text = t.Notes ?? string.Empty;
        Ct2gSsidBox.Text = t.Wifi2gSsid ?? string.Empty;
        Ct2gPasswordBox.Password = t.Wifi2gPassword ?? string.Empty;
        // The display defaults here match the save handler's blank-input fallbacks. A template
        // stored with a null channel shows "auto", and saving it unchanged stores "auto" rather
        // than null.
        Ct2gChannelBox.Text = t.Wifi2gChannel ?? "auto";
        SelectByTag(Ct2gEncryptionBox, t.Wifi2gEncryption ?? "psk2");
        SelectByTag(Ct2gHiddenBox, t.Wifi2gHidden ?? "0");
        Ct2gBandwidthBox.Text = t.Wifi2gBandwidth ?? "40";
        Ct2gRadioBox.Text = t.Wifi2gRadio ?? "1";
        Ct2gTxPowerBox.Text = t.Wifi2gTxPower ?? "100";
        Ct2gBeaconBox.Text = t.Wifi2gBeacon ?? "100";
        // Max-clients has no default: null shows as empty, and empty is saved as null, so an unset
        // value stays unset.
        Ct2gMaxClientsBox.Text = t.Wifi2gMaxClients ?? string.Empty;
        Ct5gSsidBox.Text = t.Wifi5gSsid ?? string.Empty;
        Ct5gPasswordBox.Password = t.Wifi5gPassword ?? string.Empty;
        Ct5gChannelBox.Text = t.Wifi5gChannel ?? "auto";
        SelectByTag(Ct5gEncryptionBox, t.Wifi5gEncryption ?? "psk2");
        SelectByTag(Ct5gHiddenBox, t.Wifi5gHidden ?? "0");
        // The 5 GHz bandwidth default is 80, while 2.4 GHz uses 40; the save handler uses the same
        // pair.
        Ct5gBandwidthBox.Text = t.Wifi5gBandwidth ?? "80";
        Ct5gRadioBox.Text = t.Wifi5gRadio ?? "1";
        Ct5gTxPowerBox.Text = t.Wifi5gTxPower ?? "100";
        Ct5gBeaconBox.Text = t.Wifi5gBeacon ?? "100";
        Ct5gMaxClientsBox.Text = t.Wifi5gMaxClients ?? string.Empty;
        // Only the exact string "1" checks the box. Null or any other value leaves it unchecked,
        // and saving then writes "0".
        CtTimeRebootEnabledCheck.IsChecked = t.TimeRebootEnabled == "1";
        CtTimeRebootCronBox.Text = t.TimeRebootCron ?? string.Empty;
        CtDevicePasswordBox.Password = t.DevicePassword ?? string.Empty;
    }

    /// <summary>
    /// Create and update share one request type. isUpdate only comes from whether a template is
    /// selected, and it changes only the dialog and status wording; CreateOrUpdateAsync receives
    /// the same shape either way.
    /// </summary>
    private async void SaveConfigTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming first means a whitespace-only model is rejected like an empty one and never
        // reaches the request.
        var model = CtModelBox.Text.Trim();
        if (string.IsNullOrEmpty(model))
        {
            StatusText.Text = "Enter a device model.";
            return;
        }
        var deviceType = CtDeviceTypeBox.Text.Trim();
        if (string.IsNullOrEmpty(deviceType))
        {
            StatusText.Text = "Enter a device type.";
            return;
        }
        // The trimmed text must parse as an int: " 443 " gives 443, while "443a" or an empty box
        // stops the save with a message.
        if (!int.TryParse(CtDefaultPortBox.Text.Trim(), out var port))
        {
            StatusText.Text = "Default port must be a number.";
            return;
        }
        // Capabilities are added in a fixed vlan, poe, lldp order whatever order the boxes were
        // ticked. With none ticked, an empty list is sent rather than null.
        var caps = new System.Collections.Generic.List<string>();
        if (CtCapVlanCheck.IsChecked == true) caps.Add("vlan");
        if (CtCapPoeCheck.IsChecked == true) caps.Add("poe");
        if (CtCapLldpCheck.IsChecked == true) caps.Add("lldp");
        var isUpdate = _selectedConfigTemplate is not null;
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                isUpdate ? _locale.Get("apConfigTab.configTemplates.confirmUpdateTitle") : _locale.Get("apConfigTab.configTemplates.confirmCreateTitle"),
                isUpdate ? string.Format(_locale.Get("apConfigTab.configTemplates.confirmUpdateMessage"), model) : string.Format(_locale.Get("apConfigTab.configTemplates.confirmCreateMessage"), model)))
        {
            return;
        }
        // Text fields are trimmed, and blank ones take a default (for example a 2.4 GHz bandwidth
        // of "  " becomes "40") or null when they have none. Password boxes are tested with
        // IsNullOrEmpty and are not trimmed, so a space-only password is sent exactly as typed.
        var request = new ConfigTemplateCreate(
            Model: model,
            DeviceType: deviceType,
            DefaultPort: port,
            DefaultUsername: string.IsNullOrWhiteSpace(CtDefaultUsernameBox.Text) ? "admin" : CtDefaultUsernameBox.Text.Trim(),
            DefaultPassword: CtDefaultPasswordBox.Password,
            LoginProtocol: SelectedTag(CtLoginProtocolBox) ?? "http",
            ConfigCapabilities: caps,
            Notes: string.IsNullOrWhiteSpace(CtNotesBox.Text) ? null : CtNotesBox.Text.Trim(),
            AutoApply: CtAutoApplyCheck.IsChecked == true,
            Wifi2gSsid: string.IsNullOrWhiteSpace(Ct2gSsidBox.Text) ? null : Ct2gSsidBox.Text.Trim(),
            Wifi2gPassword: string.IsNullOrEmpty(Ct2gPasswordBox.Password) ? null : Ct2gPasswordBox.Password,
            Wifi2gChannel: string.IsNullOrWhiteSpace(Ct2gChannelBox.Text) ? "auto" : Ct2gChannelBox.Text.Trim(),
            Wifi2gEncryption: SelectedTag(Ct2gEncryptionBox) ?? "psk2",
            Wifi2gHidden: SelectedTag(Ct2gHiddenBox) ?? "0",
            Wifi2gBandwidth: string.IsNullOrWhiteSpace(Ct2gBandwidthBox.Text) ? "40" : Ct2gBandwidthBox.Text.Trim(),
            Wifi2gRadio: string.IsNullOrWhiteSpace(Ct2gRadioBox.Text) ? "1" : Ct2gRadioBox.Text.Trim(),
            Wifi5gSsid: string.IsNullOrWhiteSpace(Ct5gSsidBox.Text) ? null : Ct5gSsidBox.Text.Trim(),
            Wifi5gPassword: string.IsNullOrEmpty(Ct5gPasswordBox.Password) ? null : Ct5gPasswordBox.Password,
            Wifi5gChannel: string.IsNullOrWhiteSpace(Ct5gChannelBox.Text) ? "auto" : Ct5gChannelBox.Text.Trim(),
            Wifi5gEncryption: SelectedTag(Ct5gEncryptionBox) ?? "psk2",
            Wifi5gHidden: SelectedTag(Ct5gHiddenBox) ?? "0",
            Wifi5gBandwidth: string.IsNullOrWhiteSpace(Ct5gBandwidthBox.Text) ? "80" : Ct5gBandwidthBox.Text.Trim(),
            Wifi5gRadio: string.IsNullOrWhiteSpace(Ct5gRadioBox.Text) ? "1" : Ct5gRadioBox.Text.Trim(),
            Wifi2gTxPower: string.IsNullOrWhiteSpace(Ct2gTxPowerBox.Text) ? "100" : Ct2gTxPowerBox.Text.Trim(),
            Wifi5gTxPower: string.IsNullOrWhiteSpace(Ct5gTxPowerBox.Text) ? "100" : Ct5gTxPowerBox.Text.Trim(),
            Wifi2gBeacon: string.IsNullOrWhiteSpace(Ct2gBeaconBox.Text) ? "100" : Ct2gBeaconBox.Text.Trim(),
            Wifi5gBeacon: string.IsNullOrWhiteSpace(Ct5gBeaconBox.Text) ? "100" : Ct5gBeaconBox.Text.Trim(),
            Wifi2gMaxClients: string.IsNullOrWhiteSpace(Ct2gMaxClientsBox.Text) ? null : Ct2gMaxClientsBox.Text.Trim(),
            Wifi5gMaxClients: string.IsNullOrWhiteSpace(Ct5gMaxClientsBox.Text) ? null : Ct5gMaxClientsBox.Text.Trim(),
            TimeRebootEnabled: CtTimeRebootEnabledCheck.IsChecked == true ? "1" : "0",
            TimeRebootCron: string.IsNullOrWhiteSpace(CtTimeRebootCronBox.Text) ? null : CtTimeRebootCronBox.Text.Trim(),
            DevicePassword: string.IsNullOrEmpty(CtDevicePasswordBox.Password) ? null : CtDevicePasswordBox.Password);

        // The save call and the reload share one try, so a network failure during the reload
        // reports the offline message even though the save already succeeded.
        await RunBusyAsync(async () =>
        {
            try
            {
                // The status line names the model returned by the server, not the text in the
                // form.
                var result = await _configTemplateClient.CreateOrUpdateAsync(request);
                StatusText.Text = isUpdate
                    ? $"Updated config template \"{result.Model}\" at {DateTime.Now:t}."
                    : $"Created config template \"{result.Model}\" at {DateTime.Now:t}.";
                // The list is reloaded so the created or updated template appears with the
                // server's stored values.
                await ReloadConfigTemplatesAsync();
            }
            catch (ConfigTemplateException ex)
            {
                StatusText.Text = $"Failed to save config template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Deletes the selected template by its model name after a typed confirmation.
    /// </summary>
    private async void DeleteConfigTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfigTemplate is null)
        {
            StatusText.Text = "Select a config template from the list first.";
            return;
        }
        // The selection is captured before the dialog and awaits, so the model deleted and
        // reported stays the same even if _selectedConfigTemplate changes meanwhile.
        var template = _selectedConfigTemplate;
        // The template's model is passed as the text the typed confirmation expects.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("apConfigTab.configTemplates.confirmDeleteTitle"),
                string.Format(_locale.Get("apConfigTab.configTemplates.confirmDeleteMessage"), template.Model), template.Model))
        {
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                await _configTemplateClient.DeleteAsync(template.Model);
                StatusText.Text = $"Deleted config template \"{template.Model}\" at {DateTime.Now:t}.";
                // The New button handler is reused with the original sender and args to reset the
                // editor, and this happens before the list reload.
                NewConfigTemplateButton_Click(sender, e);
                await ReloadConfigTemplatesAsync();
            }
            catch (ConfigTemplateException ex)
            {
                StatusText.Text = $"Failed to delete config template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Applies the selected template to the devices chosen in the apply list and shows a per-device
    /// report.
    /// </summary>
    private async void ApplyConfigTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfigTemplate is null)
        {
            StatusText.Text = "Select a config template from the list first.";
            return;
        }
        // The selection is copied into a list before any dialog or await. The Cast requires every
        // selected item to be a FleetDevice.
        var selectedDevices = ConfigTemplateApplyDevicesListBox.SelectedItems.Cast<FleetDevice>().ToList();
        if (selectedDevices.Count == 0)
        {
            StatusText.Text = "Select at least one target device.";
            return;
        }
        var template = _selectedConfigTemplate;
        var count = selectedDevices.Count;
        // The expected typed text is the device count, so applying to 3 devices means typing "3".
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("apConfigTab.configTemplates.confirmApplyTitle"),
                string.Format(_locale.Get("apConfigTab.configTemplates.confirmApplyMessage"), template.Model, count), count.ToString()))
        {
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                // The server is addressed by template model plus the Ids of the chosen devices,
                // not their names or MACs.
                var response = await _configTemplateClient.ApplyAsync(
                    template.Model,
                    selectedDevices.Select(d => d.Id).ToList());
                // A summary line followed by one line per device outcome.
                var lines = new System.Collections.Generic.List<string>
                {
                    $"Applied \"{response.Template}\" to {response.Total} device(s) at {DateTime.Now:t}: {response.Ok} ok, {response.Failed} failed.",
                };
                // Each result becomes an indented line with the status upper-cased. For example,
                // status "failed", name "ap1", id 7 and detail "timeout" give "  FAILED ap1 (id=7)
                // -- timeout"; an empty detail drops the " -- " part.
                lines.AddRange(response.Results.Select(r =>
                    $"  {r.Status.ToUpperInvariant()} {r.Name} (id={r.DeviceId})" + (string.IsNullOrEmpty(r.Detail) ? "" : $" -- {r.Detail}")));
                // Apply outcomes and errors go to the apply result box. Only the success summary
                // also goes to StatusText, unlike save and delete, which report only there.
                ConfigTemplateApplyResultText.Text = string.Join("\n", lines);
                StatusText.Text = $"Config template apply finished: {response.Ok}/{response.Total} ok.";
            }
            catch (ConfigTemplateException ex)
            {
                ConfigTemplateApplyResultText.Text = $"Failed to apply config template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                ConfigTemplateApplyResultText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The == true comparison means any result other than true collapses all five group-editing
    /// buttons.
    /// </summary>
    private void ApplyDeviceGroupsWriteVisibility()
    {
        var visibility = _apiClient.IsSystemRootClaim() == true ? Visibility.Visible : Visibility.Collapsed;
        NewDeviceGroupButton.Visibility = visibility;
        SaveDeviceGroupButton.Visibility = visibility;
        DeleteDeviceGroupButton.Visibility = visibility;
        AddDeviceGroupMemberFromListButton.Visibility = visibility;
        AddDeviceGroupMemberManualButton.Visibility = visibility;
    }

    private async void LoadDeviceGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadDeviceGroupsAsync();
    }

    /// <summary>
    /// The device-group list is not wrapped in RunBusyAsync. The grid and count are set before the
    /// picker lists are fetched, so a failed template listing still leaves the groups shown.
    /// </summary>
    private async System.Threading.Tasks.Task LoadDeviceGroupsAsync()
    {
        try
        {
            _deviceGroups = await _deviceGroupsClient.ListGroupsAsync();
            DeviceGroupsGrid.ItemsSource = _deviceGroups;
            DeviceGroupResultText.Text = $"Loaded {_deviceGroups.Count} device group(s) at {DateTime.Now:t}.";
            // Picker lists for the editor / add-member combos -- templates from the Wi-Fi template
            // client, devices from the already-loaded fleet snapshot.
            var templates = await _wifiTemplateClient.ListTemplatesAsync();
            // The "(none)" entry with a null Id is placed first, because the New button resets the
            // template combo by selecting index 0.
            var templateOptions = new List<TemplatePickerOption> { new(null, "(none)") };
            templateOptions.AddRange(templates.Select(t => new TemplatePickerOption(t.Id, $"{t.Name} (#{t.Id})")));
            DgTemplateCombo.ItemsSource = templateOptions;
            // Device choices come from the fleet list already held in _apFleetDevices; no fetch
            // happens here, so if that list is empty the picker is empty too.
            var deviceOptions = _apFleetDevices.Select(d => new DevicePickerOption(d.Mac, $"{d.Name} ({d.Mac})")).ToList();
            DgAddMemberDeviceCombo.ItemsSource = deviceOptions;
        }
        catch (DeviceGroupsException ex)
        {
            DeviceGroupResultText.Text = $"Failed to load device groups: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DeviceGroupResultText.Text = _locale.Get("common.offlineError");
        }
    }

    private void DeviceGroupsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection returns early, which keeps the previous _selectedDeviceGroup and
        // editor contents.
        if (DeviceGroupsGrid.SelectedItem is not DeviceGroup group)
        {
            return;
        }
        _selectedDeviceGroup = group;
        DgNameBox.Text = group.Name;
        DgDescriptionBox.Text = group.Description;
        DgTemplateCombo.SelectedValue = group.TemplateId;
        // AutoApply is used directly as a combo index, so the combo's item order must follow the
        // stored values: 0 selects the first item, 1 the second.
        DgAutoApplyCombo.SelectedIndex = group.AutoApply;
        RenderDeviceGroupMembers(group);
    }

    private void RenderDeviceGroupMembers(DeviceGroup group)
    {
        // Each chip's remove button is only shown for a system_root claim -- non-root operators
        // can still read the chip list.
        var canRemove = _apiClient.IsSystemRootClaim() == true;
        // Rows are rebuilt from the group's member list each time, and each row carries the root
        // flag that controls its remove button.
        DeviceGroupMembersList.ItemsSource = group.Members
            .Select(m => new DeviceGroupMemberRow(m.DeviceMac, m.AddedAt, canRemove))
            .ToList();
    }

    // Reset the editor to a blank, "ready to create" state without a server round-trip.
    private void NewDeviceGroupButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection makes delete and add-member report "Select a group first." until
        // a group is picked again.
        _selectedDeviceGroup = null;
        DgNameBox.Text = "";
        DgDescriptionBox.Text = "";
        DgTemplateCombo.SelectedIndex = 0; // (none)
        DgAutoApplyCombo.SelectedIndex = 0;
        DeviceGroupMembersList.ItemsSource = null;
        DeviceGroupResultText.Text = "Enter details and click Save Group to create a new group.";
    }

    private async void DeleteDeviceGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDeviceGroup is null)
        {
            DeviceGroupResultText.Text = "Select a group first.";
            return;
        }
        // Deleting a group requires typing its exact name.
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm delete",
                $"Type the group name to permanently delete \"{_selectedDeviceGroup.Name}\".",
                _selectedDeviceGroup.Name))
        {
            return;
        }
        // The group is captured so the name in the result text stays correct after
        // _selectedDeviceGroup is cleared below.
        var group = _selectedDeviceGroup;
        try
        {
            await _deviceGroupsClient.DeleteGroupAsync(group.Id);
            DeviceGroupResultText.Text = $"Group \"{group.Name}\" deleted.";
            _selectedDeviceGroup = null;
            // After a delete the full list is reloaded, and this also rebuilds both picker lists.
            await LoadDeviceGroupsAsync();
        }
        catch (DeviceGroupsException ex)
        {
            DeviceGroupResultText.Text = $"Delete failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DeviceGroupResultText.Text = _locale.Get("common.offlineError");
        }
    }

    private async void AddDeviceGroupMemberFromListButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDeviceGroup is null)
        {
            DeviceGroupResultText.Text = "Select a group first.";
            return;
        }
        // The pattern match both checks for a selection and gets the MAC of the chosen option.
        if (DgAddMemberDeviceCombo.SelectedItem is not DevicePickerOption option)
        {
            DeviceGroupResultText.Text = "Select a device first.";
            return;
        }
        await AddDeviceGroupMemberAsync(option.Mac);
    }

    private async void AddDeviceGroupMemberManualButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDeviceGroup is null)
        {
            DeviceGroupResultText.Text = "Select a group first.";
            return;
        }
        // The manual MAC is only trimmed and checked for emptiness; any other format check is left
        // to the server.
        var mac = DgManualMacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            DeviceGroupResultText.Text = "Enter a MAC address first.";
            return;
        }
        // AddDeviceGroupMemberAsync handles its own errors and its cancel path, so the box is
        // cleared whether the add succeeded, failed or was declined.
        await AddDeviceGroupMemberAsync(mac);
        DgManualMacBox.Text = "";
    }

    private async System.Threading.Tasks.Task AddDeviceGroupMemberAsync(string mac)
    {
        // The null-forgiving operator relies on both callers having checked _selectedDeviceGroup
        // before calling.
        var group = _selectedDeviceGroup!;
        // A simple Yes/No suffices for a recoverable, non-destructive action.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Add member to group?",
                $"Add {mac} to \"{_selectedDeviceGroup!.Name}\"?"))
        {
            return;
        }
        try
        {
            // The client takes a collection of MACs; here it always gets exactly one.
            await _deviceGroupsClient.AddMembersAsync(group.Id, new[] { mac });
            DeviceGroupResultText.Text = $"Added {mac} to \"{group.Name}\".";
            // Refresh the selected group's member chips -- cheapest path without a full list reload.
            var refreshed = await _deviceGroupsClient.GetGroupAsync(group.Id);
            // This reference check drops the refreshed data if the user picked another group
            // during the awaits, so that group's chips are not overwritten. Afterwards the
            // selection holds the fetched object, not the grid's item.
            if (_selectedDeviceGroup == group)
            {
                _selectedDeviceGroup = refreshed;
                RenderDeviceGroupMembers(refreshed);
            }
        }
        catch (DeviceGroupsException ex)
        {
            DeviceGroupResultText.Text = $"Add member failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DeviceGroupResultText.Text = _locale.Get("common.offlineError");
        }
    }

    private async void RemoveDeviceGroupMemberButton_Click(object sender, RoutedEventArgs e)
    {
        // The remove button carries the member's MAC in its Tag. A missing selection or a
        // non-string Tag makes the click do nothing, with no message.
        if (_selectedDeviceGroup is null
            || sender is not Button { Tag: string mac })
        {
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Remove member from group?",
                $"Remove {mac} from \"{_selectedDeviceGroup.Name}\"?"))
        {
            return;
        }
        var group = _selectedDeviceGroup;
        try
        {
            await _deviceGroupsClient.RemoveMemberAsync(group.Id, mac);
            DeviceGroupResultText.Text = $"Removed {mac} from \"{group.Name}\".";
            var refreshed = await _deviceGroupsClient.GetGroupAsync(group.Id);
            if (_selectedDeviceGroup == group)
            {
                _selectedDeviceGroup = refreshed;
                RenderDeviceGroupMembers(refreshed);
            }
        }
        catch (DeviceGroupsException ex)
        {
            DeviceGroupResultText.Text = $"Remove member failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            DeviceGroupResultText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Polls up to 30 times, 2 seconds apart, so the command is watched for about 60 seconds before
    /// giving up. Each poll overwrites the status text with the latest state.
    /// </summary>
    private async System.Threading.Tasks.Task PollSubApCommandAsync(string commId)
    {
        const int maxPolls = 30;
        const int pollIntervalSeconds = 2;
        for (var i = 0; i < maxPolls; i++)
        {
            try
            {
                // A client or network error ends polling at once with its own message, so the
                // delay below is reached only after a non-final status.
                var status = await _subApConfigClient.GetCommandStatusAsync(commId);
                SubApCommandStatusText.Text = $"Command {status.CommId} ({status.CommandType}) -- status={status.Status}"
                    + (string.IsNullOrEmpty(status.StatusMessage) ? "" : $", message={status.StatusMessage}");
                // Statuses 3 and 4 are final; stop polling.
                if (status.Status is 3 or 4)
                {
                    return;
                }
            }
            catch (SubApConfigException ex)
            {
                SubApCommandStatusText.Text = $"Failed to poll command {commId}: {ex.Message}";
                return;
            }
            catch (HttpRequestException)
            {
                SubApCommandStatusText.Text = "Offline while polling command status -- check back later.";
                return;
            }
            // The wait also runs after the 30th poll, so the timeout message appears about 60
            // seconds after polling began.
            await Task.Delay(TimeSpan.FromSeconds(pollIntervalSeconds));
        }
        // The reported duration is computed from the constants: 30 × 2 gives "60s".
        SubApCommandStatusText.Text = $"Command {commId} still pending after {maxPolls * pollIntervalSeconds}s -- stopped polling, check back later.";
    }
}

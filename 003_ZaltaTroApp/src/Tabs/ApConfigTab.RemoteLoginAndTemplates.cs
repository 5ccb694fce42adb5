/*
 * These are the handlers of a partial UserControl. They turn remote (WAN) login for an AC on or
 * off, edit and save WiFi templates, apply a template to selected sub-APs, and load and reset
 * config templates. While a WiFi template is edited, `_templateWorkingRadios` holds the working
 * copy as radios keyed by radio id. The form shows one radio and VAP at a time, chosen by
 * `_tplCurrentRadioId` and `_tplCurrentVapIndex`. A switch writes the form into the working copy
 * first, then moves the ids and loads the new selection. Server calls run inside `RunBusyAsync`,
 * and each service exception or `HttpRequestException` is reported in a status text rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Enabling asks the user to type the serial back, while disabling below needs only a plain
    /// confirmation.
    /// </summary>
    private async void EnableRemoteLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // A false result from `TryGetAcSn` ends the handler before any dialog or request.
        if (!TryGetAcSn(out var acSn)) return;

        // The dialog only passes when the typed text equals `acSn`, so a slip of the mouse cannot
        // enable public access.
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm enable remote login",
                $"Enabling remote login exposes AC {acSn}'s admin/management web interface to the PUBLIC INTERNET (accessible from outside your local network, not just your LAN). Type {acSn} to confirm you understand this risk.",
                acSn,
                null))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _subApConfigClient.SetAcRemoteLoginAsync(acSn, true);
                // The `CommId` from the result is shown so this change can be matched with later
                // reports for the same request.
                StatusText.Text = $"Remote login ENABLED for {acSn} at {DateTime.Now:t} (comm_id={result.CommId}). Its web UI is now reachable from the public internet.";
            }
            catch (SubApConfigException ex)
            {
                StatusText.Text = "Failed to enable remote login: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                // A network failure shows the localized offline message instead of the exception
                // text.
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DisableRemoteLoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out var acSn)) return;

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm disable remote login",
                "Disable remote (WAN) login for AC " + acSn + "? Its web UI will only be reachable from the local network afterward.",
                null,
                null,
                null))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _subApConfigClient.SetAcRemoteLoginAsync(acSn, false);
                StatusText.Text = $"Remote login disabled for {acSn} at {DateTime.Now:t} (comm_id={result.CommId}).";
            }
            catch (SubApConfigException ex)
            {
                StatusText.Text = "Failed to disable remote login: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// This is the radio used when the working copy has no entry for an id: channel "auto", power
    /// "20" and no VAPs. The channel and power match the blank-field fallbacks in
    /// `SaveCurrentTemplateSelectionIntoWorkingCopy`.
    /// </summary>
    private static RadioConfig DefaultTemplateRadio(string radioId)
    {
        return new RadioConfig(radioId, "auto", "20", new List<VapConfig>(),
            null, null, null, null, null, null, null, null, null, null, null);
    }

    private static VapConfig DefaultTemplateVap(string vapId)
    {
        // This is the VAP shown when a radio lacks one: empty SSID and password, WPA2PSK, VLAN
        // "0", enabled "1", not hidden "0". These are the same fallbacks the save step uses for
        // empty fields.
        return new VapConfig(vapId, "", "WPA2PSK", "", "0", "1", "0", null);
    }

    /// <summary>
    /// A missing radio is added to the dictionary at once, so merely loading a band into the form
    /// also adds a default entry for it to the working copy that is saved.
    /// </summary>
    private RadioConfig GetOrCreateTemplateWorkingRadio(string radioId)
    {
        if (!_templateWorkingRadios.TryGetValue(radioId, out var radio))
        {
            radio = DefaultTemplateRadio(radioId);
            _templateWorkingRadios[radioId] = radio;
        }
        return radio;
    }

    /// <summary>
    /// The VAP id is "vap" plus the index, so index 2 looks up "vap2". A missing VAP yields a
    /// default that is not added to the radio; it only becomes part of the radio when the form is
    /// saved back.
    /// </summary>
    private static VapConfig GetOrCreateTemplateVap(RadioConfig radio, int vapIndex)
    {
        string vapId = $"vap{vapIndex}";
        return radio.Vap.FirstOrDefault(v => v.Id == vapId) ?? DefaultTemplateVap(vapId);
    }

    /// <summary>
    /// This reads the form into the entry for the current radio and VAP. The SSID, VLAN, channel
    /// and power are trimmed, but the password is kept exactly as typed.
    /// </summary>
    private void SaveCurrentTemplateSelectionIntoWorkingCopy()
    {
        var radio = GetOrCreateTemplateWorkingRadio(_tplCurrentRadioId);
        string vapId = $"vap{_tplCurrentVapIndex}";
        var vap = new VapConfig(
            vapId,
            TplSsidBox.Text.Trim(),
            SelectedTag(TplVapEncodeBox) ?? "WPA2PSK",
            TplSsidPasswordBox.Password,
            string.IsNullOrWhiteSpace(TplVapVlanIdBox.Text) ? "0" : TplVapVlanIdBox.Text.Trim(),
            SelectedTag(TplVapEnableBox) ?? "1",
            SelectedTag(TplVapSsidHideBox) ?? "0",
            null);
        // The merge result replaces the radio's VAP list, so the other VAPs of the same radio stay
        // as they were.
        var mergedVaps = SubApWifiWorkingCopy.MergeVapIntoRadio(radio.Vap, vapId, vap);
        // The record `with` copy changes only channel, power and VAP list. A blank channel box
        // becomes "auto" and a blank power box becomes "20".
        _templateWorkingRadios[_tplCurrentRadioId] = radio with
        {
            Channel = string.IsNullOrWhiteSpace(TplChannelBox.Text) ? "auto" : TplChannelBox.Text.Trim(),
            Power = string.IsNullOrWhiteSpace(TplPowerBox.Text) ? "20" : TplPowerBox.Text.Trim(),
            Vap = mergedVaps,
        };
    }

    /// <summary>
    /// This is the reverse of the save step: it fills every template field from the current radio
    /// and VAP. Any edits still in the form are overwritten, so callers must save first.
    /// </summary>
    private void LoadTemplateSelectionIntoUi()
    {
        var radio = GetOrCreateTemplateWorkingRadio(_tplCurrentRadioId);
        var vap = GetOrCreateTemplateVap(radio, _tplCurrentVapIndex);
        TplSsidBox.Text = vap.Ssid;
        TplSsidPasswordBox.Password = vap.Password;
        SelectByTag(TplVapEncodeBox, vap.Encode);
        SelectByTag(TplVapEnableBox, vap.Enable);
        SelectByTag(TplVapSsidHideBox, vap.SsidHide);
        TplVapVlanIdBox.Text = vap.VlanId;
        TplChannelBox.Text = radio.Channel;
        TplPowerBox.Text = radio.Power;
    }

    private void TplRadioBand_Checked(object sender, RoutedEventArgs e)
    {
        // This skips Checked events raised while the XAML is still loading, before the template
        // fields and working copy are ready.
        if (!IsInitialized) return;

        // A checked 5 GHz button selects "radio1"; anything else selects "radio0".
        string radioId = TplRadio5Button.IsChecked == true ? "radio1" : "radio0";
        // A repeat event for the band already shown does nothing, so the form is not saved and
        // reloaded needlessly.
        if (radioId == _tplCurrentRadioId) return;

        // Saving must come before the id changes. Otherwise the fields of the old band would be
        // written into the new band's radio.
        SaveCurrentTemplateSelectionIntoWorkingCopy();
        _tplCurrentRadioId = radioId;
        LoadTemplateSelectionIntoUi();
    }

    private void TplVapSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        if (TplVapSelectBox.SelectedItem is not ComboBoxItem item) return;
        // The item tag must parse as an integer VAP index; a non-string or non-numeric tag leaves
        // the selection unchanged.
        if (item.Tag is not string tag || !int.TryParse(tag, out var vapIndex)) return;
        if (vapIndex == _tplCurrentVapIndex) return;

        // This is the same save, switch, load order as the band change, here keyed on the VAP
        // index.
        SaveCurrentTemplateSelectionIntoWorkingCopy();
        _tplCurrentVapIndex = vapIndex;
        LoadTemplateSelectionIntoUi();
    }

    private async void LoadTemplatesButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var templates = await _wifiTemplateClient.ListTemplatesAsync();
                // The list is copied so later saves and deletes can rebind and search it by id.
                _templates = templates.ToList();
                TemplatesGrid.ItemsSource = _templates;
                StatusText.Text = $"Loaded {_templates.Count} WiFi template(s) at {DateTime.Now:t}.";
            }
            catch (WifiTemplateException ex)
            {
                StatusText.Text = "Failed to load WiFi templates: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void TemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for example after a rebind or New, only records null and leaves the
        // editor fields as they are.
        _selectedTemplate = TemplatesGrid.SelectedItem as WifiTemplateInfo;
        if (_selectedTemplate is null) return;

        TemplateNameBox.Text = _selectedTemplate.Name;
        TemplateDescriptionBox.Text = _selectedTemplate.Description;
        // The working copy is rebuilt from the template's radios keyed by `Radioid`; if two radios
        // share an id, the later one wins.
        _templateWorkingRadios.Clear();
        foreach (var radio in _selectedTemplate.Content.Radios)
        {
            _templateWorkingRadios[radio.Radioid] = radio;
        }
        // The ids are reset before the radio buttons and VAP box. Band or VAP events raised by
        // those assignments then compare against the new ids, not the previous template's.
        _tplCurrentRadioId = "radio0";
        _tplCurrentVapIndex = 0;
        TplRadio24Button.IsChecked = true;
        TplRadio5Button.IsChecked = false;
        TplVapSelectBox.SelectedIndex = 0;
        LoadTemplateSelectionIntoUi();
    }

    private void NewTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the grid selection raises `TemplatesGrid_SelectionChanged` with null, which
        // leaves `_selectedTemplate` null so the next save creates a template.
        _selectedTemplate = null;
        TemplatesGrid.SelectedItem = null;
        TemplateNameBox.Text = string.Empty;
        TemplateDescriptionBox.Text = string.Empty;
        // With the working copy empty, the load below creates default radio0 and vap0 entries.
        _templateWorkingRadios.Clear();
        _tplCurrentRadioId = "radio0";
        _tplCurrentVapIndex = 0;
        TplRadio24Button.IsChecked = true;
        TplRadio5Button.IsChecked = false;
        TplVapSelectBox.SelectedIndex = 0;
        LoadTemplateSelectionIntoUi();
        StatusText.Text = _locale.Get("apConfigTab.wifiTemplate.statusNewTemplate");
    }

    private async void SaveTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        string name = TemplateNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a template name.";
            return;
        }

        // The visible form is flushed into the working copy before validation, so edits to the VAP
        // on screen are checked and saved too.
        SaveCurrentTemplateSelectionIntoWorkingCopy();
        // A non-null result is the message of the first problem found, and the save stops there.
        string? validationError = SubApWifiWorkingCopy.ValidateAllVaps(_templateWorkingRadios);
        if (validationError != null)
        {
            StatusText.Text = validationError;
            return;
        }

        var content = new WifiTemplateContent(_templateWorkingRadios.Values.ToList(), null);
        string description = TemplateDescriptionBox.Text.Trim();
        // The selection is captured before the dialog and the await, so a selection change during
        // the request cannot redirect the update.
        var existingTemplate = _selectedTemplate;
        // Update or create depends only on whether a grid template was selected when Save was
        // pressed.
        bool isUpdate = existingTemplate is not null;

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                isUpdate
                    ? _locale.Get("apConfigTab.wifiTemplate.confirmUpdateTitle")
                    : _locale.Get("apConfigTab.wifiTemplate.confirmCreateTitle"),
                isUpdate
                    ? string.Format(_locale.Get("apConfigTab.wifiTemplate.confirmUpdateMessage"), name)
                    : string.Format(_locale.Get("apConfigTab.wifiTemplate.confirmCreateMessage"), name),
                null,
                null,
                null))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                if (isUpdate)
                {
                    var updated = await _wifiTemplateClient.UpdateTemplateAsync(
                        existingTemplate!.Id, new WifiTemplateUpdateRequest(name, description, content));
                    StatusText.Text = $"Updated WiFi template \"{updated.Name}\" at {DateTime.Now:t}.";
                }
                else
                {
                    var created = await _wifiTemplateClient.CreateTemplateAsync(
                        new WifiTemplateCreateRequest(name, description, content));
                    StatusText.Text = $"Created WiFi template \"{created.Name}\" at {DateTime.Now:t}.";
                }
                // The list is reloaded only after a successful save, so a new template's server
                // values appear in the grid.
                await ReloadTemplatesAsync();
            }
            catch (WifiTemplateException ex)
            {
                StatusText.Text = "Failed to save template: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null)
        {
            StatusText.Text = "Select a template from the list first.";
            return;
        }

        var template = _selectedTemplate;
        // The user must type the template's name. The message is also given `DeviceCount`, the
        // number of devices tied to this template.
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("apConfigTab.wifiTemplate.confirmDeleteTitle"),
                string.Format(_locale.Get("apConfigTab.wifiTemplate.confirmDeleteMessage"), template.Name, template.DeviceCount),
                template.Name,
                null))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _wifiTemplateClient.DeleteTemplateAsync(template.Id);
                StatusText.Text = $"Deleted WiFi template \"{template.Name}\" at {DateTime.Now:t}.";
                // The editor is reset before the reload, so `_selectedTemplate` is null and the
                // reload does not try to reselect the deleted template.
                NewTemplateButton_Click(sender, e);
                await ReloadTemplatesAsync();
            }
            catch (WifiTemplateException ex)
            {
                StatusText.Text = "Failed to delete template: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// This refreshes the grid after a save or delete. Its failures are ignored, leaving the
    /// previous list bound and the status from the caller in place.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadTemplatesAsync()
    {
        try
        {
            var templates = await _wifiTemplateClient.ListTemplatesAsync();
            _templates = templates.ToList();
            var selectedId = _selectedTemplate?.Id;
            // Setting the source to null and then back makes the grid rebind to the freshly
            // fetched list.
            TemplatesGrid.ItemsSource = null;
            TemplatesGrid.ItemsSource = _templates;
            // Rebinding clears the selection, so the template that was being edited is selected
            // again and a later save keeps updating it.
            var reselected = selectedId is null ? null : _templates.FirstOrDefault(t => Equals(t.Id, selectedId));
            if (reselected is not null) TemplatesGrid.SelectedItem = reselected;
        }
        catch (WifiTemplateException)
        {
        }
        catch (HttpRequestException)
        {
        }
    }

    private async void LoadApplyApsButton_Click(object sender, RoutedEventArgs e)
    {
        // This serial is kept in `ApplyAcSnBox` and is read again when a template is applied.
        string acSn = ApplyAcSnBox.Text.Trim();
        if (string.IsNullOrEmpty(acSn))
        {
            StatusText.Text = "Enter an AC serial number.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var listResult = await _subApConfigClient.GetSubApsAsync(acSn);
                // Only the MAC addresses are kept, so the list box items and its selected items
                // are plain strings.
                _applyAps = listResult.Aps.Select(ap => ap.ApMac).ToList();
                ApplyApsListBox.ItemsSource = _applyAps;
                StatusText.Text = $"Loaded {_applyAps.Count} sub-AP(s) under {acSn} for template apply at {DateTime.Now:t}.";
            }
            catch (SubApConfigException ex)
            {
                StatusText.Text = "Failed to load sub-APs: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void ApplyApsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// The apply needs a selected template, an AC serial and at least one chosen AP, checked in
    /// that order before any dialog.
    /// </summary>
    private async void ApplyTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null)
        {
            StatusText.Text = "Select a template from the list first.";
            return;
        }

        string acSn = ApplyAcSnBox.Text.Trim();
        if (string.IsNullOrEmpty(acSn))
        {
            StatusText.Text = "Enter an AC serial number.";
            return;
        }

        // The cast to string holds because the list box is bound to the MAC list loaded above.
        var selectedMacs = ApplyApsListBox.SelectedItems.Cast<string>().ToList();
        if (selectedMacs.Count == 0)
        {
            StatusText.Text = "Select at least one target AP.";
            return;
        }

        var template = _selectedTemplate;
        int targetCount = selectedMacs.Count;
        // The user must type the target count. With three APs selected, the expected text is "3".
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("apConfigTab.wifiTemplate.confirmApplyTitle"),
                string.Format(_locale.Get("apConfigTab.wifiTemplate.confirmApplyMessage"), template.Name, targetCount, acSn),
                targetCount.ToString(),
                null))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var response = await _wifiTemplateClient.ApplyTemplateAsync(template.Id, acSn, selectedMacs);
                var lines = new List<string>
                {
                    $"Applied \"{response.TemplateName}\" to {response.Total} AP(s) under {acSn} at {DateTime.Now:t}: {response.Ok} ok, {response.Failed} failed."
                };
                // Each result adds one indented line. A success with an empty message and `CommId`
                // "12" becomes "  OK" plus the MAC and " (comm_id=12)".
                lines.AddRange(response.Results.Select(r =>
                    "  " + (r.Success ? "OK" : "FAILED") + " " + r.Mac
                    + (string.IsNullOrEmpty(r.Message) ? "" : " -- " + r.Message)
                    + (string.IsNullOrEmpty(r.CommId) ? "" : " (comm_id=" + r.CommId + ")")));
                TemplateApplyResultText.Text = string.Join("\n", lines);
                StatusText.Text = $"Template apply finished: {response.Ok}/{response.Total} ok.";
            }
            catch (WifiTemplateException ex)
            {
                // Apply errors are written to the result panel, not `StatusText`, so they replace
                // any earlier per-AP results.
                TemplateApplyResultText.Text = "Failed to apply template: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                TemplateApplyResultText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadConfigTemplatesButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var templates = await _configTemplateClient.ListAsync();
                _configTemplates = templates.ToList();
                // The grid shows `ConfigTemplateRow` wrappers, while `_configTemplates` keeps the
                // raw templates the rows were built from.
                ConfigTemplatesGrid.ItemsSource = _configTemplates.Select(t => ConfigTemplateRow.From(t, _locale)).ToList();
                StatusText.Text = $"Loaded {_configTemplates.Count} config template(s) at {DateTime.Now:t}.";
            }
            catch (ConfigTemplateException ex)
            {
                StatusText.Text = "Failed to load config templates: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// This refresh swallows failures just like the WiFi template reload and keeps the current
    /// rows.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadConfigTemplatesAsync()
    {
        try
        {
            var templates = await _configTemplateClient.ListAsync();
            _configTemplates = templates.ToList();
            ConfigTemplatesGrid.ItemsSource = null;
            ConfigTemplatesGrid.ItemsSource = _configTemplates.Select(t => ConfigTemplateRow.From(t, _locale)).ToList();
        }
        catch (ConfigTemplateException)
        {
        }
        catch (HttpRequestException)
        {
        }
    }

    private void ConfigTemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected row is unwrapped to its template. A cleared selection leaves
        // `_selectedConfigTemplate` null and stops here.
        _selectedConfigTemplate = (ConfigTemplatesGrid.SelectedItem as ConfigTemplateRow)?.Template;
        if (_selectedConfigTemplate is null) return;

        var template = _selectedConfigTemplate;
        LoadConfigTemplateIntoUi(template);
        // `CanEdit` decides whether Save and Delete are enabled and which ownership note is shown;
        // shared templates can be viewed but not changed.
        bool canEdit = template.CanEdit;
        SaveConfigTemplateButton.IsEnabled = canEdit;
        DeleteConfigTemplateButton.IsEnabled = canEdit;
        ConfigTemplateOwnershipText.Text = canEdit
            ? _locale.Get("apConfigTab.configTemplates.ownershipYours")
            : _locale.Get("apConfigTab.configTemplates.ownershipSharedReadOnly");
    }

    private void NewConfigTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedConfigTemplate = null;
        ConfigTemplatesGrid.SelectedItem = null;
        // Save and Delete are re-enabled here, since a read-only shared selection may have
        // disabled them.
        SaveConfigTemplateButton.IsEnabled = true;
        DeleteConfigTemplateButton.IsEnabled = true;
        ConfigTemplateOwnershipText.Text = string.Empty;

        CtModelBox.Text = string.Empty;
        CtDeviceTypeBox.Text = string.Empty;
        CtVendorText.Text = string.Empty;
        // The fields are reset to fixed starting values: port "80" over http with user "admin",
        // and both bands at channel "auto", psk2, not hidden, radio "1", power and beacon "100".
        // The bandwidth is "40" for 2.4 GHz and "80" for 5 GHz.
        CtDefaultPortBox.Text = "80";
        SelectByTag(CtLoginProtocolBox, "http");
        CtDefaultUsernameBox.Text = "admin";
        CtDefaultPasswordBox.Password = string.Empty;
        CtAutoApplyCheck.IsChecked = false;
        CtCapVlanCheck.IsChecked = false;
        CtCapPoeCheck.IsChecked = false;
        CtCapLldpCheck.IsChecked = false;
        CtNotesBox.Text = string.Empty;

        Ct2gSsidBox.Text = string.Empty;
        Ct2gPasswordBox.Password = string.Empty;
        Ct2gChannelBox.Text = "auto";
        SelectByTag(Ct2gEncryptionBox, "psk2");
        SelectByTag(Ct2gHiddenBox, "0");
        Ct2gBandwidthBox.Text = "40";
        Ct2gRadioBox.Text = "1";
        Ct2gTxPowerBox.Text = "100";
        Ct2gBeaconBox.Text = "100";
        Ct2gMaxClientsBox.Text = string.Empty;

        Ct5gSsidBox.Text = string.Empty;
        Ct5gPasswordBox.Password = string.Empty;
        Ct5gChannelBox.Text = "auto";
        SelectByTag(Ct5gEncryptionBox, "psk2");
        SelectByTag(Ct5gHiddenBox, "0");
        Ct5gBandwidthBox.Text = "80";
        Ct5gRadioBox.Text = "1";
        Ct5gTxPowerBox.Text = "100";
        Ct5gBeaconBox.Text = "100";
        Ct5gMaxClientsBox.Text = string.Empty;

        // Scheduled reboot is turned off with an empty cron string, and the device password is
        // cleared together with the form.
        CtTimeRebootEnabledCheck.IsChecked = false;
        CtTimeRebootCronBox.Text = string.Empty;
        CtDevicePasswordBox.Password = string.Empty;
        StatusText.Text = _locale.Get("apConfigTab.configTemplates.statusNewTemplate");
    }
}

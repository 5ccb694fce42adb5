/*
 * Backs the access-point configuration tab's mesh, sub-AP and AC actions. Each button handler
 * checks its inputs and asks for confirmation, then runs one call on the mesh or sub-AP client
 * inside RunBusyAsync and writes the outcome to StatusText. Sub-AP WiFi editing keeps an in-memory
 * working copy, _workingRadios, keyed by radio id. LoadSelectionIntoUi fills the form from the
 * selected band and VAP, and SaveCurrentSelectionIntoWorkingCopy writes the form back. Every band
 * or VAP switch and every push saves first, so edits survive switching. _subAps and _subApsAcSn
 * record which AC's list is loaded, and the batch actions check them before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    private async void PushMeshButton_Click(object sender, RoutedEventArgs e)
    {
        string mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm mesh push",
            $"Push mesh settings to device {mac}?"))
        {
            return;
        }

        // An empty or non-numeric threshold becomes null rather than failing. Each flag is true
        // only when the selected item's tag is "1", so a combo box with no selection sends false.
        int? meshRssiThreshold = int.TryParse(MacMeshRssiThresholdBox.Text.Trim(), out int parsedMeshRssi) ? parsedMeshRssi : null;
        var update = new Core.Config.MeshUpdate(
            Enabled: SelectedTag(MacMeshEnabledBox) == "1",
            BandSteering: SelectedTag(MacMeshBandSteeringBox) == "1",
            Roaming11r: SelectedTag(MacMeshRoaming11rBox) == "1",
            Roaming11k: SelectedTag(MacMeshRoaming11kBox) == "1",
            Roaming11v: SelectedTag(MacMeshRoaming11vBox) == "1",
            RssiThreshold: meshRssiThreshold);

        await RunBusyAsync(async () =>
        {
            try
            {
                // ApConfigMacException reports the client's message, and HttpRequestException
                // shows the localized offline text. Any other exception is not caught here.
                await _apConfigMacClient.UpdateMeshAsync(mac, update);
                StatusText.Text = $"Mesh config pushed to {mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigMacException ex) { StatusText.Text = $"Failed to push mesh config: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    /// <summary>
    /// Pure password strength scorer: 0 (weak) – 3 (strong). Counts how many of four
    /// character-class buckets the password draws from (lower/upper/digit/symbol) — a
    /// pure length+variety heuristic.
    /// </summary>
    internal static int ComputePasswordStrength(string password)
    {
        // Returns only 0, 2 or 3. Anything under 8 characters is 0 before its classes are counted.
        if (string.IsNullOrEmpty(password) || password.Length < 8) return 0;
        bool hasLower = password.Any(char.IsLower), hasUpper = password.Any(char.IsUpper),
             hasDigit = password.Any(char.IsDigit), hasSymbol = password.Any(c => !char.IsLetterOrDigit(c));
        // Counts how many of the four flags are true. For "Password1" that is lower, upper and
        // digit, so variety is 3.
        int variety = new[] { hasLower, hasUpper, hasDigit, hasSymbol }.Count(x => x);
        // Eight or more characters from one class still score 0, for example "abcdefghijkl".
        if (variety <= 1) return 0;
        if (password.Length >= 12 && variety >= 4) return 3;
        // Any password that reaches this line has at least 8 characters, so three or four classes
        // give 3. "Password1" (9 chars, 3 classes) scores 3, while "abcdefgh1" (2 classes) falls
        // through to 2.
        if (password.Length >= 8 && variety >= 3) return 3;
        return 2; // 8+ chars, 2 classes
    }

    private void Ssid2gPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => UpdatePasswordStrengthUi();

    private void UpdatePasswordStrengthUi()
    {
        int score = ComputePasswordStrength(Ssid2gPasswordBox.Password);
        Ssid2gPasswordStrengthBar.Value = score;
        // Score 0 falls into the default arm, so it shows the weak label.
        Ssid2gPasswordStrengthText.Text = score switch
        {
            3 => _locale.Get("apConfigTab.passwordStrengthStrong"),
            2 => _locale.Get("apConfigTab.passwordStrengthMedium"),
            _ => _locale.Get("apConfigTab.passwordStrengthWeak"),
        };
    }

    /// <summary>
    /// Set after a successful push clears the password box, and reset whenever LoadSelectionIntoUi
    /// refills the form. While it is set, an empty password box means "keep the stored password",
    /// not "set an empty password".
    /// </summary>
    private bool _pushedPasswordCleared;
    /// <summary>
    /// The AC serial that _subAps was loaded for. The batch reboot and schedule actions refuse to
    /// run when it differs from the serial now in AcSnBox.
    /// </summary>
    private string? _subApsAcSn;

    private bool TryGetAcSn(out string acSn)
    {
        acSn = AcSnBox.Text.Trim();
        // Writes its own status message on failure. Callers chain these Try methods with ||, so
        // only the first failing check's message is shown.
        if (string.IsNullOrEmpty(acSn)) { StatusText.Text = "Enter an AC serial number."; return false; }
        return true;
    }

    private bool TryGetSelectedSubApMac(out string apMac)
    {
        apMac = string.Empty;
        if (_selectedSubAp is null) { StatusText.Text = "Select a sub-AP from the list first."; return false; }
        apMac = _selectedSubAp.ApMac;
        return true;
    }

    private async void LoadSubApsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn)) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                SubApListResult list = await _subApConfigClient.GetSubApsAsync(acSn);
                // Copies the list, so the grid and the batch actions use this snapshot until the
                // next load.
                _subAps = list.Aps.ToList();
                _subApsAcSn = acSn;
                SubApsGrid.ItemsSource = _subAps;
                // Stats sit in their own try, so a SubApConfigException there only drops the DB
                // counts and the list stays loaded. An HttpRequestException from stats still
                // reaches the outer catch and shows the offline message.
                try
                {
                    SubApStats stats = await _subApConfigClient.GetSubApStatsAsync(acSn);
                    SubApStatsText.Text = $"{list.Count} sub-AP(s) live ({stats.Total} DB-tracked, {stats.Online} online).";
                }
                catch (SubApConfigException) { SubApStatsText.Text = $"{list.Count} sub-AP(s) live."; }
                StatusText.Text = $"Loaded {list.Count} sub-AP(s) under {acSn} at {DateTime.Now:t}.";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to load sub-APs: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private void SubApsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null when nothing is selected or the item is not a SubApInfo. TryGetSelectedSubApMac
        // then refuses per-AP actions.
        _selectedSubAp = SubApsGrid.SelectedItem as SubApInfo;
    }

    private async void LoadApWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn) || !TryGetSelectedSubApMac(out string apMac)) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                SubApWifiResult result = await _subApConfigClient.GetSubApWifiAsync(acSn, apMac, false);
                // Replaces the whole working copy with the fetched radios. If two radios share a
                // Radioid, the later one wins.
                _workingRadios.Clear();
                foreach (RadioConfig radio in result.Radios) _workingRadios[radio.Radioid] = radio;

                if (result.Radios.Count == 0)
                {
                    ApWifiDetailText.Text = result.EmptyReason ?? $"No WiFi config found for {apMac} (source: {result.Source}).";
                }
                else
                {
                    ApWifiDetailText.Text = $"Source: {result.Source}. Radios: {string.Join(", ", result.Radios.Select(r => $"{r.Radioid} ch={r.Channel} vaps={r.Vap.Count}"))}.";
                }

                // Reset the band/VAP selection to a fresh default so the editor always
                // matches the selected AP's loaded config.
                _currentRadioId = "radio0";
                _currentVapIndex = 0;
                // _currentRadioId and _currentVapIndex are set before these control changes. If
                // the band or VAP handlers fire here, they see no change and return without saving
                // the old form into the fresh copy.
                Radio24Button.IsChecked = true;
                Radio5Button.IsChecked = false;
                VapSelectBox.SelectedIndex = 0;
                // With zero radios loaded, this call makes GetOrCreateWorkingRadio add a default
                // radio0 to _workingRadios. A later push would then send it.
                LoadSelectionIntoUi();
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to load WiFi config: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    /// <summary>
    /// Defaults used when the working copy has no radio for a band, for example the 5 GHz band on
    /// an AP that returned only radio0.
    /// </summary>
    private static RadioConfig DefaultRadio(string radioId) => new(
        Radioid: radioId, Channel: "auto", Power: "20", Vap: new List<VapConfig>(),
        Phymode: null, TxpowerPercent: null, CountryCode: "IT", MaxSta: "64",
        UserIsolate: "0", ShortGi: "0", BeaconInterval: "100", CoverageThreshold: "-95",
        FragmentThreshold: "2346", RtsThreshold: "2347", Bandwidth: null);

    /// <summary>
    /// Starts with an empty SSID and password. It enters a radio's Vap list only when
    /// SaveCurrentSelectionIntoWorkingCopy stores it.
    /// </summary>
    private static VapConfig DefaultVap(string vapId) => new(
        Id: vapId, Ssid: "", Encode: "WPA2PSK", Password: "", VlanId: "0", Enable: "1", SsidHide: "0");

    /// <summary>
    /// Inserts the default radio into _workingRadios as a side effect, so merely viewing a band
    /// makes it part of the next push.
    /// </summary>
    private RadioConfig GetOrCreateWorkingRadio(string radioId)
    {
        if (!_workingRadios.TryGetValue(radioId, out RadioConfig? radio))
        {
            radio = DefaultRadio(radioId);
            _workingRadios[radioId] = radio;
        }
        return radio;
    }

    /// <summary>
    /// Matches VAP ids of the form "vap" plus the index, so index 2 looks for "vap2". Unlike
    /// GetOrCreateWorkingRadio, this does not store the default it returns.
    /// </summary>
    private static VapConfig GetOrCreateVap(RadioConfig radio, int vapIndex)
    {
        string vapId = $"vap{vapIndex}";
        return radio.Vap.FirstOrDefault(v => v.Id == vapId) ?? DefaultVap(vapId);
    }

    /// <summary>
    /// Returns null when nothing is selected, the item is not a ComboBoxItem, or its Tag is not a
    /// string.
    /// </summary>
    private static string? SelectedTag(System.Windows.Controls.ComboBox box) =>
        (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Compares tags as strings, so a null tag matches only an item whose Tag is null.
    /// </summary>
    private static void SelectByTag(System.Windows.Controls.ComboBox box, string? tag)
    {
        foreach (var item in box.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            if ((string?)item.Tag == tag)
            {
                box.SelectedItem = item;
                return;
            }
        }
        // With no match the selection is cleared, and SelectedTag then yields null. For example, a
        // radio whose Phymode is null saves back as null.
        box.SelectedIndex = -1;
    }

    private void PopulatePhymodeOptions(string radioId)
    {
        RadioPhymodeBox.Items.Clear();
        // radio1 gets the options starting "11anac", and every other id gets the list starting
        // "11bgn". A stored Phymode missing from the new list is cleared by SelectByTag and saved
        // as null.
        string[] options = radioId == "radio1" ? new[] { "11anac", "11ac", "11ax" } : new[] { "11bgn", "11n", "11ax" };
        foreach (string option in options)
            RadioPhymodeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = option, Tag = option });
    }

    /// <summary>
    /// Must run while _currentRadioId and _currentVapIndex still name the selection shown in the
    /// form. Callers save before they change those fields.
    /// </summary>
    private void SaveCurrentSelectionIntoWorkingCopy()
    {
        RadioConfig radio = GetOrCreateWorkingRadio(_currentRadioId);
        string vapId = $"vap{_currentVapIndex}";
        var vap = new VapConfig(
            Id: vapId,
            Ssid: ApSsidBox.Text.Trim(),
            Encode: SelectedTag(VapEncodeBox) ?? "WPA2PSK",
            Password: _pushedPasswordCleared && ApSsidPasswordBox.Password.Length == 0 ? GetOrCreateVap(radio, _currentVapIndex).Password : ApSsidPasswordBox.Password,
            VlanId: string.IsNullOrWhiteSpace(VapVlanIdBox.Text) ? "0" : VapVlanIdBox.Text.Trim(),
            Enable: SelectedTag(VapEnableBox) ?? "1",
            SsidHide: SelectedTag(VapSsidHideBox) ?? "0");

        // The merged list replaces the radio's Vap list. Records are rebuilt with "with" rather
        // than changed, and the result replaces the dictionary entry below.
        IReadOnlyList<VapConfig> mergedVaps = SubApWifiWorkingCopy.MergeVapIntoRadio(radio.Vap, vapId, vap);
        RadioConfig updatedRadio = radio with
        {
            Channel = string.IsNullOrWhiteSpace(ApChannelBox.Text) ? "auto" : ApChannelBox.Text.Trim(),
            Power = string.IsNullOrWhiteSpace(RadioPowerBox.Text) ? "20" : RadioPowerBox.Text.Trim(),
            Vap = mergedVaps,
            Phymode = SelectedTag(RadioPhymodeBox),
            TxpowerPercent = SelectedTag(RadioTxPowerPercentBox),
            CountryCode = string.IsNullOrWhiteSpace(RadioCountryCodeBox.Text) ? null : RadioCountryCodeBox.Text.Trim(),
            MaxSta = string.IsNullOrWhiteSpace(RadioMaxStaBox.Text) ? null : RadioMaxStaBox.Text.Trim(),
            UserIsolate = SelectedTag(RadioUserIsolateBox),
            ShortGi = SelectedTag(RadioShortGiBox),
            BeaconInterval = string.IsNullOrWhiteSpace(RadioBeaconIntervalBox.Text) ? null : RadioBeaconIntervalBox.Text.Trim(),
            CoverageThreshold = string.IsNullOrWhiteSpace(RadioCoverageThresholdBox.Text) ? null : RadioCoverageThresholdBox.Text.Trim(),
            FragmentThreshold = string.IsNullOrWhiteSpace(RadioFragmentThresholdBox.Text) ? null : RadioFragmentThresholdBox.Text.Trim(),
            RtsThreshold = string.IsNullOrWhiteSpace(RadioRtsThresholdBox.Text) ? null : RadioRtsThresholdBox.Text.Trim(),
            Bandwidth = SelectedTag(RadioBandwidthBox),
        };
        _workingRadios[_currentRadioId] = updatedRadio;
    }

    private void LoadSelectionIntoUi()
    {
        // Has to come before SelectByTag on RadioPhymodeBox, because it rebuilds that box's items
        // for the current band.
        PopulatePhymodeOptions(_currentRadioId);
        RadioConfig radio = GetOrCreateWorkingRadio(_currentRadioId);
        VapConfig vap = GetOrCreateVap(radio, _currentVapIndex);

        ApSsidBox.Text = vap.Ssid;
        ApSsidPasswordBox.Password = vap.Password;
        // Any load, including a band or VAP switch, ends the "keep stored password" state set by a
        // push.
        _pushedPasswordCleared = false;
        SelectByTag(VapEncodeBox, vap.Encode);
        SelectByTag(VapEnableBox, vap.Enable);
        SelectByTag(VapSsidHideBox, vap.SsidHide);
        VapVlanIdBox.Text = vap.VlanId;

        ApChannelBox.Text = radio.Channel;
        RadioPowerBox.Text = radio.Power;
        SelectByTag(RadioPhymodeBox, radio.Phymode);
        SelectByTag(RadioBandwidthBox, radio.Bandwidth);
        SelectByTag(RadioTxPowerPercentBox, radio.TxpowerPercent);
        RadioCountryCodeBox.Text = radio.CountryCode ?? "";
        RadioMaxStaBox.Text = radio.MaxSta ?? "";
        // Null UserIsolate and ShortGi display as "0", so saving with no changes writes "0" rather
        // than null.
        SelectByTag(RadioUserIsolateBox, radio.UserIsolate ?? "0");
        SelectByTag(RadioShortGiBox, radio.ShortGi ?? "0");
        RadioBeaconIntervalBox.Text = radio.BeaconInterval ?? "";
        RadioCoverageThresholdBox.Text = radio.CoverageThreshold ?? "";
        RadioFragmentThresholdBox.Text = radio.FragmentThreshold ?? "";
        RadioRtsThresholdBox.Text = radio.RtsThreshold ?? "";
    }

    private void RadioBand_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can be raised while the XAML is still being built, before the other
        // controls and the working copy are usable.
        if (!IsInitialized) return;
        string newRadioId = Radio5Button.IsChecked == true ? "radio1" : "radio0";
        // Ignores events that do not change the band, such as the reset in the load handler, so
        // the form is not saved twice.
        if (newRadioId == _currentRadioId) return;
        SaveCurrentSelectionIntoWorkingCopy();
        _currentRadioId = newRadioId;
        LoadSelectionIntoUi();
    }

    private void VapSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        // Ignores items whose tag is missing or not an integer, and leaves the current VAP
        // unchanged.
        if (VapSelectBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
            item.Tag is not string tag || !int.TryParse(tag, out int newIndex)) return;
        if (newIndex == _currentVapIndex) return;
        SaveCurrentSelectionIntoWorkingCopy();
        _currentVapIndex = newIndex;
        LoadSelectionIntoUi();
    }

    private async void PushApWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn) || !TryGetSelectedSubApMac(out string apMac)) return;

        // Saves the visible form first, so validation and the push both include edits not yet
        // saved by a band or VAP switch.
        SaveCurrentSelectionIntoWorkingCopy();

        // Validate every configured VAP, not just the one being edited.
        string? vapValidationWarning = SubApWifiWorkingCopy.ValidateAllVaps(_workingRadios);
        if (vapValidationWarning is not null)
        {
            StatusText.Text = vapValidationWarning;
            return;
        }

        // The typed confirmation expects the AP's MAC.
        if (!Controls.ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm sub-AP WiFi push",
            $"Push new WiFi config to sub-AP {apMac}? Existing clients on this AP will disconnect and reconnect with the new settings.", apMac))
        {
            return;
        }

        // Takes a list snapshot of the radios before awaiting, so the request body is fixed at
        // this point.
        var radios = _workingRadios.Values.ToList();
        await RunBusyAsync(async () =>
        {
            try
            {
                SubApCommandResult result = await _subApConfigClient.PushSubApWifiAsync(acSn, apMac, new SubApWifiPushRequest(radios));
                StatusText.Text = $"WiFi config pushed to {apMac} at {DateTime.Now:t} (comm_id={result.CommId}).";
                // Clears the password from the form after a successful push. The flag keeps the
                // next save from replacing the stored password with the empty box.
                ApSsidPasswordBox.Password = string.Empty;
                _pushedPasswordCleared = true;

                // Polling starts only when the server returned a command id.
                if (!string.IsNullOrEmpty(result.CommId)) await PollSubApCommandAsync(result.CommId);
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to push WiFi config: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void RevertApWifiButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn) || !TryGetSelectedSubApMac(out string apMac)) return;

        if (_selectedSubAp is null) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                // Fetch the live last command rather than relying on a cached result.
                SubApWifiResult refreshed = await _subApConfigClient.GetSubApWifiAsync(acSn, apMac, false);
                string? commId = refreshed.LastCommand?.CommId;
                // Stops without a confirmation prompt when the AP has no earlier command to revert
                // to.
                if (string.IsNullOrEmpty(commId)) { StatusText.Text = $"No prior command found for {apMac} to revert to."; return; }
                // The confirmation runs inside the busy section, after the fetch, so the dialog
                // can show the command id being reverted.
                if (!Controls.ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm sub-AP WiFi revert",
                    $"Revert sub-AP {apMac} to its config before command {commId}? Existing clients on this AP will disconnect and reconnect.", apMac)) { return; }
                SubApCommandResult result = await _subApConfigClient.RevertSubApWifiAsync(acSn, apMac, commId);
                StatusText.Text = $"Reverted {apMac} at {DateTime.Now:t} (comm_id={result.CommId}).";
                if (!string.IsNullOrEmpty(result.CommId)) await PollSubApCommandAsync(result.CommId);
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to revert WiFi config: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void RenameApButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn) || !TryGetSelectedSubApMac(out string apMac)) return;

        string newName = ApNewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(newName)) { StatusText.Text = "Enter a new sub-AP name."; return; }

        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm sub-AP rename",
            $"Rename sub-AP {apMac} to \"{newName}\"?")) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _subApConfigClient.RenameSubApAsync(acSn, apMac, new SubApRenameRequest(newName));
                StatusText.Text = $"Renamed {apMac} to \"{newName}\" at {DateTime.Now:t}.";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to rename sub-AP: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void RebootApButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn) || !TryGetSelectedSubApMac(out string apMac)) return;

        if (!Controls.ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm sub-AP reboot",
            $"Reboot sub-AP {apMac} now? Clients on this AP will lose connectivity until it comes back up.", apMac)) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                SubApCommandResult result = await _subApConfigClient.RebootSubApAsync(acSn, apMac);
                StatusText.Text = $"Reboot sent to {apMac} at {DateTime.Now:t} (comm_id={result.CommId}).";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to reboot sub-AP: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void BatchRebootButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn)) return;
        // Requires a loaded list for this same AC. For example, 5 sub-APs loaded under one serial
        // followed by a different serial in AcSnBox is refused.
        if (_subAps.Count == 0 || _subApsAcSn != acSn) { StatusText.Text = "Load the sub-AP list first (need a real device count to confirm)."; return; }

        int count = _subAps.Count;
        // The user must type the device count, for example "12" for 12 loaded sub-APs.
        string expected = count.ToString();
        if (!Controls.ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm batch sub-AP reboot",
            $"This will reboot {count} sub-AP(s) under this AC. Type {count} to confirm.", expected)) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Reboots exactly the MACs in the loaded list, which may differ from the AC's live
                // set if it changed since loading.
                var macs = _subAps.Select(a => a.ApMac).ToList();
                SubApCommandResult result = await _subApConfigClient.RebootSubApsBatchAsync(acSn, macs);
                StatusText.Text = $"Batch reboot sent to {macs.Count} sub-AP(s) under {acSn} at {DateTime.Now:t} (comm_id={result.CommId}).";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to batch-reboot sub-APs: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void EnableRebootScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn)) return;
        if (_subAps.Count == 0 || _subApsAcSn != acSn) { StatusText.Text = "Load the sub-AP list first (need a real device count to confirm)."; return; }

        // Accepts whole hours 0 through 23 only. D2 formats them as two digits, so 7 shows as
        // "07:00".
        if (!int.TryParse(RebootHourBox.Text, out int hour) || hour < 0 || hour > 23)
        {
            StatusText.Text = "Enter a valid reboot hour (0-23).";
            return;
        }

        int count = _subAps.Count;
        if (!Controls.ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm daily reboot schedule",
            $"This will enable a daily reboot at {hour:D2}:00 affecting {count} sub-AP(s) under this AC. Type {count} to confirm.", count.ToString())) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                SubApCommandResult result = await _subApConfigClient.SetAcRebootScheduleAsync(acSn, new AcRebootScheduleRequest(true, hour));
                StatusText.Text = $"Daily reboot schedule enabled ({hour:D2}:00) for {acSn} at {DateTime.Now:t} (comm_id={result.CommId}).";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to set reboot schedule: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void DisableRebootScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn)) return;

        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm disable reboot schedule",
            $"Disable the daily reboot schedule for {acSn}?")) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Disabling sends no hour and uses a plain yes/no confirmation, with no typed
                // count and no loaded list required.
                SubApCommandResult result = await _subApConfigClient.SetAcRebootScheduleAsync(acSn, new AcRebootScheduleRequest(false, null));
                StatusText.Text = $"Daily reboot schedule disabled for {acSn} at {DateTime.Now:t} (comm_id={result.CommId}).";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to disable reboot schedule: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }

    private async void RenameAcButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAcSn(out string acSn)) return;

        string newName = AcNewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(newName)) { StatusText.Text = "Enter a new AC name."; return; }

        if (!Controls.ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm AC rename",
            $"Rename AC {acSn} to \"{newName}\"?")) { return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Sends only the trimmed new name. An empty name is stopped before the
                // confirmation dialog.
                await _subApConfigClient.RenameAcAsync(acSn, new AcRenameRequest(newName));
                StatusText.Text = $"Renamed AC {acSn} to \"{newName}\" at {DateTime.Now:t}.";
            }
            catch (SubApConfigException ex) { StatusText.Text = $"Failed to rename AC: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = _locale.Get("common.offlineError"); }
        });
    }
}

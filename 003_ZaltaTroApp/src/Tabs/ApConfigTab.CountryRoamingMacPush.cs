/*
 * Click handlers for an access-point configuration tab. Each handler checks a device id or MAC
 * from its text box, asks for confirmation before a write, runs one client call inside
 * RunBusyAsync, and reports the result in StatusText. _apConfigClient addresses devices by numeric
 * id for country code, roaming and password. _apConfigMacClient addresses them by MAC for SSID,
 * security, radio and network pushes, and for a full config read. Loading by MAC fills the form
 * through the Apply helpers and sets the 6 GHz availability flags, which the push handlers later
 * read to decide whether a 6 GHz band update is sent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Sends the country-code box text exactly as typed, without trimming, to the device whose id
    /// is in WirelessDeviceIdBox.
    /// </summary>
    private async void SaveCountryCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // TryParse fails on blank, non-numeric or out-of-int-range text, so no request is made
        // until the id is a valid int.
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // If the user declines, the handler returns before any payload is built or any request is
        // sent.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm country code save",
                $"Push country code \"{CountryCodeBox.Text}\" to device {deviceId}? This governs the legal channel/power set for both 2.4GHz and 5GHz bands."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // A one-key object, so text "US" becomes {"code":"US"}.
                var payload = new Dictionary<string, object?>
                {
                    ["code"] = CountryCodeBox.Text
                };
                // PushConfigAsync takes a JsonElement, so the dictionary is serialized to text and
                // parsed back. The using keeps the JsonDocument, which owns the element's memory,
                // alive until the awaited push finishes.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
                await _apConfigClient.PushConfigAsync(deviceId, "country-code", doc.RootElement);
                // The :t format gives the short local time, whose exact form depends on the
                // current culture.
                StatusText.Text = $"Pushed country code to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                // Client errors show their own message, while transport failures fall to the
                // localized offline text below.
                StatusText.Text = $"Failed to push country code: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Reads the device's "roaming" section and copies its string fields into the roaming controls,
    /// reusing WirelessDeviceIdBox for the id.
    /// </summary>
    private async void LoadRoamingButton_Click(object sender, RoutedEventArgs e)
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
                var config = await _apConfigClient.GetConfigAsync(deviceId, "roaming");
                // When a field is missing, TryGetString returns null and SetComboByTag matches
                // nothing, so the combo keeps its previous selection instead of clearing.
                SetComboByTag(RoamingFtEnableCombo, TryGetString(config, "ft_enabled"));
                SetComboByTag(RoamingFtOverDsCombo, TryGetString(config, "ft_over_ds"));
                RoamingMobilityDomainBox.Text = TryGetString(config, "mobility_domain");
                SetComboByTag(Roaming80211kCombo, TryGetString(config, "ieee80211k"));
                SetComboByTag(Roaming80211vCombo, TryGetString(config, "ieee80211v"));
                var rssi = TryGetString(config, "rssi_threshold");
                // Only JSON strings are read, so a numeric rssi_threshold such as -70 (not "-70")
                // counts as missing and the box shows the default -75.
                RoamingRssiThresholdBox.Text = string.IsNullOrEmpty(rssi) ? "-75" : rssi;
                StatusText.Text = $"Loaded roaming config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to load roaming config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Uses the same id box and parse check as the load handler, but asks no confirmation before
    /// pushing.
    /// </summary>
    private async void SaveRoamingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WirelessDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The push, and the check of the device's reply (a driver without roaming support reports it there), is
        // PushRoamingAsync in ApConfigTab.RoamingMeshVpn.cs.
        await RunBusyAsync(() => PushRoamingAsync(deviceId));
    }

    /// <summary>
    /// Returns null both when the property is absent and when it holds a non-string kind (number,
    /// bool, null, object), so callers need only one null check. JsonElement.TryGetProperty throws
    /// if obj itself is not a JSON object.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.String) return null;
        return prop.GetString();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose string Tag equals tag, using case-sensitive ordinal
    /// comparison. Items that are not ComboBoxItems, or whose tags are not strings, are skipped. A
    /// null or unmatched tag leaves SelectedItem unchanged.
    /// </summary>
    private static void SetComboByTag(ComboBox combo, string? tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Tag is string cbiTag && cbiTag == tag)
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
    }

    /// <summary>
    /// Unlike the country and roaming handlers, this one takes the id from DeviceIdBox, not
    /// WirelessDeviceIdBox.
    /// </summary>
    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The password is read once here and captured by the lambda below.
        var newPassword = NewDevicePasswordBox.Password;
        // Only an empty password is rejected; a whitespace-only password passes.
        if (string.IsNullOrEmpty(newPassword))
        {
            StatusText.Text = "Enter a new device password.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm password change",
                $"Change the device password for device {deviceId}? Anyone using the old password to manage this device will be locked out."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigClient.ChangeDevicePasswordAsync(deviceId, newPassword);
                StatusText.Text = $"Password changed for device {deviceId} at {DateTime.Now:t}.";
                // The box is cleared only after success, so a failed change leaves the entry in
                // place for a retry.
                NewDevicePasswordBox.Password = string.Empty;
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = $"Failed to change password: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Converts one band's SSID controls into a SsidBandUpdate. VLAN id and max clients become null
    /// when the trimmed text does not parse as an int: "" or "abc" gives null, while " 20 " gives
    /// 20.
    /// </summary>
    private static SsidBandUpdate BuildSsidBandUpdate(
        TextBox ssidBox, CheckBox hiddenBox, ComboBox enabledBox,
        TextBox vlanIdBox, TextBox maxClientsBox, CheckBox isolationBox)
    {
        // The blank test ignores spaces, but a non-blank SSID keeps any leading or trailing
        // spaces.
        var ssid = string.IsNullOrWhiteSpace(ssidBox.Text) ? null : ssidBox.Text;
        // Hidden is true only for a checked box and false for unchecked or indeterminate, so it is
        // never null despite the nullable type. The same holds for isolation below.
        bool? hidden = hiddenBox.IsChecked == true;
        // Any tag other than "1", including no selection, yields disabled.
        var enabled = SelectedTag(enabledBox) == "1";
        int? vlanId = int.TryParse(vlanIdBox.Text.Trim(), out var v) ? v : null;
        int? maxClients = int.TryParse(maxClientsBox.Text.Trim(), out var m) ? m : null;
        bool? isolation = isolationBox.IsChecked == true;
        return new SsidBandUpdate(ssid, hidden, enabled, vlanId, maxClients, isolation);
    }

    private async void PushSsidButton_Click(object sender, RoutedEventArgs e)
    {
        var mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        // The band list in the prompt and the presence of a 6 GHz update below both follow
        // _ssid6gAvailable, which the last MAC load sets.
        var bands = _ssid6gAvailable ? "2.4GHz/5GHz/6GHz" : "2.4GHz/5GHz";
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm SSID push",
                $"Push SSID settings ({bands}) to device {mac}?"))
        {
            return;
        }

        // When 6 GHz is unavailable, its slot is null rather than an update built from the
        // disabled 6 GHz controls.
        var update = new SsidUpdate(
            BuildSsidBandUpdate(Ssid2gBox, Ssid2gHiddenBox, Ssid2gEnabledBox, Ssid2gVlanIdBox, Ssid2gMaxClientsBox, Ssid2gClientIsolationBox),
            BuildSsidBandUpdate(Ssid5gBox, Ssid5gHiddenBox, Ssid5gEnabledBox, Ssid5gVlanIdBox, Ssid5gMaxClientsBox, Ssid5gClientIsolationBox),
            _ssid6gAvailable ? BuildSsidBandUpdate(Ssid6gBox, Ssid6gHiddenBox, Ssid6gEnabledBox, Ssid6gVlanIdBox, Ssid6gMaxClientsBox, Ssid6gClientIsolationBox) : null);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigMacClient.UpdateSsidAsync(mac, update);
                StatusText.Text = $"SSID pushed to {mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigMacException ex)
            {
                StatusText.Text = $"Failed to push SSID: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// An empty password becomes null. The confirmation prompt tells the user this leaves that
    /// band's password as it is and changes only encryption and isolation.
    /// </summary>
    private static SecurityBandUpdate BuildSecurityBandUpdate(PasswordBox passwordBox, ComboBox encryptionBox, CheckBox isolationBox)
    {
        var password = string.IsNullOrEmpty(passwordBox.Password) ? null : passwordBox.Password;
        return new SecurityBandUpdate(SelectedTag(encryptionBox), password, isolationBox.IsChecked == true);
    }

    private async void PushSecurityButton_Click(object sender, RoutedEventArgs e)
    {
        var mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        var bands = _security6gAvailable ? "2.4GHz/5GHz/6GHz" : "2.4GHz/5GHz";
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm security push",
                $"Push security settings ({bands}) to device {mac}? Any band whose password box is non-empty will change that band's WiFi password -- existing clients on it will need the new password to reconnect. Leave a band's password box empty to change only its encryption/isolation settings."))
        {
            return;
        }

        // The 2.4 GHz password comes from Ssid2gPasswordBox, while the 5 and 6 GHz passwords come
        // from Security-prefixed boxes; the load handler fills the same boxes.
        var update = new SecurityUpdate(
            BuildSecurityBandUpdate(Ssid2gPasswordBox, Security2gEncryptionBox, Security2gIsolationBox),
            BuildSecurityBandUpdate(Security5gPasswordBox, Security5gEncryptionBox, Security5gIsolationBox),
            _security6gAvailable ? BuildSecurityBandUpdate(Security6gPasswordBox, Security6gEncryptionBox, Security6gIsolationBox) : null);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigMacClient.UpdateSecurityAsync(mac, update);
                StatusText.Text = $"Security config pushed to {mac} at {DateTime.Now:t}.";
                // All three password boxes are cleared after success, including the 6 GHz one even
                // when that band was not sent.
                Ssid2gPasswordBox.Password = string.Empty;
                Security5gPasswordBox.Password = string.Empty;
                Security6gPasswordBox.Password = string.Empty;
            }
            catch (ApConfigMacException ex)
            {
                StatusText.Text = $"Failed to push security config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fetches the whole MAC-addressed config in one call and spreads it over the radio, SSID,
    /// security, network and mesh controls.
    /// </summary>
    private async void LoadMacConfigButton_Click(object sender, RoutedEventArgs e)
    {
        var mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // One response carries every section, so the form is filled from a single snapshot
                // rather than separate per-section reads.
                var all = await _apConfigMacClient.GetAllAsync(mac);

                // The 2.4 and 5 GHz bands go straight to the shared helper, while 6 GHz goes
                // through a wrapper that also records availability and enables or disables its
                // controls.
                ApplyRadioBandToUi(all.Radio.Band2g, MacRadio2gEnabledBox, MacRadio2gChannelBox, MacRadio2gBandwidthBox, MacRadio2gTxPowerBox, MacRadio2gPhymodeText, MacRadio2gMaxClientsBox, MacRadio2gCountryBox);
                ApplyRadioBandToUi(all.Radio.Band5g, MacRadio5gEnabledBox, MacRadio5gChannelBox, MacRadio5gBandwidthBox, MacRadio5gTxPowerBox, MacRadio5gPhymodeText, MacRadio5gMaxClientsBox, MacRadio5gCountryBox);
                ApplyRadio6gToUi(all.Radio.Band6g);

                ApplySsidBandToUi(all.Ssid.Band2g, Ssid2gBox, Ssid2gHiddenBox, Ssid2gEnabledBox, Ssid2gVlanIdBox, Ssid2gMaxClientsBox, Ssid2gClientIsolationBox);
                ApplySsidBandToUi(all.Ssid.Band5g, Ssid5gBox, Ssid5gHiddenBox, Ssid5gEnabledBox, Ssid5gVlanIdBox, Ssid5gMaxClientsBox, Ssid5gClientIsolationBox);
                ApplySsid6gToUi(all.Ssid.Band6g);

                // The reported password is written into the box, so after a load the box is
                // non-empty whenever the device returned a password for that band.
                Ssid2gPasswordBox.Password = all.Security.Band2g?.Password ?? string.Empty;
                // A missing or empty encryption value is shown as psk2.
                SelectByTag(Security2gEncryptionBox, EncryptionTagOrDefault(all.Security.Band2g?.Encryption));
                Security2gIsolationBox.IsChecked = all.Security.Band2g?.Isolation ?? false;
                // Runs only after the 2.4 GHz password box has been filled, not after the 5 or 6
                // GHz boxes.
                UpdatePasswordStrengthUi();

                Security5gPasswordBox.Password = all.Security.Band5g?.Password ?? string.Empty;
                SelectByTag(Security5gEncryptionBox, EncryptionTagOrDefault(all.Security.Band5g?.Encryption));
                Security5gIsolationBox.IsChecked = all.Security.Band5g?.Isolation ?? false;

                ApplySecurity6gToUi(all.Security.Band6g);
                ApplyNetworkToUi(all.Network);
                ApplyMeshToUi(all.Mesh);

                // The device label falls back from DeviceName to Model, then to the fixed text
                // "unknown device" when both are null.
                MacConfigLoadedText.Text = $"Loaded current config for {mac} ({all.DeviceName ?? all.Model ?? "unknown device"}) at {DateTime.Now:t}.";
                StatusText.Text = $"MAC config loaded for {mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigMacException ex)
            {
                // On failure the loaded-at label is cleared so it does not claim a successful
                // load; form fields keep whatever they held before.
                MacConfigLoadedText.Text = string.Empty;
                StatusText.Text = $"Failed to load config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                MacConfigLoadedText.Text = string.Empty;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Writes one radio band's state into its controls. A null band blanks the text fields and
    /// shows "(no data)" but leaves enabledBox's selection unchanged. The optional max-clients and
    /// country boxes are touched only when passed.
    /// </summary>
    private static void ApplyRadioBandToUi(
        RadioBandState? band,
        ComboBox enabledBox,
        TextBox channelBox,
        TextBox bandwidthBox,
        TextBox txPowerBox,
        TextBlock phymodeText,
        TextBox? maxClientsBox = null,
        TextBox? countryBox = null)
    {
        if (band is null)
        {
            channelBox.Text = string.Empty;
            bandwidthBox.Text = string.Empty;
            txPowerBox.Text = string.Empty;
            phymodeText.Text = "(no data)";
            if (maxClientsBox is not null) maxClientsBox.Text = string.Empty;
            if (countryBox is not null) countryBox.Text = string.Empty;
            return;
        }

        SelectByTag(enabledBox, band.Enabled ? "1" : "0");
        channelBox.Text = band.Channel;
        bandwidthBox.Text = band.Bandwidth;
        txPowerBox.Text = band.Txpower;
        // An empty or null phy mode shows "(unknown)", which sets it apart from "(no data)" for a
        // band that is missing entirely.
        phymodeText.Text = string.IsNullOrEmpty(band.PhyMode) ? "(unknown)" : band.PhyMode;
        if (maxClientsBox is not null) maxClientsBox.Text = band.MaxClients.ToString();
        if (countryBox is not null) countryBox.Text = band.Country;
    }

    /// <summary>
    /// Sets _radio6gAvailable from whether the device reported a 6 GHz band; PushRadioButton_Click
    /// reads this flag to include or omit 6 GHz. The phy-mode TextBlock is left out of the enable
    /// loop because it is not a Control.
    /// </summary>
    private void ApplyRadio6gToUi(RadioBandState? band)
    {
        _radio6gAvailable = band is not null;
        foreach (var control in new Control[] { MacRadio6gEnabledBox, MacRadio6gChannelBox, MacRadio6gBandwidthBox, MacRadio6gTxPowerBox, MacRadio6gMaxClientsBox, MacRadio6gCountryBox })
        {
            control.IsEnabled = _radio6gAvailable;
        }

        // An unavailable band shows the localized notice; an available band clears it.
        MacRadio6gAvailabilityText.Text = _radio6gAvailable ? string.Empty : _locale.Get("apConfigTab.macRadioUnavailable");
        ApplyRadioBandToUi(band, MacRadio6gEnabledBox, MacRadio6gChannelBox, MacRadio6gBandwidthBox, MacRadio6gTxPowerBox, MacRadio6gPhymodeText, MacRadio6gMaxClientsBox, MacRadio6gCountryBox);
    }

    /// <summary>
    /// A null band resets the controls to defaults: empty texts, unchecked boxes, and the enabled
    /// combo set to "1". The radio helper, by contrast, leaves its enabled combo alone.
    /// </summary>
    private static void ApplySsidBandToUi(
        SsidBandState? band,
        TextBox ssidBox, CheckBox hiddenBox, ComboBox enabledBox,
        TextBox vlanIdBox, TextBox maxClientsBox, CheckBox isolationBox)
    {
        if (band is null)
        {
            ssidBox.Text = string.Empty;
            hiddenBox.IsChecked = false;
            SelectByTag(enabledBox, "1");
            vlanIdBox.Text = string.Empty;
            maxClientsBox.Text = string.Empty;
            isolationBox.IsChecked = false;
            return;
        }

        ssidBox.Text = band.Ssid;
        hiddenBox.IsChecked = band.Hidden;
        SelectByTag(enabledBox, band.Enabled ? "1" : "0");
        vlanIdBox.Text = band.VlanId.ToString();
        maxClientsBox.Text = band.MaxClients.ToString();
        isolationBox.IsChecked = band.ClientIsolation;
    }

    private void ApplySsid6gToUi(SsidBandState? band)
    {
        // The flag set here decides both the SSID prompt's band list and whether a 6 GHz
        // SsidBandUpdate is built.
        _ssid6gAvailable = band is not null;
        foreach (var control in new Control[] { Ssid6gBox, Ssid6gHiddenBox, Ssid6gEnabledBox, Ssid6gVlanIdBox, Ssid6gMaxClientsBox, Ssid6gClientIsolationBox })
        {
            control.IsEnabled = _ssid6gAvailable;
        }

        Ssid6gAvailabilityText.Text = _ssid6gAvailable ? string.Empty : _locale.Get("apConfigTab.macRadioUnavailable");
        ApplySsidBandToUi(band, Ssid6gBox, Ssid6gHiddenBox, Ssid6gEnabledBox, Ssid6gVlanIdBox, Ssid6gMaxClientsBox, Ssid6gClientIsolationBox);
    }

    /// <summary>
    /// Unlike the radio and SSID wrappers, this one fills its fields inline. A null band still
    /// selects psk2 and clears the password and isolation.
    /// </summary>
    private void ApplySecurity6gToUi(SecurityBandState? band)
    {
        // _security6gAvailable controls whether PushSecurityButton_Click includes a 6 GHz
        // SecurityBandUpdate.
        _security6gAvailable = band is not null;
        foreach (var control in new Control[] { Security6gPasswordBox, Security6gEncryptionBox, Security6gIsolationBox })
        {
            control.IsEnabled = _security6gAvailable;
        }

        Security6gAvailabilityText.Text = _security6gAvailable ? string.Empty : _locale.Get("apConfigTab.macRadioUnavailable");
        Security6gPasswordBox.Password = band?.Password ?? string.Empty;
        SelectByTag(Security6gEncryptionBox, EncryptionTagOrDefault(band?.Encryption));
        Security6gIsolationBox.IsChecked = band?.Isolation ?? false;
    }

    /// <summary>
    /// Falls back to psk2 when a band reports no encryption value at all -- otherwise the
    /// combo box would show blank, and leave the control with no value to send back.
    /// </summary>
    private static string EncryptionTagOrDefault(string? encryption) => string.IsNullOrEmpty(encryption) ? "psk2" : encryption!;

    /// <summary>
    /// Builds a RadioUpdate from the MAC radio controls and sends it after confirmation.
    /// </summary>
    private async void PushRadioButton_Click(object sender, RoutedEventArgs e)
    {
        var mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm radio push",
                $"Push radio (channel/bandwidth/power) settings for 2.4GHz and 5GHz to device {mac}? Existing clients may briefly disconnect while the radio reconfigures."))
        {
            return;
        }

        // The 6 GHz slot is null unless the last load reported that band.
        var update = new RadioUpdate(
            BuildRadioBandUpdate(MacRadio2gEnabledBox, MacRadio2gChannelBox, MacRadio2gBandwidthBox, MacRadio2gTxPowerBox, MacRadio2gMaxClientsBox, MacRadio2gCountryBox),
            BuildRadioBandUpdate(MacRadio5gEnabledBox, MacRadio5gChannelBox, MacRadio5gBandwidthBox, MacRadio5gTxPowerBox, MacRadio5gMaxClientsBox, MacRadio5gCountryBox),
            _radio6gAvailable ? BuildRadioBandUpdate(MacRadio6gEnabledBox, MacRadio6gChannelBox, MacRadio6gBandwidthBox, MacRadio6gTxPowerBox, MacRadio6gMaxClientsBox, MacRadio6gCountryBox) : null);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigMacClient.UpdateRadioAsync(mac, update);
                StatusText.Text = $"Radio config pushed to {mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigMacException ex)
            {
                StatusText.Text = $"Failed to push radio config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Blank text fields become null and all others are trimmed, so channel " 36 " gives "36" and
    /// bandwidth "" gives null. Max clients is null when its box is absent or does not parse,
    /// country is null when its box is absent or blank, and enabled is true only for tag "1".
    /// </summary>
    private static RadioBandUpdate BuildRadioBandUpdate(
        ComboBox enabledBox, TextBox channelBox, TextBox bandwidthBox, TextBox txPowerBox, TextBox? maxClientsBox = null, TextBox? countryBox = null)
    {
        var enabled = SelectedTag(enabledBox) == "1";
        var channel = string.IsNullOrWhiteSpace(channelBox.Text) ? null : channelBox.Text.Trim();
        var bandwidth = string.IsNullOrWhiteSpace(bandwidthBox.Text) ? null : bandwidthBox.Text.Trim();
        var txPower = string.IsNullOrWhiteSpace(txPowerBox.Text) ? null : txPowerBox.Text.Trim();
        int? maxClients = maxClientsBox is not null && int.TryParse(maxClientsBox.Text.Trim(), out var mc) ? mc : null;
        var country = countryBox is not null && !string.IsNullOrWhiteSpace(countryBox.Text) ? countryBox.Text.Trim() : null;
        return new RadioBandUpdate(enabled, channel, bandwidth, txPower, maxClients, country);
    }

    /// <summary>
    /// A null Wan or Lan section clears all of its fields. The network argument itself is
    /// dereferenced, so it must be non-null.
    /// </summary>
    private void ApplyNetworkToUi(NetworkState network)
    {
        var wan = network.Wan;
        MacWanTypeBox.Text = wan?.WanType ?? string.Empty;
        MacWanPppoeUserBox.Text = wan?.PppoeUser ?? string.Empty;
        // The PPPoE password box is filled from the reported value in the same way as the text
        // fields.
        MacWanPppoePassBox.Password = wan?.PppoePass ?? string.Empty;
        MacWanStaticIpBox.Text = wan?.StaticIp ?? string.Empty;
        MacWanStaticNetmaskBox.Text = wan?.StaticNetmask ?? string.Empty;
        MacWanStaticGatewayBox.Text = wan?.StaticGateway ?? string.Empty;
        MacWanDns1Box.Text = wan?.Dns1 ?? string.Empty;
        MacWanDns2Box.Text = wan?.Dns2 ?? string.Empty;
        MacWanMtuBox.Text = wan?.Mtu ?? string.Empty;

        var lan = network.Lan;
        MacLanIpBox.Text = lan?.Ip ?? string.Empty;
        MacLanNetmaskBox.Text = lan?.Netmask ?? string.Empty;
        // DhcpEnable is passed straight through as a tag string, not converted from a bool.
        SelectByTag(MacLanDhcpEnableBox, lan?.DhcpEnable);
        MacLanDhcpStartBox.Text = lan?.DhcpStart ?? string.Empty;
        MacLanDhcpEndBox.Text = lan?.DhcpEnd ?? string.Empty;
    }

    /// <summary>
    /// Each nullable flag maps to a combo tag: null and false both give "0" and true gives "1", so
    /// an unreported setting shows as off. The mesh argument is dereferenced and must be non-null.
    /// </summary>
    private void ApplyMeshToUi(MeshState mesh)
    {
        SelectByTag(MacMeshEnabledBox, mesh.Enabled is null ? "0" : (mesh.Enabled.Value ? "1" : "0"));
        SelectByTag(MacMeshBandSteeringBox, mesh.BandSteering is null ? "0" : (mesh.BandSteering.Value ? "1" : "0"));
        // A null RSSI threshold leaves the box empty rather than showing a default.
        MacMeshRssiThresholdBox.Text = mesh.RssiThreshold?.ToString() ?? string.Empty;
        SelectByTag(MacMeshRoaming11rBox, mesh.Roaming11r is null ? "0" : (mesh.Roaming11r.Value ? "1" : "0"));
        SelectByTag(MacMeshRoaming11kBox, mesh.Roaming11k is null ? "0" : (mesh.Roaming11k.Value ? "1" : "0"));
        SelectByTag(MacMeshRoaming11vBox, mesh.Roaming11v is null ? "0" : (mesh.Roaming11v.Value ? "1" : "0"));
    }

    /// <summary>
    /// Collects every WAN and LAN field from the form and sends them together after confirmation.
    /// </summary>
    private async void PushNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        var mac = MacBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            StatusText.Text = "Enter a MAC address.";
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm network push",
                $"Push WAN/LAN network settings to device {mac}? This is the highest-risk AP config change -- a bad network change can brick the device. Double-check the values before continuing."))
        {
            return;
        }

        // Each WAN text field is trimmed, or null when blank. The PPPoE password is kept untrimmed
        // and only an empty value maps to null.
        var wan = new WanUpdate(
            string.IsNullOrWhiteSpace(MacWanTypeBox.Text) ? null : MacWanTypeBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanPppoeUserBox.Text) ? null : MacWanPppoeUserBox.Text.Trim(),
            string.IsNullOrEmpty(MacWanPppoePassBox.Password) ? null : MacWanPppoePassBox.Password,
            string.IsNullOrWhiteSpace(MacWanStaticIpBox.Text) ? null : MacWanStaticIpBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanStaticNetmaskBox.Text) ? null : MacWanStaticNetmaskBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanStaticGatewayBox.Text) ? null : MacWanStaticGatewayBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanDns1Box.Text) ? null : MacWanDns1Box.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanDns2Box.Text) ? null : MacWanDns2Box.Text.Trim(),
            string.IsNullOrWhiteSpace(MacWanMtuBox.Text) ? null : MacWanMtuBox.Text.Trim());

        // The DHCP enable value is the combo's selected tag, passed as it is.
        var lan = new LanUpdate(
            string.IsNullOrWhiteSpace(MacLanIpBox.Text) ? null : MacLanIpBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacLanNetmaskBox.Text) ? null : MacLanNetmaskBox.Text.Trim(),
            SelectedTag(MacLanDhcpEnableBox),
            string.IsNullOrWhiteSpace(MacLanDhcpStartBox.Text) ? null : MacLanDhcpStartBox.Text.Trim(),
            string.IsNullOrWhiteSpace(MacLanDhcpEndBox.Text) ? null : MacLanDhcpEndBox.Text.Trim());

        // WAN and LAN are always sent together in one update call.
        var update = new NetworkUpdate(wan, lan);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _apConfigMacClient.UpdateNetworkAsync(mac, update);
                StatusText.Text = $"Network config pushed to {mac} at {DateTime.Now:t}.";
            }
            catch (ApConfigMacException ex)
            {
                StatusText.Text = $"Failed to push network config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }
}

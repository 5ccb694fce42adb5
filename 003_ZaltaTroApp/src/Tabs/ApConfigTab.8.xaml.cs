using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Navigation;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Devices;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    private readonly LocaleProvider _locale;
    private readonly TabNavigator? _tabNavigator;
    private readonly Func<string?>? _quamerenJwtProvider;
    private readonly Func<string?>? _deviceApiJwtProvider;
    private readonly ApConfigClient _apConfigClient;
    private readonly DeviceStatusClient? _deviceStatusClient;
    private readonly Func<string?>? _deviceStatusJwtProvider;

    /// <summary>
    /// Ordinal comparison makes type matching case-sensitive: "AP" or "Router" is not in this set.
    /// </summary>
    private static readonly HashSet<string> ApShellDeviceTypes = new(StringComparer.Ordinal)
    {
        "router",
        "ap",
        "wifi_ap",
        "wifi_ap_thin",
        "wireless_controller",
        "wlc"
    };

    private sealed record NatRuleRow(string Name, string Proto, string Sport, string Ip, string Dport);
    private sealed record DhcpBindRow(string Name, string Mac, string Ip);
    private sealed record UpnpPortMapping(string ExPort, string InPort, string Proto, string Host);
    private sealed record DeviceGroupMemberRow(string DeviceMac, string AddedAt, bool CanRemove);
    private sealed record TemplatePickerOption(int? Id, string DisplayName);
    private sealed record DevicePickerOption(string Mac, string DisplayName);

    public ApConfigTab(LocaleProvider locale, TabNavigator? tabNavigator = null, Func<string?>? quamerenJwtProvider = null, Func<string?>? deviceApiJwtProvider = null, DeviceStatusClient? deviceStatusClient = null, Func<string?>? deviceStatusJwtProvider = null)
    {
        InitializeComponent();

        _locale = locale;
        _tabNavigator = tabNavigator;
        _quamerenJwtProvider = quamerenJwtProvider;
        _deviceApiJwtProvider = deviceApiJwtProvider;
        _deviceStatusClient = deviceStatusClient;
        _deviceStatusJwtProvider = deviceStatusJwtProvider;
        // ApConfigClient always gets a provider: without a device-API token source it falls back
        // to one returning null, so the client is never built with a null delegate.
        _apConfigClient = new ApConfigClient(_deviceApiJwtProvider ?? (() => null));
        _locale.LanguageChanged += OnLanguageChanged;
        // Unsubscribes on Unload so the locale provider, which may outlive this tab, does not keep
        // it alive or update a detached control.
        Unloaded += (_, _) => _locale.LanguageChanged -= OnLanguageChanged;

        ApplyLocale();
    }

    /// <summary>Reset the tab to its blank state — used when switching the bound licence.</summary>
    public void ClearFields()
    {
        _deviceId = 0;
        // Resetting the device id and loaded config together leaves no stale target for a later
        // push.
        _loadedConfig = default;
        VersionText.Text = "v(n/a)";
        IdentityHostnameBox.Text = string.Empty;
        IdentityDomainBox.Text = string.Empty;
        IdentityAdminPasswordBox.Password = string.Empty;

        Radio2gEnableCombo.SelectedIndex = 0;
        Radio2gModeCombo.SelectedIndex = 0;
        Radio2gBandwidthCombo.SelectedIndex = 0;
        Radio2gTxPowerCombo.SelectedIndex = 0;

        Radio5gEnableCombo.SelectedIndex = 0;
        Radio5gModeCombo.SelectedIndex = 0;
        Radio5gBandwidthCombo.SelectedIndex = 0;
        Radio5gTxPowerCombo.SelectedIndex = 0;

        Main2gSsidBox.Text = string.Empty;
        Main2gPasswordBox.Password = string.Empty;
        Main2gEncryptionCombo.SelectedIndex = 0;
        Main2gHiddenCheck.IsChecked = false;

        Main5gSsidBox.Text = string.Empty;
        Main5gPasswordBox.Password = string.Empty;
        Main5gEncryptionCombo.SelectedIndex = 0;
        Main5gHiddenCheck.IsChecked = false;

        // R54b.2 v2.33.0 — guest WiFi form (only meaningful on AP/router types).
        Guest2gSsidBox.Text = string.Empty;
        Guest2gPasswordBox.Password = string.Empty;
        Guest2gEncryptionCombo.SelectedIndex = 0;
        Guest2gHiddenCheck.IsChecked = false;
        Guest2gDisabledCheck.IsChecked = false;
        Guest5gSsidBox.Text = string.Empty;
        Guest5gPasswordBox.Password = string.Empty;
        Guest5gEncryptionCombo.SelectedIndex = 0;
        Guest5gHiddenCheck.IsChecked = false;
        Guest5gDisabledCheck.IsChecked = false;

        SqcCheck.IsChecked = false;
        EchoIpBox.Text = string.Empty;
        FtpIpBox.Text = string.Empty;
        GoogleCheck.IsChecked = false;
        FacebookCheck.IsChecked = false;
        InstagramCheck.IsChecked = false;
        StatusText.Text = string.Empty;

        // R3.13 v2.31.0 — VLAN + Firewall sections (router-only — hidden for non-router types).
        VlanBox.Text = string.Empty;
        FirewallEnableCheck.IsChecked = false;
        // The observation box is reset to "0" rather than emptied so the field still holds a
        // number.
        FirewallObservationMinutesBox.Text = "0";
        NatSectionExpander.Visibility = Visibility.Collapsed;
        NatSectionExpander.IsExpanded = false;

        EsSectionExpander.Visibility = Visibility.Collapsed;
        EsSectionExpander.IsExpanded = false;
        EsCard.Visibility = Visibility.Collapsed;
        DeviceGroupCard.Visibility = Visibility.Collapsed;
        DhcpStaticBindsExpander.IsExpanded = false;
        DhcpStaticBindsExpander.Visibility = Visibility.Collapsed;
        PortForwardingExpander.IsExpanded = false;
        PortForwardingExpander.Visibility = Visibility.Collapsed;
        // NAT is hidden and collapsed above; this repeats the collapse only.
        NatSectionExpander.IsExpanded = false;

        // R54b.2 v2.33.0 — clear AP-shell hung-off groups, then hide everything until the next load decides.
        if (ApShellSectionsStack is not null)
        {
            // Items are cleared as well as hidden so groups filled for one device never carry over
            // to the next load.
            foreach (var group in new[] { ApSectionGroup, WifiSectionGroup })
            {
                group.Items.Clear();
                group.Visibility = Visibility.Collapsed;
            }

            ApShellSectionsStack.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only ApConfigException and HttpRequestException are caught and reported in StatusText; any
    /// other exception propagates to the caller.
    /// </summary>
    private async Task PushWifiConfigAsync(int deviceId, JsonElement config)
    {
        try
        {
            await _apConfigClient.PushConfigAsync(deviceId, "wifi", config);
            StatusText.Text = $"Pushed WiFi config to device {deviceId} at {DateTime.Now:t}.";
        }
        catch (ApConfigException ex)
        {
            StatusText.Text = "Failed to push WiFi config: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            // A transport failure is shown as the localized offline message, distinct from a
            // device-reported error.
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Reads the guest fields straight from the form, so it must run on the UI thread.
    /// </summary>
    private async Task PushGuestWifiConfigAsync(int deviceId)
    {
        try
        {
            var payload = new Dictionary<string, object>
            {
                ["ssid_2g"] = Guest2gSsidBox.Text,
                ["ssid_5g"] = Guest5gSsidBox.Text,
                ["password_2g"] = Guest2gPasswordBox.Password,
                ["password_5g"] = Guest5gPasswordBox.Password,
                ["encryption_2g"] = (Guest2gEncryptionCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "psk-mixed",
                ["encryption_5g"] = (Guest5gEncryptionCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "psk-mixed",
                ["hidden_2g"] = Guest2gHiddenCheck.IsChecked == true ? "1" : "0",
                ["hidden_5g"] = Guest5gHiddenCheck.IsChecked == true ? "1" : "0",
                ["disabled_2g"] = Guest2gDisabledCheck.IsChecked == true ? "1" : "0",
                ["disabled_5g"] = Guest5gDisabledCheck.IsChecked == true ? "1" : "0"
            };
            var json = JsonSerializer.Serialize(payload);
            // The payload is serialized and re-parsed so PushConfigAsync receives a JsonElement,
            // as the WiFi push does; the using keeps the document alive until the awaited push
            // completes, since the root element is only valid while its JsonDocument is
            // undisposed.
            using var doc = JsonDocument.Parse(json);
            await _apConfigClient.PushConfigAsync(deviceId, "guest-wifi", doc.RootElement);
            StatusText.Text = $"Pushed Guest WiFi config to device {deviceId} at {DateTime.Now:t}.";
        }
        catch (ApConfigException ex)
        {
            StatusText.Text = "Failed to push Guest WiFi config: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }
}

using System.Windows.Controls;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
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

    // The constructor over LocaleProvider / TabNavigator / DeviceStatusClient, its fields, ClearFields and the
    // Wi-Fi / guest Wi-Fi pushes belong to another version of this tab that nothing builds: the shell builds the
    // constructor in ApConfigTab.SetupSecurityServices.cs, and the Wi-Fi and guest Wi-Fi saves are built in ApConfigTab.NetworkWireless.cs
    // (SaveWifiButton_Click, SaveGuestWifiButton_Click).
}

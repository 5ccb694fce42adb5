using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;
using System.Windows.Controls;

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
    // WifiSaveButton_Click: single copy built in ApConfigTab.NetworkWireless.cs (SaveWifiButton_Click, with the password checks
    // and the device's reply).
}

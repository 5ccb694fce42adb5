/*
 * Defines the fixed two-level layout of the switch configuration tab: categories that hold
 * sub-tabs, each with a localization key and an advanced flag. BuildCategories builds a new list
 * of five categories in display order on every call. VisibleSubTabs filters a category's sub-tabs
 * according to whether advanced mode is on.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Id identifies the sub-tab, while DisplayNameKey is a localization key rather than display text.
/// </summary>
public sealed record SwitchConfigSubTab(
    string Id,
    string DisplayNameKey,
    bool IsAdvanced);

/// <summary>
/// The same Id string can appear at both levels: "deviceInfo" names a category and also one of its
/// own sub-tabs.
/// </summary>
public sealed record SwitchConfigCategory(
    string Id,
    string DisplayNameKey,
    IReadOnlyList<SwitchConfigSubTab> SubTabs)
{
    /// <summary>
    /// In advanced mode the SubTabs list itself is returned; otherwise a new list without the
    /// advanced entries is built. For example, "network" in basic mode yields vlan and ip.
    /// "systemSecurity" yields an empty list, because all five of its sub-tabs are advanced.
    /// </summary>
    public IReadOnlyList<SwitchConfigSubTab> VisibleSubTabs(bool advanced) =>
        advanced ? SubTabs : SubTabs.Where(t => !t.IsAdvanced).ToList();

    /// <summary>
    /// The full category/sub-tab placement for the switch configuration
    /// tab, in display order.
    /// </summary>
    public static IReadOnlyList<SwitchConfigCategory> BuildCategories() =>
        new List<SwitchConfigCategory>
        {
            new("overview", "switchConfigTab.category.overview", new List<SwitchConfigSubTab>
            {
                new("fleetOverview", "switchConfigTab.tabFleetOverview", false),
            }),
            new("deviceInfo", "switchConfigTab.category.deviceInfo", new List<SwitchConfigSubTab>
            {
                new("system", "switchConfigTab.tabSystem", false),
                new("deviceInfo", "switchConfigTab.tabDeviceInfo", false),
                new("systemInfo", "switchConfigTab.tabSystemInfo", true),
                new("resources", "switchConfigTab.tabResources", true),
                new("diagnostics", "switchConfigTab.tabDiagnostics", true),
            }),
            new("network", "switchConfigTab.category.network", new List<SwitchConfigSubTab>
            {
                new("vlan", "switchConfigTab.tabVlan", false),
                new("ip", "switchConfigTab.tabIp", false),
                new("snmp", "switchConfigTab.tabSnmp", true),
                new("lag", "switchConfigTab.tabLag", true),
                new("vlanMembership", "switchConfigTab.tabVlanMembership", true),
            }),
            new("portsPower", "switchConfigTab.category.portsPower", new List<SwitchConfigSubTab>
            {
                new("ports", "switchConfigTab.tabPorts", false),
                new("poe", "switchConfigTab.tabPoe", false),
                new("stormControl", "switchConfigTab.stormControl", true),
                new("lldp", "switchConfigTab.tabLldp", true),
            }),
            new("systemSecurity", "switchConfigTab.category.systemSecurity", new List<SwitchConfigSubTab>
            {
                new("stp", "switchConfigTab.tabStp", true),
                new("qos", "switchConfigTab.tabQos", true),
                new("time", "switchConfigTab.tabTime", true),
                new("syslog", "switchConfigTab.tabSyslog", true),
                new("accounts", "switchConfigTab.tabAccounts", true),
            }),
        };
}

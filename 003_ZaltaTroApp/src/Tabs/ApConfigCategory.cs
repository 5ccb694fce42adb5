/*
 * Describes a fixed two-level menu of access-point configuration screens, in which each category
 * holds an ordered list of sub-tabs, each with an id and a display-name key. BuildCategories
 * builds six categories in a fixed order, with new instances on every call.
 */
using System.Collections.Generic;

namespace ZaltaTro.App.Tabs;

public sealed record ApConfigSubTab(string Id, string DisplayNameKey);

/// <summary>
/// Record equality compares SubTabs by list reference, not by contents, so two categories holding
/// equal sub-tabs in separate lists are not equal.
/// </summary>
public sealed record ApConfigCategory(
    string Id,
    string DisplayNameKey,
    IReadOnlyList<ApConfigSubTab> SubTabs)
{
    /// <summary>
    /// True only when SubTabs has zero entries; a null SubTabs throws here. None of the built-in
    /// categories is empty, since the smallest, system, holds one sub-tab.
    /// </summary>
    public bool IsEmpty => SubTabs.Count == 0;

    /// <summary>
    /// Every call allocates new lists and records, so results from two calls are never equal as
    /// categories, even with identical contents.
    /// </summary>
    public static IReadOnlyList<ApConfigCategory> BuildCategories()
    {
        // Order here is the order returned: wireless 7, network 8, security 4, services 5, system
        // 1, templates 3, for 28 sub-tabs in total, and every sub-tab id is distinct.
        return new List<ApConfigCategory>
        {
            new("wireless", "apConfigTab.category.wireless", new List<ApConfigSubTab>
            {
                new("macSectionPush",          "apConfigTab.macSectionPush"),
                new("wirelessWifi",            "apConfigTab.wireless.wifiTab"),
                new("wirelessGuestWifi",       "apConfigTab.wireless.guestWifiTab"),
                new("wirelessWifiAdv",         "apConfigTab.wireless.wifiAdvTab"),
                new("wirelessWps",             "apConfigTab.wireless.wpsTab"),
                new("wirelessCountryCode",     "apConfigTab.wireless.countryCodeTab"),
                new("wirelessRoaming",         "apConfigTab.wireless.roamingTab"),
            }),
            new("network", "apConfigTab.category.network", new List<ApConfigSubTab>
            {
                new("networkWan",      "apConfigTab.network.wan"),
                new("networkLan",      "apConfigTab.network.lan"),
                new("networkDmz",      "apConfigTab.network.dmz"),
                new("networkMacClone", "apConfigTab.network.macClone"),
                new("networkNat",      "apConfigTab.network.nat"),
                new("networkDhcpBind", "apConfigTab.network.dhcpBind"),
                new("networkIgmp",     "apConfigTab.network.igmp"),
                new("networkUpnp",     "apConfigTab.network.upnp"),
            }),
            new("security", "apConfigTab.category.security", new List<ApConfigSubTab>
            {
                new("securityIpFilter",   "apConfigTab.security.ipFilterTab"),
                new("securityMacFilter",  "apConfigTab.security.macFilterTab"),
                new("securityUrlFilter",  "apConfigTab.security.urlFilterTab"),
                new("securityRateLimit",  "apConfigTab.security.rateLimitTab"),
            }),
            new("services", "apConfigTab.category.services", new List<ApConfigSubTab>
            {
                new("subApTab",           "apConfigTab.subApTab"),
                new("servicesMesh",       "apConfigTab.services.meshTab"),
                new("servicesQos",        "apConfigTab.services.qosTab"),
                new("servicesVpn",        "apConfigTab.services.vpnTab"),
                new("servicesPortalConfig", "apConfigTab.services.portalConfigTab"),
            }),
            new("system", "apConfigTab.category.system", new List<ApConfigSubTab>
            {
                new("deviceIdTabPush",    "apConfigTab.deviceIdTabPush"),
            }),
            new("templates", "apConfigTab.category.templates", new List<ApConfigSubTab>
            {
                new("wifiTemplateTab",   "apConfigTab.wifiTemplateTab"),
                new("configTemplates",   "apConfigTab.configTemplates.tabHeader"),
                new("deviceGroups",      "apConfigTab.deviceGroups.tabHeader"),
            }),
        };
    }
}

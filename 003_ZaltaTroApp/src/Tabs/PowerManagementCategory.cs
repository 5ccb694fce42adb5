using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Category inside the Power module. Each category holds an ordered
/// list of sub-tabs.
/// </summary>
/// <param name="Id">Stable, hardcoded identifier for the category
/// (for example <c>"overview"</c>, <c>"powerSources"</c>).</param>
/// <param name="DisplayNameKey">Resource key that resolves to the
/// user-facing category label, e.g.
/// <c>powerManagementTab.category.overview</c>.</param>
/// <param name="SubTabs">Ordered list of sub-tabs within the category,
/// each with its own advanced-mode gate.</param>
public sealed record PowerManagementCategory(
    string Id,
    string DisplayNameKey,
    IReadOnlyList<PowerManagementSubTab> SubTabs)
{
    /// <summary>
    /// Returns the visible sub-tabs for a given advanced-mode flag.
    /// </summary>
    /// <param name="advanced">True if AdvancedMode is on; the result
    /// set then includes every sub-tab. False if AdvancedMode is off and
    /// only sub-tabs with IsAdvanced == false are returned.</param>
    public IReadOnlyList<PowerManagementSubTab> VisibleSubTabs(bool advanced)
    {
        // A category whose sub-tabs are all advanced, such as powerSources, comes back empty in
        // basic mode rather than null. Callers should hide such a category instead of showing an
        // empty header.
        if (!advanced)
        {
            // Filtering always builds a fresh list, so a caller that mutates the result cannot
            // touch SubTabs. Order is kept, so overview in basic mode yields devices then alerts.
            return SubTabs
                .Where(t => !t.IsAdvanced)
                .ToList();
        }

        // Advanced mode hands back SubTabs itself, not a copy. The result must not be cast back to
        // List and edited, since that would change the category's shared sub-tab list.
        return SubTabs;
    }

    /// <summary>
    /// Builds the category hierarchy of the Power module.
    ///
    /// <list type="bullet">
    ///   <item>
    ///     <description><c>overview</c> (non-advanced):
    ///         <c>devices</c>, <c>alerts</c>.</description>
    ///   </item>
    ///   <item>
    ///     <description><c>powerSources</c> (advanced-mode gate):
    ///         <c>ups</c>, <c>dcPower</c>, <c>batterySolar</c>.</description>
    ///   </item>
    ///   <item>
    ///     <description><c>poe</c> (advanced-mode gate):
    ///         <c>poeSummary</c>, <c>poeBudget</c>, <c>poeHistory</c>.</description>
    ///   </item>
    ///   <item>
    ///     <description><c>energyStorage</c> (advanced-mode gate):
    ///         <c>energy</c>, <c>nas</c>, <c>nasBackupJobs</c>.</description>
    ///   </item>
    /// </list>
    /// </summary>
    /// <returns>Ordered list of 4 categories holding 11 sub-tabs in
    /// total. A new list is built on every call.</returns>
    public static IReadOnlyList<PowerManagementCategory> BuildCategories()
    {
        // Ids are matched as plain strings, and nothing checks that they are unique. Renaming or
        // duplicating an id, or a DisplayNameKey that lacks a resource entry, only shows up at
        // runtime. The list order here sets the order of the categories and sub-tabs on screen.
        List<PowerManagementCategory> result = new()
        {
            new PowerManagementCategory(
                Id: "overview",
                DisplayNameKey: "powerManagementTab.category.overview",
                SubTabs: new List<PowerManagementSubTab>
                {
                    new("devices", "powerManagementTab.devices", IsAdvanced: false),
                    new("alerts", "powerManagementTab.alerts", IsAdvanced: false),
                }),
            new PowerManagementCategory(
                Id: "powerSources",
                DisplayNameKey: "powerManagementTab.category.powerSources",
                SubTabs: new List<PowerManagementSubTab>
                {
                    new("ups", "powerManagementTab.tabUps", IsAdvanced: true),
                    new("dcPower", "powerManagementTab.tabDcPower", IsAdvanced: true),
                    new("batterySolar", "powerManagementTab.tabBatterySolar", IsAdvanced: true),
                }),
            new PowerManagementCategory(
                Id: "poe",
                DisplayNameKey: "powerManagementTab.category.poe",
                SubTabs: new List<PowerManagementSubTab>
                {
                    new("poeSummary", "powerManagementTab.tabPoeSummary", IsAdvanced: true),
                    new("poeBudget", "powerManagementTab.tabPoeBudget", IsAdvanced: true),
                    new("poeHistory", "powerManagementTab.tabPoeHistory", IsAdvanced: true),
                }),
            new PowerManagementCategory(
                Id: "energyStorage",
                DisplayNameKey: "powerManagementTab.category.energyStorage",
                SubTabs: new List<PowerManagementSubTab>
                {
                    new("energy", "powerManagementTab.tabEnergy", IsAdvanced: true),
                    new("nas", "powerManagementTab.tabNas", IsAdvanced: true),
                    new("nasBackupJobs", "powerManagementTab.tabNasBackupJobs", IsAdvanced: true),
                }),
        };

        // Each call builds new records and lists, so two calls return equal records that are not
        // the same instances.
        return result;
    }
}

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Site-scope predicate for the device list. A flat list of device summaries
/// (<c>/api/devices</c>) carries a nullable <c>SiteId</c>, so a device is in scope when:
/// <list type="bullet">
/// <item><description>no site is selected (unscoped) → everything is in scope;</description></item>
/// <item><description>the device is not assigned to any site; or</description></item>
/// <item><description>the device's <c>SiteId</c> equals the selected site.</description></item>
/// </list>
/// </summary>
public static class DeviceSiteScope
{
    /// <summary>
    /// Lenient scope: unassigned devices (null SiteId) stay visible under any selected site.
    /// </summary>
    public static bool IsInScope(int? deviceSiteId, int? selectedSiteId)
        => selectedSiteId is null || deviceSiteId is null || deviceSiteId == selectedSiteId;

    /// <summary>
    /// Apply the site-scope to a device list; the input is returned unfiltered when
    /// no site is selected.
    /// </summary>
    public static IReadOnlyList<FleetDevice> Apply(
        IReadOnlyList<FleetDevice> devices, int? selectedSiteId)
        => selectedSiteId is null
            ? devices
            : devices.Where(d => IsInScope(d.SiteId, selectedSiteId)).ToList();

    /// <summary>
    /// Strict equality scoping for the stats strip: a scoped stats strip counts
    /// exactly the selected site's own devices, so unassigned devices are not
    /// counted under a selection.
    /// </summary>
    public static IReadOnlyList<FleetDevice> ForStats(
        IReadOnlyList<FleetDevice> devices, int? selectedSiteId)
        => selectedSiteId is null
            ? devices
            : devices.Where(d => d.SiteId == selectedSiteId).ToList();

    /// <summary>
    /// Number of devices that are NOT assigned to any site. Returns 0 when no
    /// device is unassigned.
    /// </summary>
    public static int CountUnassigned(IEnumerable<FleetDevice> devices)
        => devices.Count(d => d.SiteId is null);
}

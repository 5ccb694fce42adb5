using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Fleet;

/// <summary>The registered driver types — one per vendor protocol — the
/// worker can talk to. Ordered for the picker.</summary>
public static class DeviceDriverCatalog
{
    /// <summary>
    /// Order matters only for the picker; IsKnown is a plain membership test, so a new driver type
    /// can go anywhere without changing lookups. Matching is exact and case-sensitive.
    /// </summary>
    public static readonly IReadOnlyList<string> DriverTypes =
    [
        "sw_cgi_v1", "sw_managed_realtek", "sw_cgi_v2", "sw_rest_v1", "sw_rest_v2",
        "sw_json_v1", "sw_cloud_mqtt", "sw_json_mqtt",
        "ap_luci", "ap_aldatec_cgi", "ap_aldatec_opcode", "ap_mtk_cgi",
        "ap_cloud_mqtt", "ap_cloud_v2",
        "gw_m2m_tcp",
        "cam_cgi_v1", "cam_xai",
        "nvr_sdk",
        "gpon_cli",
        "sw_ubiquiti_ssh", "sw_mikrotik_ssh", "sw_mikrotik_rest", "sw_unifi_rest",
        "sw_alcatel_stellar_ssh", "sw_cisco_ssh", "sw_netgear_ssh",
        "nvr_onvif",
    ];

    /// <summary>True when <paramref name="driverType"/> is one the catalog knows.</summary>
    public static bool IsKnown(string? driverType) =>
        !string.IsNullOrEmpty(driverType) && DriverTypes.Contains(driverType);
    /// <summary>Resolves the driver a save should set, or <c>null</c> when it must
    /// not change: nothing was selected, or the selection equals the current
    /// driver (ordinal comparison).</summary>
    public static string? ResolveDriverTypeUpdate(string? current, string? selected)
    {
        // Null or empty means no driver was reported, so the saved choice is kept rather than
        // cleared.
        if (string.IsNullOrEmpty(selected)) return null;   // nothing reported
        // Ordinal, so a change of case alone, such as "SW_CGI_V1" against "sw_cgi_v1", still
        // counts as a new driver.
        if (string.Equals(selected, current, StringComparison.Ordinal)) return null;  // unchanged
        return selected;
    }
}

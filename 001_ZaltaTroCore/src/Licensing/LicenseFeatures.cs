using System.Collections.Generic;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// The FenvoRix entitlement features.
///
/// These are the entitlement CODES a tenant license token grants — the
/// <c>features</c> claim in the signed payload — and they are deliberately
/// <b>codes, not prices</b>.
///
/// BILLABLE surfaces (device management, streaming, dashboard) require one of these
/// feature codes; a missing code disables that surface, not the FenvoRix install.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>The device plane: History panel + device control / settings editor.</summary>
    public const string DeviceManagement = "device_management";

    /// <summary>Video sessions.</summary>
    public const string Streaming = "streaming";

    /// <summary>The dashboard's managed surfaces.</summary>
    public const string Dashboard = "dashboard";

    /// <summary>Every managed feature a license payload grants.</summary>
    public static readonly IReadOnlyList<string> AllManaged =
        new[] { DeviceManagement, Streaming, Dashboard };
}

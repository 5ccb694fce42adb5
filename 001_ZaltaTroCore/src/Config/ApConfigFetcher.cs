namespace ZaltaTro.Core.Config;

/// <summary>
///     2.17.0: LAN identity and DHCP pool for the AP.
/// </summary>
public record LanState(string Ip, string Netmask, string DhcpEnable, string DhcpStart, string DhcpEnd);

/// <summary>
///     WAN and LAN settings of the AP.
/// </summary>
public record NetworkState(WanState Wan, LanState Lan);

/// <summary>
///     Mesh and roaming settings (null = not reported).
/// </summary>
public record MeshState(
    bool? Enabled,
    bool? BandSteering,
    bool? Roaming11r,
    bool? Roaming11k,
    bool? Roaming11v,
    int? RssiThreshold);

/// <summary>
///     Full AP configuration model.
///     Sections may be null when they are not reported.
/// </summary>
public record ApConfigMacAll(
    string Mac,
    string DeviceName,
    string DeviceIp,
    string Model,
    string Driver,
    RadioState? Radio,
    SsidState? Ssid,
    SecurityState? Security,
    NetworkState? Network,
    MeshState? Mesh);

/// <summary>
/// Carries the status code of a failed configuration request so callers can branch on it instead of
/// parsing the message text.
/// </summary>
public class ApConfigMacException : Exception
{
    /// <summary>
    /// The message goes to the base exception unchanged; the status code is stored as given, with
    /// no range check.
    /// </summary>
    public ApConfigMacException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}

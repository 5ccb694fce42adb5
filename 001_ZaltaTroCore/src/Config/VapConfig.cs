namespace ZaltaTro.Core.Config
{
    /// <summary>
    /// VAP (Virtual Access Point) configuration. Each SSID on an AP or WLAN is
    /// a separate VAP with its own security encode, password, VLAN, and roaming settings.
    /// </summary>
    public record VapConfig(
        string Id,
        string Ssid,
        string Encode,
        string Password,
        string VlanId,
        string Enable,
        string SsidHide,
        string? Bssid = null);
}

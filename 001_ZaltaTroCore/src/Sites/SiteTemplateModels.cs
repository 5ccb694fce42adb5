/*
 * Immutable records describe a site template: wireless networks, VLANs, raw radio, alert and
 * security text, a time server and DNS servers, each with a factory for starting values.
 */
using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Sites;

public record SiteTemplateSsid(
    int Number,
    string Name,
    string AuthMode,
    string Psk,
    int VlanId,
    int BandwidthUp,
    int BandwidthDown,
    string Encryption,
    string Splash,
    bool Visible,
    string Band,
    bool WalledGarden)
{
    /// <summary>
    /// Number starts at 0; the network is visible, PSK with WPA2, dual band, no splash, an empty
    /// key and zero bandwidth both ways.
    /// </summary>
    public static SiteTemplateSsid CreateDefault(string name, int vlanId = 1) =>
        new(0, name, "psk", string.Empty, vlanId, 0, 0, "WPA2", "none", true, "dual", false);
}

public record SiteTemplateVlan(
    int Id,
    string Name,
    string Subnet,
    bool Dhcp,
    string DhcpRange)
{
    /// <summary>
    /// DHCP is on, while subnet and range stay empty strings.
    /// </summary>
    public static SiteTemplateVlan CreateDefault(int id, string name) =>
        new(id, name, string.Empty, true, string.Empty);
}

public record SiteTemplateConfig(
    IReadOnlyList<SiteTemplateSsid> Ssids,
    IReadOnlyList<SiteTemplateVlan> Vlans,
    string? RadioRaw,
    string? AlertsRaw,
    string? SecurityRaw,
    string Ntp,
    IReadOnlyList<string> Dns)
{
    /// <summary>
    /// A new config has no networks or VLANs and null raw sections, but a default time server and
    /// two DNS servers.
    /// </summary>
    public static SiteTemplateConfig Empty() => new(
        Array.Empty<SiteTemplateSsid>(),
        Array.Empty<SiteTemplateVlan>(),
        null,
        null,
        null,
        "pool.ntp.org",
        new[] { "8.8.8.8", "8.8.4.4" });
}

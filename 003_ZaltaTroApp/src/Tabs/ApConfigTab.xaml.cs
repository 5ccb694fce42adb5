using System.Windows.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Unified device configuration hub. Merges the original AP Configuration
/// (Wi-Fi radios / SSIDs / mesh / country code / roaming) with the
/// broad device-configuration surface (WAN / LAN / DMZ / MAC-Clone /
/// NAT / DHCP-Bind / IGMP / UPnP / IP-Filter / MAC-Filter / URL-Filter /
/// Rate Limit / dual-band Wi-Fi / Guest SSID / WPS / Advanced WiFi /
/// Band Steering / Isolation / SSID Hide / VLAN / QoS / VPN / Portal /
/// Mesh / Time Reboot).
///
/// The surface is arranged as a nested navigation:
///
/// Level 1 — Category (Network / Security / Wireless / Services)
/// Level 2 — Sub-Tab
/// </summary>
public partial class ApConfigTab : UserControl, IDisposable
{
    // The clients, _deviceCache, _siteContext, _locale, _openDiscoveryWindow and _uiPreferencesStore:
    // single copy declared in ApConfigTab.SetupSecurityServices.cs beside the constructor that sets them.
    /// <summary>
    /// Kept as a field so the same delegate can be detached from the site context on dispose.
    /// </summary>
    private Action? _onSiteChangedRefresh;
    private bool _disposed;
    /// <summary>
    /// These three flags are tracked separately for radio, SSID and security.
    /// </summary>
    private bool _radio6gAvailable;
    private bool _ssid6gAvailable;
    private bool _security6gAvailable;
    private SubApInfo? _selectedSubAp;
    private WifiTemplateInfo? _selectedTemplate;
    /// <summary>
    /// Numbering starts at 1 rather than 0, so this holds the VAP index as the one-based value, not
    /// a list position; the template editor keeps its own index in _tplCurrentVapIndex.
    /// </summary>
    private int _tplCurrentVapIndex = 1;
    private ConfigTemplate? _selectedConfigTemplate;
    private DeviceGroup? _selectedDeviceGroup;
    private int _currentVapIndex = 1;
    private string _selectedCategoryId = "network";

    /// <summary>
    /// The default sub-tab is the first Network tab id, which keeps it consistent with the default
    /// category above; changing one without the other leaves a sub-tab outside its category.
    /// </summary>
    private string? _selectedSubTabId = "networkWan";
}

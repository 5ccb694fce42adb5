// Electronic Map models: pin alarm severity and camera thumbnail outcome.

namespace ZaltaTro.Core.ElectronicMap;

/// <summary>
/// Coarse operator-facing alarm severity for an electronic-map / live-dashboard pin, mirroring
/// the Hub's own severity ladder (None, Info, Warning, High, Critical): no active alarm =
/// <see cref="None"/>, "something went offline" = <see cref="Warning"/> (orange), and anything
/// worse = <see cref="Critical"/> (red).
/// </summary>
public enum MapAlertSeverity
{
    /// <summary>No active alarm on this pin.</summary>
    None,
    /// <summary>Informational.</summary>
    Info,
    /// <summary>"Something went offline" — e.g. the device's uplink/backhaul (WAN) is down but the
    /// device itself is still answering management polls. Orange.</summary>
    Warning,
    /// <summary>High severity.</summary>
    High,
    /// <summary>"Site critical" — rogue AP / wrong-SSID / power / core failure. Red.</summary>
    Critical,
}

/// <summary>One camera PNG thumbnail's production outcome, for the caller to route onto the
/// pin's glyph. <see cref="NotACamera"/> / <see cref="Unavailable"/> both leave the caller
/// holding the flat camera icon.</summary>
public enum PinThumbnailStatus
{
    /// <summary>Capture succeeded — <c>PngBytes</c> holds a real camera PNG.</summary>
    Ok,
    /// <summary>The device is not a camera — never attempted.</summary>
    NotACamera,
    /// <summary>The camera produced no frame — fallback to the flat icon.</summary>
    Unavailable,
}

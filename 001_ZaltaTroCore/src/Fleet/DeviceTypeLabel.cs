namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Friendly UI labels for the <c>device_type</c> wire values. Display-only — the raw
/// token still round-trips to the API. Unknown tokens fall back to the raw
/// string so a newly-added type stays visible.
/// </summary>
public static class DeviceTypeLabel
{
    /// <summary>
    /// Case-insensitive lookup, so "NVR" and "nvr" map alike; switch and cgi_switch share one
    /// label.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nvr"] = "NVR",
            ["camera_xai"] = "Camera (XAI)",
            ["camera_older"] = "Camera (Legacy)",
            ["switch"] = "Switch",
            ["cgi_switch"] = "Switch",
            ["ap"] = "Access Point",
            ["wifi_ap"] = "WiFi AP",
            ["router"] = "Router",
            ["wireless_controller"] = "Wireless Controller",
            ["olt"] = "OLT",
            ["onu"] = "ONU",
            ["access_control"] = "Access Control",
            ["unknown"] = "Unknown",
        };

    public static string Friendly(string? deviceType)
    {
        // Null or blank input renders as "Unknown", the same as the explicit unknown token.
        if (string.IsNullOrWhiteSpace(deviceType))
            return Map["unknown"];
        // Unmapped tokens pass through unchanged, keeping their original casing.
        return Map.TryGetValue(deviceType, out var label) ? label : deviceType;
    }
}

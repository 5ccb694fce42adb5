namespace ZaltaTro.Core.Portal;

/// <summary>
/// A quick-start template preset — a pre-configured portal theme that an admin
/// can pick to populate a default splash-page identity (colours and hero title).
/// </summary>
/// <param name="Key">Stable machine key (e.g. "hotel").</param>
/// <param name="Label">Short display label shown in the preset chip (e.g. "Hotel").</param>
/// <param name="Description">One-line caption shown under the chip (e.g. "Elegant design for hospitality").</param>
/// <param name="BgColor">Background color hex (e.g. "#1a1a2e").</param>
/// <param name="FgColor">Foreground / text color hex (e.g. "#fff").</param>
/// <param name="AccentColor">Accent color hex (e.g. "#d4a55a").</param>
/// <param name="WelcomeTitle">Default hero heading (e.g. "Welcome to Our Hotel").</param>
public record PortalQuickStartPreset(
    string Key,
    string Label,
    string Description,
    string BgColor,
    string FgColor,
    string AccentColor,
    string WelcomeTitle);

/// <summary>
/// Canonical catalogue of quick-start template presets.
/// </summary>
public static class PortalQuickStartPresets
{
    /// <summary>The five built-in quick-start presets.</summary>
    public static IReadOnlyList<PortalQuickStartPreset> All { get; } =
    [
        new("hotel",
            "Hotel",
            "Elegant design for hospitality",
            BgColor: "#1a1a2e", FgColor: "#fff", AccentColor: "#d4a55a",
            WelcomeTitle: "Welcome to Our Hotel"),
        new("cafe",
            "Coffee Shop",
            "Warm and inviting for coffee shops",
            BgColor: "#2d1b0e", FgColor: "#fff", AccentColor: "#f59e0b",
            WelcomeTitle: "☕ Free WiFi"),
        new("office",
            "Office",
            "Professional office portal",
            BgColor: "#0f172a", FgColor: "#fff", AccentColor: "#3b82f6",
            WelcomeTitle: "Office Guest WiFi"),
        new("internet_cafe",
            "Internet Cafe",
            "Voucher-code access for internet cafes",
            BgColor: "#1e1e2e", FgColor: "#fff", AccentColor: "#ef4444",
            WelcomeTitle: "🎮 Internet Cafe"),
        new("event",
            "Event WiFi",
            "Bold design for conferences",
            BgColor: "#0d1117", FgColor: "#fff", AccentColor: "#a855f7",
            WelcomeTitle: "🎉 Event WiFi"),
    ];
}

using ZaltaTro.Core.Localization;

namespace ZaltaTro.Core.Realtime;

/// <summary>
/// Names the device a <see cref="DeviceEvent"/> is about for user-facing surfaces (activity
/// feed, toasts).
/// </summary>
public static class DeviceEventSubject
{
    /// <summary>"device #{0}" -- events carrying only the id.</summary>
    public const string DeviceIdOnlyKey = "dashboardTab.feed.deviceIdOnly";

    /// <summary>Neither name nor id present.</summary>
    public const string NoDeviceKey = "dashboardTab.feed.noDeviceIdentifier";

    /// <summary>
    /// Device name first, then MAC, then "device #{id}", else the no-device text.
    /// </summary>
    public static string Describe(DeviceEvent evt, LocaleCatalog locale)
    {
        // Both arguments are required, even when only the name would be used.
        ArgumentNullException.ThrowIfNull(evt);
        ArgumentNullException.ThrowIfNull(locale);

        // Whitespace-only values count as absent, and each field falls through to the next one in
        // order.
        if (!string.IsNullOrWhiteSpace(evt.DeviceName))
            return evt.DeviceName!;
        if (!string.IsNullOrWhiteSpace(evt.Mac))
            return evt.Mac!;
        if (!string.IsNullOrWhiteSpace(evt.DeviceId))
            return string.Format(locale.Get(DeviceIdOnlyKey), evt.DeviceId);
        return locale.Get(NoDeviceKey);
    }
}

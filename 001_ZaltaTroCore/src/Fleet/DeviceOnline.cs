/*
 * Decides whether a fleet device counts as online by comparing its last-seen time with a window,
 * falling back to the reported status when no time is known. Comparisons go through ToUtc, which
 * treats unspecified-kind times as UTC.
 */
using System.Globalization;

namespace ZaltaTro.Core.Fleet;

public readonly record struct OnlineWindow(int Seconds, OnlineWindowSource Source)
{
    public const int DefaultSeconds = 900;

    /// <summary>
    /// A zero or negative server value falls back to the 900-second default.
    /// </summary>
    public static OnlineWindow FromServer(int seconds) =>
        new(seconds > 0 ? seconds : DefaultSeconds, OnlineWindowSource.FromServer);

    public static OnlineWindow AssumedDefault() =>
        new(DefaultSeconds, OnlineWindowSource.AssumedDefault);
}

public static class DeviceOnline
{
    public static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>
    /// A known lastSeen overrides the status. With a 900-second window, now 12:15:00 and lastSeen
    /// 12:00:00, the cutoff equals lastSeen, so the strict &gt; reports offline.
    /// </summary>
    public static bool IsOnline(string status, DateTime? lastSeen, OnlineWindow window, DateTime nowUtc)
    {
        if (lastSeen is { } seen)
        {
            return ToUtc(seen) > ToUtc(nowUtc).AddSeconds(-window.Seconds);
        }

        return string.Equals(status, "online", StringComparison.OrdinalIgnoreCase);
    }

    public static DateTime ToLocalForDisplay(DateTime value) => ToUtc(value).ToLocalTime();

    public static DateTime? WireTimeToLocal(string? raw)
    {
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return null;
        }

        return ToLocalForDisplay(parsed);
    }

    public static bool IsOnline(FleetDevice device, OnlineWindow window, DateTime nowUtc) =>
        IsOnline(device.Status, device.LastSeen, window, nowUtc);

    /// <summary>
    /// A stale "online" becomes "offline"; any other status passes through unchanged.
    /// </summary>
    public static string EffectiveStatus(FleetDevice device, OnlineWindow window, DateTime nowUtc)
    {
        if (IsOnline(device, window, nowUtc))
        {
            return "online";
        }

        if (string.Equals(device.Status, "online", StringComparison.OrdinalIgnoreCase))
        {
            return "offline";
        }

        return device.Status;
    }

    public static bool IsNeverCheckedIn(FleetDevice device) =>
        device.LastSeen is null && !string.Equals(device.Status, "online", StringComparison.OrdinalIgnoreCase);
}

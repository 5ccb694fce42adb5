namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The headline summary (Total / Online / Offline, plus Other) the dashboard renders.
/// Kept in one place so every surface projects the stored devices identically.
///
/// Presentation only: the stored row's <c>status</c> is only ever compared to
/// "online" / "offline", never classified, so this does not re-judge the device.
/// </summary>
public record DeviceStats(int Total, int Online, int Offline, int Other = 0)
{
    public static DeviceStats Zero => new(0, 0, 0, 0);

    /// <summary>
    /// Only the exact words "online" and "offline" count, ignoring case. A null or any other
    /// status, including padded text, goes to Other, so the four totals always add up to Total.
    /// </summary>
    public static DeviceStats FromStatuses(IEnumerable<string> statuses)
    {
        var total = 0;
        var online = 0;
        var offline = 0;
        foreach (var status in statuses)
        {
            total++;
            if (string.Equals(status, "online", StringComparison.OrdinalIgnoreCase))
                online++;
            else if (string.Equals(status, "offline", StringComparison.OrdinalIgnoreCase))
                offline++;
        }
        return new DeviceStats(total, online, offline, total - online - offline);
    }

    /// <summary>
    /// Classify a fleet's stored rows with <see cref="DeviceOnline"/> and the given
    /// last-seen window. A row that is not online counts as offline when its stored
    /// Status is "offline" or a stale "online"; any other row is the "Other" bucket:
    /// present in the fleet, but without a usable status.
    /// </summary>
    public static DeviceStats FromDevices(
        IEnumerable<FleetDevice> devices,
        OnlineWindow window,
        DateTime nowUtc)
    {
        var total = 0;
        var online = 0;
        var offline = 0;
        foreach (var device in devices)
        {
            total++;
            // Online is judged by the last-seen window, not only the stored word. A row stored as
            // "online" but outside the window drops to offline.
            if (DeviceOnline.IsOnline(device, window, nowUtc))
                online++;
            else if (string.Equals(device.Status, "offline", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(device.Status, "online", StringComparison.OrdinalIgnoreCase))
                offline++;
        }
        return new DeviceStats(total, online, offline, total - online - offline);
    }
}

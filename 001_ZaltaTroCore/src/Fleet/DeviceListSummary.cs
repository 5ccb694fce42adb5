/*
 * Tallies a device sequence in one pass into total, online, offline and never-checked-in counts,
 * judging online status against the given window and UTC time.
 */
namespace ZaltaTro.Core.Fleet;

public sealed record DeviceListSummary(
    int Total,
    int Online,
    int Offline,
    int NeverCheckedIn)
{
    public static DeviceListSummary FromDevices(
        IEnumerable<FleetDevice> devices,
        OnlineWindow window,
        DateTime nowUtc)
    {
        var total = 0;
        var online = 0;
        var never = 0;
        foreach (var device in devices)
        {
            total++;
            if (DeviceOnline.IsOnline(device, window, nowUtc))
                online++;
            else if (DeviceOnline.IsNeverCheckedIn(device))
                never++;
        }
        // Offline is whatever remains, so 10 devices with 6 online and 1 never checked in give 3
        // offline.
        return new DeviceListSummary(total, online, total - online - never, never);
    }
}

/*
 * Turns alert inbox items into per-device pin state for the map. ParseSeverity maps free-text
 * severity onto MapAlertSeverity and IsOpen decides which alerts count. Summarize folds the open
 * alerts into one PinAlertState per device, which For looks up and OpenAlertsFor lists in detail.
 */
using ZaltaTro.Core.Alerts;

namespace ZaltaTro.Core.ElectronicMap
{
    public record PinAlertState(int DeviceId, int OpenCount, MapAlertSeverity Highest);

    public static class MapAlertOverlay
    {
        /// <summary>
        /// The text is trimmed and lower-cased first, so " Major " gives High; null, empty and any
        /// unlisted word fall to Info.
        /// </summary>
        public static MapAlertSeverity ParseSeverity(string? severity) => (severity?.Trim().ToLowerInvariant()) switch
        {
            "critical" or "crit"             => MapAlertSeverity.Critical,
            "high" or "major" or "error"     => MapAlertSeverity.High,
            "warn" or "warning" or "medium"  => MapAlertSeverity.Warning,
            _                                => MapAlertSeverity.Info, // info/low/unknown
        };

        public static bool IsOpen(AlertInboxItem alert) => !alert.Acknowledged && !alert.Cleared;

        public static IReadOnlyDictionary<int, PinAlertState> Summarize(IEnumerable<AlertInboxItem> alerts)
        {
            var acc = new Dictionary<int, PinAlertState>();
            foreach (var alert in alerts)
            {
                // Alerts with no device id are dropped here, as are acknowledged or cleared ones.
                if (alert.DeviceId is not int deviceId || !IsOpen(alert)) continue;
                var sev = ParseSeverity(alert.Severity);
                // Two open alerts on one device, "warn" then "crit", give OpenCount 2 and Highest
                // set to whichever severity compares greater.
                acc[deviceId] = acc.TryGetValue(deviceId, out var existing)
                    ? existing with
                    {
                        OpenCount = existing.OpenCount + 1,
                        Highest = sev > existing.Highest ? sev : existing.Highest
                    }
                    : new PinAlertState(deviceId, 1, sev);
            }
            return acc;
        }

        public static PinAlertState? For(IReadOnlyDictionary<int, PinAlertState> states, int deviceId)
            => states.TryGetValue(deviceId, out var state) ? state : null;

        public static IReadOnlyList<AlertInboxItem> OpenAlertsFor(IEnumerable<AlertInboxItem> alerts, int deviceId)
            => alerts.Where(a => a.DeviceId == deviceId && IsOpen(a)).ToList();
    }
}

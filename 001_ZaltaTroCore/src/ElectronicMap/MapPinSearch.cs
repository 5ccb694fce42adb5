/*
 * Finds map pins by a trimmed, case-insensitive substring query. It first checks each pin's device
 * name and MAC through the device list and, failing that, the enum name of the device's highest
 * open alert severity. Find returns one pin and prefers any text hit over a severity hit; Matches
 * returns the ids of every hit.
 */
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.ElectronicMap
{
    // Pure text search over pins. No map math, no UI.
    public static class MapPinSearch
    {
        // Match on device name, MAC, or an alert-severity token. Returns the first match, or null.
        public static ElectronicMapPin? Find(
            IReadOnlyList<ElectronicMapPin> pins,
            IReadOnlyList<FleetDevice> devices,
            IReadOnlyDictionary<int, PinAlertState> alertStates,
            string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            string q = query.Trim();

            // The text pass covers all pins before the severity pass, so a name match on a later
            // pin wins over a severity match on an earlier one. Pins with no matching device are
            // skipped here but can still match by severity below.
            foreach (var pin in pins)
            {
                var device = devices.FirstOrDefault(d => d.Id == pin.DeviceId);
                if (device is null) continue;
                if (Contains(device.Name, q) || Contains(device.Mac, q))
                    return pin;
            }

            // Severity token match (only for pins that currently have alerts).
            foreach (var pin in pins)
            {
                // Only enum names match, so "crit" or "warn" hit as substrings, but aliases such
                // as "major" that ParseSeverity accepts do not.
                if (alertStates.TryGetValue(pin.DeviceId, out var state)
                    && Contains(SeverityToken(state.Highest), q))
                    return pin;
            }

            return null;
        }

        // All pin ids that match a query (non-filtering "highlight matches" mode).
        public static IReadOnlySet<int> Matches(
            IReadOnlyList<ElectronicMapPin> pins,
            IReadOnlyList<FleetDevice> devices,
            IReadOnlyDictionary<int, PinAlertState> alertStates,
            string query)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(query)) return result;
            string q = query.Trim();

            foreach (var pin in pins)
            {
                var device = devices.FirstOrDefault(d => d.Id == pin.DeviceId);
                bool textHit = device is not null && (Contains(device.Name, q) || Contains(device.Mac, q));
                bool severityHit = !textHit
                    && alertStates.TryGetValue(pin.DeviceId, out var state)
                    && Contains(SeverityToken(state.Highest), q);
                // The ids collected are pin ids, not device ids.
                if (textHit || severityHit) result.Add(pin.Id);
            }
            return result;
        }

        private static bool Contains(string? haystack, string needle)
            => !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        private static string SeverityToken(MapAlertSeverity severity) => severity.ToString();
    }
}

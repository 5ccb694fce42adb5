namespace ZaltaTro.Core.ElectronicMap
{
    public static class RecordingBlinkState
    {
        public const double FullOpacity = 1.0;
        public const double DimOpacity  = 0.35;

        // Alternates between full and dim every tick.
        public static double OpacityAtTick(long tickCount)
        {
            // Negative tick counts are treated as tick 0, so they show full opacity instead of
            // depending on the sign of the % result.
            long tick = tickCount < 0 ? 0 : tickCount;
            return tick % 2 == 0 ? FullOpacity : DimOpacity;
        }
    }

    public record BlinkProfile(double PeriodSeconds, double MinOpacity, double MaxOpacity);

    public static class MapAlertBlink
    {
        public static bool ShouldBlink(MapAlertSeverity severity) =>
            severity is MapAlertSeverity.Warning or MapAlertSeverity.High or MapAlertSeverity.Critical;

        /// <summary>
        /// Higher severity blinks faster and dimmer. Critical runs a 0.5 s period from opacity 0.3
        /// to 1.0, and Warning runs 1.6 s from 0.6 to 1.0.
        /// </summary>
        public static BlinkProfile ProfileFor(MapAlertSeverity severity) => severity switch
        {
            MapAlertSeverity.Critical => new BlinkProfile(0.5, 0.3,  1.0),
            MapAlertSeverity.High     => new BlinkProfile(0.9, 0.45, 1.0),
            MapAlertSeverity.Warning  => new BlinkProfile(1.6, 0.6,  1.0),
            _                         => new BlinkProfile(0,   1.0,  1.0), // Info: no ring
        };

        // Viewed ids whose blink should be cleared from the viewed set.
        public static IReadOnlySet<int> ViewedIdsToClear(
            IReadOnlyDictionary<int, PinAlertState> previous,
            IReadOnlyDictionary<int, PinAlertState> current,
            IReadOnlySet<int> viewedDeviceIds)
        {
            var clear = new HashSet<int>();
            foreach (int id in viewedDeviceIds)
            {
                // Devices with no open alerts now are kept in the viewed set.
                if (!current.TryGetValue(id, out var curr)) continue;
                // Only clear if new alerts arrived for this device since the last pass
                // (escalation or count increase). If no new alert, leave it alone.
                if (!previous.TryGetValue(id, out var prev)
                    || curr.Highest > prev.Highest
                    || curr.OpenCount > prev.OpenCount)
                {
                    // Escalation relies on the enum's declared order putting more urgent
                    // severities higher. A device absent from the previous pass counts as new.
                    clear.Add(id);
                }
            }
            return clear;
        }
    }
}

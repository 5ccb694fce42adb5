using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The presentation decisions shared by the fleet views, implemented once here as pure
/// functions: what counts as a real date, how a percentage is banded, which rows the
/// self-healing card shows, and how a location becomes a link.
/// </summary>
public static class WebParity
{
    /// <summary>Relative time wording.</summary>
    public static class Time
    {
        /// <summary>The placeholder returned for a missing or all-zero stamp.</summary>
        public const string Placeholder = "—";

        /// <summary>The units tried from largest to smallest, with their length in seconds.</summary>
        private static readonly (string Unit, long Seconds)[] Ranges =
        {
            ("year", 31536000), ("month", 2592000), ("week", 604800),
            ("day", 86400), ("hour", 3600), ("minute", 60),
        };

        /// <summary>
        /// Whether a stamp is a real date, or the API's way of saying <em>never</em>.
        /// Empty, <c>"0"</c>, unparseable and pre-2000 stamps all return <c>null</c>; what to
        /// write for <em>nothing</em> is left to the caller.
        /// </summary>
        public static DateTimeOffset? ToDate(string? value)
        {
            // Null, empty and whitespace-only stamps all mean never.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // A zero stamp is treated as never rather than parsed as a date.
            if (value.Trim() == "0")
                return null;
            // A stamp with no offset is read as UTC, and the result is shifted to UTC.
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                return null;
            // Stamps before 2000 are read as sentinels for never, not as real dates.
            return date.Year < 2000 ? null : date;
        }

        /// <summary>
        /// "now", "5 minutes ago", "yesterday", "in 3 hours" — the largest unit the distance
        /// reaches, or the placeholder when the stamp is not a real date.
        /// </summary>
        public static string Relative(string? timestamp, DateTimeOffset now)
        {
            var date = ToDate(timestamp);
            if (date is null)
                return Placeholder;

            // Future stamps give a positive delta. For example, 90 seconds in the past gives -90.
            var delta = (long)Math.Round((date.Value - now).TotalSeconds); // negative = past
            foreach (var (unit, seconds) in Ranges)
            {
                // The largest unit the distance reaches wins. For example, -5400 reaches hour and
                // rounds to -2, "2 hours ago".
                if (Math.Abs(delta) >= seconds)
                    return Format((long)Math.Round((double)delta / seconds), unit);
            }

            // Under a minute, including exactly zero, falls through to seconds.
            return Format(delta, "second");
        }

        /// <summary>Relative to the machine's own clock.</summary>
        public static string Relative(string? timestamp)
        {
            // Callers that need repeatable output pass their own now instead.
            return Relative(timestamp, DateTimeOffset.Now);
        }

        /// <summary>Wording for a rounded value in one unit.</summary>
        private static string Format(long value, string unit)
        {
            // Only a zero in seconds reads as "now"; larger units never round to zero.
            if (value == 0 && unit == "second")
                return "now";

            // One unit back in day, week, month or year gets a word; hours and minutes fall
            // through to the numeric form.
            if (value == -1)
            {
                switch (unit)
                {
                    case "day": return "yesterday";
                    case "week": return "last week";
                    case "month": return "last month";
                    case "year": return "last year";
                }
            }
            if (value == 1)
            {
                switch (unit)
                {
                    case "day": return "tomorrow";
                    case "week": return "next week";
                    case "month": return "next month";
                    case "year": return "next year";
                }
            }

            // Singular only for a magnitude of one, so -1 hour reads "1 hour ago".
            var magnitude = Math.Abs(value);
            var plural = magnitude == 1 ? unit : unit + "s";
            return value >= 0 ? $"in {magnitude} {plural}" : $"{magnitude} {plural} ago";
        }
    }

    /// <summary>
    /// SLA formatting and banding: at least 99.9% healthy, 99-99.9% warning, below 99 critical.
    /// </summary>
    public static class Sla
    {
        /// <summary>
        /// Inclusive lower bound of healthy, so exactly 99.9 is healthy.
        /// </summary>
        public const double HealthyThreshold = 99.9;
        /// <summary>
        /// Inclusive lower bound of warning, so exactly 99.0 is warning.
        /// </summary>
        public const double WarningThreshold = 99.0;

        public const string NoValue = "—";

        /// <summary>Two decimals, locale-invariant; the placeholder when there is no value.</summary>
        public static string FormatOverall(double? percent)
            => percent is double value ? value.ToString("F2", CultureInfo.InvariantCulture) : NoValue;

        /// <summary>Three decimals, trailing zeros dropped, locale-invariant.</summary>
        public static string FormatDevice(double percent)
            => Math.Round(percent, 3).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>The online share in percent, rounded to three places; <c>0</c> without samples.</summary>
        public static double Percent(int onlineSamples, int totalSamples)
            => totalSamples > 0 ? Math.Round(onlineSamples / (double)totalSamples * 100.0, 3) : 0.0;

        /// <summary>
        /// A <b>device-weighted</b> mean of the per-device percentages, rounded to three places.
        /// <c>0</c> for an empty fleet.
        /// </summary>
        public static double Average(IReadOnlyList<double> devicePercents)
            => devicePercents.Count > 0
                ? Math.Round(devicePercents.Sum() / devicePercents.Count, 3)
                : 0.0;

        /// <summary>
        /// The band shared by device, room and overall badges.
        /// <c>nodata</c> rather than <c>critical</c> when there is nothing to judge — a zero denominator
        /// must never read as a device with a bad SLA.
        /// </summary>
        public static string Bucket(double percent, int totalSamples = 1)
        {
            // This check runs before the thresholds, so a percent of 0 with no samples is never
            // critical.
            if (totalSamples <= 0)
                return "nodata";
            if (percent >= HealthyThreshold)
                return "healthy";
            if (percent >= WarningThreshold)
                return "warning";
            return "critical";
        }
    }

    /// <summary>The self-healing card.</summary>
    public static class SelfHealing
    {
        /// <summary>Rows shown; the card shows the newest.</summary>
        public const int TimelineLength = 15;

        /// <summary>
        /// Newest fifteen. The input is assumed newest-first — this does not sort.
        /// </summary>
        public static IReadOnlyList<T> Timeline<T>(IReadOnlyList<T>? events)
            => events is null ? new List<T>() : events.Take(TimelineLength).ToList();

        /// <summary>
        /// An unrecognised key renders as itself, and an empty one as a dash.
        /// </summary>
        private static string Label(Dictionary<string, string> map, string? value)
        {
            // Null or blank shows a dash rather than an empty cell.
            if (string.IsNullOrWhiteSpace(value))
                return "—";
            // The key is trimmed for lookup, but an unknown value is shown untrimmed.
            return map.TryGetValue(value.Trim(), out var label) ? label : value;
        }

        public static string TriggerLabel(string? trigger) => Label(TriggerLabels, trigger);
        public static string ActionLabel(string? action) => Label(ActionLabels, action);
        public static string ResultLabel(string? result) => Label(ResultLabels, result);

        /// <summary>One decimal, seconds; a dash for no value or zero.</summary>
        public static string Duration(double? seconds)
            => seconds is not null and not 0
                ? seconds.Value.ToString("F1", CultureInfo.InvariantCulture) + "s"
                : "—";

        /// <summary>The row style for a result, by exact match.</summary>
        public static string RowClass(string? result)
        {
            // Matching is exact and case-sensitive after trimming; anything else gets no style.
            var text = (result ?? string.Empty).Trim();
            if (text == "recovered")
                return "row-ok";
            if (text == "failed")
                return "row-fail";
            return "";
        }

        private static readonly Dictionary<string, string> TriggerLabels = new()
        {
            ["device_offline"] = "Device offline",
            ["stream_timeout"] = "Stream timeout",
            ["poe_overload"] = "PoE overload",
            ["high_cpu"] = "High CPU",
            ["link_down"] = "Link down",
            ["auto_heal"] = "Auto heal",
            ["vpn_down"] = "VPN down",
            ["config_drift"] = "Config drift",
        };

        private static readonly Dictionary<string, string> ActionLabels = new()
        {
            ["poe_restart"] = "PoE restart",
            ["device_reboot"] = "Device reboot",
            ["notify"] = "Notify",
            ["vpn_reconnect"] = "VPN reconnect",
            ["config_restore"] = "Config restore",
        };

        private static readonly Dictionary<string, string> ResultLabels = new()
        {
            ["recovered"] = "Recovered",
            ["failed"] = "Failed",
            ["in_progress"] = "In Progress",
            ["pending"] = "Pending",
        };
    }

    /// <summary>Work order statuses and the KPI counts.</summary>
    public static class WorkOrders
    {
        /// <summary>The whole lifecycle, in the order a reader meets it.</summary>
        public static readonly IReadOnlyList<string> All =
            new[] { "open", "assigned", "in_progress", "completed", "closed", "cancelled" };

        /// <summary>The buckets the KPI row counts. <c>closed</c> folds into completed — it is not a bucket.</summary>
        public static readonly IReadOnlyList<string> Buckets =
            new[] { "open", "assigned", "in_progress", "completed", "cancelled" };

        /// <summary>
        /// The legal next steps from a status, in the order the menu lists them — which
        /// is <b>not</b> the order of <see cref="All"/>.
        /// </summary>
        public static IReadOnlyList<string> AllowedNextStatuses(string? from)
            => (from ?? string.Empty).Trim() switch
            {
                "open" => new[] { "assigned", "cancelled" },
                "assigned" => new[] { "in_progress", "open", "cancelled" },
                "in_progress" => new[] { "completed", "assigned", "cancelled" },
                "completed" => new[] { "closed", "in_progress" },
                _ => Array.Empty<string>(), // closed, cancelled — terminal
            };

        /// <summary>
        /// The bucket a status counts into, or <c>null</c> for an unknown one.
        /// Unknown is reported rather than folded into open.
        /// </summary>
        public static string? Bucket(string? status)
            => (status ?? string.Empty).Trim() switch
            {
                "open" => "open",
                "assigned" => "assigned",
                "in_progress" => "in_progress",
                "completed" or "closed" => "completed",
                "cancelled" => "cancelled",
                _ => null,
            };

        /// <summary>
        /// Every bucket is present with a count, zero included. Unrecognised statuses are counted
        /// apart, not dropped.
        /// </summary>
        public static (IReadOnlyDictionary<string, int> ByBucket, int Unknown) CountByBucket(IEnumerable<string?> statuses)
        {
            // The dictionary is seeded from Buckets, so a zero count still shows.
            var buckets = Buckets.ToDictionary(b => b, _ => 0);
            var unknown = 0;
            foreach (var status in statuses)
            {
                var bucket = Bucket(status);
                if (bucket is null)
                    unknown++;
                else
                    buckets[bucket]++;
            }
            return (buckets, unknown);
        }
    }

    /// <summary>Warranty status and sold-at dates.</summary>
    public static class Warranty
    {
        /// <summary>Days before the end date at which a warranty counts as expiring.</summary>
        public const int ExpiringSoonDays = 30;

        /// <summary>
        /// Status on <em>calendar days</em>, never clock time: a warranty that ends today
        /// is expiring, not expired. <c>null</c> means there is no warranty date at all.
        /// </summary>
        public static string Status(DateTimeOffset? expires, DateTimeOffset now)
        {
            if (expires is null)
                return "unknown";
            // Time of day is discarded on both sides, so a warranty ending later today gives 0,
            // which is expiring.
            var days = (int)(expires.Value.Date - now.Date).TotalDays;
            if (days < 0)
                return "expired";
            // Days 0 to 29 are expiring; day 30 is active.
            if (days < ExpiringSoonDays)
                return "expiring";
            return "active";
        }

        /// <summary>Whole days left; negative once expired, <c>null</c> when there is no date.</summary>
        public static int? DaysLeft(DateTimeOffset? expires, DateTimeOffset now)
            => expires is null ? null : (int)(expires.Value.Date - now.Date).TotalDays;

        /// <summary>
        /// The date half of an ISO timestamp. A stamp with no <c>T</c> after its first
        /// character is returned intact.
        /// </summary>
        public static string FormatDate(string? isoTimestamp)
        {
            if (string.IsNullOrWhiteSpace(isoTimestamp))
                return "—";
            // A T at index 0 is not taken as the separator, so such a string is returned whole.
            var marker = isoTimestamp.IndexOf('T');
            return marker > 0 ? isoTimestamp[..marker] : isoTimestamp;
        }
    }

    /// <summary>
    /// When a location is a location, and where it links to.
    /// </summary>
    public static class StreetView
    {
        /// <summary>Decimal places a coordinate is rounded to.</summary>
        public const int CoordinatePrecision = 6;

        /// <summary>
        /// The coordinate rounded to <see cref="CoordinatePrecision"/> places, or <c>null</c>
        /// when it is missing, not finite or out of range.
        /// </summary>
        public static double? NormalizeLatitude(double? value) => Normalize(value, -90, 90);

        public static double? NormalizeLongitude(double? value) => Normalize(value, -180, 180);

        private static double? Normalize(double? value, double min, double max)
        {
            // A missing value yields null, so no link is built.
            if (value is not double number)
                return null;
            if (double.IsNaN(number) || double.IsInfinity(number))
                return null;
            // The bounds are inclusive, so ±90 and ±180 are accepted.
            if (number < min || number > max)
                return null;
            // Midpoints round away from zero, so 1.2345675 becomes 1.234568 rather than rounding
            // to even.
            return Math.Round(number, CoordinatePrecision, MidpointRounding.AwayFromZero);
        }

        // Invariant culture because a decimal comma would make a different coordinate,
        // and .NET's default formatting would write one on a comma-decimal host culture.

        /// <summary>The Street View viewer link, or <c>null</c> for an invalid point.</summary>
        public static string? BuildLink(double? latitude, double? longitude)
        {
            var lat = NormalizeLatitude(latitude);
            var lon = NormalizeLongitude(longitude);
            if (lat is null || lon is null)
                return null;
            // Both coordinates must be valid; one bad axis yields no link at all.
            return string.Format(CultureInfo.InvariantCulture,
                "https://www.google.com/maps/@?api=1&map_action=pano&viewpoint={0},{1}",
                lat.Value, lon.Value);
        }

        /// <summary>The embeddable Street View URL, or <c>null</c> for an invalid point.</summary>
        public static string? BuildEmbedUrl(double? latitude, double? longitude)
        {
            var lat = NormalizeLatitude(latitude);
            var lon = NormalizeLongitude(longitude);
            if (lat is null || lon is null)
                return null;
            return string.Format(CultureInfo.InvariantCulture,
                "https://maps.google.com/maps?layer=c&cbll={0},{1}&cbp=11,0,0,0,0&output=svembed",
                lat.Value, lon.Value);
        }

        /// <summary>The map search link for the point, or <c>null</c> for an invalid point.</summary>
        public static string? BuildMapsLink(double? latitude, double? longitude)
        {
            var lat = NormalizeLatitude(latitude);
            var lon = NormalizeLongitude(longitude);
            if (lat is null || lon is null)
                return null;
            return string.Format(CultureInfo.InvariantCulture,
                "https://www.google.com/maps/search/?api=1&query={0},{1}", lat.Value, lon.Value);
        }
    }
}

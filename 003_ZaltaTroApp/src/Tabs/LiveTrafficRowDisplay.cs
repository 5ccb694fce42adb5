/*
 * Passes one live traffic row's interface index and raw octet counters through unchanged. Its
 * nullable in and out bit rates become short text through a single shared formatter.
 */
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Wraps a <see cref="LiveTrafficRow"/> for DataGrid binding, formatting the in/out
    /// rates for display.
    /// </summary>
    public sealed class LiveTrafficRowDisplay
    {
        private readonly LiveTrafficRow _row;

        public LiveTrafficRowDisplay(LiveTrafficRow row)
        {
            _row = row;
        }

        public int Index => _row.Index;

        public long InOctets => _row.InOctets;
        public long OutOctets => _row.OutOctets;

        public string InRateDisplay => FormatBits(_row.InBitsPerSec);
        public string OutRateDisplay => FormatBits(_row.OutBitsPerSec);

        private static string FormatBits(double? bitsPerSec)
        {
            // No known rate shows as a dash instead of a number.
            if (bitsPerSec is null)
            {
                return "-";
            }

            double bps = bitsPerSec.Value;
            // Thresholds are decimal (1,000 and 1,000,000), not 1,024; e.g. 1,250,000 gives "1.25
            // Mb/s", 2,500 gives "2.5 Kb/s" and 999 gives "999 b/s".
            return bps >= 1_000_000 ? $"{bps / 1_000_000.0:0.00} Mb/s"
                : bps >= 1_000 ? $"{bps / 1000.0:0.0} Kb/s"
                : $"{bps:0} b/s";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// SNMP discovery surface — the standard <c>SNMPv2-MIB::system</c> group plus
/// the <c>IF-MIB</c> interface table.
/// </summary>
public record SnmpSystemInfo(
    string Description,
    string SysObjectId,
    string? Model,
    string Uptime,
    string Name,
    string Contact,
    string Location,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// A failed query carries empty strings rather than nulls, so callers can display fields
    /// without null checks.
    /// </summary>
    public static SnmpSystemInfo Empty(string? errorMessage) => new(string.Empty, string.Empty, null, string.Empty, string.Empty, string.Empty, string.Empty, false, errorMessage);
}

public record SnmpPort(int Index, string Name, string Status, long Speed);

/// <summary>
/// One snapshot of the cumulative 64-bit <c>IF-MIB::ifXEntry</c> octet
/// counters for a single port, sampled at one point in time. Diffing two
/// snapshots of this kind is what <see cref="LiveTrafficRow.Build"/> does to
/// produce bits-per-second rates.
/// </summary>
public record SnmpPortTraffic(int Index, long InOctets, long OutOctets);

/// <summary>
/// Live throughput for one port — the raw cumulative octet counters plus the
/// rate derived by differencing against an earlier <see cref="SnmpPortTraffic"/>
/// sample.
/// </summary>
public record LiveTrafficRow(int Index, long InOctets, long OutOctets, double? InBitsPerSec, double? OutBitsPerSec)
{
    /// <summary>
    /// Build a live-throughput table from two cumulative-counter samples taken
    /// <paramref name="elapsedSeconds"/> apart. Port matching is by
    /// <c>ifIndex</c>; a port with no match in <paramref name="previous"/> has
    /// no rate (null), and a counter that went backwards is clamped to 0 bps.
    /// </summary>
    public static IReadOnlyList<LiveTrafficRow> Build(
        IReadOnlyList<SnmpPortTraffic> current,
        IReadOnlyList<SnmpPortTraffic>? previous,
        double elapsedSeconds)
    {
        var rows = new List<LiveTrafficRow>();
        foreach (var port in current)
        {
            // This is a linear scan per port, so the cost grows with the product of the two list
            // lengths. If indexes repeat, the first match wins.
            var prior = previous?.FirstOrDefault(p => p.Index == port.Index);
            double? inBps = null;
            double? outBps = null;
            // A zero or negative interval leaves both rates null rather than dividing by it, as
            // does a port that only appears in the current sample.
            if (prior is not null && elapsedSeconds > 0)
            {
                // Multiplying by 8.0 forces double arithmetic before dividing; for example,
                // 1,250,000 octets over 10 seconds gives 1,000,000 bps. Math.Max turns a counter
                // that went backwards, as after a wrap or reset, into 0 instead of a negative
                // rate.
                inBps = Math.Max(0, (port.InOctets - prior.InOctets) * 8.0 / elapsedSeconds);
                outBps = Math.Max(0, (port.OutOctets - prior.OutOctets) * 8.0 / elapsedSeconds);
            }

            rows.Add(new LiveTrafficRow(port.Index, port.InOctets, port.OutOctets, inBps, outBps));
        }

        return rows;
    }
}

public record SnmpPoePort(string Index, bool Enabled, string Detection);

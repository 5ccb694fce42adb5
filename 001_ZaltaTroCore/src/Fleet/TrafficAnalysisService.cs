/*
 * Defines the immutable result records returned for dashboard stats, top talkers and per-port
 * traffic history. Each result has a Success flag that defaults to true and an optional error
 * message. Its static Empty factory builds the failure form, with empty lists and Success set to
 * false.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Typed result for the dashboard stats aggregation endpoint.
/// </summary>
public record DashboardStatsResult(
    int TotalDevices,
    int OnlineDevices,
    double TotalInMbps,
    double TotalOutMbps,
    double? AvgCpuPct,
    double? AvgMemoryPct,
    IReadOnlyList<DashboardTopPort> TopPorts,
    IReadOnlyList<DashboardDeviceSummary> DeviceSummary,
    bool Success = true,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// The failure form sets counts and Mbps totals to zero and leaves the CPU and memory averages
    /// null rather than zero. Both lists are empty arrays, not null, so callers can enumerate them
    /// without a null check.
    /// </summary>
    public static DashboardStatsResult Empty(string errorMessage) => new(
        TotalDevices: 0, OnlineDevices: 0,
        TotalInMbps: 0, TotalOutMbps: 0,
        AvgCpuPct: null, AvgMemoryPct: null,
        TopPorts: Array.Empty<DashboardTopPort>(),
        DeviceSummary: Array.Empty<DashboardDeviceSummary>(),
        Success: false, ErrorMessage: errorMessage);
}

/// <summary>
/// Typed result for the aggregate top-talkers endpoint.
/// </summary>
public record TopTalker(
    int DeviceId,
    string DeviceName,
    string DeviceIp,
    int PortIndex,
    string PortName,
    double InMbps,
    double OutMbps,
    double TotalMbps
);

/// <summary>
/// Because Success and ErrorMessage have defaults, a successful result needs only the talker list,
/// for example new TopTalkersResult(list).
/// </summary>
public record TopTalkersResult(
    IReadOnlyList<TopTalker> Talkers,
    bool Success = true,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// Talkers is an empty array rather than null, so loops over it simply run zero times.
    /// </summary>
    public static TopTalkersResult Empty(string errorMessage) => new(
        Talkers: Array.Empty<TopTalker>(), Success: false, ErrorMessage: errorMessage);
}

/// <summary>
/// Typed result for a single device/port traffic history poll.
/// </summary>
public record HistoryDataPoint(string Timestamp, double InMbps, double OutMbps);

/// <summary>
/// Timestamp stays a string as received, so no date parsing or time-zone handling happens in this
/// record.
/// </summary>
public record TrafficAnalysisHistoryResult(
    IReadOnlyList<HistoryDataPoint> History,
    bool Success = true,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// Follows the same failure pattern as the other Empty factories: an empty non-null History
    /// with Success false.
    /// </summary>
    public static TrafficAnalysisHistoryResult Empty(string errorMessage) => new(
        History: Array.Empty<HistoryDataPoint>(), Success: false, ErrorMessage: errorMessage);
}

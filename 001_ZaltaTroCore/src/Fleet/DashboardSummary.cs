using ZaltaTro.Core.Alerts;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The dashboard's headline counts. Success is false when the server answered with an error
/// status; the counts are then zero.
/// </summary>
public record DashboardSummary(
    DeviceStats Devices,
    AlarmStats Alarms,
    bool Success,
    string? ErrorMessage = null)
{
    public static DashboardSummary Empty(string errorMessage) =>
        new(DeviceStats.Zero, new AlarmStats(0, 0, 0), false, errorMessage);
}

/// <summary>One day of the AI detection trend; Date is the server's "yyyy-MM-dd" text.</summary>
public record AiDailySummaryDay(string Date, int Detections);

/// <summary>
/// A builtin dashboard group: its key, its label and the device types it counts.
/// </summary>
public record DashboardHealthCuratedGroup(string Key, string Label, IReadOnlyList<string> Types);

/// <summary>
/// One segment of the fleet health ring: how many devices it holds and how many are online.
/// IsOther marks a residual type row rather than a curated group.
/// </summary>
public record DashboardHealthSegment(string Key, string Label, int Total, int Online, bool IsOther);

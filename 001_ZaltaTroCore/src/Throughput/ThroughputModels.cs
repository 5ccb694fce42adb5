using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Throughput;

/// <summary>
/// Real-time throughput snapshot combining system-wide and per-device measurements.
/// </summary>
public record ThroughputSnapshot(
    SystemThroughput System,
    IReadOnlyList<DeviceThroughput> Devices);

/// <summary>
/// Per-device throughput measurement.
/// </summary>
public record DeviceThroughput(
    int Id,
    string Name,
    double RxMbps,
    double TxMbps,
    double SampleAt);

/// <summary>
/// Watchdog fault event for display in the activity log.
/// </summary>
public record WatchdogEvent(
    int Id,
    int DeviceId,
    string DeviceName,
    string DeviceMac,
    string EventType,
    string DetectedAt,
    string ActionTaken,
    string Result);

/// <summary>
/// Result of a service call — either success data or failure with error message.
/// </summary>
public record ThroughputSnapshotResult(
    ThroughputSnapshot? Snapshot,
    bool Success,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Always sets Success to false with a null Snapshot, so callers must check Success before
    /// reading Snapshot.
    /// </summary>
    public static ThroughputSnapshotResult Fail(string errorMessage) =>
        new(null, false, errorMessage);
}

/// <summary>
/// Result of a watchdog event query.
/// </summary>
public record WatchdogEventsResult(
    IReadOnlyList<WatchdogEvent> Events,
    int Total,
    bool Success,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Failure shape: an empty event list with Total 0 and Success false, so callers can read
    /// Events without a null check. The message may itself be null.
    /// </summary>
    public static WatchdogEventsResult Empty(string? errorMessage) =>
        new([], 0, false, errorMessage);
}

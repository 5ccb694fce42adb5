namespace ZaltaTro.Core.Automation;

/// <summary>A scheduled, alert-suppressing maintenance period.</summary>
/// <param name="SuppressAlerts">When true, alerts for this device are suppressed while the
/// window is active.</param>
public record MaintenanceWindowCreate(
    string Title,
    string StartTime,   // "YYYY-MM-DD HH:mm" operator-local
    string EndTime,
    int? DeviceId = null,
    string DeviceName = "All Devices",
    string Recurrence = "none",
    bool SuppressAlerts = true);

/// <summary>
/// Holds the ids of every window created by one request, so a single create can yield more than one
/// id.
/// </summary>
public record MaintenanceWindowCreateResult(IReadOnlyList<int> WindowIds);

/// <summary>One persisted maintenance window. <see cref="StartTime"/>/<see cref="EndTime"/>
/// are LOCAL "YYYY-MM-DD HH:mm" strings.</summary>
public record MaintenanceWindowRecord(
    int Id,
    string Title,
    string StartTime,
    string EndTime,
    int? DeviceId,
    string DeviceName,
    string Recurrence,
    bool SuppressAlerts,
    string CreatedBy,
    string CreatedAt);

/// <summary>
/// Windows holds the persisted windows; Active holds those in effect now, using the same record
/// type.
/// </summary>
public record MaintenanceWindowsSnapshot(
    IReadOnlyList<MaintenanceWindowRecord> Windows,
    IReadOnlyList<MaintenanceWindowRecord> Active);

/// <summary>Maintenance failure carrying a status code.</summary>
public class MaintenanceException(int statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Exposes the status code passed to the constructor so callers can report the failure with it.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}

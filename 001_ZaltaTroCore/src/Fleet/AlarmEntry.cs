namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One alarm from the fleet's vendor server's GET /api/v1/alarms?active=true
/// (rows where cleared=0) — same source as the web Alarms page. "Active"
/// here means cleared=0 (matches the server's own ?active=true definition);
/// the separate `acknowledged` flag is display-only (shown as its own badge
/// with an Acknowledge/Unacknowledge action), not a filter.
/// Alarms survive the originating device's account being torn down, so this
/// shows by default regardless of whether the device/account is still live.
/// Plain data record (no INotifyPropertyChanged) — this is a read-only
/// triage list, not an edit form.
/// </summary>
public record AlarmEntry(
    int Id,
    int DeviceId,
    string DeviceName,
    string DeviceIp,
    string AlarmType,
    string Severity,
    string Message,
    string Source,
    bool Acknowledged,
    string? AcknowledgedBy,
    string? AcknowledgedAt,
    bool Cleared,
    string? ClearedAt,
    string CreatedAt);

namespace ZaltaTro.Core.Config;

/// <summary>
/// A firmware deployment task as returned by the API.
/// </summary>
public record FirmwareTaskEntry(
    int Id,
    int? DeviceId,
    int? FirmwareId,
    string? DeviceName,
    string? FirmwareVersion,
    string? Status,
    int Progress,
    string? CreatedAt,
    string? StartedAt,
    string? ScheduledAt);

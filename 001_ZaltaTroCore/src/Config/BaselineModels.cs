namespace ZaltaTro.Core.Config;

using ZaltaTro.Core.Fleet;

/// <summary>
/// Row shape for a site's baseline list.
/// </summary>
public record BaselineListItem(
    int Id,
    int SiteId,
    string Name,
    string? Description,
    string? CapturedBy,
    string Status,
    string? SummaryRaw,
    string CreatedAt,
    string? CapturedAt,
    int DeviceCount);

/// <summary>
/// Snapshot metadata for the report header. Carries the SnapshotDate (used
/// as the report's "as of" stamp) rather than CapturedAt.
/// </summary>
public record BaselineReportSummary(
    int    SnapshotId,
    int    SiteId,
    string SnapshotDate,
    int    DeviceCount,
    double? PoeTotalW,
    double? HealthScore,
    string? CreatedBy);

/// <summary>
/// Device-inventory row inside a snapshot, including the friendly type
/// label (computed via DeviceTypeLabel.Friendly).
/// </summary>
public record BaselineReportDevice(
    string  Mac,
    string? Name,
    string? Type,
    string? Model,
    string? Ip,
    string? Firmware,
    string? Status,
    string? SwitchPort,
    double? PoeWatts,
    string? PoeStatus,
    int?    Vlan)
{
    /// <summary>
    /// Computed on every read from Type, so it always follows the current Type. Nothing is stored,
    /// and with-expressions and equality on this record see only Type, never a separate label. What
    /// a null Type yields depends on DeviceTypeLabel.Friendly.
    /// </summary>
    public string? FriendlyType => DeviceTypeLabel.Friendly(Type);
}

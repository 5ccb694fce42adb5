/*
 * Immutable records that carry a baseline snapshot report and a diff between two snapshots, each
 * with an Empty factory that gives a zeroed default.
 */
namespace ZaltaTro.Core.Config;

public record BaselineReport(
    int SnapshotId, int SiteId, string? BaselineName,
    string? CapturedBy, string? CapturedAt, string? GeneratedAt,
    int TotalDevices, int Online, int Offline, double TotalPoeWatts,
    int VlanCount, string? HealthStatus, string? ByTypeRaw, string? VlansRaw,
    IReadOnlyList<BaselineReportDevice> Devices
)
{
    /// <summary>
    /// The parameters come in the reverse order of the record's ids, so they are swapped into place
    /// here; Devices is an empty array rather than null.
    /// </summary>
    public static BaselineReport Empty(int siteId, int snapshotId) =>
        new(snapshotId, siteId, null, null, null, null, 0, 0, 0, 0, 0, null, null, null,
            Array.Empty<BaselineReportDevice>());
}

public record BaselineDiffDevice(
    string Mac, string? Name, string? DeviceType, string? Model,
    string? Ip, string? FirmwareVersion, string? StatusAtCapture,
    double? PoeWatts, int? VlanId
);

public record BaselineDiff(
    int FromId, int ToId,
    IReadOnlyList<BaselineDiffDevice> AddedDevices,
    IReadOnlyList<BaselineDiffDevice> RemovedDevices,
    double PoeDeltaW,
    string? ConfigChangesRaw
)
{
    /// <summary>
    /// Yields no added or removed devices, a zero PoE delta and a null ConfigChangesRaw.
    /// </summary>
    public static BaselineDiff Empty(int fromId, int toId) =>
        new(fromId, toId, Array.Empty<BaselineDiffDevice>(),
            Array.Empty<BaselineDiffDevice>(), 0, null);
}

namespace ZaltaTro.Core.Infra;

/// <summary>NAS device as surfaced to UI.</summary>
public record NasDevice(
    int DeviceId,
    string Name,
    string Ip,
    string Vendor,
    string Model,
    string Status,
    double? CpuUsage,
    double? MemoryUsage,
    int? DiskCount,
    string DiskHealth,
    int? Temperature,
    int? UptimeHours,
    IReadOnlyList<NasVolume> Volumes,
    string? PollSource = null,
    // v2.19.0 扩展字段：单盘详情、序列号、固件、CPU 温度、可读 uptime 字符串。
    IReadOnlyList<NasDisk>? Disks = null,
    string? SerialNumber = null,
    string? FirmwareVersion = null,
    double? CpuTemperatureC = null,
    string? UptimeHuman = null);

/// <summary>单个 NAS 卷的指标快照。</summary>
public record NasVolume(
    string Name,
    string Status,
    double? UsedPercent,
    double? TotalBytes = null,
    double? UsedBytes = null,
    double? FreeBytes = null,
    // v2.19.0 扩展：卷所属 RAID 类型。
    string? RaidType = null,
    // v2.19.0 扩展：RAID 状态。
    string? RaidStatus = null,
    // v2.19.0 扩展：Rebuild 进度 0-100。
    double? RebuildProgressPct = null,
    // v2.19.0 扩展：构成该卷的物理盘槽位。
    IReadOnlyList<int>? MemberDiskSlots = null);

/*
 * Declares immutable value-equality records for PoE budget, NAS alert, NAS status and NAS
 * discovery results, with their lists typed as IReadOnlyList.
 */
namespace ZaltaTro.Core.Infra;

// --- PoE 예산 ---
public record PoeBudgetResult(
    int DeviceId,
    IReadOnlyList<PoeBudgetPort> Ports,
    double TotalWatts,
    double BudgetWatts);

// --- NAS 알림 ---
public record NasAlertEntry(
    int DeviceId,
    string DeviceName,
    string Metric,
    double? Value,
    double Threshold,
    string Unit,
    string RecordedAt);

/// <summary>
/// The metric fields (CPU, memory, disk count, disk health, temperature, uptime) are nullable, so
/// an entry can be built for a device with some or all readings absent.
/// </summary>
public record NasStatusEntry(
    int DeviceId,
    string Name,
    string Vendor,
    string Model,
    string Status,
    double? CpuUsage,
    double? MemoryUsage,
    int? DiskCount,
    string? DiskHealth,
    int? TemperatureC,
    int? UptimeHours);

// --- NAS 디스커버리 ---
public record NasDiscoverResult(
    string Subnet,
    int Count,
    IReadOnlyList<NasDiscoveredDevice> Devices,
    bool AutoAdd,
    int AddedCount,
    bool PowerTablesReady);

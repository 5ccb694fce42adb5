/*
 * Hub client for power infrastructure. It covers power device CRUD, NUT, UPS, DC and battery/solar
 * status, and energy cost and summary. It also covers PoE history, summary and budget, metric
 * history, and NAS discovery, alerts, status and backup jobs.
 */
namespace ZaltaTro.Core.Infra;

public interface IPowerManagementClient
{
    Task<IReadOnlyList<PowerDevice>> GetDevicesAsync();
    Task<int> AddDeviceAsync(PowerDeviceCreate device);
    Task<PowerDevice> GetDeviceAsync(int id);
    Task UpdateDeviceAsync(int id, PowerDeviceUpdate update);
    Task DeleteDeviceAsync(int id);
    Task<NutStatus> GetNutStatusAsync();
    Task<IReadOnlyList<PowerAlert>> GetAlertsAsync();
    Task<IReadOnlyList<UpsListEntry>> GetUpsListAsync();
    Task<IReadOnlyList<DcPowerEntry>> GetDcPowerListAsync();
    Task<BatterySolarResult> GetBatterySolarAsync();
    Task<IReadOnlyList<EnergyCostEntry>> GetEnergyCostAsync(int? deviceId = null);
    Task<EnergySummaryResult> GetEnergySummaryAsync();
    /// <summary>
    /// Port and metric key are optional filters; both histories default to a 24-hour window.
    /// </summary>
    Task<IReadOnlyList<PoeHistoryEntry>> GetPoeHistoryAsync(int deviceId, string? port = null, int hours = 24);
    Task<IReadOnlyList<PowerMetricEntry>> GetMetricsHistoryAsync(int deviceId, string? metricKey = null, int hours = 24);
    Task<IReadOnlyList<PoeSummaryEntry>> GetPoeSummaryAsync();
    Task<PoeBudgetResult> GetPoeBudgetAsync(int deviceId);
    Task<NasDiscoverResult> DiscoverNasAsync(string subnet = "192.168.1.0/24", bool autoAdd = false);
    Task<IReadOnlyList<NasAlertEntry>> GetNasAlertsAsync();
    Task<IReadOnlyList<NasStatusEntry>> GetNasStatusAsync();
    /// <summary>
    /// Backup jobs can be filtered by device and status; the next method reads them for one
    /// required device id.
    /// </summary>
    Task<IReadOnlyList<NasBackupJobEntry>> GetNasBackupJobsAsync(int? deviceId = null, string? statusFilter = null);
    Task<IReadOnlyList<NasBackupJobEntry>> GetNasBackupJobsForDeviceAsync(int deviceId);
    /// <summary>
    /// Returns the stored job entry after the create-or-update.
    /// </summary>
    Task<NasBackupJobEntry> UpsertNasBackupJobAsync(NasBackupJobUpsert job);
}

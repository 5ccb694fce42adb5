/*
 * NAS client: model catalogue, devices and their creation, discovery by site, alerts, backup jobs
 * (optionally per device) and capabilities.
 */
namespace ZaltaTro.Core.Infra;

public interface INasClient
{
    Task<NasModels> GetModelsAsync();
    Task<IReadOnlyList<NasDevice>> GetDevicesAsync();
    Task<NasDevice> GetDeviceAsync(int deviceId);
    Task<int> AddDeviceAsync(NasDeviceCreate device);
    Task<NasDiscoveryResult> DiscoverAsync(int siteId);
    Task<IReadOnlyList<NasAlert>> GetAlertsAsync();
    Task<IReadOnlyList<NasBackupJob>> GetBackupJobsAsync(int? deviceId = null);
    Task<NasCapabilities> GetCapabilitiesAsync();
}

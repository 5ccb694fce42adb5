namespace ZaltaTro.Core.Fleet;

public interface IDeviceListClient
{
    /// <summary>
    /// Pages are numbered from 1. Set bypassCache to skip any cached copy and force a fresh read;
    /// set onlyOnline to keep only the page's devices that are online now.
    /// </summary>
    Task<IReadOnlyList<FleetDevice>> GetDevicesAsync(int page = 1, int pageSize = 100, int? siteId = null, bool bypassCache = false, bool onlyOnline = false);
    Task<IReadOnlyList<ReportDeviceResult>> ReportDevicesAsync(IReadOnlyList<ReportDeviceRequest> devices);
    Task<RegisterOnvifCameraResult> RegisterOnvifCameraAsync(string name, string ip, string rtspUrl);
    /// <summary>
    /// Returns every page in one list. bypassCache has the same meaning as above.
    /// </summary>
    Task<IReadOnlyList<FleetDevice>> GetAllDevicesAsync(bool bypassCache = false);
    Task<SitelessDevicesResult> GetSitelessDevicesAsync();
    /// <summary>
    /// Applies one site id to every listed device in a single batch.
    /// </summary>
    Task<BatchUpdateResult> AssignSiteToDevicesAsync(IReadOnlyList<int> deviceIds, int siteId);
    Task<DeviceVerifyResult> VerifyDeviceAsync(int deviceId);
    Task<IReadOnlyList<ConfigVersion>> GetConfigVersionsAsync(int deviceId);
    Task<ConfigVersion> SaveConfigVersionAsync(int deviceId, string versionLabel);
    /// <summary>
    /// Both a device id and a version id are needed, and the version id must come from
    /// GetConfigVersionsAsync for that same device.
    /// </summary>
    Task<ConfigRollbackResult> RollbackConfigVersionAsync(int deviceId, int versionId);
    Task<DeviceReportResult> SubmitDeviceReportAsync(DeviceReportRequest request);
    Task<FleetDevice> GetDeviceByIdAsync(int deviceId);
    /// <summary>
    /// Deletes the device permanently; the result reports what the server did.
    /// </summary>
    Task<DeviceDeleteResult> DeleteDeviceAsync(int deviceId);
    Task UpdateDeviceAsync(int deviceId, DeviceUpdateRequest request);
    /// <summary>GET /api/v1/devices/{id}/claim-qr-info — claim rows + effective portal URL for the QR code.</summary>
    Task<ClaimQrInfo> GetClaimQrInfoAsync(int deviceId);
    /// <summary>GET /api/v1/devices/{id}/claim-qr.png — raw PNG bytes of the cert-claim QR code.</summary>
    Task<byte[]> GetClaimQrImageAsync(int deviceId);

    /// <summary>
    /// POST /api/v1/devices/{idOrSerial}/poe-cycle — power-cycles the device's own downstream PoE
    /// port(s) to reboot the connected equipment (e.g. a thin AP).
    /// </summary>
    Task<PoeCycleResult> PoeCycleAsync(int deviceId);
    /// <summary>
    /// Returns the VPN setup details for this one device.
    /// </summary>
    Task<VpnSetupResult> GetVpnSetupAsync(int deviceId);
    Task<byte[]> GetWhatsAppQrAsync(int deviceId);
    /// <summary>
    /// This call is keyed by serial number, not by numeric device id.
    /// </summary>
    Task<ThinApAutoOptimizeResult> AutoOptimizeThinApAsync(string serialNumber);

    /// <summary>
    /// GET /api/v1/devices/summary — total fleet count by device type. Keys are device
    /// types (e.g. "gateway", "thin_ap", "camera"), values are counts.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> GetDeviceTypeSummaryAsync();

    /// <summary>
    /// GET /api/v1/devices/{id}/olt/onus — an OLT's ONU list.
    /// </summary>
    Task<OltOnuListResult> GetOltOnusAsync(int deviceId);
}

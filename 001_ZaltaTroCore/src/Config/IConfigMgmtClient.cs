/*
 * Declares per-device config backup, version read and restore, bulk import and export, a firmware
 * catalogue with upload, deploy and task tracking, and Ztp config create, update and delete. Most
 * single-result calls return nullable results, while list reads return non-nullable read-only
 * lists.
 */
namespace ZaltaTro.Core.Config;

public interface IConfigMgmtClient
{
    Task<ConfigBackupResult?> BackupAsync(int deviceId, ConfigBackupRequest? request = null);
    Task<IReadOnlyList<ConfigBackupEntry>> BackupHistoryAsync(int deviceId, int limit = 20);
    Task<ConfigSavedVersion?> GetConfigVersionAsync(int deviceId, int version);
    /// <summary>
    /// Restore targets an int version, the same kind of number GetConfigVersionAsync reads, and the
    /// request body may be omitted as it may for BackupAsync.
    /// </summary>
    Task<ConfigRestoreResult?> RestoreAsync(int deviceId, int version, ConfigRestoreRequest? request = null);
    Task<ConfigQrExportResult?> ExportQrAsync(int deviceId);
    /// <summary>
    /// Takes raw bytes plus a file name, with content type defaulting to JSON;
    /// ImportConfigJsonAsync instead takes the JSON as a string.
    /// </summary>
    Task<ConfigImportResult?> ImportConfigsAsync(string fileName, byte[] fileBytes, string contentType = "application/json");
    Task<ConfigImportJsonResult?> ImportConfigJsonAsync(string jsonPayload);
    Task<ConfigExportAllResult?> ExportAllConfigsAsync();
    Task<IReadOnlyList<FirmwareCatalogEntry>> GetFirmwareCatalogAsync();
    Task<FirmwareUploadResult?> UploadFirmwareAsync(FirmwareUploadRequest request);
    Task<FirmwareDeployResult?> DeployFirmwareAsync(FirmwareDeployRequest request);
    Task DeleteFirmwareAsync(int firmwareId);
    Task<IReadOnlyList<FirmwareTaskEntry>> GetFirmwareTasksAsync(string? status = null);
    Task CancelFirmwareTaskAsync(int taskId);
    Task<IReadOnlyList<ZtpConfigEntry>> GetZtpConfigsAsync();
    Task<int> CreateZtpConfigAsync(ZtpConfigCreate config);
    Task UpdateZtpConfigAsync(int ztpId, ZtpConfigUpdate update);
    Task DeleteZtpConfigAsync(int ztpId);
}

/*
 * Declares per-device firmware work keyed by a target version string: PreviewSyncAsync returns a
 * nullable preview, UpgradeAsync and RunSyncAsync return nothing, and sync runs are listed (10 by
 * default) then read in detail by run id.
 */
namespace ZaltaTro.Core.Config;

public interface IFirmwareClient
{
    Task<FirmwareSyncPreview?> PreviewSyncAsync(int deviceId, string targetVersion);
    Task UpgradeAsync(int deviceId, string targetVersion);
    Task RunSyncAsync(int deviceId, string targetVersion);
    Task<FirmwareGcResult?> RunGcAsync();
    Task<FirmwareSummary?> GetSummaryAsync();
    Task<IReadOnlyList<FirmwareUpgradeJob>> GetUpgradeJobsAsync(int? deviceId = null);
    Task<IReadOnlyList<FirmwareSyncRunSummary>> GetSyncRunsAsync(int limit = 10);
    Task<FirmwareSyncRunDetail?> GetSyncRunDetailAsync(int runId);
}

namespace ZaltaTro.Core.Config;

/// <summary>
/// Result of one catalog check. On failure the counts are 0 and ErrorMessage says why.
/// </summary>
public record FirmwareUpdateCheckResult(
    bool Success,
    DateTimeOffset CheckedAt,
    int NewCount,
    int UpdatedCount,
    string? ErrorMessage = null)
{
    public bool HasUpdates => NewCount + UpdatedCount > 0;
}

/// <summary>
/// Checks whether the firmware catalog has new or updated files, through a sync preview with the
/// backend's defaults (no device, no version), and reports each outcome on CheckCompleted. It
/// never pulls anything; when and how often it runs is up to the caller.
/// </summary>
public class FirmwareUpdateChecker
{
    private readonly IFirmwareClient _firmware;

    public event EventHandler<FirmwareUpdateCheckResult>? CheckCompleted;

    public FirmwareUpdateChecker(IFirmwareClient firmware)
    {
        _firmware = firmware;
    }

    public async Task<FirmwareUpdateCheckResult> CheckOnceAsync()
    {
        FirmwareUpdateCheckResult result;
        try
        {
            var preview = await _firmware.PreviewSyncAsync(0, string.Empty);
            result = preview is null
                ? new FirmwareUpdateCheckResult(false, DateTimeOffset.UtcNow, 0, 0, "The firmware catalog check returned no preview.")
                : new FirmwareUpdateCheckResult(true, DateTimeOffset.UtcNow, preview.New.Count, preview.Updated.Count);
        }
        catch (Exception ex) when (ex is FirmwareException or HttpRequestException)
        {
            result = new FirmwareUpdateCheckResult(false, DateTimeOffset.UtcNow, 0, 0, ex.Message);
        }
        CheckCompleted?.Invoke(this, result);
        return result;
    }
}

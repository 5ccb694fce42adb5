/*
 * Immutable records that carry firmware dashboard counts, upgrade job rows and sync run tallies;
 * timestamps travel as strings, and the summary signals failure through an optional error message.
 */
namespace ZaltaTro.Core.Config;

public record FirmwareSummary(
    int FirmwareVersions,
    int DevicesTracked,
    int PendingUpgrades,
    int CompletedJobs,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Returns an all-zero summary; Success turns false only when a message is passed, so a summary
    /// with no message still reads as successful.
    /// </summary>
    public static FirmwareSummary Empty(string? errorMessage = null)
        => new(0, 0, 0, 0, errorMessage);

    public bool Success => ErrorMessage is null;
}

public record FirmwareUpgradeJob(
    int Id,
    int DeviceId,
    string FromVersion,
    string ToVersion,
    string Status,
    int? Progress,
    string Log,
    string CreatedAt);

public record FirmwareSyncRunSummary(
    int Id,
    string StartedAt,
    string? FinishedAt,
    string Status,
    string Trigger,
    string TriggeredBy,
    int RemoteCount,
    int LocalCount,
    int NewCount,
    int UpdatedCount,
    int PulledCount,
    int ExtractedCount,
    int VerifiedCount,
    int PromotedCount,
    int FailedCount,
    string? ErrorDetail);

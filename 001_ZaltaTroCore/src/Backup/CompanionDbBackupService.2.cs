namespace ZaltaTro.Core.Backup;

/// <summary>
/// Outcome of a backup run: written and verified, written but failed verification, or not written.
/// </summary>
public enum BackupVerdict
{
    Success,
    VerificationFailed,
    BackupFailed
}

/// <summary>
/// Runs the backup meant for the schedule; honours the cancellation token.
/// </summary>
public interface ICompanionDbBackupService
{
    Task<BackupRunResult> RunScheduledBackupAsync(CancellationToken ct = default);
}

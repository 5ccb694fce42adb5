/*
 * Declares a cancellable scheduled backup run returning a non-nullable BackupRunResult.
 */
namespace ZaltaTro.Core.Backup;

public interface ICompanionDbBackupService
{
    Task<BackupRunResult> RunScheduledBackupAsync(CancellationToken ct = default);
}

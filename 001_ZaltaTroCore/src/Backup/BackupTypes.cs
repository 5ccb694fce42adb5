/*
 * Outcome of one backup run: verdict, kept backup path, detail message and count of pruned old
 * backups.
 */
namespace ZaltaTro.Core.Backup;

public enum BackupVerdict
{
    Success,
    BackupFailed,
    VerificationFailed,
}

public record BackupRunResult(
    BackupVerdict Verdict,
    string? BackupFilePath,
    string Detail,
    int DeletedOldBackupCount = 0)
{
    public bool Success => Verdict == BackupVerdict.Success;
}

/*
 * Makes verified, rotated copies of a SQLite database. RunScheduledBackupAsync writes a compacted
 * copy with VACUUM INTO into a UTC-timestamped file. It then checks that file by copying it to a
 * temp file and running an integrity check and a table count on the copy. A backup that fails
 * either step is deleted. Only after a verified success does retention prune the oldest
 * timestamped files beyond the retention count. Cleanup deletions swallow their own errors so they
 * never replace the run's result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Backup;

public sealed class CompanionDbBackupService : ICompanionDbBackupService
{
    public const int DefaultRetentionCount = 7;

    private readonly string _sourceDbPath;
    private readonly string _backupDirectory;
    private readonly int _retentionCount;

    public CompanionDbBackupService()
        : this(UserDataPaths.Combine("companion.db"), UserDataPaths.Combine("Backups"), DefaultRetentionCount)
    {
    }

    public CompanionDbBackupService(string sourceDbPath, string backupDirectory, int retentionCount = DefaultRetentionCount)
    {
        // A zero or negative count would make retention delete every backup, including the one
        // just written, so it is rejected up front.
        if (retentionCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(retentionCount), retentionCount, "Retention count must be positive.");
        }

        _sourceDbPath = sourceDbPath;
        _backupDirectory = backupDirectory;
        _retentionCount = retentionCount;
    }

    public async Task<BackupRunResult> RunScheduledBackupAsync(CancellationToken ct = default)
    {
        // Checked before the backup folder is created, so a first run with no database yet leaves
        // the file system untouched.
        if (!File.Exists(_sourceDbPath))
        {
            return new BackupRunResult(
                BackupVerdict.BackupFailed,
                BackupFilePath: null,
                Detail: $"No database found at {_sourceDbPath} -- nothing to back up yet.");
        }

        Directory.CreateDirectory(_backupDirectory);

        // UTC keeps names sorting in time order across time-zone and daylight-saving changes.
        var backupFileName = BuildBackupFileName(DateTime.UtcNow);
        var backupPath = Path.Combine(_backupDirectory, backupFileName);

        try
        {
            await CreateBackupFileAsync(_sourceDbPath, backupPath, ct);
        }
        catch (Exception ex)
        {
            // Removes any partial file VACUUM INTO may have left, so retention never counts it as
            // a good backup.
            TryDelete(backupPath);
            return new BackupRunResult(BackupVerdict.BackupFailed, BackupFilePath: null, Detail: $"Backup failed: {ex.Message}");
        }

        var verification = await VerifyBackupByRestoringToTempAsync(backupPath, ct);
        if (!verification.Ok)
        {
            // Deleting the unverified file keeps it out of the retention count below, where it
            // could otherwise push out an older good backup.
            TryDelete(backupPath);
            return new BackupRunResult(
                BackupVerdict.VerificationFailed,
                BackupFilePath: null,
                Detail: $"Backup written but failed restore verification: {verification.Detail}");
        }

        // Pruning happens only after a verified success, so a failing run never shrinks the set of
        // good backups. With retention 7 and 8 matching files, the single oldest is removed.
        var deleted = ApplyRetention(_backupDirectory, _retentionCount);

        return new BackupRunResult(
            BackupVerdict.Success,
            backupPath,
            Detail: $"Backup verified ({verification.Detail}).",
            DeletedOldBackupCount: deleted);
    }

    /// <summary>
    /// Fixed-width, zero-padded fields make ordinal string order match time order, which
    /// SelectBackupsToDelete relies on. Two runs in the same second produce the same name.
    /// </summary>
    public static string BuildBackupFileName(DateTime utcTimestamp)
    {
        return $"companion-{utcTimestamp:yyyyMMdd-HHmmss}.db";
    }

    private static async Task CreateBackupFileAsync(string sourceDbPath, string destinationPath, CancellationToken ct)
    {
        // VACUUM INTO fails if its target exists and is not empty, so a same-second leftover is
        // removed first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        // A read-only open is enough because VACUUM INTO only reads the source and writes a
        // consistent, compacted snapshot to the destination.
        var readOnlyConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = sourceDbPath,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString();

        using var connection = new SqliteConnection(readOnlyConnectionString);
        await connection.OpenAsync(ct);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "VACUUM INTO $dest;";
        // The path is bound as a parameter rather than spliced into the SQL, so quotes in it
        // cannot break the statement.
        cmd.Parameters.AddWithValue("$dest", destinationPath);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<IntegrityCheckResult> VerifyBackupByRestoringToTempAsync(string backupPath, CancellationToken ct)
    {
        var restoredCopyPath = Path.Combine(
            Path.GetTempPath(),
            $"fenvorix-backup-restore-check-{Guid.NewGuid():N}.db");

        try
        {
            // The check runs on a copy, as a restore would use it, rather than on the backup
            // itself. The copy is deleted whether the check passes, fails or throws.
            File.Copy(backupPath, restoredCopyPath, overwrite: true);
            return await VerifyIntegrityAsync(restoredCopyPath, ct);
        }
        finally
        {
            TryDelete(restoredCopyPath);
        }
    }

    /// <summary>
    /// Returns Pass only when integrity_check says ok and at least one table exists. Every error,
    /// including cancellation, becomes a failed result instead of being thrown.
    /// </summary>
    public static async Task<IntegrityCheckResult> VerifyIntegrityAsync(string dbPath, CancellationToken ct = default)
    {
        try
        {
            var readOnlyConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
            }.ToString();

            using var connection = new SqliteConnection(readOnlyConnectionString);
            await connection.OpenAsync(ct);

            using (var integrityCmd = connection.CreateCommand())
            {
                integrityCmd.CommandText = "PRAGMA integrity_check;";
                // ExecuteScalar reads only the first row: a healthy database yields the single row
                // ok, and a damaged one yields its first problem message.
                var integrityValue = (string?)await integrityCmd.ExecuteScalarAsync(ct);
                if (!string.Equals(integrityValue, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return IntegrityCheckResult.Fail($"integrity_check reported: {integrityValue}");
                }
            }

            int tableCount;
            using (var tableCmd = connection.CreateCommand())
            {
                tableCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table';";
                // COUNT(*) comes back as a 64-bit integer, hence the conversion.
                tableCount = Convert.ToInt32(await tableCmd.ExecuteScalarAsync(ct));
            }

            // An empty but valid database also passes integrity_check, so a backup with no tables
            // counts as a failure.
            if (tableCount == 0)
            {
                return IntegrityCheckResult.Fail("restored database opened but contains zero tables.");
            }

            return IntegrityCheckResult.Pass($"integrity_check ok, {tableCount} table(s) present");
        }
        catch (Exception ex)
        {
            return IntegrityCheckResult.Fail($"could not open restored copy: {ex.Message}");
        }
    }

    /// <summary>
    /// Expects names built by BuildBackupFileName, so ordinal order is oldest first. With retention
    /// 7 and 9 names, excess is 2 and the two smallest names are returned; with 7 or fewer, none
    /// are.
    /// </summary>
    public static IReadOnlyList<string> SelectBackupsToDelete(IEnumerable<string> existingBackupFileNames, int retentionCount)
    {
        var sortedOldestFirst = existingBackupFileNames
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();

        var excess = sortedOldestFirst.Count - retentionCount;
        return excess > 0
            ? sortedOldestFirst.Take(excess).ToList()
            : Array.Empty<string>();
    }

    private static int ApplyRetention(string backupDirectory, int retentionCount)
    {
        // Files not matching the backup naming pattern are never pruned. Only file names are
        // compared, and each is rejoined with the folder before deletion.
        var existingBackupNames = Directory
            .GetFiles(backupDirectory, "companion-*.db")
            .Select(Path.GetFileName)
            .Where(n => n is not null)
            .Select(n => n!);

        var toDelete = SelectBackupsToDelete(existingBackupNames, retentionCount);

        foreach (var name in toDelete)
        {
            TryDelete(Path.Combine(backupDirectory, name));
        }

        return toDelete.Count;
    }

    /// <summary>
    /// Best-effort delete: any failure, such as a locked file, is ignored so that cleanup never
    /// hides the outcome being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

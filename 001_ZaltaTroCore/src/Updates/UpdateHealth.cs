namespace ZaltaTro.Core.Updates;

/// <summary>
/// Wording-agnostic reason this launch did not spawn the application.
/// </summary>
public enum LaunchFailureReason
{
    /// <summary>
    /// None is zero, so a default value reports that no launch failure was recorded.
    /// </summary>
    None = 0,
    ExecutableMissingLikelyQuarantined = 1,
    VersionMismatch = 2,
}
/// <summary>
/// Values are explicit integers, so they must not be renumbered once stored or compared outside
/// this process.
/// </summary>
public enum RollbackAttemptResult
{
    RolledBack = 0,
    NotInstalled = 1,
    NoPreviousPackageAvailable = 2,
}

/// <summary>
/// Install cleanliness state. Files-remain means durable Velopack or companion files still exist
/// after the user thought uninstall had finished. Clean means no managed install artifacts remain.
/// </summary>
public enum UninstallCleanlinessState
{
    /// <summary>
    /// Clean is zero, so an unset value reads as no leftover install artifacts.
    /// </summary>
    Clean = 0,
    FilesRemain = 1,
}

/// <summary>
/// Whether the files under one Velopack launch anchor agree with each other.
/// </summary>
public enum InstallIntegrityState
{
    /// <summary>
    /// Consistent is zero; every other value names the first disagreement found under the launch
    /// anchor.
    /// </summary>
    Consistent = 0,
    CurrentDirectoryMissing = 1,
    AppExecutableMissing = 2,
    VersionMismatch = 3,
}

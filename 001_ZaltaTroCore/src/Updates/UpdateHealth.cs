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
    /// <summary>The previous package is being applied and the app relaunched; this process must end.</summary>
    RelaunchStarted = 0,
    NotInstalled = 1,
    NoPreviousPackageAvailable = 2,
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

/*
 * Reduces the install checks to one state, testing them in a fixed order so the first failing
 * check wins. ShouldTriggerRecovery then treats any state other than Consistent as needing
 * recovery.
 */
namespace ZaltaTro.Core.Updates;

public static class InstallIntegrityVerifier
{
    public static InstallIntegrityState Classify(
        bool currentDirectoryExists,
        bool appExecutablePresent,
        string? appliedVersion,
        string? onDiskVersion)
    {
        // A missing directory is reported even when the executable flag is also false.
        if (!currentDirectoryExists)
        {
            return InstallIntegrityState.CurrentDirectoryMissing;
        }

        if (!appExecutablePresent)
        {
            return InstallIntegrityState.AppExecutableMissing;
        }

        // A mismatch needs both versions to be known; if either is null, the install counts as
        // Consistent. The comparison ignores case, so "1.2.0-RC" equals "1.2.0-rc".
        if (appliedVersion is not null && onDiskVersion is not null
            && !string.Equals(appliedVersion, onDiskVersion, StringComparison.OrdinalIgnoreCase))
        {
            return InstallIntegrityState.VersionMismatch;
        }

        return InstallIntegrityState.Consistent;
    }

    public static bool ShouldTriggerRecovery(InstallIntegrityState state) =>
        state != InstallIntegrityState.Consistent;
}

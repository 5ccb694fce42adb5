namespace ZaltaTro.Core.Infra;

/// <summary>
/// Thrown when code tries to write outside the permitted runtime-data
/// locations (%LOCALAPPDATA% or %TEMP%) -- i.e. inside the install
/// directory itself, which is owned by Velopack's installer and is
/// treated as read-only/pristine by the app's own code.
/// </summary>
public sealed class InstallDirectoryWriteException : Exception
{
    public InstallDirectoryWriteException(string message) : base(message) { }
}

/// <summary>
/// Path checks here work on strings only, with no filesystem access. Symlinks or junctions pointing
/// into the install folder are not detected.
/// </summary>
public static class InstallDirectoryGuard
{
    /// <summary>
    /// The running process's own install directory -- the directory
    /// containing the app executable. Resolved from the process itself
    /// rather than an env var, so the guard cannot be bypassed by
    /// tampering with process environment variables.
    /// </summary>
    public static string CurrentProcessInstallRoot => AppContext.BaseDirectory;

    /// <summary>
    /// True when <paramref name="candidatePath"/> resolves to somewhere
    /// under <paramref name="installRoot"/>. Pure string-comparison,
    /// no filesystem access.
    /// </summary>
    public static bool IsInsideInstallRoot(string candidatePath, string installRoot)
    {
        // Blank input counts as outside the root, so EnsureNotInstallDirectory returns a blank
        // path unchanged instead of throwing.
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(installRoot))
            return false;

        // Both sides end in a separator, so root "C:\App" does not match sibling "C:\App2\x". The
        // root itself, "C:\App", becomes "C:\App\" and counts as inside.
        var normalizedCandidate = NormalizeWithTrailingSeparator(candidatePath);
        var normalizedRoot = NormalizeWithTrailingSeparator(installRoot);

        // Windows paths are case-insensitive, so "c:\app\" must match "C:\App\".
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return normalizedCandidate.StartsWith(normalizedRoot, comparison);
    }

    /// <summary>
    /// Returns <paramref name="candidatePath"/> unchanged
    /// when it is safe to write there, or throws
    /// <see cref="InstallDirectoryWriteException"/> when the caller is
    /// about to write runtime data (ffmpeg download, recordings,
    /// snapshots) back into the install folder -- the direct cause of
    /// the 2.18.0 crash cascade (a locked install dir a later Repair
    /// could not clean).
    /// </summary>
    public static string EnsureNotInstallDirectory(string candidatePath, string? installRoot = null)
    {
        // A null root falls back to the running executable's folder. Tests can pass an explicit
        // root.
        var root = installRoot ?? CurrentProcessInstallRoot;
        if (IsInsideInstallRoot(candidatePath, root))
        {
            throw new InstallDirectoryWriteException(
                $"Refusing to write to '{candidatePath}': it is inside the read-only install directory '{root}'. "
                + "Runtime data (ffmpeg, recordings, snapshots) must live under %LOCALAPPDATA% or %TEMP%, not the install folder -- "
                + "writing here is what started the 2.18.0 crash cascade (a locked install dir a later Repair could not clean).");
        }

        return candidatePath;
    }

    private static string NormalizeWithTrailingSeparator(string path)
    {
        // Relative paths and ".." segments are resolved against the current working directory
        // before comparing, so "C:\Data\..\App\x" is caught.
        var full = Path.GetFullPath(path);
        return full.EndsWith(Path.DirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
    }
}

namespace ZaltaTro.Core.Updates;

/// <summary>
/// How clean an uninstall left the install folder, as found by a post-uninstall folder sweep.
/// </summary>
public enum UninstallCleanlinessState
{
    /// <summary>Nothing remains; the update folder was removed completely.</summary>
    Clean,

    /// <summary>Only a lock-held <c>Update.exe</c> remains.</summary>
    LockedUpdaterOnly,

    /// <summary>Other leftover files remain (apply history, logs) - not a broken install.</summary>
    FilesRemain,
}

/// <summary>
/// Pure classifier over the file names a post-uninstall folder sweep found: is anything still
/// there, and is the only thing left the lock-held <c>Update.exe</c>.
/// </summary>
public static class UninstallLeftoverInspector
{
    /// <summary>
    /// Only tells empty from non-empty; this method never returns LockedUpdaterOnly, so a caller
    /// that wants that state must also ask IsOnlyTheLockedUpdater. A sweep that found just
    /// Update.exe classifies here as FilesRemain.
    /// </summary>
    public static UninstallCleanlinessState Classify(IReadOnlyList<string> remainingFileNames) =>
        remainingFileNames.Count == 0
            ? UninstallCleanlinessState.Clean
            : UninstallCleanlinessState.FilesRemain;

    /// <summary>
    /// True when the sweep found files and every one of them is the locked updater itself.
    /// Empty input is NOT this: an empty sweep is <see cref="UninstallCleanlinessState.Clean"/>,
    /// not a lock-only residue.
    /// </summary>
    public static bool IsOnlyTheLockedUpdater(IReadOnlyList<string> remainingFileNames) =>
        remainingFileNames.Count > 0 && remainingFileNames.All(name => string.Equals(name, "Update.exe", StringComparison.OrdinalIgnoreCase));
}

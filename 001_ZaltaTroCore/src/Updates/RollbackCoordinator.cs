using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace ZaltaTro.Core.Updates;

/// <summary>
/// Picks the previous full-release package from Velopack's local package index and re-applies
/// it via <c>ApplyUpdatesAndRestart</c>. The returned <see cref="RollbackAttemptResult"/> tells
/// the caller which branch to run.
/// </summary>
public static class RollbackCoordinator
{
    /// <summary>
    /// Default number of consecutive check failures before the one-click rollback is offered.
    /// </summary>
    public const int DefaultFailureThreshold = 3;

    /// <summary>
    /// The newest local full-release package strictly older than <paramref name="currentVersion"/>,
    /// or null when none is on disk. Delta packages are never a rollback target.
    /// </summary>
    public static VelopackAsset? SelectRollbackTarget(IEnumerable<VelopackAsset> localPackages, SemanticVersion currentVersion) =>
        localPackages
            .Where(a => a.Type == VelopackAssetType.Full)
            .Where(a => a.Version != null && a.Version < currentVersion)
            .OrderByDescending(a => a.Version)
            .FirstOrDefault();

    /// <summary>
    /// Re-applies the previous local full-release package over the current install and restarts.
    /// </summary>
    public static RollbackAttemptResult TryRollback(string[]? restartArgs = null)
    {
        // The null logger drops all Velopack log output, so failures surface only through the
        // returned result.
        var logger = NullVelopackLogger.Instance;
        IVelopackLocator locator;
        try
        {
            // Any exception here is read as "not a Velopack install", whatever its cause.
            locator = VelopackLocator.CreateDefaultForPlatform(new DefaultProcessImpl(logger), logger);
        }
        catch
        {
            // Not running from a Velopack install.
            return RollbackAttemptResult.NotInstalled;
        }

        var currentVersion = locator.CurrentlyInstalledVersion;
        if (currentVersion == null)
        {
            return RollbackAttemptResult.NotInstalled;
        }

        // Only a full package strictly older than the installed version qualifies; with one local
        // package that is the current one, the result is NoPreviousPackageAvailable.
        var target = SelectRollbackTarget(locator.GetLocalPackages(), currentVersion);
        if (target == null)
        {
            return RollbackAttemptResult.NoPreviousPackageAvailable;
        }

        const string DefaultFeedUri = "https://updates.example/static/companion/velopack/";
        // The feed source is handed to UpdateManager here while the package applied comes from the
        // local index picked above.
        var manager = new UpdateManager(new SimpleWebSource(DefaultFeedUri), new UpdateOptions(), locator);
        // Exceptions from the apply call are not caught, so they reach the caller instead of
        // becoming a result value.
        manager.ApplyUpdatesAndRestart(target, restartArgs ?? Array.Empty<string>());
        return RollbackAttemptResult.RelaunchStarted;
    }
}

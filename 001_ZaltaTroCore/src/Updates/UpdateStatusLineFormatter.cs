using ZaltaTro.Core.Localization;

namespace ZaltaTro.Core.Updates;

/// <summary>
/// Diagnostics-pane status-line text for the updater. Pure formatting over a snapshot.
/// </summary>
public static class UpdateStatusLineFormatter
{
    public static string Format(UpdateStatus status, LocaleCatalog locale)
    {
        // No installed version known: render nothing.
        if (status.CurrentVersion == null)
        {
            return string.Empty;
        }

        // Shared placeholder for both a missing download percentage and a missing failure reason.
        var unknown = locale.Get("appUpdate.statusNone");
        var neverChecked = locale.Get("appUpdate.statusNever");

        // The feed-behind label wins over UpdateAvailable: latest "2.18.0" against installed
        // "2.19.4" shows it even when UpdateAvailable is true. Unparsable or missing versions skip
        // this and fall to the three-way switch.
        var latest = IsStrictlyOlder(status.LatestKnownVersion, status.CurrentVersion)
            ? locale.Get("appUpdate.statusFeedBehindInstall")
            : status.UpdateAvailable switch
            {
                true => locale.Get("appUpdate.statusUpdateAvailable"),
                false => locale.Get("appUpdate.statusUpToDate"),
                null => locale.Get("appUpdate.statusUnknown"),
            };

        string latestLine = status.LatestKnownVersion is null
            ? locale.Get("appUpdate.statusLine.latestVersionUnknown")
            : string.Format(locale.Get("appUpdate.statusLine.latestVersion"), status.LatestKnownVersion, latest);
        // A reported 0 still prints "0%"; only null falls back to the placeholder.
        var downloadProgress = status.DownloadProgressPercent is { } percent ? $"{percent}%" : unknown;
        // Stored UTC is shown in the machine's local time; null means no check has run.
        var lastChecked = status.LastCheckedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? neverChecked;
        // The failure reason is shown only when the last check actually failed.
        var lastFailure = status.LastCheckSucceeded == false && !string.IsNullOrWhiteSpace(status.LastFailureReason)
            ? status.LastFailureReason
            : unknown;

        // The line order is fixed: current, latest, progress, last checked, failure reason.
        var lines = new[]
        {
            string.Format(locale.Get("appUpdate.statusLine.currentVersion"), status.CurrentVersion),
            latestLine,
            string.Format(locale.Get("appUpdate.statusLine.downloadProgress"), downloadProgress),
            string.Format(locale.Get("appUpdate.statusLine.lastChecked"), lastChecked),
            string.Format(locale.Get("appUpdate.statusLine.lastFailureReason"), lastFailure),
        };
        // Lines are joined with "\n" and no trailing newline.
        return string.Join("\n", lines);
    }

    /// <summary>True only when both versions parse and candidate is strictly older than reference.</summary>
    private static bool IsStrictlyOlder(string? candidate, string? reference) =>
        candidate is not null
        && reference is not null
        && System.Version.TryParse(UpdateChecker.NormalizeForParsing(candidate), out var candidateVersion)
        && System.Version.TryParse(UpdateChecker.NormalizeForParsing(reference), out var referenceVersion)
        && UpdateChecker.PadMissingComponents(candidateVersion) < UpdateChecker.PadMissingComponents(referenceVersion);
}

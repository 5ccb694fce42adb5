/*
 * Decides whether a setup run launches the elevated service install, and records the result in the
 * setup store. RunAsync and RunUserRequestedAsync both call RunCoreAsync and differ only in the
 * userRequested flag. RunCoreAsync loads the stored state, checks the platform, and asks the
 * injected delegates for presence and, optionally, version. It then either returns a skip result
 * or hands off to InstallAsync. InstallAsync is the only place the install delegate is invoked,
 * and it stores the state mapped from the outcome, which later startup runs read to decide whether
 * to skip.
 */
namespace ZaltaTro.Core.SyncAgentService;

/// <summary>
/// What one setup run decided and, when it installed, how the install ended. Outcome and
/// RawExitCode are null when no install was attempted.
/// </summary>
public sealed record SyncAgentServiceSetupResult(
    SyncAgentServiceSetupAction Action,
    SyncAgentServicePresence Presence,
    SyncAgentServiceInstallOutcome? Outcome,
    int? RawExitCode,
    SyncAgentServiceSetupState StateAfter,
    bool OfferRetryEntry,
    string? Message);

/// <summary>
/// Decides whether the background sync service is installed, from the stored setup state, the
/// service's presence and (when present) whether its version matches the bundled helper. The
/// startup run respects an earlier "declined" or "failed"; the user-requested run installs
/// whenever the service is missing or stale.
/// </summary>
public static class SyncAgentServiceSetup
{
    /// <summary>
    /// Startup run: it skips when the stored state is Unrecognised, and when presence is Unknown.
    /// It also skips when the state is UserDeclined or AttemptFailed and the service is absent or
    /// stale.
    /// </summary>
    public static Task<SyncAgentServiceSetupResult> RunAsync(
        ISyncAgentServiceSetupStore store,
        Func<SyncAgentServicePresence> queryPresence,
        Func<CancellationToken, Task<(SyncAgentServiceInstallOutcome Outcome, int? RawExitCode)>> install,
        bool isWindows,
        CancellationToken cancellationToken = default,
        Func<SyncAgentServiceVersionStatus>? queryVersionStatus = null)
        => RunCoreAsync(store, queryPresence, install, isWindows, userRequested: false, cancellationToken, queryVersionStatus);

    /// <summary>
    /// User-requested run: it installs whenever the service is absent, of unknown presence, or
    /// present with a mismatched version, whatever the stored state.
    /// </summary>
    public static Task<SyncAgentServiceSetupResult> RunUserRequestedAsync(
        ISyncAgentServiceSetupStore store,
        Func<SyncAgentServicePresence> queryPresence,
        Func<CancellationToken, Task<(SyncAgentServiceInstallOutcome Outcome, int? RawExitCode)>> install,
        bool isWindows,
        CancellationToken cancellationToken = default,
        Func<SyncAgentServiceVersionStatus>? queryVersionStatus = null)
        => RunCoreAsync(store, queryPresence, install, isWindows, userRequested: true, cancellationToken, queryVersionStatus);

    private static async Task<SyncAgentServiceSetupResult> RunCoreAsync(
        ISyncAgentServiceSetupStore store,
        Func<SyncAgentServicePresence> queryPresence,
        Func<CancellationToken, Task<(SyncAgentServiceInstallOutcome Outcome, int? RawExitCode)>> install,
        bool isWindows,
        bool userRequested,
        CancellationToken cancellationToken,
        Func<SyncAgentServiceVersionStatus>? queryVersionStatus)
    {
        // Loaded before the platform check so that even the not-Windows result reports the
        // unchanged stored state as StateAfter.
        var state = store.LoadSyncAgentServiceSetupState();

        // The service is a Windows service; elsewhere nothing is probed and nothing is stored.
        if (!isWindows)
        {
            // Nothing is saved here, so the stored state survives unchanged.
            return new SyncAgentServiceSetupResult(
                SyncAgentServiceSetupAction.SkipNotWindows, SyncAgentServicePresence.Unknown, null, null, state, false,
                "Background sync runs as a Windows service and is not available on this system.");
        }

        // A stored value this version cannot read is left alone at startup; only the user's own
        // request overrides it.
        if (!userRequested && state == SyncAgentServiceSetupState.Unrecognised)
        {
            return new SyncAgentServiceSetupResult(
                SyncAgentServiceSetupAction.SkipUnrecognisedState, SyncAgentServicePresence.Unknown, null, null, state, true,
                "Background sync setup state is not recognised; choose \"Enable background sync\" to set it up again.");
        }

        // Presence comes from the caller's delegate, which can return Unknown when the query fails
        // or times out.
        var presence = queryPresence();
        if (presence == SyncAgentServicePresence.Present)
        {
            // An unknown version (marker or helper unreadable) is not a reason to reinstall.
            var version = queryVersionStatus?.Invoke() ?? SyncAgentServiceVersionStatus.Match;
            // When no version delegate is passed, the Match default lets presence alone decide.
            if (version != SyncAgentServiceVersionStatus.Mismatch)
            {
                if (state == SyncAgentServiceSetupState.Installed)
                {
                    return new SyncAgentServiceSetupResult(
                        SyncAgentServiceSetupAction.None, presence, null, null, state, false, null);
                }

                // The service exists but the store disagrees, for example a stored AttemptFailed
                // after an install that did succeed. The state is corrected to Installed without
                // prompting, and no retry entry is offered.
                store.SaveSyncAgentServiceSetupState(SyncAgentServiceSetupState.Installed);
                return new SyncAgentServiceSetupResult(
                    SyncAgentServiceSetupAction.SkipAlreadyInstalled, presence, null, null,
                    SyncAgentServiceSetupState.Installed, false, "Background sync is installed.");
            }

            // The pattern binds as !userRequested && (state is UserDeclined or AttemptFailed). A
            // stale service at startup with any other stored state falls through to an install.
            if (!userRequested && state is SyncAgentServiceSetupState.UserDeclined or SyncAgentServiceSetupState.AttemptFailed)
            {
                return new SyncAgentServiceSetupResult(
                    SyncAgentServiceSetupAction.SkipStaleVersionDeclinedOrFailed, presence, null, null, state, true,
                    "An older background sync service is installed; choose \"Enable background sync\" to update it.");
            }

            // Reached for a Mismatch version that is either user-requested or not blocked by an
            // earlier decline or failure.
            return await InstallAsync(store, presence, install, cancellationToken).ConfigureAwait(false);
        }

        // From here, presence is Absent or Unknown.
        if (!userRequested)
        {
            if (presence == SyncAgentServicePresence.Unknown)
            {
                // Returns quietly with no message and no retry entry, because an unreadable
                // presence is not treated as missing.
                return new SyncAgentServiceSetupResult(
                    SyncAgentServiceSetupAction.SkipPresenceUnknown, presence, null, null, state, false, null);
            }

            if (state == SyncAgentServiceSetupState.UserDeclined)
            {
                return new SyncAgentServiceSetupResult(
                    SyncAgentServiceSetupAction.SkipUserDeclined, presence, null, null, state, true,
                    "Background sync is not set up; choose \"Enable background sync\" to install it.");
            }

            if (state == SyncAgentServiceSetupState.AttemptFailed)
            {
                return new SyncAgentServiceSetupResult(
                    SyncAgentServiceSetupAction.SkipPreviousAttemptFailed, presence, null, null, state, true,
                    "The last background sync setup failed; choose \"Enable background sync\" to try again.");
            }
        }

        // Covers a startup run with an absent service and a state other than UserDeclined or
        // AttemptFailed, and every user-requested run with the service absent or of unknown
        // presence.
        return await InstallAsync(store, presence, install, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<SyncAgentServiceSetupResult> InstallAsync(
        ISyncAgentServiceSetupStore store,
        SyncAgentServicePresence presence,
        Func<CancellationToken, Task<(SyncAgentServiceInstallOutcome Outcome, int? RawExitCode)>> install,
        CancellationToken cancellationToken)
    {
        // If the delegate throws, nothing is saved and the exception propagates to the caller.
        var (outcome, rawExitCode) = await install(cancellationToken).ConfigureAwait(false);
        // Only a refused elevation maps to UserDeclined. Every other failed outcome,
        // HelperNotFound and NotWindows included, is stored as AttemptFailed, so startup runs skip
        // until the user asks again.
        var stateAfter = outcome switch
        {
            SyncAgentServiceInstallOutcome.Installed => SyncAgentServiceSetupState.Installed,
            SyncAgentServiceInstallOutcome.UserDeclinedElevation => SyncAgentServiceSetupState.UserDeclined,
            _ => SyncAgentServiceSetupState.AttemptFailed,
        };
        store.SaveSyncAgentServiceSetupState(stateAfter);

        // UnknownFailure and any unlisted outcome fall to the last arm. It shows the raw exit
        // code, or "none" when the process never reported one.
        var message = outcome switch
        {
            SyncAgentServiceInstallOutcome.Installed => "Background sync is installed and running.",
            SyncAgentServiceInstallOutcome.UserDeclinedElevation => "Background sync needs administrator permission to install.",
            SyncAgentServiceInstallOutcome.HelperNotFound => "The background sync program is missing from this installation.",
            SyncAgentServiceInstallOutcome.NotElevated => "Background sync setup did not run as administrator.",
            SyncAgentServiceInstallOutcome.PayloadProblem => "Background sync files could not be copied.",
            SyncAgentServiceInstallOutcome.ServiceCreateFailed => "The background sync service could not be created.",
            SyncAgentServiceInstallOutcome.ServiceConfigureFailed => "The background sync service could not be configured.",
            SyncAgentServiceInstallOutcome.ServiceStartFailed => "The background sync service could not be started.",
            SyncAgentServiceInstallOutcome.ServiceNotRunning => "The background sync service stopped right after starting.",
            SyncAgentServiceInstallOutcome.NotWindows => "Background sync runs as a Windows service and is not available on this system.",
            _ => $"Background sync setup failed (exit code {rawExitCode?.ToString() ?? "none"}).",
        };

        // Every attempted install reports PromptForElevation as its action, whatever the outcome.
        // The retry entry is offered for any outcome but Installed.
        return new SyncAgentServiceSetupResult(
            SyncAgentServiceSetupAction.PromptForElevation, presence, outcome, rawExitCode, stateAfter,
            outcome != SyncAgentServiceInstallOutcome.Installed, message);
    }
}

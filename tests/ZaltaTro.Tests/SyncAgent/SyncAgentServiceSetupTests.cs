/*
 * Table test for the sync-agent service setup decision. Each row gives the stored setup state, the
 * service's presence, the version comparison and whether the user asked. From these the code picks
 * an action, calls the install delegate at most once, and saves its final state to the preference
 * store. Startup runs go through RunAsync and user requests through RunUserRequestedAsync, and a
 * retry entry is offered after a decline or a failure.
 */
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.SyncAgentService;
using static ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupAction;
using Presence = ZaltaTro.Core.SyncAgentService.SyncAgentServicePresence;
using State = ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupState;
using Version = ZaltaTro.Core.SyncAgentService.SyncAgentServiceVersionStatus;
using Outcome = ZaltaTro.Core.SyncAgentService.SyncAgentServiceInstallOutcome;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.SyncAgent;

public class SyncAgentServiceSetupTests : IDisposable
{
    private readonly TempDir _dir = new("setup-");

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Columns: user requested, is Windows, stored state, presence, version, install outcome (null
    /// means no install call is expected), expected action, state after, retry entry. A user
    /// request overrides a stored UserDeclined and installs, and a ServiceStartFailed outcome then
    /// stores AttemptFailed. Off Windows, both entry points skip and leave the state as it was.
    /// </summary>
    [Theory]
    // startup: install when absent, skip or stay quiet when present, reinstall a stale version
    [InlineData(false, true, State.NotAttempted, Presence.Absent, Version.Unknown, Outcome.Installed, PromptForElevation, State.Installed, false)]
    [InlineData(false, true, State.NotAttempted, Presence.Present, Version.Match, null, SkipAlreadyInstalled, State.Installed, false)]
    [InlineData(false, true, State.Installed, Presence.Present, Version.Match, null, None, State.Installed, false)]
    [InlineData(false, true, State.Installed, Presence.Present, Version.Mismatch, Outcome.Installed, PromptForElevation, State.Installed, false)]
    // declined elevation, and what the next runs make of it
    [InlineData(false, true, State.NotAttempted, Presence.Absent, Version.Unknown, Outcome.UserDeclinedElevation, PromptForElevation, State.UserDeclined, true)]
    [InlineData(false, true, State.UserDeclined, Presence.Absent, Version.Unknown, null, SkipUserDeclined, State.UserDeclined, true)]
    [InlineData(false, true, State.AttemptFailed, Presence.Present, Version.Mismatch, null, SkipStaleVersionDeclinedOrFailed, State.AttemptFailed, true)]
    [InlineData(true, true, State.UserDeclined, Presence.Absent, Version.Unknown, Outcome.ServiceStartFailed, PromptForElevation, State.AttemptFailed, true)]
    // not Windows: nothing probed, nothing installed
    [InlineData(false, false, State.NotAttempted, Presence.Absent, Version.Unknown, null, SkipNotWindows, State.NotAttempted, false)]
    [InlineData(true, false, State.NotAttempted, Presence.Absent, Version.Unknown, null, SkipNotWindows, State.NotAttempted, false)]
    public async Task Setup_decides_from_state_presence_and_version(
        bool userRequested, bool isWindows, State stored, Presence presence, Version version, Outcome? installOutcome,
        SyncAgentServiceSetupAction expectedAction, State expectedState, bool expectedRetryEntry)
    {
        var store = new UserPreferenceStore(_dir["prefs.json"]);
        // Seeds the state the decision starts from.
        store.SaveSyncAgentServiceSetupState(stored);
        var installs = 0;
        // Counts calls and returns exit code 0 for Installed and 16 for any other outcome; on a
        // row with no outcome, the null-forgiving Value would throw if the code called it.
        Func<CancellationToken, Task<(Outcome, int?)>> install = _ =>
        {
            installs++;
            return Task.FromResult<(Outcome, int?)>((installOutcome!.Value, installOutcome == Outcome.Installed ? 0 : 16));
        };

        // Presence and version arrive as delegates, and the cancellation token is the default one.
        var result = userRequested
            ? await SyncAgentServiceSetup.RunUserRequestedAsync(store, () => presence, install, isWindows, default, () => version)
            : await SyncAgentServiceSetup.RunAsync(store, () => presence, install, isWindows, default, () => version);

        Assert.Equal(expectedAction, result.Action);
        // The install count follows whether the row names an outcome: one call, or none.
        Assert.Equal(installOutcome is null ? 0 : 1, installs);
        Assert.Equal(installOutcome, result.Outcome);
        Assert.Equal(expectedState, result.StateAfter);
        // The final state is saved as well as reported, so the next run starts from it.
        Assert.Equal(expectedState, store.LoadSyncAgentServiceSetupState());
        Assert.Equal(expectedRetryEntry, result.OfferRetryEntry);
    }
}

/*
 * Holds the vocabulary for setting up the sync agent service. It covers install outcomes, detected
 * presence, version status, stored setup state and the resulting setup action. The store persists
 * only the setup state; outcome, presence and version status are not saved through it.
 */
namespace ZaltaTro.Core.SyncAgentService;

public enum SyncAgentServiceInstallOutcome
{
    Installed = 0,
    UserDeclinedElevation = 1,
    NotElevated = 2,
    PayloadProblem = 3,
    ServiceCreateFailed = 4,
    ServiceConfigureFailed = 5,
    ServiceStartFailed = 6,
    ServiceNotRunning = 7,
    HelperNotFound = 8,
    NotWindows = 9,
    UnknownFailure = 10,
}
public enum SyncAgentServicePresence
{
    Present = 0,
    Absent = 1,
    Unknown = 2,
}
/// <summary>
/// Apart from PromptForElevation and None, each member names a reason for skipping setup, such as
/// the user declining, a failed earlier attempt, unknown presence, or a non-Windows platform.
/// </summary>
public enum SyncAgentServiceSetupAction
{
    PromptForElevation = 0,
    SkipAlreadyInstalled = 1,
    SkipStaleVersionDeclinedOrFailed = 2,
    SkipUserDeclined = 3,
    SkipPreviousAttemptFailed = 4,
    SkipPresenceUnknown = 5,
    SkipUnrecognisedState = 6,
    SkipNotWindows = 7,
    /// <summary>
    /// Nothing to do: the service is present, its version matches and the stored state already
    /// says Installed.
    /// </summary>
    None = 8,
}
/// <summary>
/// Explicit numeric values keep each member's integer stable if members are reordered, which
/// matters for anything that saves or compares the raw number.
/// </summary>
public enum SyncAgentServiceSetupState
{
    NotAttempted = 0,
    Installed = 1,
    UserDeclined = 2,
    AttemptFailed = 3,
    Unrecognised = 4,
}
public enum SyncAgentServiceVersionStatus
{
    Match = 0,
    Mismatch = 1,
    Unknown = 2,
}
/// <summary>
/// Load and save are synchronous, unlike the async interfaces elsewhere in this namespace tree.
/// </summary>
public interface ISyncAgentServiceSetupStore
{
    SyncAgentServiceSetupState LoadSyncAgentServiceSetupState();

    void SaveSyncAgentServiceSetupState(SyncAgentServiceSetupState state);
}

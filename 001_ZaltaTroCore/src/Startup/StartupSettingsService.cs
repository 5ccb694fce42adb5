using ZaltaTro.Core.Preferences;

namespace ZaltaTro.Core.Startup;

/// <summary>What the startup settings window shows.</summary>
public record StartupSettingsSnapshot(AutoStartState AutoStart, bool LockOnAutostart);

/// <summary>
/// The startup settings: "Start with Windows" (the Run key, through <see cref="AutoStartManager"/>)
/// and "lock the workstation when started by Windows" (a UI preference), and applying the latter
/// at launch.
/// </summary>
public sealed class StartupSettingsService
{
    /// <summary>UI preference key of the lock option; "true" or "false", unset until first chosen.</summary>
    public const string LockOnAutostartKey = "startup.lockOnAutostart";

    private readonly UiPreferencesStore _preferences;
    private readonly AutoStartManager _autoStart;

    public StartupSettingsService(UiPreferencesStore preferences, AutoStartManager autoStart)
    {
        _preferences = preferences;
        _autoStart = autoStart;
    }

    public async Task<StartupSettingsSnapshot> GetSnapshotAsync(string exePath)
    {
        var lockValue = await _preferences.GetAsync(LockOnAutostartKey).ConfigureAwait(false);
        return new StartupSettingsSnapshot(_autoStart.GetState(exePath), lockValue == "true");
    }

    public void SetAutoStart(bool enabled, string exePath)
    {
        if (enabled)
            _autoStart.Enable(exePath);
        else
            _autoStart.Disable();
    }

    public Task SetLockOnAutostartAsync(bool enabled)
        => _preferences.SetAsync(LockOnAutostartKey, enabled ? "true" : "false");

    /// <summary>
    /// Locks the workstation when the lock option is on and this launch came from the Run key.
    /// NotConfigured: the option was never chosen; Disabled: it is off; NotApplicable: it is on but
    /// this launch was not started by Windows.
    /// </summary>
    public StartupLockOutcome ApplyAtLaunch(string[] args, IWorkstationLocker locker)
    {
        var lockValue = _preferences.GetAsync(LockOnAutostartKey).GetAwaiter().GetResult();
        if (lockValue is null)
            return StartupLockOutcome.NotConfigured;
        if (lockValue != "true")
            return StartupLockOutcome.Disabled;
        if (!AutoStartManager.IsAutoStartLaunch(args))
            return StartupLockOutcome.NotApplicable;
        return locker.Lock() ? StartupLockOutcome.Locked : StartupLockOutcome.Failed;
    }
}

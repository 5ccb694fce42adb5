using ZaltaTro.App.Services;

namespace ZaltaTro.App;

/// <summary>
/// Process-wide access to the app settings. <see cref="Settings"/> is read from the preference
/// file on every use, so a change made in a tab applies without a restart.
/// </summary>
public sealed class GlobalAppSettings
{
    private readonly GlobalSettingsStore _store;

    private GlobalAppSettings(GlobalSettingsStore store)
    {
        _store = store;
    }

    public static GlobalAppSettings Instance { get; } = new(new GlobalSettingsStore());

    public GlobalSettings Settings => _store.Load();

    /// <summary>Writes the settings in effect back to the preference file (on shell close), so the
    /// file records every value the session ran with, defaults included.</summary>
    public void Save() => _store.Save(Settings);
}

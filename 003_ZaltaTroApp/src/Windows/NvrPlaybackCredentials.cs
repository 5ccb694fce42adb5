using System.Windows;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Per-recording-window cache for the NVR's admin credential used to open playback streams.
/// Loads from <see cref="ILocalDeviceCredentialStore"/> on first use; prompts the user (and
/// persists the answer) only if nothing is saved yet.
/// </summary>
internal sealed class NvrPlaybackCredentials
{
    private readonly ILocalDeviceCredentialStore _store;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly string _nvrName;

    private DeviceCredential? _resolved;
    private bool _cancelled;

    public NvrPlaybackCredentials(
        ILocalDeviceCredentialStore store,
        LocaleCatalog locale,
        int nvrId,
        string nvrName)
    {
        _store = store;
        _locale = locale;
        _nvrId = nvrId;
        _nvrName = nvrName;
    }

    /// <summary>
    /// Returns the stored credential if found — otherwise prompts. Returns null if the user
    /// cancels the prompt (sticky — won't re-prompt for the rest of this instance's life).
    /// </summary>
    public DeviceCredential? GetOrPrompt(Window? owner)
    {
        if (_resolved is not null)
        {
            return _resolved;
        }

        if (_cancelled)
        {
            return null;
        }

        DeviceCredential? stored = _store.LoadCredential(_nvrId);
        if (stored is not null)
        {
            // Cached so later calls skip the store entirely.
            return _resolved = stored;
        }

        var promptWindow = new DeviceCredentialPromptWindow(_locale, _nvrName,
            defaultUsername: "admin", defaultPassword: "DEFAULT_PASSWORD_PLACEHOLDER")
        {
            Owner = owner,
        };
        bool? result = promptWindow.ShowDialog();
        // Closing the dialog gives null, which counts as cancel just like false.
        if (result != true)
        {
            // Sticky: every later call returns null without prompting again.
            _cancelled = true;
            return null;
        }

        _resolved = new DeviceCredential(promptWindow.ResultUsername, promptWindow.ResultPassword);
        // Persisted so other instances for the same recorder load it instead of prompting.
        _store.SaveCredential(_nvrId, _resolved.Username, _resolved.Password);
        return _resolved;
    }
}

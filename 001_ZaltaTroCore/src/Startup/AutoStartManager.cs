namespace ZaltaTro.Core.Startup;

/// <summary>
/// "Start with Windows": one Run key value that launches the app with
/// <see cref="AutoStartArgument"/>, so the launch can tell it was started by Windows.
/// </summary>
public sealed class AutoStartManager
{
    /// <summary>Command-line flag carried by the Run key command.</summary>
    public const string AutoStartArgument = "--autostart";

    private readonly IRunKeyStore _store;
    private readonly string _valueName;

    public AutoStartManager(IRunKeyStore store, string valueName)
    {
        _store = store;
        _valueName = valueName;
    }

    /// <summary>The Run key command for the given executable.</summary>
    public static string BuildCommand(string exePath) => $"\"{exePath}\" {AutoStartArgument}";

    public AutoStartState GetState(string exePath)
    {
        var current = _store.Get(_valueName);
        if (current is null)
            return AutoStartState.Off;
        return string.Equals(current, BuildCommand(exePath), StringComparison.OrdinalIgnoreCase)
            ? AutoStartState.On
            : AutoStartState.Stale;
    }

    public void Enable(string exePath) => _store.Set(_valueName, BuildCommand(exePath));

    public void Disable() => _store.Remove(_valueName);

    /// <summary>True when the process was started from the Run key command.</summary>
    public static bool IsAutoStartLaunch(IEnumerable<string> args)
        => args.Any(a => string.Equals(a, AutoStartArgument, StringComparison.OrdinalIgnoreCase));
}

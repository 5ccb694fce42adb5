namespace ZaltaTro.Core.Startup;

/// <summary>
/// UI state of the operator's "Start with Windows" preference.
/// </summary>
public enum AutoStartState
{
    /// <summary>No Run key value present.</summary>
    Off,

    /// <summary>Run key value matches the expected command for the current assembly.</summary>
    On,

    /// <summary>Run key value present but does not match the expected command.</summary>
    Stale,
}

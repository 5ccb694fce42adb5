using System.Text.Json;

namespace ZaltaTro.Core.Preferences;

/// <summary>
/// Persists an operator-supplied server base URL machine-wide so every
/// Windows account on the machine shares it. Source of truth for
/// <c>IServerConfigProvider</c>.
/// </summary>
public interface IMachineServerConfigStore
{
    /// <summary>
    /// Location of the machine-wide file, exposed so it can be shown or diagnosed.
    /// </summary>
    string FilePath { get; }
    /// <summary>
    /// Returns null when no URL is stored or it cannot be read.
    /// </summary>
    string? TryRead();
    /// <summary>
    /// Reports failure through the return value and error text instead of throwing.
    /// </summary>
    bool TryWrite(string baseUrl, out string error);
}

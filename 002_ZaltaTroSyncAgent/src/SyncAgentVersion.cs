using System.Reflection;

namespace ZaltaTro.SyncAgent;

/// <summary>
/// The agent's own version: what the version query prints and the install run writes into the
/// version marker, so the app can tell a stale installed service from the bundled one.
/// </summary>
public static class SyncAgentVersion
{
    /// <summary>
    /// The informational version without its "+source revision" suffix.
    /// </summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(SyncAgentVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = string.IsNullOrWhiteSpace(informational)
            ? assembly.GetName().Version?.ToString() ?? "0.0.0"
            : informational;
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}

using System.Reflection;

namespace ZaltaTro.App.Diagnostics;

/// <summary>
/// Which build is running: the version, the short git SHA and the UTC build time stamped into the
/// assembly at build time (the csproj's SourceRevisionId and BuildTimestampUtc metadata).
/// </summary>
public static class BuildInfo
{
    private const string Unknown = "unknown";

    private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;

    // The SDK writes the informational version as "1.2.3+<full sha>" when the revision is known.
    private static readonly string InformationalVersion =
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;

    /// <summary>The version without its "+sha" suffix, e.g. "1.2.3".</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The first 7 characters of the commit the build was made from, or "unknown".</summary>
    public static string ShortSha { get; } = ReadShortSha();

    /// <summary>UTC build time in ISO 8601 (e.g. "2026-01-31T12:00:00Z"), or "unknown".</summary>
    public static string BuildTimestampUtc { get; } = Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "BuildTimestampUtc")?.Value ?? Unknown;

    /// <summary>One line naming the build, for the shell footer and the startup log entry.</summary>
    public static string VersionAndShaLine => $"v{Version} ({ShortSha}, built {BuildTimestampUtc})";

    private static string ReadVersion()
    {
        int plus = InformationalVersion.IndexOf('+');
        string version = plus >= 0 ? InformationalVersion[..plus] : InformationalVersion;
        return version.Length > 0 ? version : Assembly.GetName().Version?.ToString() ?? Unknown;
    }

    private static string ReadShortSha()
    {
        int plus = InformationalVersion.IndexOf('+');
        if (plus < 0 || plus == InformationalVersion.Length - 1)
        {
            return Unknown;
        }

        string sha = InformationalVersion[(plus + 1)..];
        return sha.Length > 7 ? sha[..7] : sha;
    }
}

namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// The build stamped at the top of a diagnostics bundle's manifest.
/// </summary>
public record AppVersionInfo(string Version, string GitShortSha, string BuildTimestampUtc);

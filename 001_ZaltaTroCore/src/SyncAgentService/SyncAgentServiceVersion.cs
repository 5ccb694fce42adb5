namespace ZaltaTro.Core.SyncAgentService;

/// <summary>
/// Reads the version marker the agent's install run writes last. Empty when there is none.
/// </summary>
public static class SyncAgentInstalledVersionReader
{
    public static string Read(string markerPath)
    {
        try
        {
            return File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// Asks the bundled agent for its version (its version query prints it on one line). Empty
/// when the helper is missing, fails or does not answer within the timeout.
/// </summary>
public static class SyncAgentBundledVersionProbe
{
    /// <summary>The agent's argument for its version query.</summary>
    public const string VersionArgument = "--version";

    public static string Query(string helperPath, int timeoutMs)
    {
        if (!File.Exists(helperPath))
            return string.Empty;

        var (exitCode, output) = SyncAgentProcess.Run(helperPath, VersionArgument, timeoutMs);
        if (exitCode != 0)
            return string.Empty;
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;
    }
}

public static class SyncAgentServiceVersionCheck
{
    /// <summary>
    /// Unknown when either version could not be read; otherwise Match only for the same text.
    /// </summary>
    public static SyncAgentServiceVersionStatus Compare(string installedVersion, string bundledVersion)
    {
        if (string.IsNullOrWhiteSpace(installedVersion) || string.IsNullOrWhiteSpace(bundledVersion))
            return SyncAgentServiceVersionStatus.Unknown;
        return string.Equals(installedVersion.Trim(), bundledVersion.Trim(), StringComparison.Ordinal)
            ? SyncAgentServiceVersionStatus.Match
            : SyncAgentServiceVersionStatus.Mismatch;
    }
}

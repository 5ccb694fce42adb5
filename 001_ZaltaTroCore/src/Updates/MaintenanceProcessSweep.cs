namespace ZaltaTro.Core.Updates;

public sealed record RunningProcess(int Pid, string Name, string ExecutablePath);

public static class MaintenanceProcessSweep
{
    public const string UpdaterProcessName = "Update";

    public static readonly IReadOnlyList<string> OwnFamilyProcessNames = new[]
    {
        "ZaltaTro",
        "ZaltaTro.App",
        "ZaltaTro.SyncAgent",
        "msedgewebview2",
    };

    /// <summary>
    /// Skips this process and the updater, then selects anything running from the install root or
    /// carrying a family name, even outside the root.
    /// </summary>
    public static IReadOnlyList<RunningProcess> SelectProcessesToTerminate(
        IEnumerable<RunningProcess> runningProcesses,
        string installRoot,
        int selfPid)
    {
        var selected = new List<RunningProcess>();
        foreach (var process in runningProcesses)
        {
            if (process.Pid == selfPid || IsUpdater(process.Name))
            {
                continue;
            }

            // A process with no executable path can still be selected by name alone.
            var insideInstallRoot = process.ExecutablePath is not null
                && Infra.InstallDirectoryGuard.IsInsideInstallRoot(process.ExecutablePath, installRoot);
            var ownFamilyName = IsOwnFamilyName(process.Name);
            if (insideInstallRoot || ownFamilyName)
            {
                selected.Add(process);
            }
        }

        return selected;
    }

    /// <summary>
    /// Matching ignores case and a trailing ".exe", so "Update.exe" and "update" are both spared.
    /// </summary>
    private static bool IsUpdater(string name)
    {
        return string.Equals(StripExe(name), UpdaterProcessName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOwnFamilyName(string name)
    {
        var stripped = StripExe(name);
        foreach (var family in OwnFamilyProcessNames)
        {
            if (string.Equals(stripped, family, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes only one trailing ".exe": "ZaltaTro.exe" becomes "ZaltaTro".
    /// </summary>
    private static string StripExe(string name)
    {
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }
}

using ZaltaTro.Core.SyncAgentService;

namespace ZaltaTro.SyncAgent.ServiceInstall;

/// <summary>
/// Where the install run takes the agent from (the app's folder) and where it puts it
/// (ProgramData), so the service keeps running from its own copy while the app updates.
/// </summary>
public sealed class ServiceInstallPlan
{
    public const string ServiceName = SyncAgentServiceProbe.ServiceName;
    public const string DisplayName = "ZaltaTro Sync Agent";
    public const string Description = "Polls the site's devices and runs the cloud's queued configuration commands in the background.";

    private const string AgentFilePrefix = "ZaltaTro.SyncAgent";

    public ServiceInstallPlan(string appBaseDirectory, string programData)
    {
        SourceDirectory = appBaseDirectory;
        InstallDirectory = Path.Combine(programData, "ZaltaTro", "SyncAgent");
    }

    /// <summary>The app's folder, which holds the agent beside the app.</summary>
    public string SourceDirectory { get; }

    public string InstallDirectory { get; }

    public static string ExecutableName => OperatingSystem.IsWindows() ? AgentFilePrefix + ".exe" : AgentFilePrefix;

    /// <summary>The installed copy the service runs.</summary>
    public string ExecutablePath => Path.Combine(InstallDirectory, ExecutableName);

    /// <summary>Written last by the install run; holds the installed agent's version.</summary>
    public string VersionMarkerPath => Path.Combine(InstallDirectory, "installed-version.txt");

    /// <summary>Files without which the agent cannot start.</summary>
    public IReadOnlyList<string> RequiredPayloadFiles { get; } =
        [ExecutableName, AgentFilePrefix + ".dll", AgentFilePrefix + ".runtimeconfig.json"];

    /// <summary>
    /// The agent's own files and every assembly beside it (top level), relative to
    /// <see cref="SourceDirectory"/>; the <c>runtimes</c> folder is copied whole.
    /// </summary>
    public IEnumerable<string> PayloadFiles() =>
        Directory.EnumerateFiles(SourceDirectory)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => name.StartsWith(AgentFilePrefix + ".", StringComparison.OrdinalIgnoreCase)
                           || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                           || name == ExecutableName);
}

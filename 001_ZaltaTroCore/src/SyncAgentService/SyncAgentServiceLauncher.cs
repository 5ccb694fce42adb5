using System.ComponentModel;
using System.Diagnostics;

namespace ZaltaTro.Core.SyncAgentService;

/// <summary>
/// Starts the bundled sync agent's install run elevated and maps its exit code (the agent's
/// ServiceInstallExitCode) to a <see cref="SyncAgentServiceInstallOutcome"/>.
/// </summary>
public static class SyncAgentServiceLauncher
{
    /// <summary>The agent's argument for its install run.</summary>
    public const string InstallArgument = "--install";

    /// <summary>Win32 ERROR_CANCELLED: the user answered "No" to the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Where the agent sits beside the app. The path is returned whether or not the file exists.
    /// </summary>
    public static string ResolveHelperPath(string appBaseDirectory) =>
        Path.Combine(appBaseDirectory, OperatingSystem.IsWindows() ? "ZaltaTro.SyncAgent.exe" : "ZaltaTro.SyncAgent");

    public static async Task<(SyncAgentServiceInstallOutcome Outcome, int? RawExitCode)> InstallAsync(
        string appBaseDirectory,
        CancellationToken cancellationToken = default)
    {
        var helperPath = ResolveHelperPath(appBaseDirectory);
        if (!File.Exists(helperPath))
            return (SyncAgentServiceInstallOutcome.HelperNotFound, null);
        if (!OperatingSystem.IsWindows())
            return (SyncAgentServiceInstallOutcome.NotWindows, null);

        Process? process;
        try
        {
            // "runas" through the shell raises the elevation prompt; the install needs
            // administrator rights to register the service.
            process = Process.Start(new ProcessStartInfo(helperPath, InstallArgument)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = appBaseDirectory,
            });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return (SyncAgentServiceInstallOutcome.UserDeclinedElevation, null);
        }

        if (process is null)
            return (SyncAgentServiceInstallOutcome.UnknownFailure, null);

        using (process)
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var exitCode = process.ExitCode;
            return (MapExitCode(exitCode), exitCode);
        }
    }

    /// <summary>
    /// The numbers are the agent's ServiceInstallExitCode values (Core cannot reference the agent).
    /// </summary>
    private static SyncAgentServiceInstallOutcome MapExitCode(int exitCode) => exitCode switch
    {
        0 => SyncAgentServiceInstallOutcome.Installed,
        10 => SyncAgentServiceInstallOutcome.NotWindows,
        11 => SyncAgentServiceInstallOutcome.NotElevated,
        12 or 13 => SyncAgentServiceInstallOutcome.PayloadProblem,
        14 => SyncAgentServiceInstallOutcome.ServiceCreateFailed,
        15 => SyncAgentServiceInstallOutcome.ServiceConfigureFailed,
        16 => SyncAgentServiceInstallOutcome.ServiceStartFailed,
        17 => SyncAgentServiceInstallOutcome.ServiceNotRunning,
        _ => SyncAgentServiceInstallOutcome.UnknownFailure,
    };
}

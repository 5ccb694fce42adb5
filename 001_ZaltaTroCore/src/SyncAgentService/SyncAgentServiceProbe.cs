using System.ComponentModel;
using System.Diagnostics;

namespace ZaltaTro.Core.SyncAgentService;

/// <summary>
/// Asks the Windows service manager whether the background sync service exists.
/// </summary>
public static class SyncAgentServiceProbe
{
    /// <summary>The service name the agent's install run registers.</summary>
    public const string ServiceName = "ZaltaTroSyncAgent";

    /// <summary>sc.exe's exit code for "the specified service does not exist".</summary>
    private const int ServiceDoesNotExist = 1060;

    /// <summary>
    /// Present or Absent from <c>sc.exe query</c>; anything else (no answer within
    /// <paramref name="timeoutMs"/>, another error, not Windows) is Unknown.
    /// </summary>
    public static SyncAgentServicePresence Query(int timeoutMs)
    {
        if (!OperatingSystem.IsWindows())
            return SyncAgentServicePresence.Unknown;

        var (exitCode, _) = SyncAgentProcess.Run("sc.exe", $"query {ServiceName}", timeoutMs);
        return exitCode switch
        {
            0 => SyncAgentServicePresence.Present,
            ServiceDoesNotExist => SyncAgentServicePresence.Absent,
            _ => SyncAgentServicePresence.Unknown,
        };
    }
}

/// <summary>
/// Runs a short helper process and collects its standard output, giving up after a timeout.
/// </summary>
internal static class SyncAgentProcess
{
    /// <summary>
    /// The exit code is null when the process could not start or did not finish in time (it is
    /// then killed).
    /// </summary>
    internal static (int? ExitCode, string Output) Run(string fileName, string arguments, int timeoutMs)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
            };
            process.Start();
            // Both streams are drained so a child writing much to either cannot block on a full pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return (null, string.Empty);
            }

            process.WaitForExit();
            return (process.ExitCode, output.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return (null, string.Empty);
        }
    }
}

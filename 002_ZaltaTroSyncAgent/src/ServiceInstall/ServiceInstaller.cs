using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;

namespace ZaltaTro.SyncAgent.ServiceInstall;

/// <summary>
/// The install run: each step in the order of <see cref="ServiceInstallExitCode"/> (OS,
/// elevation, payload check, payload copy, service create, configure, start, running check),
/// the version marker written last so a half-done install never reads as current.
/// </summary>
public sealed class ServiceInstaller
{
    /// <summary>
    /// Bounds both the wait for a stop before copying and the wait for Running after start.
    /// </summary>
    private static readonly TimeSpan ServiceStateWait = TimeSpan.FromSeconds(30);

    private readonly ServiceInstallPlan _plan;
    private readonly string _version;

    public ServiceInstaller(ServiceInstallPlan plan, string version)
    {
        _plan = plan;
        _version = version;
    }

    public ServiceInstallExitCode Run()
    {
        if (!OperatingSystem.IsWindows())
            return ServiceInstallExitCode.NotWindows;

        try
        {
            return RunOnWindows();
        }
        catch (Exception)
        {
            // Any exception not mapped to a step still ends with a code the app can read.
            return ServiceInstallExitCode.UnexpectedError;
        }
    }

    [SupportedOSPlatform("windows")]
    private ServiceInstallExitCode RunOnWindows()
    {
        using (var identity = WindowsIdentity.GetCurrent())
        {
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                return ServiceInstallExitCode.NotElevated;
        }

        // Checked before touching an existing service, so an incomplete source leaves the
        // installed service alone.
        if (!_plan.RequiredPayloadFiles.All(name => File.Exists(Path.Combine(_plan.SourceDirectory, name))))
            return ServiceInstallExitCode.PayloadSourceInvalid;

        var exists = ServiceController.GetServices()
            .Any(s => string.Equals(s.ServiceName, ServiceInstallPlan.ServiceName, StringComparison.OrdinalIgnoreCase));

        try
        {
            // A running service holds its files open, so a reinstall stops it before copying.
            if (exists)
            {
                using var running = new ServiceController(ServiceInstallPlan.ServiceName);
                if (running.Status != ServiceControllerStatus.Stopped)
                {
                    running.Stop();
                    // Times out with System.ServiceProcess.TimeoutException after 30 s. The catch
                    // below maps it to PayloadCopyFailed.
                    running.WaitForStatus(ServiceControllerStatus.Stopped, ServiceStateWait);
                }
            }

            Directory.CreateDirectory(_plan.InstallDirectory);
            foreach (var name in _plan.PayloadFiles())
                File.Copy(Path.Combine(_plan.SourceDirectory, name), Path.Combine(_plan.InstallDirectory, name), overwrite: true);
            var runtimes = Path.Combine(_plan.SourceDirectory, "runtimes");
            if (Directory.Exists(runtimes))
                CopyDirectory(runtimes, Path.Combine(_plan.InstallDirectory, "runtimes"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return ServiceInstallExitCode.PayloadCopyFailed;
        }

        // An existing service is pointed at the new copy instead of being created again.
        var createExit = Sc(exists ? "config" : "create", ServiceInstallPlan.ServiceName,
            "binPath=", $"\"{_plan.ExecutablePath}\"",
            "start=", "auto",
            "obj=", "LocalSystem",
            "DisplayName=", ServiceInstallPlan.DisplayName);
        // sc.exe takes each "key=" and its value as separate arguments. The path is quoted so one
        // with spaces is read as a single path.
        if (createExit != 0)
            return ServiceInstallExitCode.ServiceCreateFailed;

        // reset=86400 clears the failure count after a day without failures; each of the three
        // restarts waits 60000 ms, one minute.
        if (Sc("description", ServiceInstallPlan.ServiceName, ServiceInstallPlan.Description) != 0
            || Sc("failure", ServiceInstallPlan.ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000") != 0)
            return ServiceInstallExitCode.ServiceConfigureFailed;

        using var service = new ServiceController(ServiceInstallPlan.ServiceName);
        try
        {
            service.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return ServiceInstallExitCode.ServiceStartFailed;
        }

        try
        {
            // Start only requests the start; this confirms Running within 30 s.
            service.WaitForStatus(ServiceControllerStatus.Running, ServiceStateWait);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return ServiceInstallExitCode.ServiceNotRunningAfterStart;
        }

        // Written only once the service runs. If this write throws, the run ends as
        // UnexpectedError and the old marker, or none, remains.
        File.WriteAllText(_plan.VersionMarkerPath, _version);
        return ServiceInstallExitCode.Success;
    }

    /// <summary>Runs sc.exe with the given arguments and returns its exit code.</summary>
    private static int Sc(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        // Output is drained before waiting so a full pipe cannot block sc.exe and the wait with
        // it.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    private static void CopyDirectory(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the layout: runtimes\win-x64\native\a.dll lands under the
            // install folder's runtimes\win-x64\native.
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}

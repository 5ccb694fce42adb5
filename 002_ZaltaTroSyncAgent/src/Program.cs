using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZaltaTro.Core.SyncAgentService;
using ZaltaTro.SyncAgent.ServiceInstall;
using ZaltaTro.SyncAgent.Services;

namespace ZaltaTro.SyncAgent;

/// <summary>
/// The agent's start. Three modes: the version query (<c>--version</c>, read by the app's
/// SyncAgentBundledVersionProbe), the install run (<c>--install</c>, started elevated by the
/// app; its exit code is a <see cref="ServiceInstallExitCode"/>), and, with no argument, the
/// service run under the Windows service manager (or in the console elsewhere).
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : string.Empty;

        if (mode == SyncAgentBundledVersionProbe.VersionArgument)
        {
            Console.WriteLine(SyncAgentVersion.Current);
            return 0;
        }

        if (mode == SyncAgentServiceLauncher.InstallArgument)
        {
            var plan = new ServiceInstallPlan(
                AppContext.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            return (int)new ServiceInstaller(plan, SyncAgentVersion.Current).Run();
        }

        var builder = Host.CreateApplicationBuilder(args);
        // Outside the service manager (a console run, or not Windows) this is a no-op and the
        // host runs until Ctrl+C.
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceInstallPlan.ServiceName);
        builder.Services.AddHostedService(_ => SyncAgentWorker.CreateDefault());
        builder.Build().Run();
        return 0;
    }
}

/*
 * Starts the bundled sync-agent helper that sits next to the test assembly, in two modes. The
 * version query must return the current agent version, and that answer then feeds the version
 * check's Match, Mismatch and Unknown cases. The install run must end with the NotWindows exit
 * code, and the launcher must map it to the NotWindows outcome.
 */
using System.Diagnostics;
using ZaltaTro.Core.SyncAgentService;
using ZaltaTro.SyncAgent;
using ZaltaTro.SyncAgent.ServiceInstall;

namespace ZaltaTro.Tests.SyncAgent;

public class AgentModesTests
{
    /// <summary>
    /// Resolved once for the class from the test's base directory, so both tests start the same
    /// helper file.
    /// </summary>
    private static readonly string HelperPath = SyncAgentServiceLauncher.ResolveHelperPath(AppContext.BaseDirectory);

    [Fact]
    public void Version_query_prints_the_bundled_version()
    {
        var version = SyncAgentBundledVersionProbe.Query(HelperPath, 10000);

        Assert.Equal(SyncAgentVersion.Current, version);
        Assert.Equal(SyncAgentServiceVersionStatus.Match, SyncAgentServiceVersionCheck.Compare(version, SyncAgentVersion.Current));
        Assert.Equal(SyncAgentServiceVersionStatus.Mismatch, SyncAgentServiceVersionCheck.Compare("0.9.0", version));
        // An empty version string compares as Unknown, not as Mismatch.
        Assert.Equal(SyncAgentServiceVersionStatus.Unknown, SyncAgentServiceVersionCheck.Compare("", version));
    }

    [Fact]
    public async Task Install_run_ends_with_NotWindows_here()
    {
        using var process = Process.Start(new ProcessStartInfo(HelperPath, SyncAgentServiceLauncher.InstallArgument)
        {
            RedirectStandardOutput = true,
        })!;
        // The 30-second bound turns a hung helper into a timeout exception instead of a stalled
        // test run.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        // The raw exit code and the launcher's outcome are both checked, so the helper's code and
        // the launcher's mapping of it must agree.
        Assert.Equal((int)ServiceInstallExitCode.NotWindows, process.ExitCode);
        Assert.Equal(SyncAgentServiceInstallOutcome.NotWindows, (await SyncAgentServiceLauncher.InstallAsync(AppContext.BaseDirectory)).Outcome);
    }
}

/*
 * Runs the companion database backup once at Start and again on every timer tick, logging success
 * as info and failure as a warning. The static timer field doubles as the started flag, so any
 * later Start call, even with another service, is ignored.
 */
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core.Backup;

namespace ZaltaTro.App.Backup;

// Drives the timed companion-DB backup off the shared PeriodicBackupTimer.
public static class CompanionDbBackupScheduler
{
    // Once a day.
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private static PeriodicBackupTimer? _timer;
    private static ICompanionDbBackupService? _service;

    public static void Start(ICompanionDbBackupService? service = null)
    {
        if (_timer is not null) return;
        _service = service ?? new CompanionDbBackupService();
        _timer = new PeriodicBackupTimer();
        _timer.Tick += async (_, _) => await RunOnceAsync();
        _timer.Start(Interval);
        // The first run is not awaited, so Start returns at once. The catch in RunOnceAsync keeps
        // this discarded task from faulting unobserved.
        _ = RunOnceAsync();
    }

    private static async Task RunOnceAsync()
    {
        try
        {
            // The null-forgiving read relies on Start assigning _service before the timer or the
            // first run can reach here.
            var result = await _service!.RunScheduledBackupAsync(CancellationToken.None);
            if (result.Success) AppLog.Log.Info("DbBackup", result.Detail);
            else AppLog.Log.Warn("DbBackup", result.Detail);
        }
        catch (Exception ex)
        {
            // There is no caller to surface the exception to.
            AppLog.Log.Warn("DbBackup", "scheduled backup run threw: " + ex.Message);
        }
    }
}

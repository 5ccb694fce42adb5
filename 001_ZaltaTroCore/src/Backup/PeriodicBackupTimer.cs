/*
 * Raises Tick at a fixed interval so a caller can trigger scheduled backups. The timer is created
 * disarmed; Start arms it, Stop disarms it, and Dispose ends it for good.
 */
using System;
using System.Threading;

namespace ZaltaTro.Core.Backup;

public sealed class PeriodicBackupTimer : IDisposable
{
    private readonly Timer _timer;
    private bool _disposed;

    public PeriodicBackupTimer()
    {
        // Infinite due time and period create the timer disarmed, so nothing fires before Start.
        _timer = new Timer(OnTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "Backup interval must be positive.");
        }

        ThrowIfDisposed();
        // The first Tick comes one interval after Start, then one every interval after that.
        // Calling Start again reschedules from now.
        _timer.Change(interval, interval);
        IsRunning = true;
    }

    public void Stop()
    {
        // Stop after Dispose quietly does nothing, while Start throws.
        if (_disposed)
        {
            return;
        }

        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        IsRunning = false;
    }

    private void OnTimerCallback(object? state)
    {
        // Handlers run on a thread-pool thread and may overlap if one takes longer than the
        // interval.
        Tick?.Invoke(this, EventArgs.Empty);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PeriodicBackupTimer));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        IsRunning = false;
        _timer.Dispose();
    }
}

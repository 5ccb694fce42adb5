namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Raises Tick every interval while started, on a thread-pool thread, so a periodic discovery
/// scan can run. Start again replaces the interval; Stop ends the ticks until the next Start.
/// </summary>
public sealed class PeriodicDiscoveryTimer : IDisposable
{
    private readonly object _gate = new();
    private Timer? _timer;

    public event EventHandler? Tick;

    public void Start(TimeSpan interval)
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, interval, interval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();
}

using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Unosquare.FFME;
using Unosquare.FFME.Common;
using ZaltaTro.Core.Diagnostics;

namespace ZaltaTro.App.Diagnostics;

/// <summary>
/// Samples one player's decode load once a second while it plays: frames rendered since the last
/// sample, the player's decoder, bit rate and buffer state, and the process CPU and working set.
/// Each sample is raised on the player's dispatcher through <see cref="SampleProduced"/>.
/// </summary>
public sealed class DecodeCapacitySampler : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    private readonly MediaElement _player;
    private readonly string _streamId;
    private readonly DispatcherTimer _timer;
    private readonly Process _process = Process.GetCurrentProcess();
    private int _framesSinceLastSample;
    private TimeSpan _lastCpuTime;
    private DateTime _lastSampleUtc;
    private bool _started;

    public DecodeCapacitySampler(MediaElement player, string streamId)
    {
        _player = player;
        _streamId = streamId;
        _timer = new DispatcherTimer(DispatcherPriority.Background, player.Dispatcher) { Interval = SampleInterval };
        _timer.Tick += OnTick;
    }

    public event EventHandler<DecodeCapacitySample>? SampleProduced;

    public void Start()
    {
        if (_started) return;
        _started = true;
        _process.Refresh();
        _lastCpuTime = _process.TotalProcessorTime;
        _lastSampleUtc = DateTime.UtcNow;
        Interlocked.Exchange(ref _framesSinceLastSample, 0);
        _player.RenderingVideo += OnRenderingVideo;
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        _player.RenderingVideo -= OnRenderingVideo;
        _process.Dispose();
        _started = false;
    }

    // FFME raises this once per video frame it renders, possibly off the UI thread.
    private void OnRenderingVideo(object? sender, RenderingVideoEventArgs e) =>
        Interlocked.Increment(ref _framesSinceLastSample);

    private void OnTick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        double elapsedSeconds = (now - _lastSampleUtc).TotalSeconds;
        if (elapsedSeconds <= 0) return;

        _process.Refresh();
        TimeSpan cpuTime = _process.TotalProcessorTime;
        // Process CPU over the interval as a share of all cores, so 100 means every core busy.
        double cpuPercent = (cpuTime - _lastCpuTime).TotalSeconds / elapsedSeconds / Environment.ProcessorCount * 100.0;
        int frames = Interlocked.Exchange(ref _framesSinceLastSample, 0);
        _lastCpuTime = cpuTime;
        _lastSampleUtc = now;

        var sample = new DecodeCapacitySample(
            Timestamp: DateTimeOffset.UtcNow,
            StreamId: _streamId,
            CpuPercent: Math.Max(0, cpuPercent),
            WorkingSetBytes: _process.WorkingSet64,
            DecodeFramesPerSecond: frames / elapsedSeconds,
            VideoHardwareDecoder: _player.VideoHardwareDecoder,
            DecodingBitRate: _player.DecodingBitRate,
            IsBuffering: _player.IsBuffering,
            PacketBufferCount: _player.PacketBufferCount);
        SampleProduced?.Invoke(this, sample);
    }
}

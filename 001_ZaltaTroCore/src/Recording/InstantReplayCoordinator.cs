using System.Collections.Concurrent;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// A bank of <see cref="RtspSegmentRecorder"/>s, one per camera, each writing into its own local
/// segment subdirectory that acts as a rolling instant-replay buffer.
///
/// SCOPE: this class owns one recorder per active camera plus a retention-pruning maintenance loop
/// per camera. <see cref="RunMaintenanceOnceAsync"/> is also exposed so a caller can drive a pruning
/// pass directly.
///
/// THREAD SAFETY: all public coordinator state (<see cref="IsActive"/>) is guarded by
/// <see cref="_lock"/>. This class itself is safe to share across threads; each individual
/// <see cref="RtspSegmentRecorder"/> it owns is not (see that class).
/// </summary>
public partial class InstantReplayCoordinator
{
    /// <summary>
    /// Default segment length, in seconds, for a rolling instant-replay buffer.
    /// </summary>
    public const int DefaultSegmentSeconds = 8;

    /// <summary>
    /// Default total retention window this coordinator's maintenance loop targets: 90 s, i.e. roughly
    /// eleven to twelve segments of <see cref="DefaultSegmentSeconds"/> each, plus the one currently
    /// being written.
    /// </summary>
    public static readonly TimeSpan DefaultRetentionWindow = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Default wall-clock cadence at which the maintenance loop calls
    /// <see cref="RunMaintenanceOnceAsync"/>.
    /// </summary>
    public static readonly TimeSpan DefaultMaintenanceInterval = TimeSpan.FromSeconds(10);

    private readonly string _rootDirectory;
    private readonly IFfmpegLocator _ffmpegLocator;
    private readonly Func<IProcessRunner> _processRunnerFactory;
    private readonly int _segmentSeconds;
    private readonly TimeSpan _retentionWindow;
    private readonly TimeSpan _maintenanceInterval;
    private readonly IFileDeleter _fileDeleter;
    private readonly Func<DateTime> _utcNowProvider;

    public event EventHandler<RecordingMaintenanceFailure>? MaintenanceFailed;

    private readonly object _lock = new();
    /// <summary>
    /// These three maps are written together under _lock in StartAsync, so a camera is in all of
    /// them or in none.
    /// </summary>
    private readonly Dictionary<string, RtspSegmentRecorder> _recorders = new();
    private readonly HashSet<string> _active = new();
    private readonly Dictionary<string, CancellationTokenSource> _maintenanceLoops = new();
    /// <summary>
    /// Cameras whose StartAsync is in progress, guarded by _lock.
    /// </summary>
    private readonly HashSet<string> _starting = new();

    /// <param name="ffmpegLocator">
    /// Passed to each camera's <see cref="RtspSegmentRecorder"/> to locate ffmpeg.
    /// </param>
    public InstantReplayCoordinator(
        string rootDirectory,
        IFfmpegLocator ffmpegLocator,
        Func<IProcessRunner> processRunnerFactory,
        int segmentSeconds = DefaultSegmentSeconds,
        TimeSpan? retentionWindow = null,
        TimeSpan? maintenanceInterval = null,
        IFileDeleter? fileDeleter = null,
        Func<DateTime>? utcNowProvider = null)
    {
        _rootDirectory = rootDirectory;
        _ffmpegLocator = ffmpegLocator;
        _processRunnerFactory = processRunnerFactory;
        _segmentSeconds = segmentSeconds;
        _retentionWindow = retentionWindow ?? DefaultRetentionWindow;
        _maintenanceInterval = maintenanceInterval ?? DefaultMaintenanceInterval;
        _fileDeleter = fileDeleter ?? new FileDeleter();
        _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Starts continuous local segment recording for <paramref name="cameraId"/>, then spawns a
    /// background retention-pruning maintenance loop for it (driven by <see cref="_fileDeleter"/>).
    /// Idempotent: calling while an instant-replay buffer is already active for this camera is a no-op.
    /// </summary>
    public async Task StartAsync(string cameraId, string rtspUrl, CancellationToken cancellationToken = default)
    {
        bool alreadyActive;
        // A start in progress reserves the camera under the lock, so a concurrent StartAsync for the
        // same camera is also a no-op.
        lock (_lock)
        {
            alreadyActive = _active.Contains(cameraId) || !_starting.Add(cameraId);
        }

        if (alreadyActive)
        {
            return;
        }

        try
        {
            var segmentDirectory = SegmentDirectoryFor(cameraId);
            var recorder = new RtspSegmentRecorder(
                cameraId,
                rtspUrl,
                segmentDirectory,
                _ffmpegLocator,
                _processRunnerFactory(),
                _segmentSeconds);

            // The recorder is registered only after it has started, so a failed start leaves no entry
            // and no maintenance loop behind.
            await recorder.StartAsync(cancellationToken);

            var maintenanceCancellation = new CancellationTokenSource();
            lock (_lock)
            {
                _recorders[cameraId] = recorder;
                _active.Add(cameraId);
                _maintenanceLoops[cameraId] = maintenanceCancellation;
            }

            // Fire-and-forget caller-supplied cancellationToken is deliberately NOT plumbed into the loop's
            // token: the loop is detached, and only StopAsync (called on intentional recording stop) is
            // allowed to cancel retention pruning — a transient caller cancellation (e.g. a UI navigation)
            // must not silently freeze pruning while the recorder keeps writing new segments underneath it.
            _ = RunMaintenanceLoopAsync(cameraId, maintenanceCancellation.Token);
        }
        finally
        {
            lock (_lock)
            {
                _starting.Remove(cameraId);
            }
        }
    }

    public async Task StopAllAsync()
    {
        List<string> ids;
        lock (_lock)
        {
            // The ids are snapshotted under the lock so StopAsync can change the set while this
            // loop runs.
            ids = _active.ToList();
        }

        foreach (var id in ids)
        {
            await StopAsync(id);
        }
    }

    /// <summary>
    /// Stops the camera's recorder and cancels its maintenance loop; the segments already written
    /// stay on disk. Stopping a camera that is not active does nothing.
    /// </summary>
    public async Task StopAsync(string cameraId)
    {
        CancellationTokenSource? maintenanceCancellation;
        RtspSegmentRecorder? recorder;
        lock (_lock)
        {
            _maintenanceLoops.Remove(cameraId, out maintenanceCancellation);
            _recorders.Remove(cameraId, out recorder);
        }

        if (maintenanceCancellation is not null)
        {
            maintenanceCancellation.Cancel();
            maintenanceCancellation.Dispose();
        }

        if (recorder is not null)
        {
            await recorder.StopAsync();
        }

        lock (_lock)
        {
            // Marked inactive only once the recorder has stopped, so a StartAsync racing this
            // stop cannot start a second recorder into the same directory.
            _active.Remove(cameraId);
        }
    }

    /// <summary>
    /// Whether an instant-replay rolling buffer is actively recording for <paramref name="cameraId"/>.
    /// </summary>
    public bool IsActive(string cameraId)
    {
        lock (_lock)
        {
            return _active.Contains(cameraId);
        }
    }

    /// <summary>
    /// Absolute local file paths of every file currently in the segment directory for
    /// <paramref name="cameraId"/>, unfiltered and unordered — see
    /// <see cref="InstantReplayRingBuffer.TryResolvePlaybackTarget"/> /
    /// <see cref="InstantReplayRingBuffer.SelectPrunableSegments"/> for how names are filtered and ordered.
    /// </summary>
    public IReadOnlyList<string> GetSegmentFilePaths(string cameraId)
    {
        var directory = SegmentDirectoryFor(cameraId);
        // A missing directory, for example before the first segment is written, yields an empty
        // list rather than an exception.
        return Directory.Exists(directory) ? Directory.GetFiles(directory) : Array.Empty<string>();
    }

    /// <summary>
    /// Resolves where a rewind-replay would start: the segment file plus offset whose wall-clock start
    /// corresponds to <c>now (UTC) - rewindBy</c>. See
    /// <see cref="InstantReplayRingBuffer.TryResolvePlaybackTarget"/>.
    /// </summary>
    public bool TryResolvePlaybackTarget(string cameraId, TimeSpan rewindBy, out InstantReplayTarget? target) =>
        InstantReplayRingBuffer.TryResolvePlaybackTarget(
            GetSegmentFilePaths(cameraId), cameraId, _utcNowProvider(), rewindBy, out target);

    private string SegmentDirectoryFor(string cameraId) =>
        Path.Combine(_rootDirectory, cameraId.Replace(':', '-'));

    /// <summary>
    /// Runs one retention-pruning pass for <paramref name="cameraId"/> synchronously — computes
    /// <see cref="InstantReplayRingBuffer.SelectPrunableSegments"/> against the directory's current
    /// contents and deletes what falls outside retention, via the injected
    /// <see cref="IFileDeleter"/>. Exposed (rather than only running on a private loop) so a caller can
    /// drive pruning on whatever cadence it already has, and so tests can exercise pruning
    /// deterministically without waiting on a real timer. Always returns a completed <see cref="Task"/>.
    /// </summary>
    public Task RunMaintenanceOnceAsync(string cameraId)
    {
        var directory = SegmentDirectoryFor(cameraId);
        if (!Directory.Exists(directory))
        {
            return Task.CompletedTask;
        }

        // Pruning uses the injected clock, so tests can age segments without waiting.
        var prunable = InstantReplayRingBuffer.SelectPrunableSegments(
            Directory.GetFiles(directory), cameraId, _utcNowProvider(), _retentionWindow);

        foreach (var path in prunable)
        {
            try
            {
                _fileDeleter.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Already gone (or transiently undeletable) is not an error worth aborting the rest of
                // this pass over — the next RunMaintenanceOnceAsync retries naturally — but record it
                // for diagnostics rather than swallowing it invisibly with zero trace, so a
                // persistent failure mode (e.g. an unexpected directory write race) is still
                // observable without needing a debugger. This is also the seam tests need
                // to verify delete-failure doesn't kill the maintenance loop.
                MaintenanceFailed?.Invoke(
                    this,
                    new RecordingMaintenanceFailure(
                        cameraId,
                        "Instant-replay buffer prune failed to delete a segment.",
                        ex));
            }
        }

        return Task.CompletedTask;
    }

    private async Task RunMaintenanceLoopAsync(string cameraId, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the first pass, so no pruning happens during the first
                // interval after StartAsync.
                await Task.Delay(_maintenanceInterval, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            // Rechecked after the delay so a stop that lands just as the delay completes does not
            // run one more prune.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await RunMaintenanceOnceAsync(cameraId);
            }
            catch (Exception ex)
            {
                // Per-file delete failures are already captured by RunMaintenanceOnceAsync itself; this
                // outer catch covers a directory-listing-level failure (e.g. the directory itself
                // disappeared). Either way, never let one failed pass kill the whole background loop —
                // the segment buffer has no other mechanism to recover from a dead maintenance task
                // without a full restart.
                MaintenanceFailed?.Invoke(
                    this,
                    new RecordingMaintenanceFailure(
                        cameraId,
                        "Unexpected instant-replay maintenance failure; buffering left in its current state.",
                        ex));
            }
        }
    }
}

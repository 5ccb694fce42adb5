using ZaltaTro.Core.Recording.Detection;
using System.Text.Json;
using ZaltaTro.Core.Mqtt;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Carries the cap and the free bytes that triggered the warning, so a handler can show both
/// numbers side by side.
/// </summary>
public record RecordingDiskSpaceWarning(long ConfiguredCapBytes, long AvailableBytes);

public record LocalDeleteAfterNasBackupFailed(string CameraId, string FilePath, System.Exception Exception);

public partial class CameraRecordingCoordinator : IActiveCameraSource
{
    public event EventHandler<RecordingMaintenanceFailure>? MaintenanceFailed;
    public event EventHandler<LocalDeleteAfterNasBackupFailed>? LocalDeleteAfterNasBackupFailedEvent;
    public event EventHandler<RecordingDiskSpaceWarning>? DiskSpaceWarning;
    public IFfmpegLocator FfmpegLocator => _ffmpegLocator;

    private readonly object _lock = new();
    private readonly Dictionary<string, RtspSegmentRecorder> _recorders = new();
    private readonly HashSet<string> _recording = new();
    private readonly Dictionary<string, CancellationTokenSource> _maintenanceLoops = new();

    // Per-camera in-memory set of segment file names already queued for NAS backup.
    // Reset to an empty set whenever a camera is (re)started.
    private readonly Dictionary<string, HashSet<string>> _backedUpFileNames = new();

    private readonly string _rootDirectory;
    private readonly IFfmpegLocator _ffmpegLocator;
    private readonly Func<IProcessRunner> _processRunnerFactory;
    private readonly RecordingStorageManager _storageManager;
    private readonly NasBackupWriter _nasBackupWriter;
    private readonly long _capBytesPerCamera;
    private readonly string _nasBackupRootDirectory;
    private readonly TimeSpan _maintenanceInterval;
    private readonly Func<string, long> _availableDiskBytesProvider;
    private readonly IRecordingMqttPublisher? _recordingMqttPublisher;
    private readonly Func<string, string>? _cameraMacLookup;
    private readonly ISyncStore? _syncStore;
    private readonly IFileDeleter _fileDeleter;
    private readonly Func<bool> _shouldDeleteLocalAfterNasBackup;
    private readonly Func<EventRetentionSettings?> _eventRetentionSettingsProvider;
    private readonly Func<string, Task<IReadOnlyList<DateTime>>>? _eventTimesProvider;

    /// <summary>
    /// availableDiskBytesProvider is the seam for the free-disk-space startup warning;
    /// tests inject a known value, production defaults to a DriveInfo-based lookup.
    /// </summary>
    public CameraRecordingCoordinator(
        string rootDirectory,
        IFfmpegLocator ffmpegLocator,
        Func<IProcessRunner> processRunnerFactory,
        RecordingStorageManager storageManager,
        NasBackupWriter nasBackupWriter,
        long capBytesPerCamera,
        string nasBackupRootDirectory,
        TimeSpan maintenanceInterval,
        Func<string, long>? availableDiskBytesProvider = null,
        IRecordingMqttPublisher? recordingMqttPublisher = null,
        Func<string, string>? cameraMacLookup = null,
        IFileDeleter? fileDeleter = null,
        Func<bool>? shouldDeleteLocalAfterNasBackup = null,
        Func<EventRetentionSettings?>? eventRetentionSettingsProvider = null,
        Func<string, Task<IReadOnlyList<DateTime>>>? eventTimesProvider = null,
        ISyncStore? syncStore = null)
    {
        _rootDirectory = rootDirectory;
        _ffmpegLocator = ffmpegLocator;
        _processRunnerFactory = processRunnerFactory;
        _storageManager = storageManager;
        _nasBackupWriter = nasBackupWriter;
        _fileDeleter = fileDeleter ?? new FileDeleter();
        _shouldDeleteLocalAfterNasBackup = shouldDeleteLocalAfterNasBackup ?? (() => false);
        _capBytesPerCamera = capBytesPerCamera;
        _nasBackupRootDirectory = nasBackupRootDirectory;
        _maintenanceInterval = maintenanceInterval;
        _availableDiskBytesProvider = availableDiskBytesProvider ?? GetAvailableDiskBytes;
        _recordingMqttPublisher = recordingMqttPublisher;
        _cameraMacLookup = cameraMacLookup;
        _syncStore = syncStore;
        _eventRetentionSettingsProvider = eventRetentionSettingsProvider ?? (() => null);
        _eventTimesProvider = eventTimesProvider;
    }

    /// Raises DiskSpaceWarning when the free space on the recordings drive is below the
    /// configured per-camera cap.
    public void CheckDiskSpaceAtStartup()
    {
        var available = _availableDiskBytesProvider(_rootDirectory);
        // The comparison is against one camera's cap, not the cap times the number of cameras.
        // With a 50 GB cap and 40 GB free, this warns; with 10 cameras and 100 GB free, it stays
        // silent.
        if (_capBytesPerCamera > available)
        {
            DiskSpaceWarning?.Invoke(this, new RecordingDiskSpaceWarning(_capBytesPerCamera, available));
        }
    }

    private static long GetAvailableDiskBytes(string rootDirectory)
    {
        // Walk up to the nearest existing directory — DriveInfo needs a real path to
        // resolve the drive, but the recordings root itself may not exist yet at startup.
        var probe = rootDirectory;
        // Path.GetDirectoryName returns null at a root, which ends the walk. For example,
        // "D:\rec\cams" climbs to "D:\rec" and then to "D:\" until it reaches a directory that
        // exists.
        while (!string.IsNullOrEmpty(probe) && !Directory.Exists(probe))
        {
            probe = Path.GetDirectoryName(probe);
        }

        if (string.IsNullOrEmpty(probe))
        {
            // This applies only when no ancestor exists, such as a relative or unmounted path. A
            // relative path is made full first, so it still yields a root for DriveInfo.
            probe = Path.GetPathRoot(Path.GetFullPath(rootDirectory)) ?? rootDirectory;
        }

        return new System.IO.DriveInfo(probe).AvailableFreeSpace;
    }

    public async Task StartCameraAsync(string cameraId, string rtspUrl, CancellationToken cancellationToken = default)
    {
        bool alreadyRecording;
        lock (_lock)
        {
            alreadyRecording = _recording.Contains(cameraId);
        }
        // Restarting a camera that is already recording stops the old recorder and cancels its
        // maintenance loop first. Without this, two ffmpeg recorders would write into the same
        // directory.
        if (alreadyRecording)
        {
            await StopCameraAsync(cameraId);
        }

        // cameraId may contain ':', which is not allowed in a Windows directory name,
        // so it is replaced for the per-camera directory segment.
        var cameraDirectory = Path.Combine(_rootDirectory, cameraId.Replace(':', '-'));
        // 300 is passed to the recorder as its segment length argument.
        var recorder = new RtspSegmentRecorder(cameraId, rtspUrl, cameraDirectory,
            _ffmpegLocator, _processRunnerFactory(), 300);

        // The recorder starts before any state is registered. If StartAsync throws, the camera is
        // never marked as recording and no maintenance loop is created.
        await recorder.StartAsync(cancellationToken);

        var cts = new CancellationTokenSource();
        RtspSegmentRecorder? displaced;
        CancellationTokenSource? displacedLoop;
        lock (_lock)
        {
            // A concurrent start for the same camera may have registered first; its recorder and
            // loop are stopped below instead of being left running unreachable.
            _recorders.TryGetValue(cameraId, out displaced);
            _maintenanceLoops.TryGetValue(cameraId, out displacedLoop);
            _recorders[cameraId] = recorder;
            _recording.Add(cameraId);
            // A new set on every start drops the names queued before a restart.
            _backedUpFileNames[cameraId] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _maintenanceLoops[cameraId] = cts;
        }
        displacedLoop?.Cancel();
        displacedLoop?.Dispose();
        if (displaced is not null)
        {
            await displaced.StopAsync();
        }

        // Fire-and-forget. The loop catches its own failures and exits when cts is cancelled by
        // StopCameraAsync.
        _ = RunMaintenanceLoopAsync(cameraId, cts.Token);
    }

    public async Task StopCameraAsync(string cameraId)
    {
        CancellationTokenSource? cts;
        RtspSegmentRecorder? recorder;
        lock (_lock)
        {
            // Only the maintenance-loop entry is removed here; the recorder stays in _recorders.
            // StopCameraAsync on an unknown id does nothing.
            _maintenanceLoops.Remove(cameraId, out cts);
            _recorders.TryGetValue(cameraId, out recorder);
        }

        if (cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
        }

        if (recorder is not null)
        {
            await recorder.StopAsync();
        }

        lock (_lock)
        {
            // The camera is marked not recording only after the recorder has stopped, so GetStatus
            // keeps reporting true while shutdown is still in progress.
            _recording.Remove(cameraId);
        }
    }

    public async Task StopAllAsync()
    {
        List<string> ids;
        // The ids are copied under the lock because StopCameraAsync removes entries from
        // _recording during the loop.
        lock (_lock) { ids = _recording.ToList(); }
        foreach (var id in ids)
        {
            await StopCameraAsync(id);
        }
    }

    public RecordingStatus GetStatus(string cameraId)
    {
        lock (_lock)
        {
            var isRecording = _recording.Contains(cameraId);
            _recorders.TryGetValue(cameraId, out var recorder);
            return new RecordingStatus(
                CameraId: cameraId,
                IsRecording: isRecording,
                SegmentDirectory: Path.Combine(_rootDirectory, cameraId.Replace(':', '-')),
                RtspUrl: isRecording ? recorder?.RtspUrl : null);
        }
    }

    public IReadOnlyList<string> GetActiveCameraIds()
    {
        lock (_lock) { return _recording.ToList(); }
    }

    /// <summary>
    /// Queues a `nas_backup` item to the durable sync store. No-op without a sync store.
    /// Any failure is swallowed so the detached maintenance loop keeps running.
    /// </summary>
    private async Task EnqueueNasBackupAsync(string cameraMac, string segmentPath, string nasRelativePath)
    {
        if (_syncStore is null)
        {
            return;
        }

        try
        {
            // The timestamp uses the "O" round-trip format. The payload key filePath holds the
            // local segment path.
            var payload = JsonSerializer.Serialize(new
            {
                cameraMac,
                filePath = segmentPath,
                nasRelativePath,
                queuedAt = DateTime.UtcNow.ToString("O")
            });
            await _syncStore.EnqueueAsync(new SyncQueueItem
            {
                ClientItemId = Guid.NewGuid(),
                ItemType = "nas_backup",
                PayloadJson = payload,
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                RetryCount = 0
            });
        }
        catch (Exception)
        {
            // Swallowed — a backup enqueue failure must not stop maintenance.
        }
    }

    /// <summary>
    /// Event-first full-recording retention planning.
    /// No-op when disabled (settings == null) or no event stream configured.
    /// </summary>
    internal async Task RunEventRetentionOnceAsync(string cameraId, string segmentDirectory)
    {
        var settings = _eventRetentionSettingsProvider();
        if (settings is null || _eventTimesProvider is null)
        {
            return;
        }

        IReadOnlyList<DateTime> eventTimesUtc;
        try
        {
            eventTimesUtc = await _eventTimesProvider(cameraId);
        }
        catch (Exception)
        {
            // If the detector is down or there are no eligible events, the segments are left
            // alone.
            return; // detector down or no eligible events; leave segments alone
        }

        // Every file in the directory is handed to the planner. Names that cannot be parsed are
        // skipped there, not here.
        var segmentPaths = Directory.GetFiles(segmentDirectory);
        var deletions = EventRetentionPlanner.PlanDeletions(segmentPaths, eventTimesUtc, settings, DateTime.UtcNow);
        foreach (var unneededPath in deletions)
        {
            try
            {
                _fileDeleter.Delete(unneededPath);
            }
            catch (Exception deleteEx) when (deleteEx is IOException or UnauthorizedAccessException)
            {
                // Swallowed; the next tick retries.
            }
        }
    }

    /// <summary>
    /// One maintenance pass for a camera: closed segments are backed up to the NAS (when a NAS
    /// root is configured), full recordings outside the event windows are pruned, and then the
    /// per-camera storage cap is enforced, oldest segments first.
    /// </summary>
    public async Task RunMaintenanceOnceAsync(string cameraId)
    {
        var cameraDirectory = Path.Combine(_rootDirectory, cameraId.Replace(':', '-'));
        if (!Directory.Exists(cameraDirectory))
        {
            return;
        }

        // Backup runs before any pruning so a segment is copied before the cap can delete it.
        if (!string.IsNullOrEmpty(_nasBackupRootDirectory))
        {
            await BackUpClosedSegmentsAsync(cameraId, cameraDirectory, _nasBackupRootDirectory);
        }

        await RunEventRetentionOnceAsync(cameraId, cameraDirectory);

        try
        {
            await _storageManager.EnforceCapAsync(cameraDirectory, _capBytesPerCamera);
        }
        catch (RecordingStorageException ex)
        {
            MaintenanceFailed?.Invoke(this, new RecordingMaintenanceFailure(cameraId,
                "Storage cap could not be enforced; the next pass tries again.", ex));
        }
    }

    private async Task BackUpClosedSegmentsAsync(string cameraId, string cameraDirectory, string nasRootDirectory)
    {
        HashSet<string> queued;
        lock (_lock)
        {
            if (!_backedUpFileNames.TryGetValue(cameraId, out queued!))
            {
                queued = _backedUpFileNames[cameraId] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        // The newest file is still being written by ffmpeg, so only closed segments are copied.
        var closedSegments = await new SegmentWatcher().FindNewlyClosedSegmentsAsync(cameraDirectory, queued);
        var cameraMac = _cameraMacLookup?.Invoke(cameraId) ?? cameraId;
        foreach (var segmentPath in closedSegments)
        {
            var fileName = Path.GetFileName(segmentPath);
            var nasRelativePath = Path.GetFileName(cameraDirectory) + "/" + fileName;
            try
            {
                await _nasBackupWriter.CopyAsync(segmentPath, nasRootDirectory, nasRelativePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not marked as queued, so the next pass copies it again.
                MaintenanceFailed?.Invoke(this, new RecordingMaintenanceFailure(cameraId,
                    $"NAS backup of '{fileName}' failed; it is retried on the next pass.", ex));
                continue;
            }

            lock (_lock)
            {
                queued.Add(fileName);
            }

            if (_recordingMqttPublisher is not null)
            {
                try
                {
                    await _recordingMqttPublisher.PublishNasBackupCompletedAsync(cameraMac, segmentPath, nasRelativePath);
                }
                catch (Exception)
                {
                    // A broker failure must not stop maintenance.
                }
            }

            await EnqueueNasBackupAsync(cameraMac, segmentPath, nasRelativePath);

            if (_shouldDeleteLocalAfterNasBackup())
            {
                try
                {
                    _fileDeleter.Delete(segmentPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LocalDeleteAfterNasBackupFailedEvent?.Invoke(this,
                        new LocalDeleteAfterNasBackupFailed(cameraId, segmentPath, ex));
                }
            }
        }
    }

    private async Task RunMaintenanceLoopAsync(string cameraId, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_maintenanceInterval, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            // This covers a cancellation that arrives after Delay has completed but before
            // maintenance starts.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Any per-camera failure must not kill the loop; it is reported through
            // MaintenanceFailed and the next tick runs as usual.
            try
            {
                await RunMaintenanceOnceAsync(cameraId);
            }
            catch (Exception ex)
            {
                MaintenanceFailed?.Invoke(this,
                    new RecordingMaintenanceFailure(cameraId,
                        "Unexpected maintenance failure; recording left in its current state.",
                        ex));
            }
        }
    }

}

/*
 * Turns recorded and live video into stored detection events. For each camera,
 * RunOnceForCameraAsync asks the SegmentWatcher for closed segments not yet seen and announces
 * each one as clip metadata. It then extracts frames at one per second into a temporary folder,
 * runs the detector on every frame and stores each hit. RunOnceForCameraLiveAsync does the same
 * for a short RTSP sample, recorded under a pseudo path. Every stored detection also goes to the
 * optional MQTT publisher and the optional sync queue, and exceptions from those two side channels
 * are caught and dropped.
 */
using System.Text.Json;
using ZaltaTro.Core.Mqtt;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.Core.Recording.Detection;

public class DetectionPipeline
{
    /// <summary>
    /// Per camera, this holds the file names (not full paths) of segments already handled, compared
    /// case-insensitively. It lives only in memory, so a new instance starts with empty sets.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _processedSegments = new();
    private readonly SegmentWatcher _segmentWatcher;
    private readonly IFrameExtractorForPipeline _frameExtractor;
    private readonly IObjectDetector _objectDetector;
    private readonly DetectionEventStore _eventStore;
    private readonly IRecordingMqttPublisher? _mqttPublisher;
    private readonly ISyncStore? _syncStore;

    /// <summary>
    /// This threshold is passed to every DetectObjects call. The frame rate below is used both to
    /// extract frames and to convert a frame index into seconds.
    /// </summary>
    private const float DefaultConfidenceThreshold = 0.25f;
    private const double DefaultFramesPerSecond = 1.0;

    public DetectionPipeline(
        SegmentWatcher segmentWatcher,
        IFrameExtractorForPipeline frameExtractor,
        IObjectDetector objectDetector,
        DetectionEventStore eventStore,
        IRecordingMqttPublisher? mqttPublisher = null,
        ISyncStore? syncStore = null)
    {
        _segmentWatcher = segmentWatcher;
        _frameExtractor = frameExtractor;
        _objectDetector = objectDetector;
        _eventStore = eventStore;
        _mqttPublisher = mqttPublisher;
        _syncStore = syncStore;
    }

    public async Task RunOnceForCameraAsync(string cameraId, string segmentDirectory, CancellationToken cancellationToken = default)
    {
        // The first call for a camera creates its set. That same set object is handed to the
        // watcher and later updated below.
        if (!_processedSegments.TryGetValue(cameraId, out var seen))
        {
            seen = _processedSegments[cameraId] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var closedSegments = await _segmentWatcher.FindNewlyClosedSegmentsAsync(segmentDirectory, seen, cancellationToken);

        foreach (var segmentPath in closedSegments)
        {
            // Clip metadata goes out before extraction, so it is sent even if extraction or
            // detection throws afterward.
            await TryPublishClipMetadataAsync(cameraId, segmentPath, cancellationToken);

            // A new GUID-named folder per segment keeps runs apart. The finally block removes it
            // whether extraction succeeds, fails or is cancelled.
            var frameDirectory = Path.Combine(Path.GetTempPath(), $"fenvorix-frames-{Guid.NewGuid():N}");

            try
            {
                var frames = await _frameExtractor.ExtractFramesAsync(segmentPath, frameDirectory, DefaultFramesPerSecond, cancellationToken);
                await RunDetectionOnFramesAsync(cameraId, segmentPath, frames, DefaultFramesPerSecond, cancellationToken);
            }
            finally
            {
                if (Directory.Exists(frameDirectory))
                {
                    Directory.Delete(frameDirectory, recursive: true);
                }
            }

            // The name is added only after detection completes. If anything above throws, the
            // segment stays unseen and a later pass processes it again, inserting its earlier
            // detections a second time.
            seen.Add(Path.GetFileName(segmentPath));
        }
    }

    private static readonly TimeSpan DefaultLiveSampleDuration = TimeSpan.FromSeconds(5);

    public async Task RunOnceForCameraLiveAsync(
        string cameraId,
        string rtspUrl,
        CancellationToken cancellationToken = default,
        TimeSpan? sampleDuration = null)
    {
        var frameDirectory = Path.Combine(Path.GetTempPath(), $"fenvorix-live-frames-{Guid.NewGuid():N}");

        try
        {
            var frames = await _frameExtractor.ExtractFramesFromLiveStreamAsync(
                rtspUrl, frameDirectory, DefaultFramesPerSecond,
                sampleDuration ?? DefaultLiveSampleDuration,
                cancellationToken);

            // Live frames have no file, so rows get a path built from the camera id and the
            // current UTC time. No seen set applies here: every call samples and stores anew.
            var pseudoSegmentPath = $"live-rtsp:{cameraId}:{DateTime.UtcNow:O}";
            await RunDetectionOnFramesAsync(cameraId, pseudoSegmentPath, frames, DefaultFramesPerSecond, cancellationToken);
        }
        finally
        {
            if (Directory.Exists(frameDirectory))
            {
                Directory.Delete(frameDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Frames must arrive in time order, because the index becomes the offset. At 1 fps, index 3 is
    /// 3.0 s in; at 2 fps it would be 1.5 s. Each detection is inserted, then published and queued,
    /// one at a time.
    /// </summary>
    private async Task RunDetectionOnFramesAsync(
        string cameraId,
        string segmentPath,
        IReadOnlyList<string> frames,
        double framesPerSecond,
        CancellationToken cancellationToken)
    {
        for (var frameIndex = 0; frameIndex < frames.Count; frameIndex++)
        {
            var detections = _objectDetector.DetectObjects(frames[frameIndex], DefaultConfidenceThreshold);
            var timestampOffset = frameIndex / framesPerSecond;

            foreach (var detection in detections)
            {
                // Id 0 is ignored by the insert. RecordedAtUtc is the wall-clock time of
                // processing, not the time in the footage.
                await _eventStore.InsertAsync(new DetectionEvent(
                    Id: 0,
                    CameraId: cameraId,
                    SegmentPath: segmentPath,
                    TimestampOffsetSeconds: timestampOffset,
                    ClassName: detection.ClassName,
                    Confidence: detection.Confidence,
                    BoxX: detection.BoxX,
                    BoxY: detection.BoxY,
                    BoxWidth: detection.BoxWidth,
                    BoxHeight: detection.BoxHeight,
                    RecordedAtUtc: DateTime.UtcNow));

                await TryPublishDetectionEventAsync(cameraId, segmentPath, timestampOffset, detection, cancellationToken);
            }
        }
    }

    private async Task TryPublishClipMetadataAsync(string cameraId, string segmentPath, CancellationToken cancellationToken)
    {
        // One instant, the moment of processing, is sent as both the start and the close time.
        var now = DateTime.UtcNow;

        if (_mqttPublisher is not null)
        {
            try
            {
                await _mqttPublisher.PublishClipMetadataAsync(cameraId, segmentPath, now, now, cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        // Queuing runs whether MQTT is absent, succeeded or threw.
        await TryEnqueueClipMetadataAsync(cameraId, segmentPath, now, now);
    }

    private async Task TryEnqueueClipMetadataAsync(string cameraId, string segmentPath, DateTime startedAtUtc, DateTime closedAtUtc)
    {
        if (_syncStore is null)
        {
            return;
        }

        try
        {
            // Property names come from the anonymous type as written. fileName carries the full
            // segment path.
            var payload = JsonSerializer.Serialize(new
            {
                cameraId,
                fileName = segmentPath,
                startedAtUtc = startedAtUtc.ToString("O"),
                closedAtUtc = closedAtUtc.ToString("O")
            });

            // Each item gets a new client id, so repeated calls add more items rather than
            // replacing one.
            await _syncStore.EnqueueAsync(new SyncQueueItem
            {
                ClientItemId = Guid.NewGuid(),
                ItemType = "clip_metadata",
                PayloadJson = payload,
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                RetryCount = 0
            });
        }
        catch (Exception)
        {
        }
    }

    private async Task TryPublishDetectionEventAsync(
        string cameraId,
        string segmentPath,
        double timestampOffsetSeconds,
        DetectionResult detection,
        CancellationToken cancellationToken)
    {
        if (_mqttPublisher is not null)
        {
            try
            {
                await _mqttPublisher.PublishDetectionEventAsync(
                    cameraId,
                    segmentPath,
                    timestampOffsetSeconds,
                    detection.ClassName,
                    detection.Confidence,
                    detection.BoxX,
                    detection.BoxY,
                    detection.BoxWidth,
                    detection.BoxHeight,
                    cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        await TryEnqueueDetectionEventAsync(cameraId, segmentPath, timestampOffsetSeconds, detection);
    }

    private async Task TryEnqueueDetectionEventAsync(
        string cameraId,
        string segmentPath,
        double timestampOffsetSeconds,
        DetectionResult detection)
    {
        if (_syncStore is null)
        {
            return;
        }

        try
        {
            // recordedAtUtc is read from the clock again here, so it can differ slightly from the
            // value stored in the event table.
            var payload = JsonSerializer.Serialize(new
            {
                cameraId,
                segmentPath,
                timestampOffsetSeconds,
                className = detection.ClassName,
                confidence = detection.Confidence,
                boxX = detection.BoxX,
                boxY = detection.BoxY,
                boxWidth = detection.BoxWidth,
                boxHeight = detection.BoxHeight,
                recordedAtUtc = DateTime.UtcNow.ToString("O")
            });

            await _syncStore.EnqueueAsync(new SyncQueueItem
            {
                ClientItemId = Guid.NewGuid(),
                ItemType = "detection_event",
                PayloadJson = payload,
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                RetryCount = 0
            });
        }
        catch (Exception)
        {
        }
    }
}

using System.Text.Json;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Core.Sync;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.Recording;

/// <summary>
/// Stands in for the YOLOX model (no model file here): one "person" in every frame ffmpeg
/// extracted, so the test sees which frames reached the detector. Throws while <see cref="Broken"/>.
/// </summary>
internal sealed class PersonEveryFrameDetector : IObjectDetector
{
    public List<string> Frames { get; } = new();
    public bool Broken { get; set; }

    public IReadOnlyList<DetectionResult> DetectObjects(string imageFilePath, float confidenceThreshold)
    {
        if (Broken) throw new InvalidOperationException("model failed");
        var bytes = File.ReadAllBytes(imageFilePath);
        // 0xFF 0xD8 is the JPEG start-of-image marker, so every frame reaching the detector must
        // be a JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes[..2]);
        Frames.Add(imageFilePath);
        // The fixed width 30 lets each stored event be traced to this detector.
        return new[] { new DetectionResult("person", 0.8f, 10, 20, 30, 40) };
    }
}

public class DetectionTests
{
    private const string Mac = "AA:BB:CC:00:00:02";

    [Fact]
    public async Task The_scheduler_runs_detection_over_closed_segments_of_recording_cameras_and_stores_each_hit()
    {
        using var dir = new TempDir();
        using var camera = new LoopbackRtspCamera("admin", "pw");
        var locator = TestFfmpeg.Locator(dir);
        var sync = new InMemorySyncStore();
        var store = new DetectionEventStore($"Data Source={dir["companion.db"]}");
        await store.EnsureInstalledAsync();
        var detector = new PersonEveryFrameDetector();
        var coordinator = new CameraRecordingCoordinator(dir["rec"], locator, () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1_000_000_000L, null!, TimeSpan.FromMinutes(2));
        var pipeline = new DetectionPipeline(new SegmentWatcher(), new FrameExtractor(locator), detector, store, null, sync);
        var scheduler = new DetectionPipelineScheduler(coordinator, pipeline);

        await coordinator.StartCameraAsync(Mac, camera.Url.Replace("rtsp://", "rtsp://admin:pw@"));
        try
        {
            // An earlier, closed segment beside the one ffmpeg is writing now.
            var segmentDir = coordinator.GetStatus(Mac).SegmentDirectory;
            // The file name carries the camera and the segment start in local time; the retention
            // check below converts that to UTC.
            var closed = TestFfmpeg.MakeClip(Path.Combine(segmentDir, "AA-BB-CC-00-00-02_20240101_100000.mp4"), 2);
            // Two files: the closed clip plus the segment ffmpeg is still writing.
            Assert.True(await Net.WaitUntilAsync(() => Directory.GetFiles(segmentDir).Length == 2, TimeSpan.FromSeconds(20)));

            await scheduler.RunOnceAsync();
            // The second run must not analyse the same segment again.
            await scheduler.RunOnceAsync();

            // Only the closed segment was analysed, once, at one frame a second.
            var events = await store.QueryByCameraAsync(Mac);
            Assert.Equal(detector.Frames.Count, events.Count);
            // A 2 s clip at one frame a second gives 2 or 3 frames depending on where extraction
            // lands.
            Assert.InRange(events.Count, 2, 3);
            Assert.All(events, e => Assert.Equal((closed, "person", 30f), (e.SegmentPath, e.ClassName, e.BoxWidth)));
            Assert.Equal(new[] { 0.0, 1.0 }, events.Select(e => e.TimestampOffsetSeconds).Take(2));
            // Event-first retention reads the footage time: the segment's start plus the offset.
            var start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Local).ToUniversalTime();
            Assert.Equal(start.AddSeconds(1), (await store.ListEventTimesAsync(Mac))[1]);
            // One clip_metadata item is queued per analysed segment, against one detection_event
            // per hit.
            Assert.Single(await sync.GetPendingAsync("clip_metadata"));
            var queued = await sync.GetPendingAsync("detection_event");
            Assert.Equal(events.Count, queued.Count);
            Assert.Equal("person", JsonDocument.Parse(queued[0].PayloadJson).RootElement.GetProperty("className").GetString());
            // The frames went with their temporary folder.
            Assert.All(detector.Frames, f => Assert.False(File.Exists(f)));
        }
        finally
        {
            await coordinator.StopAllAsync();
        }

        // A camera no longer recording is not analysed.
        var before = detector.Frames.Count;
        await scheduler.RunOnceAsync();
        Assert.Equal(before, detector.Frames.Count);
    }

    [Fact]
    public async Task A_detector_failure_leaves_the_segment_for_the_next_run_and_an_unreadable_one_yields_nothing()
    {
        using var dir = new TempDir();
        var cameraDir = Directory.CreateDirectory(dir["cam"]).FullName;
        var good = TestFfmpeg.MakeClip(Path.Combine(cameraDir, "cam_20240101_100000.mp4"), 1);
        var bad = Path.Combine(cameraDir, "cam_20240101_100500.mp4");
        File.WriteAllText(bad, "not a video");
        // The newest file counts as still being written and is never analysed.
        File.WriteAllText(Path.Combine(cameraDir, "cam_20240101_101000.mp4"), "being written");
        var store = new DetectionEventStore($"Data Source={dir["companion.db"]}");
        await store.EnsureInstalledAsync();
        var detector = new PersonEveryFrameDetector { Broken = true };
        var pipeline = new DetectionPipeline(new SegmentWatcher(), new FrameExtractor(TestFfmpeg.Locator(dir)), detector, store);

        // The detector failure propagates, and the segment is left unprocessed so the next run
        // retries it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.RunOnceForCameraAsync("cam", cameraDir));
        detector.Broken = false;
        await pipeline.RunOnceForCameraAsync("cam", cameraDir);
        // The third run finds nothing new, so event and frame counts stay equal.
        await pipeline.RunOnceForCameraAsync("cam", cameraDir);

        var events = await store.QueryRecentAsync(limit: 10);
        Assert.NotEmpty(events);
        // The unreadable "bad" file produces no events.
        Assert.All(events, e => Assert.Equal(good, e.SegmentPath));
        Assert.Equal(events.Count, detector.Frames.Count);
        Assert.Single(await store.QueryRecentAsync(limit: 1));
        // A since bound in the future returns nothing.
        Assert.Empty(await store.QueryByCameraAsync("cam", since: DateTime.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public void The_frame_rate_reaches_ffmpeg_with_a_decimal_point_in_any_locale()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // The trailing space pins the whole value, so "0,5" or "0.50" would fail.
            Assert.Contains("-vf fps=0.5 ", FrameExtractor.BuildFfmpegArguments("a.mp4", "out", 0.5));
            Assert.Contains("-vf fps=0.5 ", FrameExtractor.BuildLiveFfmpegArguments("rtsp://cam/1", "out", 0.5, TimeSpan.FromSeconds(2)));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void An_unreadable_yolox_model_fails_when_loaded_not_on_the_first_frame()
    {
        using var dir = new TempDir();
        var model = dir["yolox.onnx"];
        File.WriteAllText(model, "not an onnx graph");

        // A bad model must throw in the constructor, before any frame is processed.
        Assert.ThrowsAny<Exception>(() => new YoloXObjectDetector(model));
    }
}

using System.Text.Json;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Sync;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.Recording;

public class LocalRecordingTests
{
    private const string Mac = "AA:BB:CC:00:00:01";
    private const string Folder = "AA-BB-CC-00-00-01";

    internal static Reply OnvifMedia(string body, string streamUri) => body.Contains("GetProfiles")
        ? new Reply(200, """<s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:trt="http://www.onvif.org/ver10/media/wsdl"><s:Body><trt:GetProfilesResponse><trt:Profiles token="main_1"/><trt:Profiles token="sub_1"/></trt:GetProfilesResponse></s:Body></s:Envelope>""")
        : new Reply(200, $"""<s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:tt="http://www.onvif.org/ver10/schema"><s:Body><GetStreamUriResponse><MediaUri><tt:Uri>{streamUri}</tt:Uri></MediaUri></GetStreamUriResponse></s:Body></s:Envelope>""");

    [Fact]
    public async Task Recording_a_camera_opens_the_onvif_stream_with_its_credentials_and_ffmpeg_writes_segments_until_stopped()
    {
        using var dir = new TempDir();
        using var camera = new LoopbackRtspCamera("admin", "secret9");
        using var onvif = new LoopbackHttp((_, body) => OnvifMedia(body, camera.Url));
        var coordinator = new CameraRecordingCoordinator(dir["rec"], TestFfmpeg.Locator(dir), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1_000_000_000L, null!, TimeSpan.FromMinutes(2));

        // As the NVR tab does: no backend rtsp_url, so the device names its stream over ONVIF.
        var resolved = await NvrRecordingRtspResolver.ResolveAsync(new OnvifMediaClient(new HttpClient()), null, onvif.Address, "admin", "secret9");
        Assert.Equal(NvrRecordingUrlTier.Onvif, resolved.Tier);
        Assert.DoesNotContain("secret9", resolved.MaskedUrl);
        Assert.Contains("token>main_1<", onvif.Requests[1].Body.Replace("trt:ProfileToken", "token"));

        await coordinator.StartCameraAsync(Mac, resolved.Url);
        var status = coordinator.GetStatus(Mac);
        try
        {
            Assert.True(status.IsRecording);
            Assert.Equal(Path.Combine(dir["rec"], Folder), status.SegmentDirectory);
            Assert.True(await Net.WaitUntilAsync(
                () => Directory.GetFiles(status.SegmentDirectory).Any(f => new FileInfo(f).Length > 1000), TimeSpan.FromSeconds(20)),
                "ffmpeg wrote no segment from the camera's stream");
        }
        finally
        {
            await coordinator.StopAllAsync();
        }

        Assert.False(coordinator.GetStatus(Mac).IsRecording);
        Assert.Null(coordinator.GetStatus(Mac).RtspUrl);
        Assert.Matches($@"^{Folder}_\d{{8}}_\d{{6}}\.mp4$", Path.GetFileName(Directory.GetFiles(status.SegmentDirectory).Single()));
        Assert.True(camera.Logins >= 1);
    }

    [Fact]
    public async Task Unreachable_onvif_falls_back_to_stream1_and_a_backend_url_wins_with_fresh_credentials()
    {
        var media = new OnvifMediaClient(new HttpClient());

        var fallback = await NvrRecordingRtspResolver.ResolveAsync(media, "", $"127.0.0.1:{Net.FreeTcpPort()}", "admin", "a@b");
        var backend = await NvrRecordingRtspResolver.ResolveAsync(media, "rtsp://old:pw@10.0.0.9:554/ch1/sub", "10.0.0.9", "admin", "a@b");

        Assert.Equal(NvrRecordingUrlTier.FallbackStream1, fallback.Tier);
        Assert.EndsWith(":554/stream1", fallback.Url);
        Assert.Equal(NvrRecordingUrlTier.Backend, backend.Tier);
        Assert.Equal("rtsp://admin:a%40b@10.0.0.9:554/ch1/sub", backend.Url);
        Assert.Equal("rtsp://***:***@10.0.0.9:554/ch1/sub", backend.MaskedUrl);
    }

    /// <summary>Four segments of 1000 bytes, five minutes apart; the last is still being written.</summary>
    private static string[] PlantSegments(string cameraDirectory)
    {
        Directory.CreateDirectory(cameraDirectory);
        return new[] { "100000", "100500", "101000", "101500" }.Select(time =>
        {
            var path = Path.Combine(cameraDirectory, $"{Folder}_20240101_{time}.mp4");
            File.WriteAllBytes(path, new byte[1000]);
            return path;
        }).ToArray();
    }

    [Fact]
    public async Task Maintenance_backs_closed_segments_up_to_the_nas_then_keeps_only_event_footage_within_the_cap()
    {
        using var dir = new TempDir();
        var segments = PlantSegments(Path.Combine(dir["rec"], Folder));
        var events = new DetectionEventStore($"Data Source={dir["companion.db"]}");
        await events.EnsureInstalledAsync();
        // A person one minute into the 10:05 segment.
        await events.InsertAsync(new DetectionEvent(0, Mac, segments[1], 60, "person", 0.9f, 1, 2, 3, 4, DateTime.UtcNow));
        var sync = new InMemorySyncStore();
        var failures = new List<RecordingMaintenanceFailure>();
        var coordinator = new CameraRecordingCoordinator(dir["rec"], TestFfmpeg.Locator(dir), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 2000, dir["nas"], TimeSpan.FromMinutes(2),
            null, null, id => "mac-" + id, null, () => false,
            () => new EventRetentionSettings(30, 30, 0, 300),
            events.ListEventTimesAsync, sync);
        coordinator.MaintenanceFailed += (_, f) => failures.Add(f);

        await coordinator.RunMaintenanceOnceAsync(Mac);

        Assert.Empty(failures);
        // The three closed segments reached the NAS; the one being written did not.
        Assert.Equal(segments.Take(3).Select(Path.GetFileName),
            Directory.GetFiles(Path.Combine(dir["nas"], Folder)).Select(Path.GetFileName).Order());
        var queued = await sync.GetPendingAsync("nas_backup");
        Assert.Equal(3, queued.Count);
        using var payload = JsonDocument.Parse(queued[0].PayloadJson);
        Assert.Equal("mac-" + Mac, payload.RootElement.GetProperty("cameraMac").GetString());
        Assert.Equal($"{Folder}/{Path.GetFileName(segments[0])}", payload.RootElement.GetProperty("nasRelativePath").GetString());
        // Event-first retention kept the event's segment and the open one; at 2000 bytes the cap holds.
        Assert.Equal(new[] { segments[1], segments[3] }, Directory.GetFiles(Path.Combine(dir["rec"], Folder)).Order());

        // A second pass copies nothing again.
        await coordinator.RunMaintenanceOnceAsync(Mac);
        Assert.Equal(3, (await sync.GetPendingAsync("nas_backup")).Count);
    }

    [Fact]
    public async Task A_failed_nas_copy_is_reported_and_retried_while_the_cap_still_deletes_the_oldest()
    {
        using var dir = new TempDir();
        var segments = PlantSegments(Path.Combine(dir["rec"], Folder));
        File.WriteAllText(dir["nas"], "a file where the NAS folder should be");
        var failures = new List<RecordingMaintenanceFailure>();
        var coordinator = new CameraRecordingCoordinator(dir["rec"], TestFfmpeg.Locator(dir), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 2500, dir["nas"], TimeSpan.FromMinutes(2));
        coordinator.MaintenanceFailed += (_, f) => failures.Add(f);

        await coordinator.RunMaintenanceOnceAsync(Mac);
        await coordinator.RunMaintenanceOnceAsync(Mac);

        // Three closed segments failed; the cap then took the two oldest, and the next pass
        // retried the closed one that was left.
        Assert.Equal(4, failures.Count);
        Assert.Contains(Path.GetFileName(segments[2]), failures[^1].Reason);
        Assert.All(failures, f => Assert.IsAssignableFrom<IOException>(f.Exception));
        Assert.Equal(segments.Skip(2), Directory.GetFiles(Path.Combine(dir["rec"], Folder)).Order());
    }

    [Fact]
    public async Task With_delete_after_backup_the_local_copy_goes_once_it_is_on_the_nas()
    {
        using var dir = new TempDir();
        var segments = PlantSegments(Path.Combine(dir["rec"], Folder));
        var coordinator = new CameraRecordingCoordinator(dir["rec"], TestFfmpeg.Locator(dir), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1_000_000, dir["nas"], TimeSpan.FromMinutes(2),
            shouldDeleteLocalAfterNasBackup: () => true);

        await coordinator.RunMaintenanceOnceAsync(Mac);

        Assert.Equal(new[] { segments[3] }, Directory.GetFiles(Path.Combine(dir["rec"], Folder)));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(dir["nas"], Folder)).Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir["nas"], Folder), "*.partial"));
    }

    [Theory]
    [InlineData(5_000, 4_000, true)]
    [InlineData(5_000, 5_000, false)]
    public void Startup_warns_when_free_space_is_below_one_cameras_cap(long cap, long free, bool warns)
    {
        var coordinator = new CameraRecordingCoordinator("/rec", new FfmpegLocator("/dl", null), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), cap, null!, TimeSpan.FromMinutes(2), _ => free);
        RecordingDiskSpaceWarning? warning = null;
        coordinator.DiskSpaceWarning += (_, w) => warning = w;

        coordinator.CheckDiskSpaceAtStartup();

        Assert.Equal(warns ? new RecordingDiskSpaceWarning(cap, free) : null, warning);
    }

    [Fact]
    public void Startup_disk_check_reads_the_drive_of_a_relative_recordings_root_that_does_not_exist_yet()
    {
        var coordinator = new CameraRecordingCoordinator(Path.Combine("no-such-root", "rec"), new FfmpegLocator("/dl", null), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1, null!, TimeSpan.FromMinutes(2));
        RecordingDiskSpaceWarning? warning = null;
        coordinator.DiskSpaceWarning += (_, w) => warning = w;

        coordinator.CheckDiskSpaceAtStartup();

        Assert.Null(warning);
    }

    [Fact]
    public async Task Ffmpeg_missing_with_no_downloader_is_a_provisioning_failure()
    {
        using var dir = new TempDir();

        await Assert.ThrowsAsync<FfmpegProvisioningException>(() => new FfmpegLocator(dir["dl"], null).GetFfmpegPathAsync());
    }

    [Fact]
    public async Task Ffmpeg_missing_everywhere_stops_the_start_before_the_camera_counts_as_recording()
    {
        using var dir = new TempDir();
        var coordinator = new CameraRecordingCoordinator(dir["rec"],
            new FfmpegLocator(dir["dl"], (_, _) => Task.CompletedTask), () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1000, null!, TimeSpan.FromMinutes(2));

        await Assert.ThrowsAsync<FfmpegProvisioningException>(() => coordinator.StartCameraAsync(Mac, "rtsp://127.0.0.1:1/x"));

        Assert.False(coordinator.GetStatus(Mac).IsRecording);
        Assert.Empty(coordinator.GetActiveCameraIds());
    }

    /// <summary>Hands out "ffmpeg" at once for the first <see cref="Free"/> calls, later ones only once <see cref="Gate"/> opens.</summary>
    private sealed class GatedLocator : IFfmpegLocator
    {
        public int Free = 1, Calls;
        public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default)
        {
            if (Interlocked.Increment(ref Calls) > Free) await Gate.Task;
            return "ffmpeg";
        }
    }

    /// <summary>Counts process starts and keeps the last exit callback, so a test can play an ffmpeg drop.</summary>
    private sealed class CountingRunner : IProcessRunner
    {
        public int Starts, Stops;
        public Action? Exit;

        public bool Start(string exePath, string arguments, Action onExit)
        {
            Interlocked.Increment(ref Starts);
            Exit = onExit;
            return true;
        }

        public void Stop() => Interlocked.Increment(ref Stops);
    }

    [Fact]
    public async Task A_stop_during_the_restart_after_an_ffmpeg_drop_keeps_the_recorder_stopped()
    {
        using var dir = new TempDir();
        var locator = new GatedLocator();
        var runner = new CountingRunner();
        var recorder = new RtspSegmentRecorder(Mac, "rtsp://cam/1", dir["rec"], locator, runner, 8, TimeSpan.Zero);
        await recorder.StartAsync();

        runner.Exit!();
        Assert.True(await Net.WaitUntilAsync(() => locator.Calls == 2, TimeSpan.FromSeconds(5)));
        await recorder.StopAsync();
        locator.Gate.SetResult();

        Assert.False(await Net.WaitUntilAsync(() => runner.Starts > 1, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task Two_concurrent_instant_replay_starts_for_one_camera_run_one_recorder()
    {
        using var dir = new TempDir();
        var locator = new GatedLocator { Free = 0 };
        var runner = new CountingRunner();
        var replay = new InstantReplayCoordinator(dir["replay"], locator, () => runner);

        var first = replay.StartAsync(Mac, "rtsp://cam/1");
        var second = replay.StartAsync(Mac, "rtsp://cam/1");
        locator.Gate.SetResult();
        await Task.WhenAll(first, second);
        await replay.StopAsync(Mac);

        Assert.Equal(1, runner.Starts);
    }

    [Fact]
    public async Task Two_concurrent_recording_starts_for_one_camera_leave_one_recorder_running()
    {
        using var dir = new TempDir();
        var locator = new GatedLocator { Free = 0 };
        var runner = new CountingRunner();
        var coordinator = new CameraRecordingCoordinator(dir["rec"], locator, () => runner,
            new RecordingStorageManager(null), new NasBackupWriter(), 1_000_000_000L, null!, TimeSpan.FromMinutes(2));

        var first = coordinator.StartCameraAsync(Mac, "rtsp://cam/1");
        var second = coordinator.StartCameraAsync(Mac, "rtsp://cam/1");
        locator.Gate.SetResult();
        await Task.WhenAll(first, second);
        var running = runner.Starts - runner.Stops;
        await coordinator.StopAllAsync();

        Assert.Equal(1, running);
    }

    [Fact]
    public async Task Instant_replay_buffers_the_live_stream_resolves_a_rewind_and_prunes_outside_its_window()
    {
        using var dir = new TempDir();
        using var camera = new LoopbackRtspCamera("admin", "pw");
        var replay = new InstantReplayCoordinator(dir["replay"], TestFfmpeg.Locator(dir), () => new ProcessRunner(), 8);
        var folder = Directory.CreateDirectory(Path.Combine(dir["replay"], Folder)).FullName;
        var old = new[] { "20240101_100000", "20240101_100008" }.Select(t => Path.Combine(folder, $"{Folder}_{t}.mp4")).ToArray();
        foreach (var path in old) File.WriteAllText(path, "old");

        await replay.StartAsync(Mac, camera.Url.Replace("rtsp://", "rtsp://admin:pw@"));
        await replay.StartAsync(Mac, "rtsp://ignored");
        try
        {
            Assert.True(replay.IsActive(Mac));
            Assert.True(await Net.WaitUntilAsync(() => replay.GetSegmentFilePaths(Mac).Count == 3, TimeSpan.FromSeconds(20)));
            await Task.Delay(1200);
            await replay.RunMaintenanceOnceAsync(Mac);

            var live = replay.GetSegmentFilePaths(Mac).Single(p => !old.Contains(p));
            Assert.Equal(new[] { old[1], live }, replay.GetSegmentFilePaths(Mac).Order());
            Assert.True(replay.TryResolvePlaybackTarget(Mac, TimeSpan.FromSeconds(1), out var target));
            Assert.Equal(live, target!.FilePath);
            Assert.InRange(target.OffsetWithinFile, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }
        finally
        {
            await replay.StopAsync(Mac);
        }

        Assert.False(replay.IsActive(Mac));
        Assert.Equal(1, camera.Logins);
    }

    [Fact]
    public async Task Local_segments_merge_by_copy_when_alike_and_are_re_encoded_when_their_sizes_differ()
    {
        using var dir = new TempDir();
        var a = TestFfmpeg.MakeClip(dir[$"{Folder}_20240101_100500.mp4"], 1);
        var b = TestFfmpeg.MakeClip(dir[$"{Folder}_20240101_100000.mp4"], 1);
        var small = TestFfmpeg.MakeClip(dir[$"{Folder}_20240101_101000.mp4"], 1, "testsrc=size=96x64:rate=10");
        var locator = TestFfmpeg.Locator(dir);
        var runner = new ClipFfmpegProcessRunner();

        var ordered = LocalSegmentMerger.OrderSegments([a, b, a, dir["missing.mp4"]]);
        var progress = new List<(int, int)>();
        var copied = await LocalSegmentMerger.MergeAsync(ordered, dir[LocalSegmentMerger.SuggestOutputFileName(ordered)], locator, runner,
            new Progress<(int, int)>(p => { lock (progress) progress.Add(p); }));
        var reencoded = await LocalSegmentMerger.MergeAsync([b, small], dir["mixed.mp4"], locator, runner);

        Assert.Equal(new[] { b, a }, ordered);
        Assert.Equal(new LocalSegmentMergeResult(dir[$"{Folder}_20240101_100000_merged.mp4"], LocalSegmentMergeStrategy.ConcatDemuxerCopy, 2), copied);
        Assert.Equal(LocalSegmentMergeStrategy.FilterComplexReencode, reencoded.Strategy);
        Assert.True(new FileInfo(reencoded.OutputPath).Length > 0);
        Assert.True(await Net.WaitUntilAsync(() => { lock (progress) return progress.Contains((3, 3)); }, TimeSpan.FromSeconds(2)));
        File.WriteAllText(dir["text.mp4"], "no video here");
        await Assert.ThrowsAsync<LocalSegmentMergeException>(() => LocalSegmentMerger.MergeAsync([b, dir["text.mp4"]], dir["x.mp4"], locator, runner));
        await Assert.ThrowsAsync<LocalSegmentMergeException>(() => LocalSegmentMerger.MergeAsync([b], dir["x.mp4"], locator, runner));
    }
}

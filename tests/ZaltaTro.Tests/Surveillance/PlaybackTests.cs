using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class PlaybackTests
{
    private static readonly DateTime Noon = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    private static string Search(params (int From, int To)[] files) =>
        JsonSerializer.Serialize(new
        {
            Response = new
            {
                Data = new
                {
                    Nums = files.Length,
                    RecordInfos = files.Select((f, i) => new
                    {
                        FileName = $"f{i}.h264",
                        RecordType = 1,
                        Begin = new DateTimeOffset(Noon.AddMinutes(f.From)).ToUnixTimeSeconds(),
                        End = new DateTimeOffset(Noon.AddMinutes(f.To)).ToUnixTimeSeconds(),
                    }),
                },
            },
        });

    [Fact]
    public async Task A_recorded_clip_shows_its_detections_on_the_timeline_and_steps_through_them()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/recording-clips", """[{"id":"c1","camera_mac":"AA:01","device_id":4,"segment_path":"https://cdn.test/c1.mp4","started_at":"2024-05-01T12:00:00Z"}]""")
            .OnJson("GET", "/api/recording-detections", """
                [{"id":"d1","clip_id":"c1","segment_path":"s","timestamp_offset_seconds":42.5,"class_name":"car","confidence":0.7,"box_x":1,"box_y":2,"box_width":3,"box_height":4},
                 {"id":"d2","clip_id":"c1","segment_path":"s","timestamp_offset_seconds":5,"class_name":"Person","confidence":0.9,"box_x":1,"box_y":2,"box_width":3,"box_height":4},
                 {"id":"d3","clip_id":"c1","segment_path":"s","timestamp_offset_seconds":60,"class_name":"dog","confidence":0.6,"box_x":1,"box_y":2,"box_width":3,"box_height":4},
                 {"id":"d4","clip_id":"c1","segment_path":"s","timestamp_offset_seconds":75,"class_name":"car","confidence":0.6,"box_x":1,"box_y":2,"box_width":3,"box_height":4},
                 {"id":"d5","clip_id":"other","segment_path":"s","timestamp_offset_seconds":1,"class_name":"car","confidence":0.6,"box_x":1,"box_y":2,"box_width":3,"box_height":4}]
                """);
        IRecordingClient client = new RecordingClient(cloud.Client());

        var clip = Assert.Single(await client.GetClipsAsync("AA:01", null, new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), 50, 0));
        var detections = (await client.GetDetectionsAsync(clip.CameraMac, null, null, null, 200, 0)).Where(d => d.ClipId == clip.Id).ToList();
        var timeline = PlaybackTimeline.Build(detections, TimeSpan.FromSeconds(60));

        Assert.Equal("/api/recording-clips?limit=50&offset=0&camera_mac=AA%3A01&since=2024-05-01T00%3A00%3A00.0000000Z", cloud.Requests[0].PathAndQuery);
        Assert.Equal(new[] { 5.0, 42.5, 60.0 }, timeline.Markers.Select(m => m.OffsetSeconds));
        Assert.Equal(1.0, timeline.Markers[2].Fraction);
        Assert.Equal((1, 0, TimelineUnavailableReason.None), (timeline.OutsideClipCount, timeline.UnusableCount, timeline.Reason));
        Assert.Equal("#e74c3c", PlaybackTimeline.ColourFor(timeline.Markers[0].ClassName));
        // Next from a marker's own position moves on; previous from the start finds nothing.
        Assert.Equal(42.5, PlaybackTimeline.Adjacent(timeline, TimeSpan.FromSeconds(5), forward: true)!.Value.OffsetSeconds);
        Assert.Null(PlaybackTimeline.Adjacent(timeline, TimeSpan.Zero, forward: false));
        Assert.Equal(TimeSpan.FromSeconds(60), PlaybackTimeline.SeekTarget(1.7, TimeSpan.FromSeconds(60)));
        Assert.Equal(TimelineUnavailableReason.DurationUnknown, PlaybackTimeline.Build(detections, TimeSpan.Zero).Reason);
    }

    [Theory]
    [InlineData("""{"detail":[{"msg":"limit too large"}]}""", 422, "limit too large")]
    [InlineData("", 502, "Failed to fetch recording clips (502)")]
    public async Task A_refused_clip_list_is_a_recording_exception_with_the_reason(string body, int status, string message)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/recording-clips", body, (HttpStatusCode)status);

        var ex = await Assert.ThrowsAsync<RecordingException>(() => new RecordingClient(cloud.Client()).GetClipsAsync(null, 4, null, 500, 0));

        Assert.Equal(message, ex.Message);
        Assert.EndsWith("?limit=500&offset=0&device_id=4", cloud.Requests[0].PathAndQuery);
    }

    [Fact]
    public async Task Synced_playback_lines_channels_of_several_nvrs_up_on_one_instant()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/nvr/7/channels/1/recordings/search", Search((-30, -5), (-5, 25)))
            .OnJson("POST", "/api/nvr/9/channels/2/recordings/search", Search((-50, -10), (20, 40)))
            .OnJson("POST", "/api/nvr/7/channels/3/recordings/search", Search((10, 10)))
            .OnJson("POST", "/api/nvr/7/channels/1/recordings/url", """{"Response":{"Data":{"URL":"rtsp://old:x@10.0.0.7:554/playback?file=f1"}}}""");
        var nvr = new NvrClient(cloud.Client());
        var instant = Noon.AddMinutes(10);

        var slots = new List<SyncSlotPlan>();
        foreach (var channel in SyncPlaybackPlanner.ParseChannelRefList("1, 9:2;3 1 x 0 -4", 4, defaultNvrId: 7))
        {
            var search = await nvr.SearchRecordingsAsync(channel.NvrId, channel.Channel, instant.AddHours(-1), instant.AddHours(1));
            slots.Add(SyncPlaybackPlanner.PlanSlot(channel, search.Files, instant));
        }
        var leader = slots[0];
        var raw = await nvr.GetRecordUrlAsync(7, 1, leader.File!.FileName, leader.File.Begin, leader.File.End);
        var prepared = PlaybackRtspUrl.Prepare(raw, "admin", "p@ss:1")!;

        Assert.Equal(new[] { new SyncChannelRef(7, 1), new SyncChannelRef(9, 2), new SyncChannelRef(7, 3) }, slots.Select(s => s.Channel));
        Assert.Equal(new[] { SyncSlotState.Playing, SyncSlotState.Gap, SyncSlotState.Empty }, slots.Select(s => s.State));
        Assert.Equal(("f1.h264", TimeSpan.FromMinutes(15)), (leader.File.FileName, leader.Offset));
        Assert.Equal(Noon.AddMinutes(20), slots[1].NextStart);
        var body = JsonDocument.Parse(cloud.Requests.Single(r => r.PathAndQuery.EndsWith("/url")).Body).RootElement;
        Assert.Equal(new DateTimeOffset(Noon.AddMinutes(-5)).ToUnixTimeSeconds(), body.GetProperty("Begin").GetInt64());
        Assert.Equal("rtsp://admin:p%40ss%3A1@10.0.0.7:554/playback?file=f1", prepared.Url);
        Assert.Equal("rtsp://***:***@10.0.0.7:554/playback?file=f1", prepared.MaskedUrl);

        // A minute on the leader shows 12:11; a follower on that moment holds, one ten seconds
        // behind re-seeks, and one whose file has ended is dropped.
        var wall = SyncPlaybackPlanner.WallClock(leader.File, leader.Offset + TimeSpan.FromMinutes(1));
        var follower = new NvrRecordingFile("g", 1, Noon.AddMinutes(5), Noon.AddMinutes(40));
        Assert.Equal(SyncFollowerAction.InSync, SyncPlaybackPlanner.DecideFollower(wall, follower, TimeSpan.FromMilliseconds(360_500)).Action);
        Assert.Equal(new SyncFollowerDecision(SyncFollowerAction.Seek, TimeSpan.FromMinutes(6)),
            SyncPlaybackPlanner.DecideFollower(wall, follower, TimeSpan.FromSeconds(350)));
        Assert.Equal(SyncFollowerAction.OutOfFile,
            SyncPlaybackPlanner.DecideFollower(wall, follower with { End = Noon.AddMinutes(11) }, TimeSpan.Zero).Action);
    }

    [Fact]
    public void The_cross_channel_timeline_counts_overlapping_footage_once_and_splits_days_at_midnight()
    {
        var day = new DateTime(2024, 5, 1, 0, 0, 0);
        var channels = new[]
        {
            new TimelineChannel(1, "CH1", [new NvrRecordingFile("a", 1, day.AddHours(10), day.AddHours(10.5)), new NvrRecordingFile("b", 1, day.AddHours(10.25), day.AddHours(11))]),
            new TimelineChannel(2, "CH2", [new NvrRecordingFile("c", 1, day.AddHours(23), day.AddHours(25))]),
            new TimelineChannel(3, "CH3", []),
        };

        var timeline = CrossChannelTimelineBuilder.Build(channels, day.AddHours(10), day.AddHours(14));
        var calendar = CrossChannelTimelineBuilder.BuildCalendar(channels, new DateOnly(2024, 5, 1), new DateOnly(2024, 5, 3));

        Assert.Equal(new[] { 0.25, 0, 0 }, timeline.Rows.Select(r => r.CoverageFraction));
        Assert.Equal(new[] { true, false, false }, timeline.Rows.Select(r => r.HasRecordings));
        Assert.Equal(new[] { 0.0, 0.0625 }, timeline.Rows[0].Segments.Select(s => s.Left));
        Assert.Equal(new[] { (3, 2.25), (1, 1.0), (0, 0.0) }, calendar.Select(d => (d.SegmentCount, d.RecordedDuration.TotalHours)));
        Assert.Throws<ArgumentException>(() => CrossChannelTimelineBuilder.Build(channels, day, day));
    }

    [Fact]
    public void A_recording_that_ends_exactly_at_midnight_stays_on_its_own_day()
    {
        var day = new DateTime(2024, 5, 1, 0, 0, 0);
        var channels = new[] { new TimelineChannel(1, "CH1", [new NvrRecordingFile("a", 1, day.AddHours(22), day.AddDays(1))]) };

        var calendar = CrossChannelTimelineBuilder.BuildCalendar(channels, new DateOnly(2024, 5, 1), new DateOnly(2024, 5, 2));

        Assert.Equal(new[] { (1, 2.0, true), (0, 0.0, false) }, calendar.Select(d => (d.SegmentCount, d.RecordedDuration.TotalHours, d.HasRecordings)));
    }
}

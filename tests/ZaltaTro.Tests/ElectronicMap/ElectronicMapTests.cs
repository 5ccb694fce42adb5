/*
 * Covers the electronic map's alert overlay, pin blinking, pin search and camera thumbnails.
 * Alerts fetched through the inbox client are summarized per device. That summary feeds the blink
 * rules and the search alongside the fixed devices and pins. Thumbnails come from a cache over the
 * camera snapshot endpoint, with time supplied by the test so expiry can be stepped.
 */
using System.Net;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.ElectronicMap;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.ElectronicMap;

public class ElectronicMapTests
{
    /// <summary>
    /// The three MACs share "00:11:22:00:00:0", which the MAC search below relies on.
    /// </summary>
    private static readonly FleetDevice[] Devices =
    [
        new(1, "Lobby Dome", "00:11:22:00:00:01", "10.0.0.1", "online", "IPC-4", "camera"),
        new(2, "Core Switch", "00:11:22:00:00:02", "10.0.0.2", "online", "SW-24", "switch"),
        new(3, "Yard Bullet", "00:11:22:00:00:03", "10.0.0.3", "offline", "IPC-8", "camera_xai"),
    ];

    /// <summary>
    /// Pins 10, 11 and 12 sit on devices 1, 2 and 3, as the searches below show.
    /// </summary>
    private static readonly ElectronicMapPin[] Pins =
    [
        new(10, 5, 1, 0.25, 0.5, 90, 60),
        new(11, 5, 2, 0.5, 0.5),
        new(12, 5, 3, 0.75, 0.25),
    ];

    /// <summary>
    /// Produces the alarms/total shape the inbox reads; a null device id is written as null for an
    /// alert tied to no device.
    /// </summary>
    private static string Alerts(params (int Id, int? Device, string Severity, bool Acked)[] alerts) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            alarms = alerts.Select(a => new { id = a.Id, device_id = a.Device, severity = a.Severity, acknowledged = a.Acked, message = "m" }),
            total = alerts.Length,
        });

    [Fact]
    public async Task Map_pins_show_each_devices_worst_open_alert_blink_until_viewed_and_are_found_by_name_or_severity()
    {
        // Device 1 has a warning and a "CRIT" alert, device 2 one info, device 3 only an
        // acknowledged critical, and alert 5 has no device.
        var cloud = new FakeCloud().OnJson("GET", "/api/fault/alerts", Alerts(
            (1, 1, "warning", false), (2, 1, "CRIT", false), (3, 2, "info", false), (4, 3, "critical", true), (5, null, "critical", false)));
        var inbox = new AlertInboxClient(cloud.Client());

        var first = MapAlertOverlay.Summarize((await inbox.GetAlertsAsync(pageSize: 200)).Alerts);

        Assert.Equal("/api/fault/alerts?limit=200&cleared=false", cloud.Requests[0].PathAndQuery);
        // Both of device 1's alerts count, and "CRIT" ranks as Critical, above the warning.
        Assert.Equal(new PinAlertState(1, 2, MapAlertSeverity.Critical), MapAlertOverlay.For(first, Pins[0].DeviceId));
        Assert.Equal(MapAlertSeverity.Info, MapAlertOverlay.For(first, 2)!.Highest);
        // An acknowledged alert is not open, so device 3 has no state.
        Assert.Null(MapAlertOverlay.For(first, 3));
        Assert.Equal(new[] { true, false }, new[] { 1, 2 }.Select(id => MapAlertBlink.ShouldBlink(first[id].Highest)));
        Assert.Equal(new BlinkProfile(0.5, 0.3, 1.0), MapAlertBlink.ProfileFor(first[1].Highest));
        // "yard" matches a device name. "critical" finds only pin 10 because device 3's critical
        // alert is acknowledged. "info" matches device 2's severity.
        Assert.Equal(Pins[2], MapPinSearch.Find(Pins, Devices, first, "yard"));
        Assert.Equal(Pins[0], MapPinSearch.Find(Pins, Devices, first, "critical"));
        Assert.Equal(new HashSet<int> { 10, 11, 12 }, MapPinSearch.Matches(Pins, Devices, first, "00:00:0"));
        Assert.Equal(new HashSet<int> { 11 }, MapPinSearch.Matches(Pins, Devices, first, "info"));

        // The operator looked at pins 1 and 2; on the next refresh only a device with a new or
        // worse alert blinks again.
        var viewed = new HashSet<int> { 1, 2 };
        // The same reply plus a "high" alert on device 2, raising it above its earlier Info while
        // device 1 stays Critical.
        var second = MapAlertOverlay.Summarize([.. (await inbox.GetAlertsAsync()).Alerts,
            new AlertInboxItem(9, "high", 2, null, null, null, "", "active", false, false, "", null, null, "fault")]);
        // Device 2 got worse and so leaves the viewed set; device 1 did not and stays viewed.
        viewed.ExceptWith(MapAlertBlink.ViewedIdsToClear(first, second, viewed));
        Assert.Equal(new HashSet<int> { 1 }, viewed);
    }

    [Fact]
    public async Task Camera_pins_get_a_snapshot_thumbnail_fetched_once_while_fresh_and_a_blank_or_missing_frame_keeps_the_icon()
    {
        var picture = TestFfmpeg.MakeJpeg("testsrc=size=160x120");
        var black = TestFfmpeg.MakeJpeg("color=black:size=160x120");
        var cloud = new FakeCloud()
            .On("GET", "/api/cameras/1/snapshot", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(picture) })
            .On("GET", "/api/cameras/3/snapshot", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(black) })
            .OnJson("GET", "/api/cameras/4/snapshot", """{"detail":"Camera offline"}""", HttpStatusCode.BadGateway);
        var cameras = new CameraClient(cloud.Client());
        // As the map view builds it; the view's WPF decoder is ffmpeg here.
        var frames = new VideoCmsFrameService((id, ct) => cameras.CaptureSnapshotAsync(id, ct), TestFfmpeg.Decode, null);
        var now = DateTimeOffset.Parse("2024-05-01T12:00:00Z");
        // The predicate marks device 2 as not a camera; now is read through the closure, so moving
        // the local variable moves the cache's clock.
        var thumbnails = new PinThumbnailCache(frames, id => id != 2, now: () => now);

        // Two concurrent requests for camera 1 share one result object and cause a single snapshot
        // fetch.
        var both = await Task.WhenAll(thumbnails.GetAsync(1, default), thumbnails.GetAsync(1, default));
        var blank = await thumbnails.GetAsync(3, default);
        var offline = await thumbnails.GetAsync(4, default);
        // A non-camera returns the shared NotACamera result without any request.
        var notCamera = await thumbnails.GetAsync(2, default);
        now = now.AddSeconds(20);
        await thumbnails.GetAsync(1, default);
        await thumbnails.GetAsync(3, default);

        Assert.Equal(PinThumbnailStatus.Ok, both[0].Status);
        Assert.Same(both[0], both[1]);
        Assert.Equal(picture, both[0].Jpeg);
        Assert.Equal((PinThumbnailStatus.Unavailable, "Camera 3 returned a blank frame."), (blank.Status, blank.Reason));
        Assert.Equal(PinThumbnailStatus.Unavailable, offline.Status);
        Assert.Contains("did not answer: Camera offline", offline.Reason);
        Assert.Same(PinThumbnailResult.NotACamera, notCamera);
        // A good thumbnail is kept 30 s, a failed one 5 s: after 20 s only camera 3 is asked again.
        Assert.Equal(new[] { "/api/cameras/1/snapshot", "/api/cameras/3/snapshot", "/api/cameras/4/snapshot", "/api/cameras/3/snapshot" },
            cloud.Requests.Select(r => r.PathAndQuery));
    }
}

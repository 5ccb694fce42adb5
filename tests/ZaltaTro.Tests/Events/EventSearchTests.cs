/*
 * Tests the unified event search, which merges AI events and fleet alarms from the fake cloud with
 * detections read from a local SQLite store. The tests check the merged order, per-source details
 * and request queries, the device and type filters, and how a failing or absent source is reported
 * next to the other sources' events.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using ZaltaTro.Core;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Events;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Events;

/// <summary>The unified event search over AI events, fleet alarms and local detections.</summary>
public class EventSearchTests : IDisposable
{
    private readonly TempDir _dir = new("zt-events-");

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    /// <summary>
    /// When aiStatus is not OK the AI endpoint answers "{}" with that status. The alerts reply
    /// gives one id as a string, one row with no id, and one row with an empty created_at.
    /// </summary>
    private static FakeCloud Cloud(HttpStatusCode aiStatus = HttpStatusCode.OK) => new FakeCloud()
        .OnJson("GET", "/api/ai/events/db", aiStatus != HttpStatusCode.OK ? "{}" : """
            [{"id":1,"device_id":3,"device_name":"Gate cam","event_type":"intrusion","detail":"person at gate","created_at":"2025-03-01T10:00:00Z"}]
            """, aiStatus)
        .OnJson("GET", "/api/fault/alerts", """
            {"alarms":[{"id":"5","device_id":4,"device_name":"core-sw","device_ip":"10.0.0.4","alarm_type":"port_down","message":"Port 3 down","created_at":"2025-03-01T11:00:00"},
                       {"device_name":"row without id"},
                       {"id":6,"device_name":"ups","alarm_type":"battery_low","message":"on battery","created_at":""}]}
            """);

    /// <summary>The service as the shell builds it, with the local detections read from a SQLite store.</summary>
    private async Task<UnifiedEventQueryService> ServiceAsync(FakeCloud cloud)
    {
        var store = new DetectionEventStore($"Data Source={_dir["events.db"]}");
        await store.EnsureInstalledAsync();
        // The clip is named cam3_20250301_093000.mp4 and the detection sits 7.5 s into it.
        await store.InsertAsync(new DetectionEvent(0, "cam3", "/rec/cam3_20250301_093000.mp4", 7.5, "car", 0.91f, 0, 0, 1, 1,
            new DateTime(2025, 3, 1, 9, 30, 8, DateTimeKind.Utc)));
        var api = cloud.Client();
        return new UnifiedEventQueryService(new AiEventsClient(api), new AlarmClient(api),
            () => store.QueryAsync(new DetectionEventQuery { Limit = 200 }));
    }

    [Fact]
    public async Task Search_merges_the_three_sources_newest_first_with_untimed_events_last()
    {
        var cloud = Cloud();
        var result = await (await ServiceAsync(cloud)).QueryAsync(new UnifiedEventFilter());

        Assert.Empty(result.SourceErrors);
        // The expected time comes from the file name read as local time plus the 7.5 s offset, not
        // from the DateTime stored with the detection.
        var localStart = new DateTime(2025, 3, 1, 9, 30, 0, DateTimeKind.Local).ToUniversalTime().AddSeconds(7.5);
        // The row without an id is dropped, the string id is accepted, and the alarm with no
        // timestamp sorts after every timed event.
        Assert.Equal(new (string, string, string, DateTime?)[]
        {
            ("alarm", "core-sw", "port_down", new DateTime(2025, 3, 1, 11, 0, 0, DateTimeKind.Utc)),
            ("ai", "Gate cam", "intrusion", new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc)),
            ("local", "cam3", "car", localStart),
            ("alarm", "ups", "battery_low", null),
        }, result.Events.Select(e => (e.Source, e.DeviceName, e.EventType, e.TimestampUtc)));
        Assert.Equal("confidence 0.91 in cam3_20250301_093000.mp4", result.Events.Single(e => e.Source == "local").Detail);
        Assert.Contains(cloud.Requests, r => r.PathAndQuery == "/api/fault/alerts?limit=200&cleared=true");
        Assert.Contains(cloud.Requests, r => r.PathAndQuery == "/api/ai/events/db?limit=200&hours=24");
    }

    [Theory]
    [InlineData("4", null, "port_down")]
    [InlineData("10.0.0", null, "port_down")]
    [InlineData(" gate ", "INTRU", "intrusion")]
    [InlineData(null, "car", "car")]
    public async Task Device_and_type_filters_match_id_exactly_and_names_ips_and_types_by_substring(string? device, string? type, string expected)
    {
        // "4" matches alarm device 4 by id, "10.0.0" matches its IP, " gate " is trimmed and
        // matched against "Gate cam" regardless of case, and type "car" picks the local detection.
        var result = await (await ServiceAsync(Cloud())).QueryAsync(new UnifiedEventFilter(device, type));
        Assert.Equal(expected, Assert.Single(result.Events).EventType);
    }

    [Fact]
    public async Task A_failing_or_missing_source_is_reported_beside_the_events_of_the_others()
    {
        var cloud = Cloud(HttpStatusCode.InternalServerError);
        var api = cloud.Client();
        var service = new UnifiedEventQueryService(new AiEventsClient(api), new AlarmClient(api), null);

        // The untimed battery_low alarm passes the SinceUtc filter. The AI failure and the null
        // local source each add an error line instead of throwing.
        var result = await service.QueryAsync(new UnifiedEventFilter(SinceUtc: new DateTime(2025, 3, 1, 10, 30, 0, DateTimeKind.Utc)));

        Assert.Equal(new[] { "port_down", "battery_low" }, result.Events.Select(e => e.EventType));
        Assert.Equal(new[] { "ai: Failed to fetch AI events (500)", "local: not available in this session" }, result.SourceErrors);
    }
}

/*
 * Checks the throughput client against a fake cloud. The live snapshot and the watchdog event page
 * are read into records. Every failure of the live call becomes a failed result with a reason
 * rather than an exception: an HTTP error with or without a detail, a JSON body of the wrong
 * shape, or a non-JSON body.
 */
using System.Net;
using ZaltaTro.Core.Throughput;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Throughput;

/// <summary>The data meter: live throughput and the watchdog's rollback log.</summary>
public class ThroughputTests
{
    [Fact]
    public async Task Live_snapshot_and_watchdog_events_are_read_from_the_hub()
    {
        // A device name of null, a device_mac of null and a nested result object test how missing
        // and structured fields are mapped.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/v1/throughput/live", """
                {"system":{"rx_mbps":12.5,"tx_mbps":3.25,"sample_at":1740830400.5},
                 "devices":[{"id":4,"name":null,"rx_mbps":1,"tx_mbps":2.5,"sample_at":1740830400}]}
                """)
            .OnJson("GET", "/api/v1/watchdog/events", """
                {"items":[{"id":1,"device_id":4,"device_name":"core-sw","device_mac":null,"event_type":"rollback",
                           "detected_at":"2025-03-01T10:00:00Z","action_taken":"config_rollback","result":{"ok":true}}],"total":9}
                """);
        var client = new ThroughputClient(cloud.Client());

        var live = await client.GetLiveAsync();
        // perPage 20 must show up in the query string as per_page=20.
        var events = await client.GetWatchdogEventsAsync(perPage: 20);

        Assert.True(live.Success);
        Assert.Equal(new SystemThroughput(12.5, 3.25, 1740830400.5), live.Snapshot!.System);
        // The null device name is read as an empty string.
        Assert.Equal(new DeviceThroughput(4, "", 1, 2.5, 1740830400), Assert.Single(live.Snapshot.Devices));
        // Total is the server's total field (9), not the number of items returned (1).
        Assert.Equal(9, events.Total);
        // device_mac stays null, and the result object is kept as its raw JSON text.
        Assert.Equal(new WatchdogEvent(1, 4, "core-sw", null!, "rollback", "2025-03-01T10:00:00Z", "config_rollback", """{"ok":true}"""), Assert.Single(events.Events));
        Assert.Equal("/api/v1/watchdog/events?per_page=20", cloud.Requests.Last().PathAndQuery);
    }

    /// <summary>
    /// Reason rules: a detail field is used when present; a blank error body gives "HTTP 500"; a
    /// non-JSON error body is passed on as is; a missing field or a wrong type gives the shape
    /// error; a 200 with non-JSON gives the malformed error.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, """{"detail":"hub offline"}""", "hub offline")]
    [InlineData(HttpStatusCode.InternalServerError, " ", "HTTP 500")]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "<html>bad gateway</html>")]
    [InlineData(HttpStatusCode.OK, """{"system":{"rx_mbps":1}}""", "Unexpected response shape")]
    [InlineData(HttpStatusCode.OK, """{"system":{"rx_mbps":"fast","tx_mbps":1,"sample_at":1},"devices":[]}""", "Unexpected response shape")]
    [InlineData(HttpStatusCode.OK, "not json", "Malformed response from server")]
    public async Task Every_failure_of_the_live_call_becomes_a_failed_result_with_a_reason(HttpStatusCode status, string body, string reason)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/v1/throughput/live", body, status)
            .OnJson("GET", "/api/v1/watchdog/events", body, status);
        var client = new ThroughputClient(cloud.Client());

        var live = await client.GetLiveAsync();
        // The watchdog call gets the same failing body, with the default page size.
        var events = await client.GetWatchdogEventsAsync();

        Assert.Equal((false, null, reason), (live.Success, live.Snapshot, live.ErrorMessage));
        // On failure the events list is empty rather than null.
        Assert.Equal((false, 0), (events.Success, events.Events.Count));
    }
}

/*
 * Tests the device cache fed by the events WebSocket client. EventsServer is a loopback WebSocket
 * endpoint that records each accepted socket, lets the test push text frames, and closes its side
 * on request to force a reconnect. NextChangeAsync subscribes to the cache's change event before
 * running an action, so the change the action causes cannot be missed. The tests cover loading
 * once, patching presence events without a fetch, refetching on other events and after a
 * reconnect, keeping a presence patch that lands during a fetch, serving the last list as stale
 * after a failed refresh, and parsing both event envelopes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Tests.Fleet;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Realtime;

/// <summary>The /ws/events socket (a loopback WebSocket server) feeding the shared device cache.</summary>
public class RealtimeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Each accepted socket in turn; the server keeps it until the client closes or the test drops it.</summary>
    private sealed class EventsServer : IDisposable
    {
        /// <summary>
        /// Released once per accepted socket, so AcceptedAsync waits for each connection in turn.
        /// </summary>
        private readonly SemaphoreSlim _accepted = new(0);
        private WebSocket? _current;
        /// <summary>
        /// Replaced for every new socket, so a Drop aimed at the old socket does not close the next
        /// one.
        /// </summary>
        private TaskCompletionSource _drop = new();

        public EventsServer() => Http = new LoopbackHttp(_ => (404, ""), async (socket, _) =>
        {
            _current = socket;
            _drop = new TaskCompletionSource();
            _accepted.Release();
            var buffer = new byte[256];
            // This receive is never read for content; it only completes when the client sends or
            // closes, which ends the handler.
            var closed = socket.ReceiveAsync(buffer, CancellationToken.None);
            await Task.WhenAny(closed, _drop.Task);
            // Closing the server's output side is what lets the client see the socket end and
            // reconnect.
            if (_drop.Task.IsCompleted)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "restart", CancellationToken.None);
        });

        public LoopbackHttp Http { get; }

        public async Task AcceptedAsync() => Assert.True(await _accepted.WaitAsync(Wait));

        public Task SendAsync(string json) =>
            _current!.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        public void Drop() => _drop.TrySetResult();

        public void Dispose() => Http.Dispose();
    }

    private static async Task<DeviceCacheChangedEventArgs> NextChangeAsync(DeviceCache cache, Func<Task> action)
    {
        // Continuations run asynchronously, so the cache's event raiser is not held up by the test
        // code awaiting the result.
        var change = new TaskCompletionSource<DeviceCacheChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChange(DeviceCacheChangedEventArgs e) => change.TrySetResult(e);
        // Subscribing before the action runs ensures that a change raised during it is caught.
        cache.DevicesChanged += OnChange;
        try
        {
            await action();
            return await change.Task.WaitAsync(Wait);
        }
        finally
        {
            cache.DevicesChanged -= OnChange;
        }
    }

    [Fact]
    public async Task Device_cache_loads_once_patches_presence_events_and_refetches_on_other_events_and_reconnects()
    {
        var fleet = new List<string> { FleetCloudTests.DeviceJson(7, "online"), FleetCloudTests.DeviceJson(8, "online") };
        var cloud = new FakeCloud().On("GET", "/api/devices", (_, _) => FakeCloud.Json("[" + string.Join(",", fleet) + "]"));
        using var server = new EventsServer();
        await using var events = new EventsWebSocketClient(new Uri($"ws://127.0.0.1:{server.Http.Port}/"));
        var deviceList = new DeviceListClient(cloud.Client(), events);
        var cache = new DeviceCache(deviceList, events);
        var reconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        events.Reconnected += attempts => reconnected.TrySetResult(attempts);

        await events.ConnectAsync("tok en");
        await server.AcceptedAsync();
        // The token is escaped into the query string, with its space becoming %20.
        Assert.Equal("/ws/events?token=tok%20en", server.Http.Requests.Single().Target);

        Assert.Equal(new[] { 7, 8 }, (await cache.GetDevicesAsync()).Select(d => d.Id).Order());
        await cache.GetDevicesAsync();
        await deviceList.GetAllDevicesAsync();
        // The second cache read and the list client's own read are served from memory, so only one
        // HTTP request was made.
        Assert.Single(cloud.Requests);

        // A presence event patches the one cached device without a fetch, and drops the list client's pages.
        var patch = await NextChangeAsync(cache, () => server.SendAsync("""{"event":"DeviceOffline","device_id":7}"""));
        Assert.Equal(new[] { 7 }, patch.ChangedDeviceIds);
        Assert.Equal("offline", (await cache.GetDevicesAsync()).Single(d => d.Id == 7).Status);
        Assert.Single(cloud.Requests);
        // The presence event cleared the list client's cached pages, so this call fetches again,
        // making two requests.
        await deviceList.GetAllDevicesAsync();
        Assert.Equal(2, cloud.Requests.Count);

        // Any other device event refetches the list.
        fleet.Add(FleetCloudTests.DeviceJson(9, "online", type: "camera"));
        var added = await NextChangeAsync(cache, () => server.SendAsync("""{"event":"device_added","device_id":9,"device":"new-cam"}"""));
        Assert.Contains(9, added.ChangedDeviceIds);
        // The added device triggered one refetch, making three requests.
        Assert.Equal(3, cloud.Requests.Count);

        // After the server drops the socket the client reconnects and the cache catches up.
        fleet.RemoveAt(1);
        // The only step here is Drop; the client reconnects on its own, and the cache refetches
        // and reports device 8 as changed because it has been removed.
        var caughtUp = await NextChangeAsync(cache, () => { server.Drop(); return Task.CompletedTask; });
        // The Reconnected event passes 0 for this reconnect.
        Assert.Equal(0, await reconnected.Task.WaitAsync(Wait));
        Assert.Equal(new[] { 8 }, caughtUp.ChangedDeviceIds);
        Assert.Equal(4, cloud.Requests.Count);
    }

    /// <summary>
    /// Event source that the test raises by hand; the reconnect and disconnect events accept
    /// handlers but never fire.
    /// </summary>
    private sealed class RaisedEvents : IEventsWebSocketClient
    {
        public event Action<DeviceEvent>? EventReceived;
        public event Action<int>? Reconnected { add { } remove { } }
        public event Action<int>? Disconnected { add { } remove { } }
        public void Raise(string type, string id) => EventReceived?.Invoke(new DeviceEvent(type, id, null, default));
        public Task ConnectAsync(string apiToken, CancellationToken ct = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => default;
    }

    [Fact]
    public async Task A_presence_patch_during_a_fetch_is_not_lost_to_that_fetch_s_older_list()
    {
        var status = "online";
        var fetching = new SemaphoreSlim(0);
        // Starts set so the initial load is not held, and is reset before the refresh so that
        // fetch is held.
        var release = new ManualResetEventSlim(true);
        var cloud = new FakeCloud().On("GET", "/api/devices", (_, _) =>
        {
            var json = "[" + FleetCloudTests.DeviceJson(7, status) + "]";
            fetching.Release();
            release.Wait(Wait);
            return FakeCloud.Json(json);
        });
        var events = new RaisedEvents();
        var cache = new DeviceCache(new DeviceListClient(cloud.Client()), events);
        await cache.GetDevicesAsync();

        release.Reset();
        var refresh = cache.RefreshAsync();
        // The first wait consumes the release left by the initial load; the second means the
        // refresh's fetch has built its JSON with status online and is now held.
        Assert.True(await fetching.WaitAsync(Wait) && await fetching.WaitAsync(Wait));
        status = "offline";
        // The offline event arrives while the held fetch is about to return a list that still says
        // online.
        events.Raise("DeviceOffline", "7");
        release.Set();
        await refresh;

        // The cache must end with the event's status, not with the older list returned by that
        // fetch.
        Assert.True(await Net.WaitUntilAsync(() => cache.GetDevicesAsync().Result.Single().Status == "offline", TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task A_failed_refresh_serves_the_last_known_list_marked_stale_and_blocks_fleet_actions()
    {
        var failing = false;
        var cloud = new FakeCloud().On("GET", "/api/devices", (_, _) => failing
            ? FakeCloud.Json("{}", HttpStatusCode.ServiceUnavailable)
            : FakeCloud.Json("[" + FleetCloudTests.DeviceJson(1, "online") + "]"));
        // ConnectAsync is never called on this client; it only gives the list client and the cache
        // an event source.
        await using var events = new EventsWebSocketClient(new Uri("ws://127.0.0.1:1/"));
        IDeviceCache cache = new DeviceCache(new DeviceListClient(cloud.Client(), events), events);

        await cache.GetDevicesAsync();
        Assert.Null(DeviceCacheStaleGate.BlockReason(cache, "pushing firmware"));
        failing = true;
        // The 503 surfaces from RefreshAsync as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => cache.RefreshAsync());

        // The failed refresh keeps the last list and sets IsStale, which the gate turns into a
        // block message naming the action.
        Assert.Equal(1, Assert.Single(await cache.GetDevicesAsync()).Id);
        Assert.True(cache.IsStale);
        Assert.StartsWith("Blocked: pushing firmware would act on last-known device data", DeviceCacheStaleGate.BlockReason(cache, "pushing firmware"));
    }

    [Theory]
    [InlineData("""{"event":"device_added","device_id":42,"device":"cam","device_mac":"a4:cf:12:34:56:78"}""", "device_added", "42", "a4:cf:12:34:56:78", "cam")]
    [InlineData("""{"event_type":"DeviceOnline","device_id":"17","mac":" ","fields":{"name":"legacy"}}""", "DeviceOnline", "17", null, "legacy")]
    [InlineData("""{"event":"rescan_completed"}""", "rescan_completed", null, null, null)]
    public void Events_map_both_the_current_and_the_legacy_envelope(string raw, string type, string? id, string? mac, string? device)
    {
        var parsed = EventsWebSocketClient.ParseEvent(raw)!;
        Assert.Equal((type, id, mac, device), (parsed.EventType, parsed.DeviceId, parsed.Mac, parsed.DeviceName));
    }

    [Theory]
    [InlineData("""{"device_id":1}""")]
    [InlineData("not json")]
    public void Frames_without_an_event_name_are_dropped(string raw) => Assert.Null(EventsWebSocketClient.ParseEvent(raw));
}

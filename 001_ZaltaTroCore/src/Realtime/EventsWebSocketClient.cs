using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Realtime;

/// <summary>
/// WebSocket client for the server's /ws/events wire. This is the
/// connection the global event stream rides.
///
/// The /ws/events envelope is
/// <c>{"event": "device_added", "device_id": 42, "device": "screenssue",
/// "device_mac": "a4:cf:12:34:56:78"}</c>: a flat numeric product id,
/// and the discriminator key is <c>event</c>. ParseEvent maps it into the shared
/// <see cref="DeviceEvent"/> shape (EventType / DeviceId / Mac / Device).
/// The legacy <c>event_type</c> / string <c>device_id</c> / <c>mac</c>
/// contract is still accepted so a client stays consistent across the
/// client-server version-skew window.
///
/// Interface: an Action/Func seam, no framework, so the client is
/// constructible from tests without any hosting lifetime coupling.
///
/// SECURITY / TOKEN INVARIANT: the /ws/events server endpoint
/// authenticates with the <c>?token=</c> query param, NOT an
/// <c>?auth=</c> form. The client sends <c>?token=&lt;apiToken&gt;</c>.
/// </summary>
public class EventsWebSocketClient : IEventsWebSocketClient, IAsyncDisposable
{
    /// <summary>
    /// First reconnect backoff. Each consecutive failure doubles the
    /// delay (1s, 2s, 4s, ... capped at <see cref="MaxBackoffDelay"/>);
    /// each new outage starts the ladder again. Bounded so a dead server
    /// costs ≤30s per attempt, never a tight reconnect loop.
    /// </summary>
    internal static readonly TimeSpan InitialBackoffDelay = TimeSpan.FromSeconds(1);

    /// <summary>Backoff ceiling — an hour-long server outage still
    /// re-polls every 30s.</summary>
    internal static readonly TimeSpan MaxBackoffDelay = TimeSpan.FromSeconds(30);

    private readonly Uri _wsBaseUri;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Delay and connect are injected so tests can drive the backoff and dialing without real time
    /// or sockets.
    /// </summary>
    private readonly Func<string, Uri, CancellationToken, Task<WebSocket>> _connect;

    private WebSocket? _socket;
    private CancellationTokenSource? _lifetimeCts;
    private string? _apiToken;

    public EventsWebSocketClient(Uri wsBaseUri)
        : this(wsBaseUri, Task.Delay, DefaultConnectAsync) { }

    internal EventsWebSocketClient(
        Uri wsBaseUri,
        Func<TimeSpan, CancellationToken, Task> delay,
        Func<string, Uri, CancellationToken, Task<WebSocket>> connect)
    {
        _wsBaseUri = wsBaseUri;
        _delay = delay;
        _connect = connect;
    }

    /// <summary>Raised on the receive thread for every event the server
    /// pushes. Subscribers must not assume the UI thread.</summary>
    public event Action<DeviceEvent>? EventReceived;

    /// <summary>Raised after a drop once the WebSocket is restored,
    /// carrying the number of failed attempts since the drop (0 when the
    /// first retry lands).</summary>
    public event Action<int>? Reconnected;

    /// <summary>Raised at the moment the receive loop observes the close
    /// — BEFORE the reconnect backoff begins — carrying 0; raised again
    /// after each failed reconnect attempt, carrying the failed-attempt
    /// count so far.</summary>
    public event Action<int>? Disconnected;

    private static async Task<WebSocket> DefaultConnectAsync(string apiToken, Uri wsBaseUri, CancellationToken ct)
    {
        // A new ClientWebSocket is created per dial because a closed or aborted instance cannot be
        // connected again.
        var socket = new ClientWebSocket();
        // ?token= is the param /ws/events validates server-side.
        var uriBuilder = new UriBuilder(new Uri(wsBaseUri, "/ws/events"))
        {
            Query = $"token={Uri.EscapeDataString(apiToken)}",
        };
        await socket.ConnectAsync(uriBuilder.Uri, ct);
        return socket;
    }

    /// <summary>
    /// Pure JSON → DeviceEvent mapping. Exposed as a static so tests
    /// exercise it without a real WebSocket.
    ///
    /// Mapping:
    ///   event        → EventType (legacy event_type as fallback)
    ///   device_id    → DeviceId; a numeric id is rendered as its
    ///                  decimal string, a string id is taken verbatim.
    ///   mac          → Mac, with device_mac next and .fields.mac last.
    ///   device       → Device, when it is a string; otherwise the
    ///                  legacy device_name key, then .fields.name.
    /// Blank values coerce to null (absent) everywhere. Malformed JSON
    /// or a missing discriminator yields null.
    /// </summary>
    public static DeviceEvent? ParseEvent(string raw)
    {
        try
        {
            // The root element travels on the returned DeviceEvent, so the
            // document must stay alive with it.
            var root = JsonDocument.Parse(raw).RootElement;

            // `event` / `event_type` are the server + legacy
            // discriminator spellings. Without one there is no event.
            string? eventType = root.TryGetProperty("event", out var evEl)
                ? evEl.GetString()
                : root.TryGetProperty("event_type", out var etEl) ? etEl.GetString() : null;
            // This also returns null when event is JSON null. A non-string event makes GetString
            // throw InvalidOperationException, which the catch below turns into null.
            if (eventType is null) return null;

            // Server-originated system events (rescan_completed /
            // server_restart) legitimately carry NO device_id and NO
            // device_mac. Do NOT fail the parse on their absence —
            // carry null through.
            string? deviceId = root.TryGetProperty("device_id", out var devIdEl)
                ? devIdEl.ValueKind is JsonValueKind.Number
                    ? devIdEl.GetInt64().ToString()
                    : devIdEl.GetString()
                : null;

            // Precedence depends on whether a key is present, not on its value. A "mac": null
            // yields null and never falls through to device_mac.
            string? mac = root.TryGetProperty("mac", out var legMacEl) ? legMacEl.GetString()
                : root.TryGetProperty("device_mac", out var macEl) ? macEl.GetString()
                : ReadFieldsString(root, "mac");                                            // legacy

            // A non-string device, for example an object, falls through to device_name and then to
            // .fields.name.
            string? device = root.TryGetProperty("device", out var devEl) && devEl.ValueKind is JsonValueKind.String
                ? devEl.GetString()
                : root.TryGetProperty("device_name", out var leg) ? leg.GetString()         // legacy
                : ReadFieldsString(root, "name");                                           // legacy

            // EventType does not pass through Blank, so an empty event string still yields an
            // event.
            return new DeviceEvent(eventType!, Blank(deviceId), Blank(mac), root, Blank(device));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    // Blank ⇒ absent: any whitespace-only wire field coerces to null so
    // consumers match the DeviceEvent invariant everywhere (a bare
    // GetString() could carry "  " past them).
    private static string? Blank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Reads a legacy string off the nested <c>fields</c> bag (the old
    /// .fields.name / .fields.mac contract), returning null when the bag
    /// or key is absent or non-string.
    /// </summary>
    private static string? ReadFieldsString(JsonElement root, string key)
    {
        if (root.TryGetProperty("fields", out var fields)
            && fields.ValueKind is JsonValueKind.Object
            && fields.TryGetProperty(key, out var v)
            && v.ValueKind is JsonValueKind.String)
        {
            return v.GetString();
        }
        return null;
    }

    /// <summary>
    /// Dial /ws/events and start a background receive loop that keeps
    /// the connection alive until the caller cancels the token / calls
    /// DisposeAsync.
    /// </summary>
    public async Task ConnectAsync(string apiToken, CancellationToken ct = default)
    {
        _apiToken = apiToken;
        // The link lets either the caller's token or DisposeAsync stop the receive loop and the
        // reconnect loop.
        _lifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var lifetimeToken = _lifetimeCts.Token;

        // A failure on this first dial propagates to the caller. Backoff only applies after an
        // established link drops.
        _socket = await _connect(apiToken, _wsBaseUri, lifetimeToken);

        // Background receive loop — lives for the lifetime of the
        // client. Auto-reconnect: when the socket drops (server restart,
        // transient network blip), the loop reconnects with exponential
        // backoff and signals Reconnected on recovery so the consumer
        // can re-fetch any state it cached during the disconnect window.
        _ = RunAsync(lifetimeToken);
    }

    /// <summary>
    /// Receive until the socket closes, then reconnect and repeat until the
    /// lifetime token is cancelled.
    /// </summary>
    private async Task RunAsync(CancellationToken lifetimeToken)
    {
        while (!lifetimeToken.IsCancellationRequested)
        {
            await ReceiveLoopAsync(lifetimeToken);
            // Checked before Disconnected so a deliberate shutdown is not reported as a drop.
            if (lifetimeToken.IsCancellationRequested) break;

            // The server closed / the link dropped. Reconnect before
            // raising Reconnected so a consumer's snapshot re-fetch runs
            // against the restored link.
            Disconnected?.Invoke(0);           // edge: drop confirmed
            var failedAttempts = await ReconnectWithBackoffAsync(lifetimeToken);
            if (failedAttempts is null) break;  // cancelled mid-backoff
            Reconnected?.Invoke(failedAttempts.Value);
        }
    }

    /// <summary>
    /// One connection's frame loop: receive + parse until the server
    /// closes the socket or the lifetime token is cancelled. Each frame
    /// is parsed on its own. Faults are cancellation-gated because a
    /// deliberate shutdown aborts the in-flight ReceiveAsync, which is
    /// not a fault.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // One 8 KiB buffer is reused for every receive. Each result is decoded from offset 0 for
        // result.Count bytes.
        var buffer = new byte[8192];
        // The loop also ends when the socket leaves Open without a Close frame, and RunAsync then
        // treats that as a drop.
        while (_socket is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
        {
            try
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A Close frame ends this connection only. Reconnecting is left to RunAsync.
                    return;
                }

                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                var evt = ParseEvent(text);
                if (evt is not null)
                {
                    EventReceived?.Invoke(evt);
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Receive fault (not a deliberate shutdown): leave and let
                // the outer loop reconnect.
                return;
            }
        }
    }

    /// <summary>
    /// Reconnect after a drop with bounded exponential backoff until the
    /// server accepts /ws/events again or the caller cancels. Returns
    /// the number of failed attempts before success, or null on
    /// cancellation.
    /// </summary>
    private async Task<int?> ReconnectWithBackoffAsync(CancellationToken ct)
    {
        // These reset on every call, so each new outage starts again at 1s. The waits run 1, 2, 4,
        // 8, 16, 30, 30… seconds.
        var delay = InitialBackoffDelay;
        var failedAttempts = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait comes before the first attempt, so even an immediate retry waits
                // InitialBackoffDelay.
                await _delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            // This catches a delay implementation that returns normally after cancellation instead
            // of throwing.
            if (ct.IsCancellationRequested) return null;

            try
            {
                // The old socket is disposed before the new dial. After a failed dial, _socket
                // still holds it, and the next attempt disposes it again.
                _socket?.Dispose();
                _socket = await _connect(_apiToken!, _wsBaseUri, ct);
                // Only failures are counted, so 0 means the first retry succeeded.
                return failedAttempts;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Non-cancellation connect faults (server restart,
                // transient network blip). Never log the token.
                failedAttempts++;
                // Tell consumers the link is still down.
                Disconnected?.Invoke(failedAttempts);
                delay = NextBackoffDelay(delay);
            }
        }
        // Reached only when cancellation lands between a failed attempt and the next delay.
        return null;
    }

    /// <summary>Double the backoff, capped at <see cref="MaxBackoffDelay"/>.</summary>
    internal static TimeSpan NextBackoffDelay(TimeSpan current)
    {
        // For example, 16s doubles to 32s, which is capped to 30s.
        var doubled = current * 2;
        return doubled > MaxBackoffDelay ? MaxBackoffDelay : doubled;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so RunAsync sees shutdown and does not treat the closing socket as a drop
        // to reconnect from.
        _lifetimeCts?.Cancel();
        if (_socket is { State: WebSocketState.Open })
        {
            // CancellationToken.None is passed because the lifetime token is already cancelled and
            // would abort the close handshake.
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
        }
        _socket?.Dispose();
    }
}

/*
 * Delivers DeviceEvent values through EventReceived once ConnectAsync runs with an API token;
 * disposal is async.
 */
namespace ZaltaTro.Core.Realtime;

public interface IEventsWebSocketClient : IAsyncDisposable
{
    event Action<DeviceEvent>? EventReceived;
    event Action<int>? Reconnected;
    event Action<int>? Disconnected;

    Task ConnectAsync(string apiToken, CancellationToken ct = default);
}

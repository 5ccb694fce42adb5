using System.Net.Http.Headers;
using System.Text.Json;

namespace ZaltaTro.Core.Inbox;

/// <summary>
/// Live inbox updates from the server-sent event stream <c>GET /api/inbox/stream</c>. The stream
/// is read through the shared HttpClient (its infinite timeout keeps the connection open) with the
/// API client's base URL and current bearer token, headers-first so events arrive as they are
/// written. An event whose data carries <c>unread_count</c> raises
/// <see cref="UnreadCountChanged"/> with that total; a <c>new_message</c> event raises
/// <see cref="NewMessageReceived"/>. A dropped or refused stream is reopened after a delay that
/// doubles up to a minute, and resets once a stream opens.
/// </summary>
public class InboxStreamClient : IInboxStreamClient
{
    public const string StreamPath = "/api/inbox/stream";

    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(1);

    private readonly HttpClient _httpClient;
    private readonly FenvoRixApiClient _api;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    public InboxStreamClient(HttpClient httpClient, FenvoRixApiClient api)
    {
        _httpClient = httpClient;
        _api = api;
    }

    public event Action<int>? UnreadCountChanged;
    public event Action? NewMessageReceived;

    /// <summary>Starting twice keeps the running stream.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => RunAsync(token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Not disposed: the running loop may still be reading the cancelled token.
            _cts?.Cancel();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        var delay = FirstRetryDelay;
        while (!token.IsCancellationRequested)
        {
            var opened = false;
            try
            {
                // Without a session there is nothing to stream yet; wait and look again.
                opened = !string.IsNullOrWhiteSpace(_api.BearerToken) && await ReadStreamAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            {
                // The stream dropped; reopen after the delay below.
            }

            delay = opened ? FirstRetryDelay : delay;
            try
            {
                await Task.Delay(delay, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRetryDelay.Ticks));
        }
    }

    /// <summary>Reads one stream to its end; false when the server refused it.</summary>
    private async Task<bool> ReadStreamAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_api.BaseUrl + StreamPath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _api.BearerToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);
        string? eventName = null;
        var data = new List<string>();
        while (!token.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(token);
            if (line is null)
            {
                break;
            }
            if (line.Length == 0)
            {
                // A blank line ends one event.
                Dispatch(eventName, string.Join("\n", data), token);
                eventName = null;
                data.Clear();
                continue;
            }
            if (line.StartsWith(':'))
            {
                continue; // comment / keep-alive
            }
            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? string.Empty : line[(colon + 1)..].TrimStart(' ');
            if (field == "event")
            {
                eventName = value;
            }
            else if (field == "data")
            {
                data.Add(value);
            }
        }
        return true;
    }

    private void Dispatch(string? eventName, string data, CancellationToken token)
    {
        if (token.IsCancellationRequested || (eventName is null && data.Length == 0))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(data))
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("unread_count", out var countEl)
                    && countEl.ValueKind == JsonValueKind.Number
                    && countEl.TryGetInt32(out var count))
                {
                    UnreadCountChanged?.Invoke(count);
                }
            }
            catch (JsonException)
            {
                // Data that is not JSON carries no count.
            }
        }

        if (string.Equals(eventName, "new_message", StringComparison.OrdinalIgnoreCase))
        {
            NewMessageReceived?.Invoke();
        }
    }
}

/*
 * Shows MQTT client connection state and recent authentication events in two grids. Both are
 * reloaded when the control loads and whenever the events client reports any device event.
 * RefreshBothAsync runs the clients load and then the auth-events load, each with a token from its
 * own TabLoadGuard, and keeps the busy bar visible across both. Client-load failures are written
 * to the last-updated text, auth-event failures are ignored, and Dispose detaches the event
 * handler.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.App.Tabs;

public partial class MqttDiagnosticsTab : UserControl, IDisposable
{
    private readonly IMqttDiagnosticsClient _client;
    private readonly LocaleCatalog _locale;
    private readonly IEventsWebSocketClient _eventsClient;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance that was subscribed.
    /// </summary>
    private readonly Action<DeviceEvent> _onEventReceived;
    private readonly TabLoadGuard _loadGuard = new();
    private readonly TabLoadGuard _authEventsLoadGuard = new();
    private bool _disposed;

    public MqttDiagnosticsTab(IMqttDiagnosticsClient client, IEventsWebSocketClient eventsClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        _eventsClient = eventsClient;

        // InvokeAsync queues the refresh onto the control's dispatcher, where the grids may be
        // updated; the event payload itself is not used.
        _onEventReceived = _ => Dispatcher.InvokeAsync(() => RefreshBothAsync());
        _eventsClient.EventReceived += _onEventReceived;

        Loaded += async (_, _) => await RefreshBothAsync();
    }

    public void Dispose()
    {
        // Repeated calls return here, so the handler is removed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _eventsClient.EventReceived -= _onEventReceived;
    }

    /// <summary>
    /// Sequential, not parallel: the auth-event load starts only after the clients load finishes,
    /// and the finally hides the busy bar even if either throws.
    /// </summary>
    private async Task RefreshBothAsync()
    {
        BusyBar.Visibility = Visibility.Visible;
        try
        {
            await RefreshAsync(_loadGuard.BeginLoad());
            await RefreshAuthEventsAsync(_authEventsLoadGuard.BeginLoad());
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            var clients = await _client.GetClientsAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Connected is a nullable bool mapped to three labels, with null meaning not tracked;
            // an empty or null ConnectedSince shows "-".
            ClientsGrid.ItemsSource = clients.Select(c => new ClientDisplayModel
            {
                DeviceName = c.DeviceName,
                ConnectedDisplay = c.Connected switch
                {
                    true => _locale.Get("mqttDiagnosticsTab.connectedYes"),
                    false => _locale.Get("mqttDiagnosticsTab.connectedNo"),
                    null => _locale.Get("mqttDiagnosticsTab.connectedNotTracked")
                },
                ConnectedSinceDisplay = !string.IsNullOrEmpty(c.ConnectedSince)
                    ? FormatTimestamp(c.ConnectedSince!)
                    : "-"
            }).ToList();
            LastUpdatedText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (MqttDiagnosticsException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            LastUpdatedText.Text = $"Error: {ex.Message} ({DateTime.Now:t})";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // On a network failure the grid keeps its previous ItemsSource, which is why the text
            // speaks of last known data.
            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    private async Task RefreshAuthEventsAsync(CancellationToken token)
    {
        try
        {
            // Requests auth events over the span given as "1h"; a result arriving after its token
            // was cancelled is dropped, and WouldAllow reuses the yes/no strings of the connected
            // column.
            var events = await _client.GetAuthEventsAsync("1h");
            if (token.IsCancellationRequested)
            {
                return;
            }

            AuthEventsGrid.ItemsSource = events.Select(e => new AuthEventDisplayModel
            {
                TimestampDisplay = FormatTimestamp(e.Timestamp),
                DeviceName = e.DeviceName,
                WouldAllowDisplay = e.WouldAllow
                    ? _locale.Get("mqttDiagnosticsTab.connectedYes")
                    : _locale.Get("mqttDiagnosticsTab.connectedNo"),
                Reason = e.Reason
            }).ToList();
        }
        catch (MqttDiagnosticsException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            // auth events are optional; silently ignore
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            // auth events are optional; silently ignore
        }
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture; ToLocalTime treats a value of unspecified kind
    /// as UTC, and "g" gives short date plus short time. Text that does not parse, such as "n/a",
    /// is returned unchanged.
    /// </summary>
    private string FormatTimestamp(string iso8601)
    {
        if (DateTime.TryParse(iso8601, out var dt))
        {
            return dt.ToLocalTime().ToString("g");
        }
        return iso8601;
    }

    /// <summary>
    /// Flat string rows for ClientsGrid, rebuilt on each refresh; the init-only properties default
    /// to empty strings.
    /// </summary>
    private class ClientDisplayModel
    {
        public string DeviceName { get; init; } = "";
        public string ConnectedDisplay { get; init; } = "";
        public string ConnectedSinceDisplay { get; init; } = "";
    }

    private class AuthEventDisplayModel
    {
        public string TimestampDisplay { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string WouldAllowDisplay { get; init; } = "";
        public string Reason { get; init; } = "";
    }
}

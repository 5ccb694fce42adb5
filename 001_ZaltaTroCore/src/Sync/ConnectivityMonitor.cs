using System.Net.NetworkInformation;
using System.Net.Http;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// Probes the server on a timer and on OS network changes, raising OnlineStatusChanged only when
/// the online/offline result changes.
/// </summary>
public sealed class ConnectivityMonitor : IConnectivityMonitor, IDisposable
{
    private readonly FenvoRixApiClient _api;
    private readonly Timer? _pollTimer;
    /// <summary>
    /// Starts null so the first probe always raises the event, whether it finds the server online
    /// or offline.
    /// </summary>
    private bool? _lastKnownStatus;

    public event EventHandler<bool>? OnlineStatusChanged;

    public ConnectivityMonitor(FenvoRixApiClient api)
        : this(api, DefaultPollInterval)
    {
    }

    /// <summary>
    /// <paramref name="pollInterval"/> set to <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> disables only
    /// the recurring timer -- the <see cref="NetworkChange.NetworkAvailabilityChanged"/> subscription stays wired, so
    /// an OS-level reconnect still re-probes immediately.
    /// </summary>
    public ConnectivityMonitor(FenvoRixApiClient api, TimeSpan pollInterval)
    {
        _api = api;

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        if (pollInterval != Timeout.InfiniteTimeSpan)
        {
            // The first probe runs after one interval, not at construction; with no await, timer
            // ticks can overlap.
            _pollTimer = new Timer(state => _ = PollAndRaiseAsync(), null, pollInterval, pollInterval);
        }
    }

    public async Task<bool> CheckOnlineAsync() => ConnectivityClassifier.IsUsable(await CheckStateAsync());

    public Task<ConnectivityState> CheckStateAsync() => CheckStateAsync(CancellationToken.None);

    /// <summary>
    /// A cancelled probe (<paramref name="cancellationToken"/>) is reported as <see cref="ConnectivityState.Cancelled"/>
    /// rather than being mapped to TimedOut/Unreachable -- a request abandoned because the app is shutting down is not
    /// evidence about whichever link it was on.
    /// </summary>
    public async Task<ConnectivityState> CheckStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ProbePath);
            // The token is not passed to SendAsync, so it only decides whether a caught
            // cancellation reads as Cancelled.
            using var response = await _api.SendAsync(request);
            return ConnectivityClassifier.FromStatusCode(response.StatusCode);
        }
        catch (Exception exception)
        {
            return ConnectivityClassifier.FromException(exception, cancellationToken);
        }
    }

    /// <summary>
    /// Fires on both losing and regaining the OS network, re-probing rather than trusting the OS
    /// flag.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => _ = PollAndRaiseAsync();

    private async Task PollAndRaiseAsync()
    {
        var isOnline = await CheckOnlineAsync();
        // Concurrent probes from the timer and network events can interleave here without
        // synchronization.
        if (_lastKnownStatus != isOnline)
        {
            _lastKnownStatus = isOnline;
            OnlineStatusChanged?.Invoke(this, isOnline);
        }
    }

    public void Dispose()
    {
        // Unsubscribing from the static event is required, or the static event keeps this instance
        // alive and probing.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _pollTimer?.Dispose();
    }

    /// <summary>
    /// Any authenticated endpoint works as a probe: its status tells both reachability and token
    /// validity.
    /// </summary>
    private const string ProbePath = "/api/tokens/usage";
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(45);
}

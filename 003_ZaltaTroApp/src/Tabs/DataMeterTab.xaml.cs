/*
 * Shows live network throughput in a WPF tab: system receive and transmit rates, a per-device grid
 * and, on load or button click, recent watchdog events. A dispatcher timer refreshes every two
 * seconds while the tab is loaded. Each trigger starts a new load through the guard and passes its
 * token to RefreshAsync, which checks it after every await so that a superseded fetch writes
 * nothing. A shared _refreshing flag makes timer ticks skip while a fetch is pending.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Throughput;

namespace ZaltaTro.App.Tabs;

public partial class DataMeterTab : UserControl
{
    /// <summary>
    /// Looks the key up in the catalog and falls back to the key itself when there is no catalog or
    /// no entry.
    /// </summary>
    private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IThroughputClient _throughputClient;
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    private readonly Core.Async.TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Written only by RefreshAsync and read only by the tick handler; loads and button clicks
    /// ignore it.
    /// </summary>
    private bool _refreshing;

    public DataMeterTab(IThroughputClient throughputClient)
    {
        InitializeComponent();
        _throughputClient = throughputClient;

        _refreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = RefreshInterval,
        };
        _refreshTimer.Tick += RefreshTimer_Tick;

        // The timer is started on Loaded and stopped on Unloaded, so it ticks only while the tab
        // is shown.
        Loaded += DataMeterTab_Loaded;
        Unloaded += DataMeterTab_Unloaded;
    }

    private async void DataMeterTab_Loaded(object sender, RoutedEventArgs e)
    {
        _refreshTimer.Start();
        // BeginLoad is called on every refresh, so a newer load or click requests
        // cancellation on the token of a fetch still in flight, and its late results are dropped.
        await RefreshAsync(includeWatchdogEvents: true, token: _loadGuard.BeginLoad());
    }

    private void DataMeterTab_Unloaded(object sender, RoutedEventArgs e)
    {
        _refreshTimer.Stop();
    }

    private async void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (_refreshing)
        {
            return;
        }

        // Periodic refreshes pass false, so the watchdog request runs only on load and on button
        // click.
        await RefreshAsync(includeWatchdogEvents: false, token: _loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(includeWatchdogEvents: true, token: _loadGuard.BeginLoad());
    }

    private async Task RefreshAsync(bool includeWatchdogEvents, CancellationToken token)
    {
        // Ticks skip while a refresh is pending, so a slow GetLiveAsync makes later ticks return
        // without queuing; a load or button click supersedes the pending refresh instead.
        _refreshing = true;
        try
        {
            var snapshotResult = await _throughputClient.GetLiveAsync();
            // A newer load has taken over, so this result must not touch the UI.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (!snapshotResult.Success || snapshotResult.Snapshot == null)
            {
                // The earlier rate, count and grid values stay on screen; only the status line
                // changes.
                StatusText.Text = $"Failed to load throughput: {snapshotResult.ErrorMessage}";
                return;
            }

            SystemRxText.Text = $"{snapshotResult.Snapshot.System.RxMbps:0.000} Mbps";
            SystemTxText.Text = $"{snapshotResult.Snapshot.System.TxMbps:0.000} Mbps";
            DeviceCountText.Text = snapshotResult.Snapshot.Devices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

            DevicesGrid.ItemsSource = snapshotResult.Snapshot.Devices
                .Select(device => new DeviceRow(
                    device.Name,
                    device.RxMbps,
                    device.TxMbps,
                    DateTimeOffset.FromUnixTimeSeconds((long)device.SampleAt).ToLocalTime().ToString("g")))
                .ToList();

            // This is set before the watchdog fetch, so a failed event request replaces it with
            // its own message.
            StatusText.Text = $"Updated {snapshotResult.Snapshot.Devices.Count} device(s) at {DateTime.Now:t}.";

            if (!includeWatchdogEvents)
            {
                return;
            }

            var eventsResult = await _throughputClient.GetWatchdogEventsAsync(perPage: 50);
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (!eventsResult.Success)
            {
                StatusText.Text = $"Loaded throughput, but failed to load watchdog events: {eventsResult.ErrorMessage}";
                return;
            }

            WatchdogGrid.ItemsSource = eventsResult.Events;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            // A network error from a superseded refresh stays silent, so it cannot overwrite the
            // newer load's status.
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = L("common.offlineError");
        }
        finally
        {
            // Reset even on early returns and exceptions, otherwise every later tick would be
            // skipped; a superseded refresh leaves the reset to the one that replaced it.
            if (!token.IsCancellationRequested)
            {
                _refreshing = false;
            }
        }
    }

    /// <summary>
    /// Row type for the device grid; the sample time is preformatted as text for display.
    /// </summary>
    private record DeviceRow(string Name, double RxMbps, double TxMbps, string SampleAtDisplay);
}

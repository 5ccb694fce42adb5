/*
 * Lets an operator pick devices from the cached fleet list, choose an action, and submit it as one
 * bulk job, then polls the returned job and shows recent operation history. Selecting rows in the
 * device grid replaces the shared `_selectedDevices` list, which the submit handler later reads. A
 * submit runs four checks in order before anything is sent: a non-empty selection, a chosen
 * action, the stale-cache gate, and a request the client can build. After that comes a typed
 * confirmation. Network work runs inside `RunBusyAsync`, which disables the three buttons until it
 * finishes. History refreshes are tied to tokens from `_loadGuard`.
 */
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Host-less tab for bulk device operations: COMPOSE a bulk action (pick devices
/// + an action), SUBMIT it, show the returned <c>job_id</c>, and refresh its
/// status until it settles. A <see cref="Controls.ConfirmationDialog"/> (with the
/// typed action name) gates every submit — bulk ops act on MANY devices at
/// once — and the confirm dialog explicitly names the exact target device(s)
/// (name/MAC/id) before the batch is sent.
/// </summary>
public partial class BulkOpsTab : UserControl
{
    private readonly IBulkOpsClient _bulkOpsClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly IDeviceCache _deviceCache;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Each `BeginLoad` hands out a token; `RefreshHistoryAsync` checks it after its await and
    /// discards results or errors once it is cancelled.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>
    /// Starts empty, so a submit before any selection stops at the count check; each grid selection
    /// change replaces the whole list.
    /// </summary>
    private List<FleetDevice> _selectedDevices = new();

    public BulkOpsTab(IBulkOpsClient bulkOpsClient, IDeviceListClient deviceListClient, LocaleCatalog locale, IDeviceCache deviceCache)
    {
        InitializeComponent();
        _bulkOpsClient = bulkOpsClient;
        _deviceListClient = deviceListClient;
        _deviceCache = deviceCache;
        _locale = locale;
        // Fires on every `Loaded` event, which WPF can raise more than once, each time with a
        // fresh guard token; it bypasses `RunBusyAsync`, so buttons stay enabled.
        Loaded += async (_, _) => await RefreshHistoryAsync(_loadGuard.BeginLoad());
    }

    private async void LoadDevicesButton_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync(async () =>
        {
            try
            {
                var devices = await _deviceCache.GetDevicesAsync();
                DevicesGrid.ItemsSource = devices;
                // `IsStale` picks the longer message, warning that the list is last-known data
                // from a failed backend refresh.
                StatusText.Text = _deviceCache.IsStale
                    ? $"Loaded {devices.Count} device(s) across all sites at {DateTime.Now:t}. (last-known data -- the last refresh from the backend failed; this list may be outdated)"
                    : $"Loaded {devices.Count} device(s) across all sites at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                // On a network failure the grid keeps its previous `ItemsSource`, so the wording
                // depends on whether that earlier list had any rows.
                StatusText.Text = DevicesGrid.ItemsSource is IReadOnlyCollection<FleetDevice> { Count: > 0 }
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : "Offline -- could not load device list.";
            }
        });

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Copies the selection into a new list, so later grid changes reach submit only through
        // this handler.
        _selectedDevices = DevicesGrid.SelectedItems.Cast<FleetDevice>().ToList();
        SelectionSummaryText.Text = $"{_selectedDevices.Count} device(s) selected.";
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevices.Count == 0)
        {
            StatusText.Text = "Select at least one device first.";
            return;
        }

        var action = (ActionComboBox.SelectedItem as ComboBoxItem)?.Content as string;
        if (action is null)
        {
            StatusText.Text = "Select an action.";
            return;
        }

        // A non-null reason blocks the submit and is shown as the status; the description names
        // the action and device count for that message.
        var staleBlockReason = DeviceCacheStaleGate.BlockReason(
            _deviceCache,
            $"submitting bulk action '{action}' to {_selectedDevices.Count} device(s)");
        if (staleBlockReason is not null)
        {
            StatusText.Text = staleBlockReason;
            return;
        }

        var deviceIds = _selectedDevices.Select(d => d.Id).ToList();
        BulkActionRequestPayload payload;
        try
        {
            // Request building can reject the action or ids by throwing `BulkOpsException`, which
            // is caught here before any dialog appears.
            payload = _bulkOpsClient.BuildRequest(action, deviceIds);
        }
        catch (BulkOpsException ex)
        {
            StatusText.Text = "Cannot build bulk action request: " + ex.Message;
            return;
        }

        // Confirm-target-list summary -- lists every device about to be
        // affected, not just a count.
        var targetSummary = new StringBuilder();
        foreach (var d in _selectedDevices)
        {
            // Each target line fills the localized format with name, MAC and id as arguments 0, 1
            // and 2.
            targetSummary.AppendLine(string.Format(_locale.Get("bulkOpsTab.targetLine"), d.Name, d.Mac, d.Id));
        }

        // The localized message receives the action, the comma-joined ids from the payload, the
        // selection count, and the per-device lines, in that order.
        var confirmMessage = string.Format(
            _locale.Get("bulkOpsTab.confirmMessage"),
            payload.Action,
            string.Join(", ", payload.DeviceIds),
            _selectedDevices.Count,
            targetSummary);

        // Typed-word gate: bulk ops act on many devices at once,
        // so the operator must type the exact action name to proceed.
        if (!Controls.ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("bulkOpsTab.confirmTitle"),
                confirmMessage,
                payload.Action))
        {
            // Declining or mistyping leaves the status untouched and sends nothing.
            return;
        }

        // Submit, polling and the follow-up history refresh all run under one busy state, so no
        // second submit can start mid-poll.
        await RunBusyAsync(async () =>
        {
            try
            {
                var jobId = await _bulkOpsClient.SubmitBulkActionAsync(payload);
                StatusText.Text = $"Bulk action '{payload.Action}' submitted at {DateTime.Now:t}, job_id={jobId}.";
                JobStatusText.Text = $"Job {jobId} submitted. Polling...";
                await PollJobStatusAsync(jobId);
                // `PollJobStatusAsync` catches its own errors, so the history refresh runs after
                // every poll outcome, including a timeout.
                await RefreshHistoryAsync(_loadGuard.BeginLoad());
            }
            catch (BulkOpsException ex)
            {
                StatusText.Text = "Failed to submit bulk action: " + ex.Message;
                JobStatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async Task PollJobStatusAsync(string jobId)
    {
        // Bounded poll (30 iterations, 2s apart = ~1 minute max) so a stuck
        // job doesn't spin forever -- the FE renders a "still running"
        // message on timeout; the operator can re-check later via History.
        const int maxIterations = 30;
        // With 30 iterations and a 2-second delay after each non-terminal answer, the wait is
        // about 60 seconds plus request time.
        for (var i = 0; i < maxIterations; i++)
        {
            try
            {
                var status = await _bulkOpsClient.GetJobStatusAsync(jobId);
                JobStatusText.Text = FormatJobStatus(status);

                // Only these three statuses end the loop; any other value keeps polling.
                if (status.Status is "completed" or "partial" or "failed")
                {
                    StatusText.Text = $"Job {jobId} finished ({status.Status}) at {DateTime.Now:t}.";
                    return;
                }
            }
            catch (BulkOpsException ex)
            {
                JobStatusText.Text = "Failed to poll job " + jobId + ": " + ex.Message;
                return;
            }
            catch (HttpRequestException)
            {
                JobStatusText.Text = "Offline while polling job status -- try Load Devices later and check status manually.";
                return;
            }

            // The delay comes only after a non-terminal status, so a finished job returns without
            // waiting.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        // `maxIterations * 2` gives 60, matching the 2-second delay per iteration.
        StatusText.Text = $"Job {jobId} still running after {maxIterations * 2}s -- stopped polling, check back later.";
    }

    private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync(() => RefreshHistoryAsync(_loadGuard.BeginLoad()));

    private async Task RefreshHistoryAsync(CancellationToken token)
    {
        try
        {
            var entries = await _bulkOpsClient.GetOperationHistoryAsync(10);
            // A cancelled token means the fetched entries are dropped without touching the grid.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Bound as-is; backend remains authoritative, nothing is
            // derived client-side.
            HistoryGrid.ItemsSource = entries;
        }
        catch (BulkOpsException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            // Covariance lets a collection of reference-type entries match
            // `IReadOnlyCollection<object>`; any rows already shown are kept and flagged as
            // last-known.
            JobStatusText.Text = HistoryGrid.ItemsSource is IReadOnlyCollection<object> { Count: > 0 }
                ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                : ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            JobStatusText.Text = HistoryGrid.ItemsSource is IReadOnlyCollection<object> { Count: > 0 }
                ? $"Offline -- showing last known data ({DateTime.Now:t})."
                : "Offline while loading operation history.";
        }
    }

    /// <summary>
    /// Fetches the selected job's status once, with no polling or busy state; entries without a job
    /// id are ignored.
    /// </summary>
    private async void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not BulkOperationHistoryEntry entry)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(entry.JobId))
        {
            return;
        }

        try
        {
            var status = await _bulkOpsClient.GetJobStatusAsync(entry.JobId);
            JobStatusText.Text = FormatJobStatus(status);
        }
        catch (BulkOpsException ex)
        {
            JobStatusText.Text = "Failed to poll job " + entry.JobId + ": " + ex.Message;
        }
        catch (HttpRequestException)
        {
            JobStatusText.Text = "Offline while loading job details.";
        }
    }

    private static string FormatJobStatus(BulkActionStatus status)
    {
        var lines = $"Job {status.JobId} -- action={status.Action}, status={status.Status}, " +
            $"progress={status.ProgressPct:F0}% ({status.Completed}/{status.Total} done, {status.Failed} failed)\n\n";
        // Each per-device line uses the device name, falling back to its IP when the name is null.
        var perDevice = string.Join("\n", status.Results.Select(r =>
            $"  device {r.DeviceId} ({r.DeviceName ?? r.Ip}): {r.Status} -- {r.Message}"));
        return lines + perDevice;
    }

    /// <summary>
    /// The `finally` block re-enables all three buttons even when the action throws, for example an
    /// exception the action itself does not catch.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadDevicesButton.IsEnabled = false;
        SubmitButton.IsEnabled = false;
        RefreshHistoryButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadDevicesButton.IsEnabled = true;
            SubmitButton.IsEnabled = true;
            RefreshHistoryButton.IsEnabled = true;
        }
    }
}

using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.App.Tabs;

// Firmware management tab: the global firmware summary cards (versions on
// disk / devices tracked / pending upgrades / completed jobs), the per-device
// firmware status table (a row button selects a device for a single-device
// upgrade; the multi-row selection drives a sequential batch upgrade -- see
// RunBatchUpgradeAsync below), the upgrade jobs list, and the catalog-sync
// flow (preview, run, run history, GC).
//
// Freshness gate on the single-device Upgrade command: a firmware push to a
// device that is not actually reachable queues a job that cannot complete,
// so the Upgrade button refuses when the device's freshness -- looked up from
// the inventory page RefreshDeviceStatusAsync already loaded -- is Stale, and
// asks for a deliberate extra acknowledgement when it is Unknown.

public partial class FirmwareTab : UserControl, IDisposable
{
    private readonly TabLoadGuard _loadGuard = new();
    private readonly IFirmwareClient _firmwareClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly IDeviceCache _deviceCache;
    private readonly IAssetInventoryClient _assetInventoryClient;
    private bool _previewRun;
    private int? _deviceNameForId;
    private readonly FirmwareBatchUpgrader _batchUpgrader;

    // Periodic firmware update check. _updateChecker does the actual catalog
    // check; _autoCheckTimer only decides WHEN it runs.
    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(6);
    private readonly FirmwareUpdateChecker _updateChecker;
    private readonly DispatcherTimer _autoCheckTimer;
    private bool _disposed;

    public FirmwareTab(
        IFirmwareClient firmwareClient,
        IDeviceListClient deviceListClient,
        IDeviceCache deviceCache,
        IAssetInventoryClient assetInventoryClient)
    {
        InitializeComponent();
        _firmwareClient = firmwareClient;
        _deviceListClient = deviceListClient;
        _deviceCache = deviceCache;
        _assetInventoryClient = assetInventoryClient;
        _batchUpgrader = new FirmwareBatchUpgrader(_firmwareClient);

        _updateChecker = new FirmwareUpdateChecker(_firmwareClient);
        _updateChecker.CheckCompleted += OnUpdateCheckCompleted;
        _autoCheckTimer = new DispatcherTimer { Interval = AutoCheckInterval };
        // The Tick handler is async void, so an exception escaping the check is not observed here.
        // The button stays disabled only until the check returns.
        _autoCheckTimer.Tick += async (_, _) => await RunAutoCheckOnceAsync();
        _autoCheckTimer.Start();

        Loaded += async (_, _) =>
        {
            // Each refresh below checks this token after every await and returns without touching
            // the UI once it is cancelled, so a superseded load never overwrites newer results.
            // The update check is outside the guard and runs even when the refreshes stop early.
            var token = _loadGuard.BeginLoad();
            await RefreshSummaryAndJobsAsync(token);
            await RefreshDeviceStatusAsync(token);
            // Run one update check right away instead of waiting for the
            // first AutoCheckInterval timer tick. The timer keeps running
            // afterwards as the ongoing background cadence.
            await RunAutoCheckOnceAsync();
        };
    }

    // Runs one catalog check *now*, disabling the banner's manual
    // "Check for updates now" button for the duration.
    private async Task RunAutoCheckOnceAsync()
    {
        AutoCheckNowButton.IsEnabled = false;
        try
        {
            await _updateChecker.CheckOnceAsync();
        }
        finally
        {
            AutoCheckNowButton.IsEnabled = true;
        }
    }

    private void OnUpdateCheckCompleted(object? sender, FirmwareUpdateCheckResult result)
    {
        // On failure, the last-checked text shows the error instead of a time, and the banner is
        // hidden below.
        AutoCheckLastCheckedText.Text = result.Success
            ? string.Format(L("firmwareTab.autoCheckLastChecked"), result.CheckedAt.ToLocalTime())
            : string.Format(L("firmwareTab.autoCheckError"), result.ErrorMessage);

        if (result.Success && result.HasUpdates)
        {
            // Non-blocking informational banner -- the operator stays free to
            // keep working on whatever they had open, and may simply ignore
            // or dismiss it.
            FirmwareUpdateBannerText.Text = string.Format(
                L("firmwareTab.autoCheckBanner"), result.NewCount, result.UpdatedCount);
            FirmwareUpdateBanner.Visibility = Visibility.Visible;
            return;
        }
        // Also hides the banner after a failed check, so a banner from an earlier success does not
        // linger.
        FirmwareUpdateBanner.Visibility = Visibility.Collapsed;
    }

    private async void AutoCheckNowButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAutoCheckOnceAsync();
    }

    private void AutoCheckDismissButton_Click(object sender, RoutedEventArgs e)
    {
        FirmwareUpdateBanner.Visibility = Visibility.Collapsed;
    }

    public void Dispose()
    {
        // Safe to call twice. The second call does nothing because the timer is already stopped
        // and the handler already detached.
        if (_disposed) return;
        _disposed = true;
        _autoCheckTimer.Stop();
        _updateChecker.CheckCompleted -= OnUpdateCheckCompleted;
    }

    private async Task RefreshSummaryAndJobsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            await RefreshSummaryAsync(token);
            // Stops the chain as soon as a newer load supersedes this one, so later requests are
            // not sent for a discarded load.
            if (token.IsCancellationRequested) return;
            await RefreshJobsAsync(token);
            if (token.IsCancellationRequested) return;
            await RefreshSyncRunsAsync(token);
        });
    }

    // Not gated on DeviceCacheStaleGate: this endpoint lists GLOBAL firmware
    // versions on disk and global job counts -- it does not depend on the
    // device cache at all.
    private async Task RefreshSummaryAsync(CancellationToken token)
    {
        try
        {
            var summary = await _firmwareClient.GetSummaryAsync();
            // The summary is dropped if a newer load started while this request was in flight.
            if (token.IsCancellationRequested) return;
            SummaryFirmwareVersionsText.Text = summary.FirmwareVersions.ToString();
            SummaryDevicesTrackedText.Text = summary.DevicesTracked.ToString();
            SummaryPendingUpgradesText.Text = summary.PendingUpgrades.ToString();
            SummaryCompletedJobsText.Text = summary.CompletedJobs.ToString();
            // The counts are still shown when Success is false, and the error message appears
            // alongside them.
            if (!summary.Success)
            {
                StatusText.Text = summary.ErrorMessage;
            }
        }
        catch (HttpRequestException)
        {
            // No "last known data" variant here, because the summary cards simply keep their
            // previous values.
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Offline -- could not load firmware summary.";
        }
    }

    private async void RefreshJobsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => RefreshJobsAsync(_loadGuard.BeginLoad()));
    }

    // Shows whatever is already on JobsGrid on failure rather than clearing it.
    private async Task RefreshJobsAsync(CancellationToken token)
    {
        try
        {
            var jobs = await _firmwareClient.GetUpgradeJobsAsync();
            if (token.IsCancellationRequested) return;
            JobsGrid.ItemsSource = jobs;
        }
        catch (FirmwareException ex)
        {
            if (token.IsCancellationRequested) return;
            // The cast works for a List of any reference type through interface covariance. A
            // non-empty grid keeps its old rows and the message says they are last known data. An
            // empty or never-loaded grid gets the plain failure text instead.
            StatusText.Text = (JobsGrid.ItemsSource as IReadOnlyCollection<object> is { Count: > 0 })
                ? $"Offline -- showing last known data ({System.DateTime.Now:t}) -- {ex.Message}"
                : "Failed to load upgrade jobs: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = (JobsGrid.ItemsSource as IReadOnlyCollection<object> is { Count: > 0 })
                ? $"Offline -- showing last known data ({System.DateTime.Now:t})."
                : "Offline -- could not load upgrade jobs.";
        }
    }

    private async void RefreshDeviceStatusButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => RefreshDeviceStatusAsync(_loadGuard.BeginLoad()));
    }

    // Loads the first asset-inventory page (100 rows) as the device firmware
    // status table.
    private async Task RefreshDeviceStatusAsync(CancellationToken token)
    {
        try
        {
            // Null filters and page 0 request the first unfiltered page. Devices past the first
            // 100 never appear, so they always get Unknown freshness in the upgrade gate.
            var page = await _assetInventoryClient.GetAssetsAsync(null, null, limit: 100, offset: 0);
            if (token.IsCancellationRequested) return;
            DeviceStatusGrid.ItemsSource = page.Assets;
        }
        catch (AssetInventoryException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to load device firmware status: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Offline -- could not load device firmware status.";
        }
    }

    private void SelectDeviceForUpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AssetInventoryItem item })
        {
            return;
        }
        DeviceIdBox.Text = item.Id.ToString();
        _deviceNameForId = item.Id;
        // This format is what ExtractDeviceName parses back. Keep the " (" right after the name.
        DeviceNameText.Text = $"{item.Name} ({item.Mac}), model {item.Model ?? "unknown"}";
        TargetVersionBox.Focus();
    }

    private async void RefreshSyncRunsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => RefreshSyncRunsAsync(_loadGuard.BeginLoad()));
    }

    // Shows whatever is already on SyncRunsGrid on failure rather than clearing it.
    private async Task RefreshSyncRunsAsync(CancellationToken token)
    {
        try
        {
            var runs = await _firmwareClient.GetSyncRunsAsync(10);
            if (token.IsCancellationRequested) return;
            SyncRunsGrid.ItemsSource = runs;
        }
        catch (FirmwareException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = (SyncRunsGrid.ItemsSource as IReadOnlyCollection<object> is { Count: > 0 })
                ? $"Offline -- showing last known data ({System.DateTime.Now:t}) -- {ex.Message}"
                : "Failed to load sync runs: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = (SyncRunsGrid.ItemsSource as IReadOnlyCollection<object> is { Count: > 0 })
                ? $"Offline -- showing last known data ({System.DateTime.Now:t})."
                : "Offline -- could not load sync runs.";
        }
    }

    private async void SyncRunsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SyncRunsGrid.SelectedItem is not FirmwareSyncRunSummary run)
        {
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                var detail = await _firmwareClient.GetSyncRunDetailAsync(run.Id);
                SyncRunDetailText.Text = FormatSyncRunDetail(detail);
            }
            catch (FirmwareException ex)
            {
                StatusText.Text = "Failed to load run detail: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = "Offline -- could not load run detail.";
            }
        });
    }

    private async void LookUpDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = L("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var devices = await _deviceCache.GetDevicesAsync();
                var device = devices.FirstOrDefault(d => d.Id == deviceId);
                // The format must match SelectDeviceForUpgradeButton_Click and the not-found text
                // must match ExtractDeviceName, since the Upgrade button reads this label back.
                DeviceNameText.Text = device is not null
                    ? $"{device.Name} ({device.Mac}), model {device.Model ?? "unknown"}"
                    : $"Device {deviceId} is not in the {devices.Count} devices this account can see.";
                _deviceNameForId = deviceId;
            }
            catch (HttpRequestException)
            {
                DeviceNameText.Text = "Offline -- could not load device list.";
            }
        });
    }

    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = L("common.enterNumericDeviceId");
            return;
        }
        var targetVersion = TargetVersionBox.Text.Trim();
        if (string.IsNullOrEmpty(targetVersion))
        {
            StatusText.Text = "Enter a target firmware version.";
            return;
        }

        // The label is both shown in the dialogs and used as the text the operator must type to
        // confirm. When no name can be read from DeviceNameText, or it describes another device id,
        // the operator types the numeric id instead.
        var deviceLabel = (_deviceNameForId == deviceId ? ExtractDeviceName(DeviceNameText.Text) : null) ?? deviceId.ToString();
        var cacheReason = DeviceCacheStaleGate.BlockReason(_deviceCache, $"pushing firmware to device {deviceId} ({deviceLabel})");
        if (cacheReason is not null)
        {
            StatusText.Text = cacheReason;
            return;
        }

        // Freshness gate. Reads last-seen from the inventory page this
        // tab's own RefreshDeviceStatusAsync already loaded -- no extra
        // network request.
        var foundInGrid = TryGetFreshness(deviceId, out var freshness, out var freshnessDetail);
        // A device missing from the loaded page is treated as Unknown, not Stale. The push then
        // stays possible behind the extra confirmation instead of being blocked outright.
        if (!foundInGrid)
        {
            freshness = AssetFreshness.Unknown;
            freshnessDetail = "it is not in the loaded inventory page, so its last-seen time was never read";
        }

        // Stale has no override path. Only a refreshed inventory page showing a recent last-seen
        // can unblock it.
        if (freshness == AssetFreshness.Stale)
        {
            // Not reachable now -- do not queue an upgrade that cannot
            // complete. No override: the operator must bring the device
            // back first.
            StatusText.Text = $"Blocked: device {deviceId} ({deviceLabel}) reports a firmware target, but {freshnessDetail}. " +
                              "Pushing firmware to a device that is not actually reachable queues a job that cannot complete. " +
                              "Confirm the device is really up, then retry.";
            return;
        }

        // Cancelling here returns before the typed confirmation, so an Unknown device needs two
        // separate acknowledgements.
        if (freshness == AssetFreshness.Unknown)
        {
            // Unknown is not assumed stale: the push stays possible, but
            // only after a deliberate extra acknowledgement.
            if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Device freshness is unknown",
                $"Cannot tell whether device {deviceId} ({deviceLabel}) is actually reachable: {freshnessDetail}.",
                "This is not the same as the device being fine. An inventory row can read \"online\" long after the device stopped answering, which is why this check reads last-seen instead of status. Continue only if you have confirmed the device is up by some other means.",
                confirmLabel: "Continue anyway",
                cancelLabel: "Cancel"))
            {
                return;
            }
        }

        if (!ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            "Confirm firmware upgrade",
            $"This will push firmware version \"{targetVersion}\" to device {deviceId} ({deviceLabel}) right now. " +
            "There is no preview/dry-run for this action -- a bad push can leave the device unreachable until it recovers or is manually re-flashed.",
            deviceLabel))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _firmwareClient.UpgradeAsync(deviceId, targetVersion);
                StatusText.Text = $"Firmware upgrade to {targetVersion} queued for device {deviceId} at {System.DateTime.Now:t}.";
            }
            catch (FirmwareException ex)
            {
                StatusText.Text = "Failed to queue firmware upgrade: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    // Looks up the device's freshness on the inventory page this tab's own
    // RefreshDeviceStatusAsync already loaded. Returns false if
    // DeviceStatusGrid has no loaded page yet, or the device is not on it
    // (e.g. it is the 101st device in a 100-per-page result).
    private bool TryGetFreshness(int deviceId, out AssetFreshness freshness, out string detail)
    {
        freshness = AssetFreshness.Unknown;
        detail = string.Empty;
        // Fails when no page has loaded yet (ItemsSource is null) or the grid holds another item
        // type. The caller then falls back to Unknown.
        if (DeviceStatusGrid.ItemsSource is not IEnumerable<AssetInventoryItem> assets)
        {
            return false;
        }
        var item = assets.FirstOrDefault(a => a.Id == deviceId);
        if (item is null)
        {
            return false;
        }
        var now = DateTime.UtcNow;
        // One "now" is shared by Evaluate and Describe, so the verdict and the text shown with it
        // cannot disagree across a clock tick.
        freshness = AssetFreshnessEvaluator.Evaluate(item.LastSeen, now);
        detail = AssetFreshnessEvaluator.Describe(item.LastSeen, now);
        return true;
    }

    // DeviceNameText holds either
    // "{Name} ({Mac}), model {Model}" (device found) or a not-found /
    // offline message. Returns the leading name token for the former and
    // null for the latter.
    private static string? ExtractDeviceName(string? deviceNameText)
    {
        // These markers must track the texts LookUpDeviceButton_Click writes: " is not in the "
        // matches its not-found message and "Offline" its failure message. If those texts change
        // without this test, the message itself becomes the label the operator is asked to type.
        if (string.IsNullOrWhiteSpace(deviceNameText) || deviceNameText.Contains("not found") || deviceNameText.Contains(" is not in the ") || deviceNameText.StartsWith("Offline"))
        {
            return null;
        }
        var parenIndex = deviceNameText.IndexOf(" (", StringComparison.Ordinal);
        // Example: "Pump 3 (aa:bb:cc), model X2" gives "Pump 3". If the text starts with " (", the
        // index is 0 and the whole text is returned rather than an empty name.
        return parenIndex > 0 ? deviceNameText[..parenIndex] : deviceNameText;
    }

    /// <summary>
    /// A missing catalog or key shows the key itself rather than failing.
    /// </summary>
    private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;

    // Recomputes the batch bar's live count + enabled state from whatever
    // the operator has selected in DeviceStatusGrid. The stale-cache gate is
    // checked when the batch is actually started.
    private void DeviceStatusGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var count = DeviceStatusGrid.SelectedItems.Count;
        BatchSelectedCountText.Text = count switch
        {
            0 => L("firmwareTab.batchNoneSelected"),
            1 => L("firmwareTab.batchOneSelected"),
            _ => string.Format(L("firmwareTab.batchNSelected"), count)
        };
        // Only the enabled state is set here. The selection is re-read and re-validated when the
        // button is clicked.
        BatchUpgradeButton.IsEnabled = count > 0;
    }

    private async void BatchUpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        // DeviceStatusGrid.ItemsSource is this tab's own asset-inventory
        // page (AssetInventoryItem, see RefreshDeviceStatusAsync above),
        // not the IDeviceCache-backed FleetDevice list.
        var selected = DeviceStatusGrid.SelectedItems.OfType<AssetInventoryItem>().ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Select at least one device in the table above first.";
            return;
        }

        var targetVersion = BatchTargetVersionBox.Text.Trim();
        if (string.IsNullOrEmpty(targetVersion))
        {
            StatusText.Text = "Enter a target firmware version.";
            return;
        }
        // Zero or negative values would make the limit meaningless, so 1 is the floor. With the
        // default of 3, the batch stops sending after three failures in a row.
        if (!int.TryParse(BatchMaxConsecutiveFailuresBox.Text, out var maxConsecutiveFailures)
            || maxConsecutiveFailures < 1)
        {
            StatusText.Text = "Max consecutive failures must be a whole number of 1 or more.";
            return;
        }

        var cacheReason = DeviceCacheStaleGate.BlockReason(_deviceCache, $"batch-upgrading {selected.Count} device(s)");
        if (cacheReason is not null)
        {
            StatusText.Text = cacheReason;
            return;
        }

        // Rows without a name are listed as "#id" in the dialog.
        var deviceNames = string.Join(", ", selected.Select(d => d.Name ?? $"#{d.Id}"));
        if (!ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            "Confirm batch firmware upgrade",
            $"This will push firmware version \"{targetVersion}\" to {selected.Count} device(s) right now, one at a time. " +
            $"There is no preview/dry-run for this action -- a bad push can leave a device unreachable until it recovers or is manually re-flashed. " +
            $"After {maxConsecutiveFailures} consecutive failures, the remaining devices in this batch are skipped and NOT sent.",
            $"UPGRADE {selected.Count}",
            deviceNames))
        {
            return;
        }

        await RunBatchUpgradeAsync(selected, targetVersion, maxConsecutiveFailures);
    }

    // Sequential, one device at a time. The mechanism lives in
    // FirmwareBatchUpgrader; this method only wires the selection into it
    // and renders the results.
    internal async Task RunBatchUpgradeAsync(IReadOnlyList<AssetInventoryItem> selected, string targetVersion, int maxConsecutiveFailures)
    {
        await RunBusyAsync(async () =>
        {
            // Every device in the batch gets the same target version.
            var targets = selected
                .Select(d => new FirmwareBatchTarget(d.Id, targetVersion))
                .ToList();

            System.Collections.Generic.IReadOnlyList<FirmwareBatchItemResult> results;
            try
            {
                results = await _batchUpgrader.UpgradeBatchAsync(targets, maxConsecutiveFailures);
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Batch upgrade cancelled.";
                return;
            }

            BatchResultsGrid.ItemsSource = results;
            // The three counts add up to the selection size only if the upgrader returns exactly
            // one result per target.
            var queuedCount = results.Count(r => r.Outcome == FirmwareBatchOutcome.Queued);
            var failedCount = results.Count(r => r.Outcome == FirmwareBatchOutcome.Failed);
            var skippedCount = results.Count(r => r.Outcome == FirmwareBatchOutcome.Skipped);
            StatusText.Text = $"Batch upgrade to {targetVersion}: {queuedCount} queued, {failedCount} failed, {skippedCount} skipped, at {System.DateTime.Now:t}.";
        });
    }

    private async void PreviewSyncButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // 0/"" = use the backend's configured defaults.
                var preview = await _firmwareClient.PreviewSyncAsync(0, string.Empty);
                PreviewSummaryText.Text = $"{preview.New.Count} new, {preview.Updated.Count} updated, {preview.RemoteTotal} remote total, {preview.LocalTotal} local total.";
                var all = preview.New.Concat(preview.Updated).ToList();
                PreviewGrid.ItemsSource = all;
                // Arms Run sync. The flag stays set until a sync completes, so one preview allows
                // retries after a failed sync.
                _previewRun = true;
                RunSyncButton.IsEnabled = true;
                StatusText.Text = $"Preview completed at {System.DateTime.Now:t}.";
            }
            catch (FirmwareException ex)
            {
                StatusText.Text = "Failed to preview sync: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void RunSyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_previewRun)
        {
            StatusText.Text = "Run a preview first.";
            return;
        }
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm firmware catalog sync",
            "Run the CDN firmware catalog sync now? This pulls and promotes the new/updated files shown in the preview above into the shared catalog (may take up to a few minutes)."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                StatusText.Text = $"Sync running (may take up to {FirmwareClient.RunSyncTimeout.TotalSeconds:F0}s)...";
                // Same 0 and empty arguments as the preview, so the run uses the backend defaults
                // the operator just previewed.
                await _firmwareClient.RunSyncAsync(0, string.Empty);
                StatusText.Text = $"Firmware catalog sync completed at {System.DateTime.Now:t}.";
                // A completed sync needs a fresh preview before the next one, because the
                // previewed file list is now out of date.
                _previewRun = false;
                RunSyncButton.IsEnabled = false;
                // A fresh token supersedes any load still in flight, so the runs list reflects
                // this sync.
                await RefreshSyncRunsAsync(_loadGuard.BeginLoad());
            }
            catch (FirmwareException ex)
            {
                StatusText.Text = "Sync failed: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void RunGcButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm firmware sync GC",
            "Delete expired firmware sync unzip folders now? This only runs the backend's 7-day GC for stale extracted artifacts."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _firmwareClient.RunGcAsync();
                StatusText.Text = $"Firmware sync GC completed at {System.DateTime.Now:t}: deleted {result.FilesDeleted} file(s), removed {result.DirsRemoved} director(y/ies).";
                await RefreshSyncRunsAsync(_loadGuard.BeginLoad());
            }
            catch (FirmwareException ex)
            {
                StatusText.Text = "GC failed: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private static string FormatSyncRunDetail(FirmwareSyncRunDetail detail)
    {
        var header = $"Run {detail.Run.Id} -- status={detail.Run.Status}, trigger={detail.Run.Trigger}, started={detail.Run.StartedAt}, " +
                     $"promoted={detail.Run.PromotedCount}, failed={detail.Run.FailedCount}";
        var lines = detail.Files.Select(file =>
        {
            // Match is shown only when both hashes are present. The comparison is an ordinal,
            // case-sensitive string compare, so the same hash written in a different letter case
            // reads as "no".
            var checksum = !string.IsNullOrEmpty(file.ArchiveSha256Local) && !string.IsNullOrEmpty(file.ArchiveSha256Remote)
                ? " | sha-match=" + (file.ArchiveSha256Local == file.ArchiveSha256Remote ? "yes" : "no")
                : string.Empty;
            // PromotedFirmwareId is nullable, so the promoted part appears only for files that
            // were promoted.
            var promoted = file.PromotedFirmwareId is { } promotedId ? $" | promoted=fw#{promotedId}" : string.Empty;
            var error = !string.IsNullOrWhiteSpace(file.ErrorDetail) ? " | error=" + file.ErrorDetail : string.Empty;
            return $"{file.RemoteFilename} | {file.Status}{promoted}{checksum}{error}";
        });
        return header + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    // Shows the busy bar and disables the action buttons while action runs.
    private async Task RunBusyAsync(Func<Task> action)
    {
        // BatchUpgradeButton and the row Upgrade... buttons are not disabled here. Their own
        // checks are the only guard while another action runs.
        BusyBar.Visibility = Visibility.Visible;
        LookUpDeviceButton.IsEnabled = false;
        UpgradeButton.IsEnabled = false;
        PreviewSyncButton.IsEnabled = false;
        RunSyncButton.IsEnabled = false;
        RefreshJobsButton.IsEnabled = false;
        RefreshSyncRunsButton.IsEnabled = false;
        RunGcButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LookUpDeviceButton.IsEnabled = true;
            UpgradeButton.IsEnabled = true;
            PreviewSyncButton.IsEnabled = true;
            // Run sync is re-enabled only while a preview is outstanding. Every other action
            // button comes back on unconditionally, even if the action failed.
            RunSyncButton.IsEnabled = _previewRun;
            RefreshJobsButton.IsEnabled = true;
            RefreshSyncRunsButton.IsEnabled = true;
            RunGcButton.IsEnabled = true;
        }
    }
}

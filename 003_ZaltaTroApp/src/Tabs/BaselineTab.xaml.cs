/*
 * Manages baselines for the site typed into SiteIdBox: capture a new snapshot, list the site's
 * baselines, delete the selected one or download its PDF, load one report's detail by id, and diff
 * two ids. The grid selection is held in _selectedBaseline. Both SelectionChanged and the end of
 * RunBusyAsync use it to decide whether delete and download are enabled. Listing runs on Loaded,
 * after a capture or delete, and on a Refresh click, each time with a fresh token from the shared
 * TabLoadGuard. A listing that returns after its token is cancelled leaves the grid untouched.
 * Client errors become StatusText messages, and an HttpRequestException shows the localized
 * offline text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Config;
using Microsoft.Win32;
using System.Net.Http;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// The Baseline tab. Captures a point-in-time
/// network-state snapshot for a site, lists past snapshots, loads a snapshot's full
/// detail, and diffs two snapshots. Driven by <see cref="IBaselineClient"/>; all
/// network/IO work is wrapped in a busy flag so the UI never freezes.
/// </summary>
public partial class BaselineTab : UserControl
{
    private readonly IBaselineClient _baselineClient;
    /// <summary>
    /// Held apart from the grid so delete and download act on the row chosen at click time; null
    /// means nothing is selected and both buttons stay disabled.
    /// </summary>
    private BaselineListItem? _selectedBaseline;

    /// <summary>
    /// Returns the localized text for a key, or the key itself when there is no catalog or entry.
    /// </summary>
    private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;
    private readonly TabLoadGuard _loadGuard = new();

    public BaselineTab(IBaselineClient baselineClient, ICredentialStore credentialStore)
    {
        InitializeComponent();
        _baselineClient = baselineClient;

        // Default the site id to the credential's site id, if present.
        var siteId = credentialStore.LoadSiteId();
        if (siteId is not null)
        {
            SiteIdBox.Text = siteId.Value.ToString();
        }

        // The first load runs outside RunBusyAsync; without a numeric site id it only shows the
        // prompt to enter one.
        Loaded += async (_, _) => await RefreshListAsync(_loadGuard.BeginLoad());
    }

    private async void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Enter a numeric site id.";
            return;
        }

        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm baseline capture",
            $"Capture a new config baseline for site {siteId} now? This performs a live MQTT/WiFi/PoE/WAN check against every device at the site and may take up to {BaselineClient.CaptureTimeout.TotalSeconds:F0}s."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                StatusText.Text = $"Capturing baseline (may take up to {BaselineClient.CaptureTimeout.TotalSeconds:F0}s)...";
                var snapshotId = await _baselineClient.CaptureAsync(siteId);
                StatusText.Text = $"Baseline {snapshotId} captured for site {siteId} at {DateTime.Now:t}.";
                // Putting the new snapshot id in the report box lets Load report open the fresh
                // capture without retyping it.
                ReportBaselineIdBox.Text = snapshotId.ToString();
                // The reload runs inside the busy scope, so the buttons stay disabled until the
                // list call finishes.
                await RefreshListAsync(_loadGuard.BeginLoad());
            }
            catch (BaselineException ex)
            {
                StatusText.Text = "Failed to capture baseline: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void RefreshListButton_Click(object sender, RoutedEventArgs e) =>
        await RunBusyAsync(() => RefreshListAsync(_loadGuard.BeginLoad()));

    /// <summary>
    /// Unlike the reports tab, a site id is required here; a blank or non-numeric box only sets the
    /// hint and leaves the grid as it was.
    /// </summary>
    private async Task RefreshListAsync(System.Threading.CancellationToken token)
    {
        if (!int.TryParse(SiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Enter a site id above, then click \"Refresh list\" to load this site's baselines.";
            return;
        }

        try
        {
            StatusText.Text = $"Loading baselines for site {siteId}…";
            var baselines = await _baselineClient.ListAsync(siteId, 100);
            // If the token was cancelled during the call, the result and any error are dropped so
            // the grid and status are not overwritten.
            if (token.IsCancellationRequested) return;
            BaselineListGrid.ItemsSource = baselines;
            StatusText.Text = $"Loaded {baselines.Count} baseline(s) for site {siteId} at {DateTime.Now:t}.";
        }
        catch (BaselineException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to list baselines: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = L("common.offlineError");
        }
    }

    /// <summary>
    /// Runs on every selection change; a cleared selection, or a row that is not a
    /// BaselineListItem, yields null and disables delete and download.
    /// </summary>
    private void BaselineListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedBaseline = BaselineListGrid.SelectedItem as BaselineListItem;
        DeleteBaselineButton.IsEnabled = _selectedBaseline is not null;
        DownloadPdfButton.IsEnabled = _selectedBaseline is not null;
    }

    private async void DeleteBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing selection and a non-numeric site id both produce the same select message.
        if (_selectedBaseline is null || !int.TryParse(SiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Select a baseline to delete.";
            return;
        }

        // Copying the selection before the dialog keeps the confirmed id, the deleted id and the
        // messages on the same baseline even if the selection changes while waiting.
        var baseline = _selectedBaseline;
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm baseline delete",
            $"Delete baseline {baseline.Id} ({baseline.Name ?? "unnamed"}, captured {baseline.CreatedAt ?? "unknown"}) for site {siteId}? This permanently removes the snapshot and its device history -- it cannot be recovered."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _baselineClient.DeleteAsync(siteId, baseline.Id);
                StatusText.Text = $"Baseline {baseline.Id} deleted at {DateTime.Now:t}.";
                // Clearing the selection before the reload makes RunBusyAsync leave delete and
                // download disabled when it finishes.
                _selectedBaseline = null;
                await RefreshListAsync(_loadGuard.BeginLoad());
            }
            catch (BaselineException ex)
            {
                StatusText.Text = $"Failed to delete baseline {baseline.Id}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void DownloadPdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBaseline is null || !int.TryParse(SiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Select a baseline to download.";
            return;
        }

        var baseline = _selectedBaseline;
        // The PDF is fetched before the save dialog opens, so a failed download is reported
        // without asking for a path, and cancelling the dialog just discards the bytes.
        await RunBusyAsync(async () =>
        {
            byte[] pdfBytes;
            try
            {
                pdfBytes = await _baselineClient.DownloadReportPdfAsync(siteId, baseline.Id);
            }
            catch (BaselineException ex)
            {
                StatusText.Text = $"Failed to download baseline {baseline.Id} PDF report: {ex.Message}";
                return;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
                return;
            }

            // The suggested name carries the baseline id; for example, id 42 gives
            // fenvorix_baseline_42.pdf.
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                FileName = $"fenvorix_baseline_{baseline.Id}.pdf",
            };
            // ShowDialog returns a nullable bool and only true means a path was chosen, so both
            // cancel and close return without writing.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Write failures such as a locked file (IOException) or a folder without write
            // permission (UnauthorizedAccessException) become status messages instead of escaping
            // the handler.
            try
            {
                await System.IO.File.WriteAllBytesAsync(dialog.FileName, pdfBytes);
                StatusText.Text = $"Baseline {baseline.Id} PDF report saved to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (System.IO.IOException ex)
            {
                StatusText.Text = "Failed to save file: " + ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                StatusText.Text = "Failed to save file: " + ex.Message;
            }
        });
    }

    private async void LoadReportButton_Click(object sender, RoutedEventArgs e)
    {
        // The site id is checked before the baseline id, so when both are invalid only the site
        // message shows.
        if (!int.TryParse(SiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Enter a numeric site id.";
            return;
        }

        if (!int.TryParse(ReportBaselineIdBox.Text, out var baselineId))
        {
            StatusText.Text = "Enter a numeric baseline id.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var report = await _baselineClient.GetReportAsync(siteId, baselineId);
                // Missing name, capturer, time or health fall back to text; an unnamed report is
                // titled by its snapshot id, for example "Baseline 42".
                ReportSummaryText.Text =
                    $"{report.BaselineName ?? $"Baseline {report.SnapshotId}"}\n" +
                    $"Captured by: {report.CapturedBy ?? "unknown"}\n" +
                    $"Captured at: {report.CapturedAt ?? "unknown"}\n" +
                    $"Devices: {report.TotalDevices} total, {report.Online} online, {report.Offline} offline\n" +
                    $"Total PoE: {report.TotalPoeWatts} W\n" +
                    $"VLANs: {report.VlanCount}\n" +
                    $"Health: {report.HealthStatus ?? "unknown"}";
                ReportDevicesGrid.ItemsSource = report.Devices;
                StatusText.Text = $"Loaded baseline report {baselineId} at {DateTime.Now:t}.";
            }
            catch (BaselineException ex)
            {
                StatusText.Text = "Failed to load baseline report: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void CompareButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CompareFromIdBox.Text, out var fromId)
            || !int.TryParse(CompareToIdBox.Text, out var toId))
        {
            StatusText.Text = "Enter numeric From/To baseline ids.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Comparing uses only the two ids and ignores the site id box, unlike loading or
                // listing.
                var diff = await _baselineClient.CompareAsync(fromId, toId);
                CompareSummaryText.Text =
                    $"{diff.AddedDevices.Count} added, {diff.RemovedDevices.Count} removed, PoE delta {diff.PoeDeltaW} W.";
                AddedDevicesGrid.ItemsSource = diff.AddedDevices;
                RemovedDevicesGrid.ItemsSource = diff.RemovedDevices;
                StatusText.Text = $"Compared baseline {fromId} -> {toId} at {DateTime.Now:t}.";
            }
            catch (BaselineException ex)
            {
                StatusText.Text = "Failed to compare baselines: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Disables all six action buttons while work runs; the finally block restores them even when
    /// the action throws, and re-enables delete and download only while a baseline is still
    /// selected.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        CaptureButton.IsEnabled = false;
        RefreshListButton.IsEnabled = false;
        DeleteBaselineButton.IsEnabled = false;
        DownloadPdfButton.IsEnabled = false;
        LoadReportButton.IsEnabled = false;
        CompareButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            CaptureButton.IsEnabled = true;
            RefreshListButton.IsEnabled = true;
            DeleteBaselineButton.IsEnabled = _selectedBaseline is not null;
            DownloadPdfButton.IsEnabled = _selectedBaseline is not null;
            LoadReportButton.IsEnabled = true;
            CompareButton.IsEnabled = true;
        }
    }
}

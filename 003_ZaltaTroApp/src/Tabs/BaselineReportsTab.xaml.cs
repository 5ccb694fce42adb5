/*
 * Shows baseline reports with summary cards, captures a new snapshot for a site and compares two
 * snapshot ids, all through an IBaselineClient. Reports load on Loaded and on the Refresh button,
 * each time with a fresh token from the shared TabLoadGuard. A result is dropped if that token is
 * already cancelled when the call returns. Button work goes through RunBusyAsync, which shows the
 * busy bar and disables the three action buttons until the work ends. Client errors appear only in
 * StatusText: a BaselineException shows its message and an HttpRequestException shows the
 * localized offline text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Config;

using System.Net.Http;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// The "Baseline reports" tab: an
/// intentionally smaller surface than <see cref="BaselineTab"/>, focused on the
/// demo/exec-readiness story — capture a point-in-time network-state snapshot,
/// list past reports with summary cards (total reports, total devices, average
/// health), and view a diff between two snapshot ids.
/// </summary>
public partial class BaselineReportsTab : UserControl
{
    private readonly IBaselineClient _baselineClient;

    /// <summary>
    /// Returns the localized text for a key, or the key itself when there is no catalog or Get
    /// returns null.
    /// </summary>
    private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;
    private readonly TabLoadGuard _loadGuard = new();

    public BaselineReportsTab(IBaselineClient baselineClient, ICredentialStore credentialStore)
    {
        InitializeComponent();
        _baselineClient = baselineClient;

        // Default the capture site id to the credential's site id, if present.
        var siteId = credentialStore.LoadSiteId();
        // The stored site id fills only the capture box, not the site filter that RefreshAsync
        // reads.
        if (siteId is not null)
        {
            CaptureSiteIdBox.Text = siteId.Value.ToString();
        }

        // The first load runs outside RunBusyAsync, so the busy bar stays hidden and the buttons
        // stay enabled while it runs.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RunBusyAsync(() => RefreshAsync(_loadGuard.BeginLoad()));

    /// <summary>
    /// Reads the optional site filter, lists reports for it, then fills the grid and the summary
    /// cards; a bad filter returns early and leaves the grid as it was.
    /// </summary>
    private async Task RefreshAsync(System.Threading.CancellationToken token)
    {
        if (!TryGetOptionalSiteId(out var siteId))
        {
            return;
        }

        try
        {
            var reports = await _baselineClient.ListReportsAsync(siteId);
            // If the token was cancelled while the list call was pending, the result is discarded
            // rather than overwriting the grid; the catch blocks apply the same check to errors.
            if (token.IsCancellationRequested) return;
            SnapshotsGrid.ItemsSource = reports;
            UpdateSummaryCards(reports);
            StatusText.Text = $"Loaded {reports.Count} baseline report(s) at {DateTime.Now:t}.";
        }
        catch (BaselineException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to load baseline reports: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = L("common.offlineError");
        }
    }

    private async void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CaptureSiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Enter a numeric capture site id.";
            return;
        }

        // Capture runs a live check against every device at the site, so it needs explicit
        // confirmation; declining returns before the busy bar appears.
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
                // The reload uses the current site filter, not the captured site id, and runs
                // inside the same busy scope, so the buttons stay disabled until it finishes.
                await RefreshAsync(_loadGuard.BeginLoad());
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

    private async void CompareButton_Click(object sender, RoutedEventArgs e)
    {
        // Both ids must parse; the || stops at the first failure, and either failure returns
        // before any client call.
        if (!int.TryParse(FromSnapshotIdBox.Text, out var fromId)
            || !int.TryParse(ToSnapshotIdBox.Text, out var toId))
        {
            StatusText.Text = "Enter numeric From and To snapshot ids.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var diff = await _baselineClient.CompareAsync(fromId, toId);
                // The summary always ends with the note about config changes, since only added and
                // removed devices and the PoE delta are shown.
                CompareSummaryText.Text =
                    $"{diff.AddedDevices.Count} added, {diff.RemovedDevices.Count} removed, PoE delta {diff.PoeDeltaW} W. No config changes tracked yet.";
                AddedDevicesGrid.ItemsSource = diff.AddedDevices;
                RemovedDevicesGrid.ItemsSource = diff.RemovedDevices;
                StatusText.Text = $"Compared snapshots {fromId} -> {toId} at {DateTime.Now:t}.";
            }
            catch (BaselineException ex)
            {
                StatusText.Text = "Failed to compare snapshots: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Derives the summary card values from the loaded reports.
    /// </summary>
    private void UpdateSummaryCards(IReadOnlyList<BaselineReportSummary> reports)
    {
        // The builder computes the figures; this method only formats them with the invariant
        // culture so the cards read the same on every locale.
        var stats = BaselineReportsSummaryBuilder.Build(reports);

        SummaryTotalReportsText.Text = stats.TotalReports.ToString(CultureInfo.InvariantCulture);
        SummaryTotalDevicesText.Text = stats.TotalDevices.ToString(CultureInfo.InvariantCulture);
        // P0 multiplies by 100 and rounds to a whole percent, so 0.873 shows as 87 %; a null
        // average shows "--".
        SummaryAvgHealthText.Text = stats.AvgHealth is { } health
            ? health.ToString("P0", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// Returns true with null for a blank filter, true with the parsed value for a number, and
    /// false with a status message for text such as "12a"; callers stop on false.
    /// </summary>
    private bool TryGetOptionalSiteId(out int? siteId)
    {
        if (string.IsNullOrWhiteSpace(SiteFilterBox.Text))
        {
            siteId = null;
            return true;
        }

        if (int.TryParse(SiteFilterBox.Text, out var parsed))
        {
            siteId = parsed;
            return true;
        }

        StatusText.Text = "Enter a numeric site filter or leave it blank for all accessible sites.";
        siteId = null;
        return false;
    }

    /// <summary>
    /// The finally block re-enables all three buttons even when the action throws, so a failed call
    /// cannot leave the tab locked.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        CaptureButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        CompareButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            CaptureButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            CompareButton.IsEnabled = true;
        }
    }
}

/*
 * Lists report definitions, shows the run history of the selected report, and lets the user
 * create, quick-subscribe, run and delete reports or save a run's PDF; a second Statistics sub-tab
 * builds alert statistics from the alert inbox and exports them as CSV. Report actions go through
 * RunBusyAsync, which shows BusyBar and disables the report buttons while one action runs. The
 * stats path manages its own buttons instead. Grid selections feed _selectedReport and
 * _selectedRun, which the run, delete and download handlers read. A stats load fills
 * _lastStatsReport, which the CSV export reads.
 */
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Billing;
using ZaltaTro.Core.Localization;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.App.Tabs;

public partial class ReportsTab : UserControl
{
    private readonly IReportsClient _client;
    private readonly IProfileClient _profileClient;
    /// <summary>
    /// Optional. When it is null, the Statistics sub-tab shows the statsNoClient message and never
    /// loads.
    /// </summary>
    private readonly IAlertInboxClient? _alertInboxClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Set from ReportsGrid selection. When it is null, Run Now and Delete stop with a prompt
    /// instead of calling the client.
    /// </summary>
    private ReportDefinition? _selectedReport;
    /// <summary>
    /// Set from RunsGrid selection and cleared whenever the report selection changes or a report is
    /// deleted. When it is null, Download stops with a prompt.
    /// </summary>
    private ReportRun? _selectedRun;
    /// <summary>
    /// Each report-list load takes a fresh token from BeginLoad. RefreshAsync leaves the UI
    /// untouched when that token has been cancelled by the time the request returns.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// A separate guard, so stats loads and report-list loads never share a token.
    /// </summary>
    private readonly TabLoadGuard _statsLoadGuard = new();
    /// <summary>
    /// The last successfully built statistics. Failed reloads don't clear it, so CSV export keeps
    /// working from the previous data.
    /// </summary>
    private AlertStatsReport? _lastStatsReport;
    /// <summary>
    /// Makes the automatic stats load happen on the first activation of the Statistics sub-tab
    /// only.
    /// </summary>
    private bool _statsLoadedOnce;

    public ReportsTab(
        IReportsClient client,
        IProfileClient profileClient,
        LocaleCatalog locale,
        IAlertInboxClient? alertInboxClient = null)
    {
        InitializeComponent();
        _client = client;
        _profileClient = profileClient;
        _locale = locale;
        _alertInboxClient = alertInboxClient;
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // visual tree. Each time it does, the report list is reloaded.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void ReportsSectionsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selections in the nested grids and combo
        // box also arrive here. Only changes raised by the section tab control itself are handled.
        if (e.Source != ReportsSectionsTabControl)
        {
            return;
        }

        // Reacts only when the Statistics item is the newly selected one. Leaving it or selecting
        // another section does nothing.
        if (e.AddedItems.Count == 0 || !ReferenceEquals(e.AddedItems[0], StatsTabItem))
        {
            return;
        }

        // First activation kicks off the alert-stats load. Subsequent
        // activations require an explicit Refresh click.
        if (_statsLoadedOnce)
        {
            return;
        }

        // The flag is set before awaiting, so re-activating the sub-tab mid-load starts no second
        // load. It stays set even if the load fails, after which only the Refresh button retries.
        _statsLoadedOnce = true;
        await RefreshStatsAsync(_statsLoadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// Only ReportsException and HttpRequestException are handled here. Any other exception escapes
    /// RunBusyAsync after its finally has re-enabled the buttons.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var reports = await _client.GetReportsAsync();
                // A token cancelled while the request was in flight means the result is dropped
                // without touching the grid or status.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                ReportsGrid.ItemsSource = reports;
                StatusText.Text = $"Last updated: {DateTime.Now:t}";
            }
            catch (ReportsException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Failed to load reports: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // The grid's ItemsSource is not replaced on a network failure, so whatever list it
                // already showed stays visible; that is the data this message refers to.
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            }
        });
    }

    private async void ReportsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The as-cast yields null both for no selection and for an item that isn't a
        // ReportDefinition.
        _selectedReport = ReportsGrid.SelectedItem as ReportDefinition;
        // Clears the previous report's history and selected run first. Otherwise stale runs could
        // stay visible, or stay downloadable, while the new history loads or after it fails.
        RunsGrid.ItemsSource = null;
        _selectedRun = null;
        if (_selectedReport is null)
        {
            return;
        }

        // Copied so the error message names the report as it was at selection time.
        int reportId = _selectedReport.Id;

        await RunBusyAsync(async () =>
        {
            try
            {
                var runs = await _client.GetRunHistoryAsync(_selectedReport.Id);
                RunsGrid.ItemsSource = runs;
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to load run history for report {reportId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void RunsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => _selectedRun = RunsGrid.SelectedItem as ReportRun;

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a report name.";
            return;
        }

        // A blank filter becomes "{}". The text is not checked for valid JSON here.
        string filterJson = string.IsNullOrWhiteSpace(NewFilterJsonBox.Text) ? "{}" : NewFilterJsonBox.Text.Trim();
        // Falls back to "pdf" when nothing is selected or the selected item's Content isn't a
        // string.
        string outputFormat = (OutputFormatCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "pdf";
        string cronExpr = CronExprBox.Text.Trim();

        // A blank cron expression becomes a null CronExpr. The preset and recipients are always
        // null on this path, and new reports start active.
        var create = new ReportCreate(
            Name: name,
            FilterJson: filterJson,
            FilterPresetId: null,
            OutputFormat: outputFormat,
            CronExpr: string.IsNullOrEmpty(cronExpr) ? null : cronExpr,
            Recipients: null,
            IsActive: true);

        await RunBusyAsync(async () =>
        {
            try
            {
                int newId = await _client.CreateReportAsync(create);
                StatusText.Text = $"Report {newId} \"{name}\" created at {DateTime.Now:t}.";
                // The inputs are reset only after a successful create, so a failed attempt keeps
                // what the user typed. The filter box returns to "{}" rather than to empty.
                NewNameBox.Text = string.Empty;
                NewFilterJsonBox.Text = "{}";
                CronExprBox.Text = string.Empty;
                // This nests a second RunBusyAsync, whose finally re-enables the buttons. Because
                // the refresh is the last step, the outer finally follows immediately.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to create report: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void QuickSubscribeButton_Click(object sender, RoutedEventArgs e)
    {
        string cronExpr = QuickSubscribeCronExprBox.Text.Trim();
        // Unlike manual creation, a schedule is mandatory here.
        if (string.IsNullOrEmpty(cronExpr))
        {
            StatusText.Text = _locale.Get("reportsTab.quickSubscribeCronRequired");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The profile is fetched on every click, and a blank email stops the subscription
                // before anything is created.
                var profile = await _profileClient.GetProfileAsync();
                if (string.IsNullOrWhiteSpace(profile.Email))
                {
                    StatusText.Text = _locale.Get("reportsTab.quickSubscribeEmailRequired");
                    return;
                }

                // The recipient list is sent as a JSON array string holding just the profile's
                // email.
                var recipients = System.Text.Json.JsonSerializer.Serialize(new[] { profile.Email });
                // Uses a fixed filter that groups devices by status, a fixed PDF format and a
                // localized name. Only the schedule comes from the user.
                int newId = await _client.CreateReportAsync(new ReportCreate(
                    Name: _locale.Get("reportsTab.quickSubscribeReportName"),
                    FilterJson: "{\"source\":\"devices\",\"group_by\":\"status\"}",
                    FilterPresetId: null,
                    OutputFormat: "pdf",
                    CronExpr: cronExpr,
                    Recipients: recipients,
                    IsActive: true));

                StatusText.Text = string.Format(_locale.Get("reportsTab.quickSubscribeCreated"), newId, profile.Email);
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (ProfileException ex)
            {
                StatusText.Text = string.Format(_locale.Get("reportsTab.quickSubscribeProfileFailed"), ex.Message);
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to create report: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void RunNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null)
        {
            StatusText.Text = "Select a report to run.";
            return;
        }

        // Copied before awaiting, so the run request, the status text and the history reload all
        // use the same report even if the selection changes meanwhile.
        int reportId = _selectedReport.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.RunNowAsync(reportId);
                StatusText.Text = $"Report {reportId} run started at {DateTime.Now:t}.";

                // Reloads the history right after the start request, so the grid shows the
                // server's list as it stands after starting the run.
                var runs = await _client.GetRunHistoryAsync(reportId);
                RunsGrid.ItemsSource = runs;
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to run report {reportId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null)
        {
            StatusText.Text = "Select a report to delete.";
            return;
        }

        // The dialog names the report by name and id. Declining leaves everything unchanged.
        if (!ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("reportsTab.confirmDeleteTitle"),
            string.Format(_locale.Get("reportsTab.confirmDeleteMessage"), _selectedReport.Name, _selectedReport.Id)))
        {
            return;
        }

        int deletedId = _selectedReport.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.DeleteReportAsync(deletedId);
                StatusText.Text = $"Report {deletedId} deleted at {DateTime.Now:t}.";
                // The selection is cleared only after the server confirms the delete.
                _selectedReport = null;
                _selectedRun = null;
                RunsGrid.ItemsSource = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to delete report {deletedId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DownloadPdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRun is null)
        {
            StatusText.Text = "Select a run to download.";
            return;
        }

        int runId = _selectedRun.Id;
        await RunBusyAsync(async () =>
        {
            // Assigned only inside the try. Every catch returns, which keeps it definitely
            // assigned for the save step below.
            byte[] pdfBytes;
            try
            {
                pdfBytes = await _client.DownloadPdfAsync(runId);
            }
            catch (ReportsException ex) when (ex.StatusCode == 404)
            {
                StatusText.Text = "PDF download isn't available yet -- this backend route hasn't shipped.";
                return;
            }
            catch (ReportsException ex)
            {
                StatusText.Text = $"Failed to download run {runId}: {ex.Message}";
                return;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }

            // The save dialog opens only after the download succeeds. For run 42 the suggested
            // name is report-run-42.pdf.
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                FileName = $"report-run-{runId}.pdf",
            };
            // ShowDialog returns bool?. Both false and null count as cancel, and the downloaded
            // bytes are then discarded.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // File here comes from the implicit usings. IOException and
                // UnauthorizedAccessException are reported; other exceptions are not caught.
                await File.WriteAllBytesAsync(dialog.FileName, pdfBytes);
                StatusText.Text = $"Run {runId} PDF saved to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = $"Failed to save PDF: {ex.Message}";
            }
        });
    }

    private async void StatsRefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshStatsAsync(_statsLoadGuard.BeginLoad());

    /// <summary>
    /// Manages its own busy state instead of using RunBusyAsync and disables only the two stats
    /// buttons. BusyBar is shared with report actions, though, so whichever operation finishes
    /// first hides it.
    /// </summary>
    private async Task RefreshStatsAsync(CancellationToken token)
    {
        // Without an inbox client, this returns before touching any buttons.
        if (_alertInboxClient is null)
        {
            StatsWindowText.Text = _locale.Get("reportsTab.statsNoClient");
            return;
        }

        StatsRefreshButton.IsEnabled = false;
        StatsExportCsvButton.IsEnabled = false;
        BusyBar.Visibility = Visibility.Visible;
        try
        {
            // Fetches at most 200 unacknowledged alerts. The same 200 goes to Build as
            // requestedMaxResults, so the two values stay in step.
            var result = await _alertInboxClient.GetAlertsAsync(200, includeAcknowledged: false);
            if (token.IsCancellationRequested)
            {
                return;
            }

            var report = AlertStatsReport.Build(result.Alerts, DateTimeOffset.Now, requestedMaxResults: 200, slaTopK: 10);
            // Stored before rendering, so CSV export uses exactly the report that is displayed.
            _lastStatsReport = report;
            RenderStatsReport(report);
            // Success goes to the shared StatusText, while failures below write to StatsWindowText
            // instead.
            StatusText.Text = $"Alert statistics last updated: {DateTime.Now:t}";
        }
        catch (AlertInboxException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatsWindowText.Text = string.Format(_locale.Get("reportsTab.statsLoadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatsWindowText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            // Runs on the cancelled-token return too, so the stats buttons are never left
            // disabled.
            StatsRefreshButton.IsEnabled = true;
            StatsExportCsvButton.IsEnabled = true;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderStatsReport(AlertStatsReport report)
    {
        // Because + binds tighter than ?:, the truncation note is appended only to the non-empty
        // summary, separated by a space. An empty window shows the plain empty message.
        StatsWindowText.Text = report.TotalAlerts == 0
            ? _locale.Get("reportsTab.statsWindowEmpty")
            : string.Format(
                _locale.Get("reportsTab.statsWindowSummary"),
                report.TotalAlerts,
                report.AlertsWithUnknownTimestamp,
                FormatWindowEndpoint(report.WindowStartUtc),
                FormatWindowEndpoint(report.WindowEndUtc)) +
              (report.PossiblyTruncated
                ? " " + _locale.Get("reportsTab.statsWindowTruncatedNote")
                : string.Empty);

        // Each grid's bars are scaled against that grid's own largest value. For bucket totals 3
        // and 6, both rows pass 6 as the maximum. The empty check is needed because Max throws on
        // an empty sequence.
        int trendMax = report.Buckets.Count == 0 ? 0 : report.Buckets.Max(b => b.Total);
        StatsTrendGrid.ItemsSource = report.Buckets
            .Select(b => new TrendRow(
                BucketLabel: FormatBucketLabel(b.BucketStartUtc, report.Granularity),
                Total: b.Total,
                Critical: b.Critical,
                High: b.High,
                Warning: b.Warning,
                Other: b.Other,
                BarText: AlertStatsBarChart.Bar(b.Total, trendMax)))
            .ToList();

        // Same per-grid scaling as the trend grid, applied to severity counts.
        int severityMax = report.BySeverity.Count == 0 ? 0 : report.BySeverity.Max(s => s.Count);
        StatsSeverityGrid.ItemsSource = report.BySeverity
            .Select(s => new SeverityRow(
                Severity: s.Severity,
                Count: s.Count,
                BarText: AlertStatsBarChart.Bar(s.Count, severityMax)))
            .ToList();

        // Same per-grid scaling, applied to device counts.
        int deviceMax = report.ByDevice.Count == 0 ? 0 : report.ByDevice.Max(d => d.Count);
        StatsByDeviceGrid.ItemsSource = report.ByDevice
            .Select(d => new GroupRow(
                GroupKey: d.GroupKey,
                Count: d.Count,
                BarText: AlertStatsBarChart.Bar(d.Count, deviceMax)))
            .ToList();

        // Same per-grid scaling, applied to site counts.
        int siteMax = report.BySite.Count == 0 ? 0 : report.BySite.Max(s => s.Count);
        StatsBySiteGrid.ItemsSource = report.BySite
            .Select(s => new GroupRow(
                GroupKey: s.GroupKey,
                Count: s.Count,
                BarText: AlertStatsBarChart.Bar(s.Count, siteMax)))
            .ToList();

        StatsSlaResolvedText.Text = string.Format(
            _locale.Get("reportsTab.statsSlaResolvedSummary"),
            report.Sla.ResolvedEvaluated,
            report.Sla.ResolvedBreached,
            report.Sla.ResolvedBreachRatePercent);
        StatsSlaOpenText.Text = string.Format(
            _locale.Get("reportsTab.statsSlaOpenSummary"),
            report.Sla.OpenEvaluated,
            report.Sla.OpenOverdue);
        // The unknown-timestamp line appears only when such alerts exist. Otherwise it is blanked
        // so that an earlier value doesn't linger.
        StatsSlaUnknownText.Text = report.Sla.UnknownTimestamp != 0
            ? string.Format(
                _locale.Get("reportsTab.statsSlaUnknownSummary"),
                report.Sla.UnknownTimestamp)
            : string.Empty;
    }

    /// <summary>
    /// A missing window endpoint shows as "--". A present one is shown in local time using the
    /// short "g" format.
    /// </summary>
    private static string FormatWindowEndpoint(DateTimeOffset? instant) =>
        instant is { } value ? value.ToLocalTime().ToString("g") : "--";

    private static string FormatBucketLabel(DateTimeOffset bucketStartUtc, AlertStatsBucketGranularity granularity)
    {
        var local = bucketStartUtc.ToLocalTime();
        // Day buckets show month and day only. Any other granularity adds the hour with the
        // minutes fixed to 00.
        return granularity == AlertStatsBucketGranularity.Day
            ? local.ToString("MM-dd")
            : local.ToString("MM-dd HH:00");
    }

    /// <summary>
    /// Writes synchronously on the UI thread. The suggested file name carries the current local
    /// time down to the second.
    /// </summary>
    private void StatsExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastStatsReport is null)
        {
            StatusText.Text = _locale.Get("reportsTab.statsExportNoData");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"alert-stats-{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // ToCsvBytes sits inside the try, but only IOException and UnauthorizedAccessException
            // are caught. Any other exception from building or writing propagates.
            byte[] bytes = AlertStatsCsvExport.ToCsvBytes(_lastStatsReport);
            File.WriteAllBytes(dialog.FileName, bytes);
            StatusText.Text = string.Format(
                _locale.Get("reportsTab.statsExportSaved"),
                dialog.FileName,
                DateTime.Now.ToString("t"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = string.Format(_locale.Get("reportsTab.statsExportFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Disables the six report-action buttons and shows BusyBar for the duration of the action. The
    /// finally restores them whether the action succeeds, returns early or throws. The stats
    /// buttons are not touched here.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        RunNowButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        CreateButton.IsEnabled = false;
        QuickSubscribeButton.IsEnabled = false;
        DownloadPdfButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            RunNowButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
            CreateButton.IsEnabled = true;
            QuickSubscribeButton.IsEnabled = true;
            DownloadPdfButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// One row in the Statistics sub-tab alert-trend grid.
    /// </summary>
    private sealed record TrendRow(string BucketLabel, int Total, int Critical, int High, int Warning, int Other, string BarText);

    /// <summary>
    /// One row in the by-device / by-site breakdown grids.
    /// </summary>
    private sealed record GroupRow(string GroupKey, int Count, string BarText);

    /// <summary>
    /// One row in the Statistics sub-tab severity grid.
    /// </summary>
    private sealed record SeverityRow(string Severity, int Count, string BarText);
}

/*
 * Loads four read-only WhatsApp panels (status, analytics for a chosen number of hours, A/B
 * variants, compliance with the recent audit log) and then writes one overall status line. Each
 * refresh, whether from Loaded or the button, takes a cancellation token from the load guard and
 * runs inside RunBusyAsync, which shows the busy bar and disables the button. The four client
 * calls run one after another, and each has its own try/catch so that one failing section does not
 * stop the others. Two flags gathered along the way decide the final status line.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Messaging;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// WhatsApp operations, read-only.
/// Renders status, analytics, A/B results, compliance summary, recent audit log.
/// </summary>
public partial class WhatsAppTab : UserControl
{
    private readonly IWhatsAppClient _client;
    /// <summary>
    /// Gives each refresh the token it checks after every await; once that token is cancelled, the
    /// run returns before writing to any more controls.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public WhatsAppTab(IWhatsAppClient client)
    {
        InitializeComponent();
        _client = client;
        // Loaded and the button both call RefreshAsync with a new token from the guard, so both
        // paths work the same way.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        // Whitespace is trimmed before parsing, so " 48 " gives 48; "abc", "0" or "-3" fall back
        // to 24 and the box is rewritten to show it.
        if (!int.TryParse(HoursBox.Text.Trim(), out var hours) || hours <= 0)
        {
            hours = 24;
            HoursBox.Text = "24";
        }

        await RunBusyAsync(
            async () =>
            {
                // offline is set by transport failures and anySectionFailed by errors the service
                // reported; the final status line reads both.
                var offline = false;
                var anySectionFailed = false;

                // 1. Status
                try
                {
                    WhatsAppStatus status = await _client.GetStatusAsync();
                    // The token is checked after the await and before any control is written, so a
                    // cancelled refresh leaves the panels as they were.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    StatusSummaryText.Text =
                        $"Configured: {(status.Configured ? "Yes" : "No")} | Phone Id: {status.PhoneId ?? "(unset)"} | " +
                        $"Admin Phone: {status.AdminPhone ?? "(unset)"} | Verify Token: {status.VerifyToken ?? "(unset)"}";
                }
                catch (WhatsAppException ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    StatusSummaryText.Text = "Unavailable: " + ex.Message;
                    anySectionFailed = true;
                }
                catch (HttpRequestException)
                {
                    offline = true;
                }

                // 2. Analytics
                try
                {
                    WhatsAppAnalytics analytics = await _client.GetAnalyticsAsync(hours);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    AnalyticsSummaryText.Text =
                        $"Period: {analytics.PeriodHours}h | Total Messages: {analytics.Summary.TotalMessages} | " +
                        $"Unique Users: {analytics.Summary.UniqueUsers} | Avg Response (ms): {analytics.Summary.AvgResponseMs} | " +
                        $"Error Rate: {analytics.Summary.ErrorRate}";
                    IntentsGrid.ItemsSource = analytics.IntentDistribution;
                    TopSendersGrid.ItemsSource = analytics.TopSenders;
                }
                catch (WhatsAppException ex) when (ex.StatusCode == 403)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    AnalyticsSummaryText.Text = "Analytics unavailable: this account does not have permission to view WhatsApp analytics.";
                    anySectionFailed = true;
                }
                catch (WhatsAppException ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    AnalyticsSummaryText.Text = "Unavailable: " + ex.Message;
                    anySectionFailed = true;
                }
                catch (HttpRequestException)
                {
                    offline = true;
                }

                // 3. A/B Results
                try
                {
                    WhatsAppAbResults ab = await _client.GetAbResultsAsync();
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    AbResultsGrid.ItemsSource = ab.Variants;
                }
                catch (WhatsAppException)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Unlike the other sections, an A/B failure shows no message and only empties
                    // the grid; the flag still marks it in the status line.
                    AbResultsGrid.ItemsSource = null;
                    anySectionFailed = true;
                }
                catch (HttpRequestException)
                {
                    offline = true;
                }

                // 4. Compliance
                try
                {
                    WhatsAppComplianceSummary compliance = await _client.GetComplianceSummaryAsync();
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    ComplianceSummaryText.Text =
                        $"Retention: {compliance.RetentionDays} days | Opt-outs: {compliance.OptOutCount} | " +
                        $"Total Records: {compliance.AuditSummary.TotalRecords} | Success: {compliance.AuditSummary.SuccessCount} | " +
                        $"Errors: {compliance.AuditSummary.ErrorCount} | Pending: {compliance.AuditSummary.PendingCount} | " +
                        $"Last Event: {compliance.AuditSummary.LastEventAt ?? "(none)"}";
                    AuditLogGrid.ItemsSource = compliance.RecentAuditLogs;
                }
                catch (WhatsAppException ex) when (ex.StatusCode == 403)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    ComplianceSummaryText.Text = "Unavailable: this account does not have permission to view compliance data.";
                    anySectionFailed = true;
                }
                catch (WhatsAppException ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    ComplianceSummaryText.Text = "Unavailable: " + ex.Message;
                    anySectionFailed = true;
                }
                catch (HttpRequestException)
                {
                    offline = true;
                }

                // This check covers a cancellation that happens after the last section has
                // finished, so a cancelled run does not stamp a new time.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Offline takes priority over partial failure: if one section hit a transport
                // error and another got a service error, only the offline text is shown.
                StatusText.Text = offline ? $"Offline -- showing last known data ({DateTime.Now:t})"
                    : anySectionFailed ? $"Some sections unavailable -- last updated: {DateTime.Now:t}"
                    : $"Last updated: {DateTime.Now:t}";
            });
    }

    /// <summary>
    /// Wraps one refresh so the busy bar and the disabled button cover the whole run.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            // Runs in finally, so an early return on cancellation or an uncaught exception still
            // hides the bar and re-enables the button.
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }
}

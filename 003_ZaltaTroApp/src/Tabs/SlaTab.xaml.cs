/*
 * Shows an SLA summary for a selectable number of days. The tab loads once on Loaded, again on
 * each refresh click and on each day-range change, and every load takes a fresh cancellation token
 * from the shared load guard. RefreshAsync fetches the summary through the client inside
 * RunBusyAsync, which shows the busy bar and disables the controls until the call ends. It then
 * fills the summary texts and device grid, or writes a status message when the request fails.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Billing;
using static ZaltaTro.Core.Fleet.WebParity;

namespace ZaltaTro.App.Tabs;

public partial class SlaTab : UserControl
{
    private readonly ISlaClient _client;
    /// <summary>
    /// Hands out the token that each refresh checks after its request returns; once that token is
    /// cancelled, the load writes nothing to the tab.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public SlaTab(ISlaClient client)
    {
        InitializeComponent();
        _client = client;

        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void DaysCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change before the tab is loaded, for example from the initial XAML
        // selection. The Loaded handler already does that first fetch, so returning here avoids a
        // duplicate request.
        if (!IsLoaded)
        {
            return;
        }

        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private int SelectedDays()
    {
        // Reads the day count from the chosen item's text. An item showing "90" gives 90, while no
        // selection or non-numeric content falls back to 30.
        if (DaysCombo.SelectedItem is ComboBoxItem item && item.Content is string text
            && int.TryParse(text, out var days))
        {
            return days;
        }

        return 30;
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        var days = SelectedDays();

        await RunBusyAsync(async () =>
        {
            try
            {
                var summary = await _client.GetSummaryAsync(days);
                // A token cancelled while the request was in flight marks this result as stale, so
                // none of it is shown.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                SummaryAvgSlaText.Text = string.Format(
                    CultureInfo.InvariantCulture, "{0}%",
                    Sla.FormatOverall(summary.AvgSlaPercent));
                SummaryDeviceCountText.Text = summary.TotalDevices.ToString();
                SummaryRangeText.Text = $"{summary.Days}d";
                DevicesGrid.ItemsSource = summary.Devices;

                StatusText.Text = $"Last updated: {DateTime.Now:t}";
            }
            catch (SlaException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = "Failed to load SLA summary: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            }
        });
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        DaysCombo.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            DaysCombo.IsEnabled = true;
        }
    }
}

/*
 * Loads notification stats, subscriptions and recent send history from the notifications client
 * into the tab, and lets the user add, enable or disable, and test subscriptions. Every server
 * call runs inside RunBusyAsync, which shows the busy bar and disables the refresh and add buttons
 * while it runs. Loading, refreshing, adding and toggling each take a fresh token from the load
 * guard and pass it to RefreshAsync. Client errors and HTTP failures become messages in the status
 * line.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Admin notification-subscription management: which channel, the target, and the minimum
/// severity each subscription receives; a history feed of recent sends; and sent vs failed
/// totals.
/// </summary>
public partial class NotificationsTab : UserControl
{
    /// <summary>
    /// Returns the key itself when no catalog is set or the lookup yields null.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    private readonly INotificationsClient _notificationsClient;
    /// <summary>
    /// Hands out the cancellation token for each refresh.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public NotificationsTab(INotificationsClient notificationsClient)
    {
        InitializeComponent();
        _notificationsClient = notificationsClient;
        // The first refresh runs when the control is loaded, not in the constructor.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// The three fetches run one after another, and the token is checked after each await. A
    /// cancelled token stops further UI writes, so stats may already be updated while the grids
    /// keep their old data. Exceptions other than the two caught types are not handled here.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var stats = await _notificationsClient.GetStatsAsync();
                if (token.IsCancellationRequested) return;
                ActiveSubsText.Text = stats.ActiveSubscriptions.ToString();
                SentFailedText.Text = $"{stats.TotalSent} / {stats.TotalFailed}";

                var subscriptions = await _notificationsClient.GetSubscriptionsAsync();
                if (token.IsCancellationRequested) return;
                SubscriptionsGrid.ItemsSource = subscriptions;

                // Requests 20 history entries.
                var history = await _notificationsClient.GetHistoryAsync(20);
                if (token.IsCancellationRequested) return;
                HistoryGrid.ItemsSource = history;

                StatusText.Text = $"Loaded at {DateTime.Now:t}.";
            }
            catch (NotificationsException ex)
            {
                // A cancelled token also suppresses error messages.
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load notifications: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void AddSubscriptionButton_Click(object sender, RoutedEventArgs e)
    {
        var target = TargetBox.Text?.Trim();
        // A target of only whitespace trims to empty and is rejected before any call.
        if (string.IsNullOrEmpty(target)) { StatusText.Text = "Enter a target (email address or webhook URL)."; return; }

        // With no selection, or a Tag that is not a string, the channel falls back to "email" and
        // the severity to "all".
        var channel = (ChannelCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "email";
        var severity = (SeverityCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";

        await RunBusyAsync(async () =>
        {
            try
            {
                await _notificationsClient.CreateSubscriptionAsync(
                    new NotificationSubscriptionRequest(channel, target, severity, DeviceFilter: null));
                StatusText.Text = $"Subscription added at {DateTime.Now:t}.";
                // The target box is cleared only after a successful create.
                TargetBox.Text = "";
            }
            catch (NotificationsException ex)
            {
                StatusText.Text = $"Failed to add subscription: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
        // The refresh runs whether or not the create succeeded.
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the subscription row the button belongs to.
        if (sender is not Button button || button.Tag is not NotificationSubscription sub) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                // Sends the opposite of the row's Enabled value; a row with Enabled true is sent
                // false. The status text uses the same negation.
                await _notificationsClient.ToggleSubscriptionAsync(sub.Id, !sub.Enabled);
                StatusText.Text = $"Subscription {sub.Id} {(!sub.Enabled ? "enabled" : "disabled")} at {DateTime.Now:t}.";
            }
            catch (NotificationsException ex)
            {
                StatusText.Text = $"Failed to toggle subscription: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not NotificationSubscription sub) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                // Tests by channel and target rather than by Id, and does not refresh afterwards.
                // A false result is reported as a configuration problem, not as an exception.
                var delivered = await _notificationsClient.TestSubscriptionAsync(sub.Channel, sub.Target);
                StatusText.Text = delivered
                    ? $"Test notification sent to {sub.TargetDisplay} at {DateTime.Now:t}."
                    : $"Test notification to {sub.TargetDisplay} failed -- check the channel/target configuration.";
            }
            catch (NotificationsException ex)
            {
                StatusText.Text = $"Failed to send test notification: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The finally block restores the busy bar and both buttons even when the action throws.
    /// Buttons inside the grid rows are not disabled.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        AddSubscriptionButton.IsEnabled = false;
        try { await action(); }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            AddSubscriptionButton.IsEnabled = true;
        }
    }
}

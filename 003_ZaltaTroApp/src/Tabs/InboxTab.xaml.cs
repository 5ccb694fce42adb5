/*
 * Shows one page of inbox messages with the selected message's body, and keeps the page, the list
 * and the unread count up to date. Every reload goes through LoadAsync with a fresh token from the
 * load guard. A reply that arrives after its token is cancelled is dropped, so only the newest
 * load writes to the controls. Paging, the unread filter, mark all read, compose and stream events
 * each start such a load. Dispose detaches the tab from the stream client.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Inbox;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// The user's message inbox: one page of messages at a time, the open message's body, mark read /
/// mark all read and a compose dialog. The live stream's events (started by the shell) refresh the
/// unread count and, on a new message, the list.
/// </summary>
public partial class InboxTab : UserControl, IDisposable
{
    /// <summary>
    /// Page size sent to the server and also used to derive the page count.
    /// </summary>
    private const int PerPage = 20;

    private readonly IInboxClient _inboxClient;
    private readonly IInboxStreamClient _streamClient;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// The handlers are kept in fields because unsubscribing in Dispose needs the same delegate
    /// instances that were added.
    /// </summary>
    private readonly Action<int> _onUnreadCountChanged;
    private readonly Action _onNewMessage;
    /// <summary>
    /// 1-based current page, kept between 1 and _pageCount by the paging buttons.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Page count from the last successful load; it is at least 1, even for an empty inbox.
    /// </summary>
    private int _pageCount = 1;
    /// <summary>
    /// Makes a second call to Dispose do nothing.
    /// </summary>
    private bool _disposed;

    public InboxTab(IInboxClient inboxClient, IInboxStreamClient streamClient)
    {
        InitializeComponent();
        _inboxClient = inboxClient;
        _streamClient = streamClient;

        // Stream events arrive off the UI thread, so both are marshalled to the dispatcher.
        _onUnreadCountChanged = count => Dispatcher.InvokeAsync(() => ShowUnreadCount(count));
        // A new message reloads the current page instead of inserting the message, so the paging
        // and the filter stay in force.
        _onNewMessage = () => Dispatcher.InvokeAsync(async () => await LoadAsync(_loadGuard.BeginLoad()));
        _streamClient.UnreadCountChanged += _onUnreadCountChanged;
        _streamClient.NewMessageReceived += _onNewMessage;

        // The first load runs once the control is loaded, not in the constructor.
        Loaded += async (_, _) => await LoadAsync(_loadGuard.BeginLoad());
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The stream client outlives the tab; unsubscribing stops it from refreshing a tab that is
        // gone.
        _streamClient.UnreadCountChanged -= _onUnreadCountChanged;
        _streamClient.NewMessageReceived -= _onNewMessage;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void UnreadOnlyCheck_Changed(object sender, RoutedEventArgs e)
    {
        // A new filter starts again from the first page.
        _page = 1;
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void PrevPageButton_Click(object sender, RoutedEventArgs e)
    {
        // On the first page the page number is left unchanged and nothing loads.
        if (_page <= 1) return;
        _page--;
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the last page known from the previous successful load.
        if (_page >= _pageCount) return;
        _page++;
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // The filter is read when the call is made; a null IsChecked counts as unchecked.
                var result = await _inboxClient.GetMessagesAsync(_page, PerPage, UnreadOnlyCheck.IsChecked == true);
                if (token.IsCancellationRequested) return;

                // Ceiling division: 45 messages give (45 + 19) / 20 = 3 pages. 0 messages give 0,
                // which is raised to 1 so "Page 1 of 1" is shown.
                _pageCount = Math.Max(1, (result.Total + PerPage - 1) / PerPage);
                // Replaces the whole list. On an HTTP failure this line is skipped, so the
                // previous page stays visible.
                MessagesGrid.ItemsSource = result.Messages;
                PageText.Text = $"Page {_page} of {_pageCount} ({result.Total} message(s))";
                PrevPageButton.IsEnabled = _page > 1;
                NextPageButton.IsEnabled = _page < _pageCount;
                ShowUnreadCount(result.UnreadCount);
                StatusText.Text = $"Loaded at {DateTime.Now:t}.";
            }
            catch (InboxException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load inbox: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = "Offline -- showing last known messages.";
            }
        });
    }

    private async void MessagesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MessagesGrid.SelectedItem is not InboxMessage message)
        {
            MessageTitleText.Text = string.Empty;
            MessageMetaText.Text = string.Empty;
            MessageBodyText.Text = string.Empty;
            return;
        }

        MessageTitleText.Text = message.Title;
        // Falls back from e-mail to sender id to "system": no e-mail and sender id 7 give "From
        // user #7".
        MessageMetaText.Text = $"From {message.SenderEmail ?? (message.SenderId is { } id ? $"user #{id}" : "system")} · {message.CreatedAt}";
        MessageBodyText.Text = message.Body;

        // Opening an unread message marks it read on the server.
        if (message.IsRead)
        {
            return;
        }

        try
        {
            await _inboxClient.MarkReadAsync(message.Id);
            // After marking, the count is fetched again from the server instead of being
            // decremented locally.
            ShowUnreadCount(await _inboxClient.GetUnreadCountAsync());
        }
        catch (InboxException ex)
        {
            StatusText.Text = $"Failed to mark message read: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Offline -- the message stays unread.";
        }
    }

    private async void MarkAllReadButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var marked = await _inboxClient.MarkAllReadAsync();
                StatusText.Text = $"Marked {marked} message(s) read at {DateTime.Now:t}.";
            }
            catch (InboxException ex)
            {
                StatusText.Text = $"Failed to mark all read: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = "Offline -- nothing was marked read.";
            }
        });
        // The list is reloaded whether or not marking succeeded; a successful reload writes its
        // own status over the one set above.
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void ComposeButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ComposeMessageDialog(_inboxClient) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        // Only a send the dialog reports as successful reloads the list; closing the dialog
        // without sending leaves the tab unchanged.
        if (dialog.SentSuccessfully)
        {
            StatusText.Text = $"Message sent at {DateTime.Now:t}.";
            await LoadAsync(_loadGuard.BeginLoad());
        }
    }

    private void ShowUnreadCount(int count)
    {
        UnreadCountText.Text = count == 0 ? "No unread messages" : $"{count} unread";
    }

    /// <summary>
    /// The finally block re-enables the two buttons and hides the bar even when the action throws
    /// an exception it does not catch.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        MarkAllReadButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            MarkAllReadButton.IsEnabled = true;
        }
    }
}

/*
 * Shows the open AI suggestions in a grid with summary counts, reloading them when the tab is
 * loaded, on a 60-second timer, on Refresh, and after a confirmed dismissal. Every load takes a
 * fresh token from _loadGuard.BeginLoad() and drops its result or error text if that token already
 * reports cancellation when the call returns. RunBusyAsync wraps each client call so the busy bar
 * and Refresh button reflect work in progress. Client and HTTP failures become status text rather
 * than exceptions.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Ai;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class AiSuggestionsTab : System.Windows.Controls.UserControl
{
    private readonly IAiSuggestionsClient _client;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();
    private readonly DispatcherTimer _autoRefreshTimer;

    public AiSuggestionsTab(IAiSuggestionsClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        // The timer runs on the UI dispatcher, so Tick handlers can touch controls directly.
        _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _autoRefreshTimer.Tick += async (_, _) => await LoadSuggestionsAsync(_loadGuard.BeginLoad());

        // The timer is started only after the first load finishes. Unloaded stops it and a later
        // Loaded starts it again.
        Loaded += async (_, _) =>
        {
            await LoadSuggestionsAsync(_loadGuard.BeginLoad());
            _autoRefreshTimer.Start();
        };

        Unloaded += (_, _) =>
        {
            _autoRefreshTimer.Stop();
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadSuggestionsAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadSuggestionsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var suggestions = await _client.GetSuggestionsAsync();
                // A result that arrives after its token is cancelled is thrown away, so a slower
                // earlier call cannot overwrite the grid or status text.
                if (token.IsCancellationRequested) return;
                SuggestionsGrid.ItemsSource = suggestions;
                UpdateSummaryCards(suggestions);
                StatusText.Text = $"Loaded {suggestions.Count} open suggestion(s) at {DateTime.Now:t}.";
            }
            catch (AiSuggestionsException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load AI suggestions: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        // The row's Tag must hold a boxed int id. A button without one is ignored silently.
        if (sender is not System.Windows.Controls.Button { Tag: int suggestionId }) return;

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("aiSuggestionsTab.confirmDismissTitle"), string.Format(_locale.Get("aiSuggestionsTab.confirmDismissMessage"), suggestionId)))
        {
            return;
        }

        // Success and failure are both reported only in StatusText.
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.DismissSuggestionAsync(suggestionId);
                StatusText.Text = $"Suggestion {suggestionId} dismissed at {DateTime.Now:t}.";
            }
            catch (AiSuggestionsException ex)
            {
                StatusText.Text = $"Failed to dismiss suggestion {suggestionId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The reload runs even when the dismissal failed, and it runs after RunBusyAsync has
        // already re-enabled Refresh.
        await LoadSuggestionsAsync(_loadGuard.BeginLoad());
    }

    private void UpdateSummaryCards(IReadOnlyList<AiSuggestion> suggestions)
    {
        TotalText.Text = suggestions.Count.ToString();
        // Severity and category matches are exact and case-sensitive. For severities "critical",
        // "Critical" and "warning", the critical card shows 1 and the warning card shows 1.
        CriticalText.Text = suggestions.Count(s => s.Severity == "critical").ToString();
        WarningText.Text = suggestions.Count(s => s.Severity == "warning").ToString();
        CategoriesText.Text = suggestions.Select(s => s.Category).Distinct().Count().ToString();
    }

    /// <summary>
    /// The finally block restores the bar and button even when action throws. Exceptions other than
    /// the two types the callers catch still propagate to the caller.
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
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }
}

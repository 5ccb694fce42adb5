/*
 * Shows AI events and active predictions in two grids, with per-row delete and dismiss actions.
 * Each load runs inside RunBusyAsync, which disables both load buttons while the request is in
 * flight, and checks a token from _loadGuard after the await so that a result arriving once its
 * token is cancelled is discarded. The Loaded handler loads events, then predictions, with one
 * token. Delete and dismiss ask the user first, send the request, then reload the affected grid
 * whether the request succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;
using ZaltaTro.App.Controls;

namespace ZaltaTro.App.Tabs;

public partial class AiEventsTab : UserControl
{
    private readonly IAiEventsClient _aiEventsClient;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();

    public AiEventsTab(IAiEventsClient aiEventsClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _aiEventsClient = aiEventsClient;
        _locale = locale;

        // Capture token at call site, use it after await resumption
        Loaded += async (_, _) =>
        {
            // Both loads share one token; if it is cancelled during the events load, predictions
            // are not fetched.
            var token = _loadGuard.BeginLoad();
            await LoadEventsAsync(token);
            if (token.IsCancellationRequested) return;
            await LoadPredictionsAsync(token);
        };
    }

    private async void LoadEventsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadEventsAsync(_loadGuard.BeginLoad());
    }

    private async System.Threading.Tasks.Task LoadEventsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // The grid, the total count and a timestamped status line are updated only while
                // the token is still live.
                var events = await _aiEventsClient.GetEventsAsync(200, null, 8760);
                if (token.IsCancellationRequested) return;
                EventsGrid.ItemsSource = events;
                TotalEventsText.Text = events.Count.ToString();
                EventsStatusText.Text = $"Loaded {events.Count} event(s) at {DateTime.Now:t}.";
            }
            catch (AiEventsException ex)
            {
                if (token.IsCancellationRequested) return;
                // A non-empty grid is kept as stale data with an offline note; when nothing is
                // shown, the error message is reported instead.
                EventsStatusText.Text = EventsGrid.ItemsSource is IReadOnlyCollection<object> staleItems && staleItems.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : $"Failed to load AI events: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                EventsStatusText.Text = EventsGrid.ItemsSource is IReadOnlyCollection<object> staleItems2 && staleItems2.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteEventButton_Click(object sender, RoutedEventArgs e)
    {
        // The row button must carry an int Tag holding the event id; any other sender or Tag type
        // makes the click do nothing.
        if (sender is not Button { Tag: int eventId })
        {
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
            _locale.Get("aiEventsTab.confirmDeleteTitle"),
            string.Format(_locale.Get("aiEventsTab.confirmDeleteMessage"), eventId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Delete errors are only reported in the status text; the grid itself is refreshed
                // by the reload that follows.
                await _aiEventsClient.DeleteEventAsync(eventId);
                EventsStatusText.Text = $"Event {eventId} deleted at {DateTime.Now:t}.";
            }
            catch (AiEventsException ex)
            {
                EventsStatusText.Text = $"Failed to delete event {eventId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                EventsStatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Cancel previous load before starting new one
        await LoadEventsAsync(_loadGuard.BeginLoad());
    }

    private async void LoadPredictionsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadPredictionsAsync(_loadGuard.BeginLoad());
    }

    private async System.Threading.Tasks.Task LoadPredictionsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var predictions = await _aiEventsClient.GetPredictionsAsync();
                if (token.IsCancellationRequested) return;
                PredictionsGrid.ItemsSource = predictions;
                ActivePredictionsText.Text = predictions.Count.ToString();
                PredictionsStatusText.Text = $"Loaded {predictions.Count} active prediction(s) at {DateTime.Now:t}.";
            }
            catch (AiEventsException ex)
            {
                if (token.IsCancellationRequested) return;
                // Unlike the events load, prediction failures do not check for stale rows; the
                // message is shown whatever the grid holds.
                PredictionsStatusText.Text = $"Failed to load predictions: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                PredictionsStatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DismissPredictionButton_Click(object sender, RoutedEventArgs e)
    {
        // Same Tag rule as delete: only a Button whose Tag is an int prediction id proceeds.
        if (sender is not Button { Tag: int predictionId })
        {
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
            _locale.Get("aiEventsTab.confirmDismissTitle"),
            string.Format(_locale.Get("aiEventsTab.confirmDismissMessage"), predictionId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The reload that follows runs after this RunBusyAsync finishes, so the busy bar
                // hides and then shows again around it.
                await _aiEventsClient.DismissPredictionAsync(predictionId);
                PredictionsStatusText.Text = $"Prediction {predictionId} dismissed at {DateTime.Now:t}.";
            }
            catch (AiEventsException ex)
            {
                PredictionsStatusText.Text = $"Failed to dismiss prediction {predictionId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                PredictionsStatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Cancel previous load before starting new one
        await LoadPredictionsAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Only the two load buttons are toggled; the per-row delete and dismiss buttons are not
    /// changed here.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadEventsButton.IsEnabled = false;
        LoadPredictionsButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadEventsButton.IsEnabled = true;
            LoadPredictionsButton.IsEnabled = true;
        }
    }
}

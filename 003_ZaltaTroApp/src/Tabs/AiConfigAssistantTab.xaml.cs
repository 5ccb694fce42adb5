/*
 * Drives a parse, review, then confirm-or-reject flow for natural-language configuration commands
 * sent through the assistant client, alongside a suggestions list and a command history.
 * ParseButton_Click stores the parsed command in _currentCommand, ShowParsedCommand renders it,
 * and ConfirmButton_Click or RejectButton_Click then acts on it by Id and clears it. Each network
 * action runs inside RunBusyAsync, which locks the action buttons until it finishes, and each
 * successful action reloads history. Loads take a token from _loadGuard and drop their results if
 * it is cancelled by the time the call returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Ai;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.App.Controls;

namespace ZaltaTro.App.Tabs;

public partial class AiConfigAssistantTab : UserControl
{
    private readonly IAiConfigAssistantClient _client;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// The command most recently parsed and not yet confirmed or rejected; null means there is
    /// nothing to act on, and the Confirm and Reject handlers then return at once.
    /// </summary>
    private AiConfigCommand? _currentCommand;

    public AiConfigAssistantTab(IAiConfigAssistantClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;

        // Capture cancellation token at call sites, use it after await resumption
        Loaded += async (_, _) =>
        {
            // Suggestions and history share one token, so if it is cancelled while suggestions
            // load, the history call is skipped.
            var token = _loadGuard.BeginLoad();
            await LoadSuggestionsAsync(token);
            if (token.IsCancellationRequested) return;
            await LoadHistoryAsync(token);
        };
    }

    // ---- UI event handlers ----

    private void SuggestionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only string items are copied into the command box; selecting a suggestion does not parse
        // it.
        if (SuggestionsListBox.SelectedItem is string suggestion)
        {
            CommandBox.Text = suggestion;
        }
    }

    private async void ParseButton_Click(object sender, RoutedEventArgs e)
    {
        // Input is trimmed, so whitespace-only text counts as empty and no request is sent.
        var input = CommandBox.Text.Trim();
        if (string.IsNullOrEmpty(input))
        {
            StatusText.Text = _locale.Get("aiConfigAssistantTab.emptyCommand");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var command = await _client.ParseAsync(input);
                _currentCommand = command;
                // Hides the outcome of an earlier confirmation so it does not sit beside the newly
                // parsed command.
                ResultPanel.Visibility = Visibility.Collapsed;
                ShowParsedCommand(command);
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.parsedAt"), DateTime.Now);
                await LoadHistoryAsync(_loadGuard.BeginLoad());
            }
            catch (AiConfigAssistantException ex)
            {
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.parseFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("aiConfigAssistantTab.offline");
            }
        });
    }

    private void ShowParsedCommand(AiConfigCommand command)
    {
        // An empty summary falls back to the raw input text, and a missing intent or device type
        // shows the localized unknown label.
        SummaryText.Text = string.IsNullOrEmpty(command.Summary) ? command.RawInput : command.Summary;
        IntentText.Text = command.ParsedIntent ?? _locale.Get("aiConfigAssistantTab.unknown");
        DeviceTypeText.Text = command.ParsedDeviceType ?? _locale.Get("aiConfigAssistantTab.unknown");

        var deviceCount = command.TargetDeviceCount();
        TargetsText.Text = command.TargetsAll()
            ? _locale.Get("aiConfigAssistantTab.allTargets")
            : string.Format(_locale.Get("aiConfigAssistantTab.targetCount"), deviceCount);

        // Confidence is scaled to a percentage with no decimals, e.g. 0.87 shows as "87%"; a null
        // confidence shows the unknown label.
        ConfidenceText.Text = command.Confidence.HasValue
            ? $"{command.Confidence.Value * 100:F0}%"
            : _locale.Get("aiConfigAssistantTab.unknown");

        ParamsText.Text = PrettyPrint(command.ParsedParams);

        // A command that neither targets all devices nor counts any device cannot be confirmed:
        // TargetsAll false with a count of 0 shows the warning and disables Confirm.
        var noTargets = !command.TargetsAll() && deviceCount == 0;
        NoTargetsWarningText.Visibility = noTargets ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.IsEnabled = !noTargets;

        ParsedPanel.Visibility = Visibility.Visible;
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentCommand is null) return;

        // deviceLabel is the last argument to AskTyped: "all" for a command on every device,
        // otherwise the count, e.g. "3"; the request is sent only if that dialog returns true.
        var deviceLabel = _currentCommand.TargetsAll()
            ? "all"
            : _currentCommand.TargetDeviceCount().ToString();
        // Format arguments are, in order: raw input, summary (or raw input when empty), intent (or
        // unknown), and the targets text.
        var message = string.Format(_locale.Get("aiConfigAssistantTab.confirmExecuteMessage"),
            _currentCommand.RawInput,
            string.IsNullOrEmpty(_currentCommand.Summary) ? _currentCommand.RawInput : _currentCommand.Summary,
            _currentCommand.ParsedIntent ?? _locale.Get("aiConfigAssistantTab.unknown"),
            _currentCommand.TargetsAll() ? _locale.Get("aiConfigAssistantTab.allTargets") : _currentCommand.TargetDeviceCount().ToString());

        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this),
            _locale.Get("aiConfigAssistantTab.confirmExecuteTitle"),
            message, deviceLabel))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Confirmation is sent by the command's Id; on success the stored command, parsed
                // panel and input box are cleared, leaving nothing for Confirm or Reject to act
                // on.
                var result = await _client.ConfirmAsync(_currentCommand.Id);
                ShowResult(result);
                _currentCommand = null;
                ParsedPanel.Visibility = Visibility.Collapsed;
                CommandBox.Text = string.Empty;
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.confirmedAt"), DateTime.Now);
                await LoadHistoryAsync(_loadGuard.BeginLoad());
            }
            catch (AiConfigAssistantException ex)
            {
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.confirmFailed"), ex.Message);
                // History is reloaded on this failure path too; the reject handler's failure path
                // does not reload it.
                await LoadHistoryAsync(_loadGuard.BeginLoad());
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("aiConfigAssistantTab.offline");
            }
        });
    }

    private void ShowResult(AiConfigConfirmResult result)
    {
        // Outcome text follows the counts: SuccessCount 3 with FailureCount 1 picks the
        // with-failures message, 3 with 0 the no-failures message, and SuccessCount 0 shows the
        // no-devices message whatever FailureCount is.
        var success = result.Result.SuccessCount > 0;
        ResultMessageText.Text = success
            ? result.Result.FailureCount > 0
                ? string.Format(_locale.Get("aiConfigAssistantTab.resultSuccessWithFailures"), result.Result.SuccessCount, result.Result.FailureCount)
                : string.Format(_locale.Get("aiConfigAssistantTab.resultSuccessNoFailures"), result.Result.SuccessCount)
            : _locale.Get("aiConfigAssistantTab.resultNoDevices");

        var successItems = PrettyPrint(result.Result.Items);
        var failures = PrettyPrint(result.Result.Failures);
        // Detail text is the pretty-printed success items, a newline, then the pretty-printed
        // failures; either part may read "(none)".
        ResultDetailText.Text = successItems + Environment.NewLine + failures;
        ResultPanel.Visibility = Visibility.Visible;
    }

    private async void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentCommand is null) return;

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
            _locale.Get("aiConfigAssistantTab.confirmRejectTitle"),
            string.Format(_locale.Get("aiConfigAssistantTab.confirmRejectMessage"), _currentCommand.RawInput)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Rejection is sent by Id; the command is cleared and the panel hidden only after
                // the request succeeds.
                await _client.RejectAsync(_currentCommand.Id);
                _currentCommand = null;
                ParsedPanel.Visibility = Visibility.Collapsed;
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.rejectedAt"), DateTime.Now);
                await LoadHistoryAsync(_loadGuard.BeginLoad());
            }
            catch (AiConfigAssistantException ex)
            {
                StatusText.Text = string.Format(_locale.Get("aiConfigAssistantTab.rejectFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("aiConfigAssistantTab.offline");
            }
        });
    }

    private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadHistoryAsync(_loadGuard.BeginLoad());
    }

    // ---- Data loading ----

    private async Task LoadHistoryAsync(CancellationToken token)
    {
        try
        {
            var commands = await _client.GetHistoryAsync();
            // A result that returns after the token is cancelled is dropped, so it does not
            // replace the list.
            if (token.IsCancellationRequested) return;
            HistoryListBox.ItemsSource = commands;
        }
        catch (AiConfigAssistantException ex)
        {
            if (token.IsCancellationRequested) return;
            // When the list already holds a non-empty collection it is left in place and the
            // status says the data is stale; otherwise the localized failure text is shown.
            StatusText.Text = HistoryListBox.ItemsSource is IReadOnlyCollection<object> staleItems && staleItems.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                : string.Format(_locale.Get("aiConfigAssistantTab.historyFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = HistoryListBox.ItemsSource is IReadOnlyCollection<object> staleItems2 && staleItems2.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t})."
                : _locale.Get("aiConfigAssistantTab.offline");
        }
    }

    private async Task LoadSuggestionsAsync(CancellationToken token)
    {
        try
        {
            var suggestions = await _client.GetSuggestionsAsync();
            if (token.IsCancellationRequested) return;
            SuggestionsListBox.ItemsSource = suggestions;
        }
        catch (AiConfigAssistantException)
        {
            if (token.IsCancellationRequested) return;
            // Any failure leaves an empty suggestion list rather than a status message.
            SuggestionsListBox.ItemsSource = Array.Empty<string>();
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            SuggestionsListBox.ItemsSource = Array.Empty<string>();
        }
    }

    // ---- Helpers ----

    private static string PrettyPrint(JsonElement element)
    {
        // A default JsonElement has Undefined kind and is shown as "(none)" instead of being
        // serialized.
        if (element.ValueKind == JsonValueKind.Undefined)
        {
            return "(none)";
        }

        try
        {
            return JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            // If serialization throws a JsonException, the element's raw JSON text is returned
            // unformatted.
            return element.GetRawText();
        }
    }

    /// <summary>
    /// Disables Parse, Confirm and Reject while the action runs; the finally block restores them
    /// even when the action throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        ParseButton.IsEnabled = false;
        ConfirmButton.IsEnabled = false;
        RejectButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            ParseButton.IsEnabled = true;
            // Confirm follows the same target rule as ShowParsedCommand so a command with no
            // targets stays locked; with no command it is enabled, but its handler returns early.
            ConfirmButton.IsEnabled = _currentCommand is null || _currentCommand.TargetsAll() || _currentCommand.TargetDeviceCount() > 0;
            RejectButton.IsEnabled = true;
        }
    }
}

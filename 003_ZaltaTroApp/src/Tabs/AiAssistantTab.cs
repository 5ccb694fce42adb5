/*
 * Runs a WPF tab that sends a typed question to an assistant client, shows the answer with any
 * guardrail note, and lists the returned proposed actions for inspection. Selecting a proposal
 * fills a detail panel and records it as the one the Execute button acts on. Execution needs a
 * typed confirmation and then passes that single proposal back to the client. Feedback ratings
 * reuse the message id, question and answer saved by the last successful ask. Every client call
 * goes through RunBusyAsync, which shows the busy bar and disables the Ask, Execute and
 * Capabilities buttons until the call finishes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Natural-language assistant tab. Ask a question, get an answer and an
    /// optional list of proposed actions -- but nothing ever executes a
    /// proposal on its own: a second, explicit button runs exactly one
    /// selected proposal at a time, after a confirmation dialog
    /// (<see cref="IAiAssistantClient.ExecuteProposedActionAsync"/>).
    /// </summary>
    public partial class AiAssistantTab : UserControl
    {
        private readonly IAiAssistantClient _aiAssistantClient;
        private readonly LocaleCatalog _locale;

        /// <summary>
        /// Starts as an empty array so Count and binding work before any question has been asked.
        /// </summary>
        private IReadOnlyList<ProposedAction> _proposedActions = Array.Empty<ProposedAction>();
        private string _lastQuestion = string.Empty;
        /// <summary>
        /// Stays empty until an ask succeeds; SendFeedbackAsync uses that emptiness to refuse
        /// feedback.
        /// </summary>
        private string _lastMessageId = string.Empty;
        private string _lastAnswer = string.Empty;
        /// <summary>
        /// Set only by the list's selection handler and cleared by ShowProposals;
        /// ExecuteButton_Click reads it.
        /// </summary>
        private ProposedAction? _selectedProposal;

        public AiAssistantTab(IAiAssistantClient aiAssistantClient, LocaleCatalog locale)
        {
            InitializeComponent();
            _aiAssistantClient = aiAssistantClient;
            _locale = locale;
        }

        private async void AskButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes a whitespace-only question count as empty.
            var question = QuestionBox.Text.Trim();
            if (string.IsNullOrEmpty(question))
            {
                StatusText.Text = "Enter a question.";
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    var response = await _aiAssistantClient.AskAsync(question);
                    // These fields change only after AskAsync returns, so a failed ask leaves the
                    // previous exchange available for feedback.
                    _lastQuestion = question;
                    _lastMessageId = response.MessageId;
                    _lastAnswer = response.Answer;

                    // A non-null guardrail is appended after a blank line, for example
                    // "answer\n\n[guardrail: x]".
                    AnswerText.Text = response.Answer + (response.Guardrail is not null ? $"\n\n[guardrail: {response.Guardrail}]" : string.Empty);
                    _proposedActions = response.ProposedActions;
                    ShowProposals();
                    StatusText.Text = $"Asked at {DateTime.Now:t}. {_proposedActions.Count} proposed action(s) returned.";
                }
                catch (AiAssistantException ex)
                {
                    StatusText.Text = $"Assistant call failed: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }
        private void ShowProposals()
        {
            // Clearing the panel and the selection first keeps a proposal from an earlier answer
            // from staying executable after new results arrive.
            ProposalDetailPanel.Visibility = Visibility.Collapsed;
            _selectedProposal = null;

            if (_proposedActions.Count == 0)
            {
                NoProposalText.Visibility = Visibility.Visible;
                NoProposalText.Text = _locale.Get("aiAssistantTab.noProposal");
                ProposedActionsListBox.Visibility = Visibility.Collapsed;
                return;
            }

            NoProposalText.Visibility = Visibility.Collapsed;
            ProposedActionsListBox.Visibility = Visibility.Visible;
            ProposedActionsListBox.ItemsSource = _proposedActions;
            ProposedActionsListBox.DisplayMemberPath = nameof(ProposedAction.Description);
            // Selecting the first item raises SelectionChanged, which fills the detail panel and
            // sets _selectedProposal without a user click.
            ProposedActionsListBox.SelectedIndex = 0;
        }

        private void ProposedActionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as when the items are replaced, hides the panel and leaves nothing
            // to execute.
            if (ProposedActionsListBox.SelectedItem is not ProposedAction proposal)
            {
                ProposalDetailPanel.Visibility = Visibility.Collapsed;
                _selectedProposal = null;
                return;
            }

            _selectedProposal = proposal;
            ActionText.Text = proposal.Action;
            DescriptionText.Text = proposal.Description;
            NoteText.Text = string.IsNullOrEmpty(proposal.Note) ? "(none)" : proposal.Note;
            // The raw endpoint is shown alone when normalisation leaves it unchanged;
            // "devices/1/on" is shown as "devices/1/on  (resolved to: /api/devices/1/on)".
            var resolvedEndpoint = ResolveConfirmEndpoint(proposal.ConfirmEndpoint);
            ConfirmEndpointText.Text = resolvedEndpoint == proposal.ConfirmEndpoint
                ? proposal.ConfirmEndpoint
                : $"{proposal.ConfirmEndpoint}  (resolved to: {resolvedEndpoint})";
            ConfirmPayloadText.Text = PrettyPrint(proposal.ConfirmPayload);
            ProposalDetailPanel.Visibility = Visibility.Visible;
        }

        private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            // Copying to a local means the lambda below uses the proposal that was confirmed, even
            // if the selection changes during the await.
            var proposal = _selectedProposal;
            if (proposal is null)
            {
                StatusText.Text = "No proposed action selected.";
                return;
            }

            var resolvedEndpoint = ResolveConfirmEndpoint(proposal.ConfirmEndpoint);
            // The localized format receives the action as {0}, the resolved endpoint as {1} and
            // the indented payload as {2}.
            var message = string.Format(
                _locale.Get("aiAssistantTab.confirmExecuteMessage"),
                proposal.Action,
                resolvedEndpoint,
                PrettyPrint(proposal.ConfirmPayload));
            var owner = Window.GetWindow(this);
            // The action name is the last argument to AskTyped; a false result returns before any
            // client call.
            var confirmed = ConfirmationDialog.AskTyped(
                owner,
                _locale.Get("aiAssistantTab.confirmExecuteTitle"),
                message,
                proposal.Action);
            if (!confirmed)
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    // The client receives the whole proposal object, not the resolved endpoint
                    // string shown in the dialog.
                    await _aiAssistantClient.ExecuteProposedActionAsync(proposal);
                    StatusText.Text =
                        $"Proposed action \"{proposal.Action}\" executed at {DateTime.Now:t}. " +
                        "Note: a 2xx response here cannot be distinguished from a hit on the SPA fallback at the HTTP layer -- " +
                        "verify the real-world effect (e.g. device status) separately if in doubt.";
                }
                catch (AiAssistantException ex)
                {
                    StatusText.Text = $"Failed to execute proposed action: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        private async void LoadCapabilitiesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The capabilities come back as JSON and are displayed through PrettyPrint.
                    var capabilities = await _aiAssistantClient.GetCapabilitiesAsync();
                    CapabilitiesText.Text = PrettyPrint(capabilities);
                    StatusText.Text = $"Capabilities loaded at {DateTime.Now:t}.";
                }
                catch (AiAssistantException ex)
                {
                    StatusText.Text = $"Failed to load capabilities: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        private async void ThumbsUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Feedback is encoded as +1 for thumbs up and -1 for thumbs down.
            await SendFeedbackAsync(1);
        }

        private async void ThumbsDownButton_Click(object sender, RoutedEventArgs e)
        {
            await SendFeedbackAsync(-1);
        }

        private async Task SendFeedbackAsync(int rating)
        {
            // An empty id means no ask has succeeded yet, so there is no message to rate.
            if (string.IsNullOrEmpty(_lastMessageId))
            {
                StatusText.Text = "Ask a question first.";
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    // The stored question and answer are sent alongside the id, all from the most
                    // recent successful ask.
                    await _aiAssistantClient.SendFeedbackAsync(_lastMessageId, _lastQuestion, _lastAnswer, rating);
                    StatusText.Text = $"Feedback ({(rating > 0 ? "👍" : "👎")}) sent at {DateTime.Now:t}.";
                }
                catch (AiAssistantException ex)
                {
                    StatusText.Text = $"Failed to send feedback: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Normalises a proposal's confirm endpoint so it always starts with
        /// <c>/api</c>, without ever producing <c>/api/api/...</c>.
        /// </summary>
        private static string ResolveConfirmEndpoint(string endpoint)
        {
            if (endpoint.StartsWith("/api/", StringComparison.Ordinal) ||
                endpoint.Equals("/api", StringComparison.Ordinal))
            {
                return endpoint;
            }

            // Inputs that do not already start with "/api/" and are not exactly "/api" get the
            // prefix, adding a slash if needed: "devices/1" and "/devices/1" both become
            // "/api/devices/1". "/apix" becomes "/api/apix" because neither check matches.
            return "/api" + (endpoint.StartsWith('/') ? endpoint : "/" + endpoint);
        }

        private static string PrettyPrint(JsonElement element)
        {
            // Undefined is the value of a default JsonElement, so an absent payload shows as
            // "(none)" instead of being serialized.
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
                // If indented serialization throws, the element's raw JSON text is shown as it is.
                return element.GetRawText();
            }
        }

        /// <summary>
        /// Wraps one async action in the busy state; each caller catches its own expected
        /// exceptions inside the action.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            AskButton.IsEnabled = false;
            ExecuteButton.IsEnabled = false;
            LoadCapabilitiesButton.IsEnabled = false;
            // The finally block restores the bar and buttons even when the action throws an
            // exception its handlers do not catch.
            try
            {
                await action();
            }
            finally
            {
                BusyBar.Visibility = Visibility.Collapsed;
                AskButton.IsEnabled = true;
                ExecuteButton.IsEnabled = true;
                LoadCapabilitiesButton.IsEnabled = true;
            }
        }
    }
}

/*
 * Drives a four-step wizard for creating and editing automation rules, alongside a grid of
 * existing rules with edit, manual-trigger and delete buttons, all backed by an IRulesClient. Step
 * 1 takes the name, step 2 the trigger, step 3 the action, and step 4 shows an IF → THEN summary.
 * TryValidateStep gates each forward move, and edits to the type boxes toggle the parameter
 * panels. Saving calls edit or create depending on whether EditButton_Click stored a rule id;
 * ClearForm resets the fields and that stored state. Server calls run inside RunBusyAsync, and
 * loads drop their results once the TabLoadGuard token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class RulesTab : UserControl
{
    /// <summary>
    /// Trigger types, in lower case, for which step 2 demands a device id; TryValidateStep trims
    /// and lower-cases the box text before the lookup, so " Device_Online " also matches.
    /// </summary>
    private static readonly string[] TriggerTypesRequiringDevice = { "device_offline", "device_online", "alert_triggered" };

    private readonly IRulesClient _rulesClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Issues the cancellation token for each rules or templates load; the tab gets a new one for
    /// the initial load, the Load button and the reload after a delete.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Id of the rule loaded by EditButton_Click, or null while the form describes a new rule;
    /// SaveRuleButton_Click calls EditAsync when it is set and CreateAsync when it is null.
    /// </summary>
    private int? _editingRuleId;
    /// <summary>
    /// Stored trigger and action types and parameters of the edited rule, handed to
    /// RuleEditorParameters on save so the builders start from the saved rule; all four are null
    /// for a new rule and are reset together by ClearForm.
    /// </summary>
    private string? _editingTriggerType;
    private IReadOnlyDictionary<string, object>? _editingTriggerParams;
    private string? _editingActionType;
    private IReadOnlyDictionary<string, object>? _editingActionParams;
    /// <summary>
    /// Current wizard step, kept in the range 1 to 4 by GoToStep.
    /// </summary>
    private int _wizardStep = 1;

    public const string WebhookUnavailableMessage =
        "Webhook actions are not yet executed by the backend — this rule will save but never fire.";

    public RulesTab(IRulesClient rulesClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _rulesClient = rulesClient;
        _locale = locale;
        // The type boxes raise SelectionChanged but have no TextChanged event of their own, so the
        // routed TextBox.TextChangedEvent is attached here; typing a type, and not only picking
        // one, then refreshes the parameter panels.
        ActionTypeBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(ActionTypeBox_TextChanged));
        TriggerTypeBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(TriggerTypeBox_TextChanged));
        // Puts the panels, step pills and buttons into the step 1 state before the control is
        // first shown.
        GoToStep(1);
        Loaded += async (_, _) =>
        {
            // Loaded can fire again each time the tab re-enters the visual tree, so each run takes
            // a fresh token. Templates are requested only after rules, and only if that token is
            // still live.
            var token = _loadGuard.BeginLoad();
            await LoadRulesAsync(token);
            if (token.IsCancellationRequested) return;
            await LoadTemplatesAsync(token);
        };
    }

    private void WizardNextButton_Click(object sender, RoutedEventArgs e)
    {
        // The current step's fields must pass before advancing; on failure the message stays
        // visible and the step number is unchanged.
        if (!TryValidateStep(_wizardStep, out var error))
        {
            WizardValidationText.Text = error;
            WizardValidationText.Visibility = Visibility.Visible;
            return;
        }

        WizardValidationText.Visibility = Visibility.Collapsed;
        GoToStep(_wizardStep + 1);
    }

    private void WizardBackButton_Click(object sender, RoutedEventArgs e)
    {
        WizardValidationText.Visibility = Visibility.Collapsed;
        // Going back skips validation; from step 1 the clamp in GoToStep keeps the wizard on step
        // 1.
        GoToStep(_wizardStep - 1);
    }

    /// <summary>
    /// Per-step validation. Returns false with a locale-backed message when
    /// the current step's required fields are missing.
    /// </summary>
    private bool TryValidateStep(int step, out string error)
    {
        // Step 4 and any other number match no case and pass, since the review step has no inputs
        // of its own.
        switch (step)
        {
            case 1:
                if (string.IsNullOrWhiteSpace(NameBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorNameRequired");
                    return false;
                }
                break;

            case 2:
                if (string.IsNullOrWhiteSpace(TriggerTypeBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorTriggerTypeRequired");
                    return false;
                }
                // A device id is only required for the listed trigger types; a schedule trigger,
                // for example, passes with the device box blank.
                if (TriggerTypesRequiringDevice.Contains(TriggerTypeBox.Text.Trim().ToLowerInvariant()) &&
                    string.IsNullOrWhiteSpace(TriggerDeviceIdBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorTriggerDeviceRequired");
                    return false;
                }
                break;

            case 3:
                if (string.IsNullOrWhiteSpace(ActionTypeBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorActionTypeRequired");
                    return false;
                }
                // Only the email recipient and webhook URL are required here; SMS, PoE and
                // recording fields may be left blank at this stage.
                var actionType = ActionTypeBox.Text.Trim();
                if (RuleActionParameters.IsEmailAction(actionType) && string.IsNullOrWhiteSpace(EmailRecipientBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorEmailRecipientRequired");
                    return false;
                }
                if (RuleActionParameters.IsWebhookAction(actionType) && string.IsNullOrWhiteSpace(WebhookUrlBox.Text))
                {
                    error = _locale.Get("rulesTab.wizard.errorWebhookUrlRequired");
                    return false;
                }
                break;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Toggles wizard step visibility and refreshes the step pill highlight,
    /// back/next button state, and the review step's flow diagram.
    /// </summary>
    private void GoToStep(int step)
    {
        // Clamping absorbs out-of-range moves: Next on step 4 asks for 5 and stays on 4, Back on
        // step 1 asks for 0 and stays on 1.
        _wizardStep = Math.Clamp(step, 1, 4);

        Step1Panel.Visibility = _wizardStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = _wizardStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = _wizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4Panel.Visibility = _wizardStep == 4 ? Visibility.Visible : Visibility.Collapsed;

        // Pills light up cumulatively: on step 3, pills 1 to 3 get the accent style and only pill
        // 4 keeps the secondary style.
        SetStepPill(StepPill1, StepLabel1, _wizardStep >= 1);
        SetStepPill(StepPill2, StepLabel2, _wizardStep >= 2);
        SetStepPill(StepPill3, StepLabel3, _wizardStep >= 3);
        SetStepPill(StepPill4, StepLabel4, _wizardStep >= 4);

        WizardBackButton.IsEnabled = _wizardStep > 1;
        // On step 3 the Next button reads as the review label, because the next step is the
        // summary.
        WizardNextButton.Content = _wizardStep == 3
            ? _locale.Get("rulesTab.wizard.review")
            : _locale.Get("rulesTab.wizard.next");
        // Step 4 hides the Back/Next navigation entirely, so leaving the review step goes through
        // other controls such as saving or starting a new rule.
        WizardNavPanel.Visibility = _wizardStep == 4 ? Visibility.Collapsed : Visibility.Visible;

        // The diagram is rebuilt on each entry to step 4, so it reflects whatever the fields hold
        // at that moment rather than being kept live.
        if (_wizardStep == 4)
            RefreshFlowDiagram();
    }

    private void SetStepPill(Border pill, TextBlock label, bool active)
    {
        if (active)
        {
            // The active style removes the border by setting its thickness to 0 and leaves the
            // BorderBrush untouched; the inactive branch restores both.
            pill.Background = (Brush)FindResource("AccentBrush");
            pill.BorderThickness = new Thickness(0);
            // The text colour is only changed when the pill's child is a TextBlock; the separate
            // label argument is not restyled here.
            if (pill.Child is TextBlock block)
                block.Foreground = (Brush)FindResource("TextPrimaryBrush");
        }
        else
        {
            pill.Background = (Brush)FindResource("BgSecondaryBrush");
            pill.BorderBrush = (Brush)FindResource("BorderBrush");
            pill.BorderThickness = new Thickness(1);
            if (pill.Child is TextBlock block)
                block.Foreground = (Brush)FindResource("TextSecondaryBrush");
        }
    }

    /// <summary>
    /// Updates the review-step IF → THEN visual from the current wizard
    /// selections.
    /// </summary>
    private void RefreshFlowDiagram()
    {
        var triggerType = TriggerTypeBox.Text?.Trim() ?? string.Empty;
        // An empty trigger type is shown with the locale's not-set text instead of an empty box.
        DiagramTriggerTypeText.Text = string.IsNullOrEmpty(triggerType) ? _locale.Get("rulesTab.wizard.diagramNotSet") : triggerType;

        var triggerDetail = DescribeTriggerDetail(triggerType);
        DiagramTriggerDetailText.Text = triggerDetail;

        var actionType = ActionTypeBox.Text?.Trim() ?? string.Empty;
        DiagramActionTypeText.Text = string.IsNullOrEmpty(actionType) ? _locale.Get("rulesTab.wizard.diagramNotSet") : actionType;

        var actionDetail = DescribeActionDetail(actionType);
        DiagramActionDetailText.Text = actionDetail;
    }

    private string DescribeTriggerDetail(string triggerType)
    {
        // Checks run in order and the first match wins. A device_offline trigger with minutes "10"
        // shows the formatted minutes, not its device id; with the minutes blank and device id "7"
        // it falls through to the device-id text.
        if (string.Equals(triggerType, "device_offline", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(TriggerOfflineMinutesBox.Text))
        {
            return string.Format(_locale.Get("rulesTab.wizard.diagramOfflineMinutes"), TriggerOfflineMinutesBox.Text.Trim());
        }

        if (string.Equals(triggerType, "schedule", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(TriggerCronBox.Text))
        {
            // Cron text is shown raw, without a locale format.
            return TriggerCronBox.Text.Trim();
        }

        if (!string.IsNullOrWhiteSpace(TriggerDeviceIdBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramDeviceId"), TriggerDeviceIdBox.Text.Trim());

        return string.Empty;
    }

    private string DescribeActionDetail(string actionType)
    {
        // Same first-match order as the trigger side: the type-specific field wins when filled,
        // then the action device id, then empty text.
        if (RuleActionParameters.IsEmailAction(actionType) && !string.IsNullOrWhiteSpace(EmailRecipientBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramEmailTo"), EmailRecipientBox.Text.Trim());

        if (RuleActionParameters.IsSmsAction(actionType) && !string.IsNullOrWhiteSpace(SmsPhoneBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramSmsTo"), SmsPhoneBox.Text.Trim());

        if (RuleActionParameters.IsPoePortAction(actionType) && !string.IsNullOrWhiteSpace(PoePortBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramPoePort"), PoePortBox.Text.Trim());

        if (RuleActionParameters.IsRecordNvrAction(actionType) && !string.IsNullOrWhiteSpace(RecordDurationBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramRecordSeconds"), RecordDurationBox.Text.Trim());

        if (RuleActionParameters.IsWebhookAction(actionType) && !string.IsNullOrWhiteSpace(WebhookUrlBox.Text))
            return WebhookUrlBox.Text.Trim();

        if (!string.IsNullOrWhiteSpace(ActionDeviceIdBox.Text))
            return string.Format(_locale.Get("rulesTab.wizard.diagramDeviceId"), ActionDeviceIdBox.Text.Trim());

        return string.Empty;
    }

    private async void LoadRulesButton_Click(object sender, RoutedEventArgs e)
    {
        // Takes a new token, so loads already in flight stop applying their results once that
        // token's guard cancels them.
        await LoadRulesAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadTemplatesAsync(CancellationToken token)
    {
        try
        {
            var templates = await _rulesClient.GetTemplatesAsync();
            // A cancelled load returns before clearing the panel, leaving any existing cards in
            // place.
            if (token.IsCancellationRequested) return;

            // Cards are cleared before rebuilding so repeated loads do not stack duplicates; with
            // zero templates the panel stays empty and the description shows the locale's none
            // text.
            TemplateCardsPanel.Children.Clear();
            if (templates.Count == 0)
            {
                TemplateDescriptionText.Text = _locale.Get("rulesTab.templateNone");
                return;
            }

            foreach (var template in templates)
            {
                // Sharing the group name makes the cards mutually exclusive, and Tag carries the
                // template for TemplateCard_Checked.
                var card = new RadioButton
                {
                    Style = (Style)FindResource("TemplateCardStyle"),
                    GroupName = "TemplateCards",
                    Tag = template
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = template.Name, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = template.Description ?? string.Empty, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                card.Content = stack;
                card.Checked += TemplateCard_Checked;
                TemplateCardsPanel.Children.Add(card);
            }
        }
        catch (RulesException)
        {
            // Non-fatal; the wizard remains usable without templates.
        }
        catch (HttpRequestException)
        {
            // Non-fatal; the wizard remains usable without templates.
        }
    }

    private void TemplateCard_Checked(object sender, RoutedEventArgs e)
    {
        // The pattern ignores senders without a RuleTemplate tag, so only cards built by
        // LoadTemplatesAsync apply a template.
        if (sender is RadioButton { Tag: RuleTemplate template })
        {
            ApplyTemplate(template);
        }
    }

    /// <summary>
    /// Pre-fills the wizard with a fill-in template: trigger/action type and
    /// the description.
    /// </summary>
    private void ApplyTemplate(RuleTemplate template)
    {
        // Only the two types and the description are filled; name, device ids and parameter fields
        // keep their current values.
        TriggerTypeBox.Text = template.TriggerType;
        ActionTypeBox.Text = template.ActionType;
        // Called explicitly so the parameter panels match the template's types right after they
        // are assigned.
        UpdateActionTypePanels();
        TemplateDescriptionText.Text = template.Description ?? string.Empty;
    }

    private async Task LoadRulesAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var rules = await _rulesClient.ListAsync();
                // A cancelled load returns without touching the grid or status text; the same
                // check guards both error branches below.
                if (token.IsCancellationRequested) return;
                RulesGrid.ItemsSource = rules;
                // Times use the short-time format of the current culture, for example "Loaded 3
                // rule(s) at 14:05."
                StatusText.Text = $"Loaded {rules.Count} rule(s) at {DateTime.Now:t}.";
            }
            catch (RulesException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load rules: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Creates a new rule, or updates the rule being edited, from the wizard
    /// fields and then resets the form.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD100:Avoid async void methods", Justification = "WPF event handler.")]
    private async void SaveRuleButton_Click(object sender, RoutedEventArgs e)
    {
        var triggerType = TriggerTypeBox.Text.Trim();
        var actionType = ActionTypeBox.Text.Trim();

        // The builder is created from the edited rule's stored type and parameters (both null for
        // a new rule) before the form values are applied. A blank field calls no setter, so
        // clearing a box does not pass an empty value.
        var triggerParamBuilder = RuleEditorParameters.RestoreTriggerParameters(_editingTriggerType, _editingTriggerParams);
        if (string.Equals(triggerType, "device_offline", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(TriggerOfflineMinutesBox.Text))
        {
            // Integer style with invariant culture accepts "15" or " -5 " but rejects "1.5" and
            // "abc"; a rejected value stops the save with a status message, before anything is
            // sent and before the busy state starts.
            if (!int.TryParse(TriggerOfflineMinutesBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var offlineMinutes))
            {
                StatusText.Text = "Offline minutes must be a whole number.";
                return;
            }
            triggerParamBuilder.SetOfflineTimeoutMinutes(offlineMinutes);
        }

        if (string.Equals(triggerType, "schedule", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(TriggerCronBox.Text))
        {
            triggerParamBuilder.SetCron(TriggerCronBox.Text.Trim());
        }

        var actionParamBuilder = RuleEditorParameters.RestoreActionParameters(_editingActionType, _editingActionParams);
        // Each setter runs only when its action-type predicate matches and its box is non-blank,
        // so values left in hidden panels of another action type are not sent.
        if (RuleActionParameters.IsEmailAction(actionType) && !string.IsNullOrWhiteSpace(EmailRecipientBox.Text))
            actionParamBuilder.SetEmailRecipient(EmailRecipientBox.Text.Trim());
        if (RuleActionParameters.IsEmailAction(actionType) && !string.IsNullOrWhiteSpace(EmailSubjectBox.Text))
            actionParamBuilder.SetEmailSubject(EmailSubjectBox.Text.Trim());
        if (RuleActionParameters.IsEmailAction(actionType) && !string.IsNullOrWhiteSpace(EmailMessageBox.Text))
            actionParamBuilder.SetEmailMessage(EmailMessageBox.Text.Trim());

        if (RuleActionParameters.IsSmsAction(actionType) && !string.IsNullOrWhiteSpace(SmsPhoneBox.Text))
            actionParamBuilder.SetSmsPhone(SmsPhoneBox.Text.Trim());
        if (RuleActionParameters.IsSmsAction(actionType) && !string.IsNullOrWhiteSpace(SmsMessageBox.Text))
            actionParamBuilder.SetSmsMessage(SmsMessageBox.Text.Trim());

        if (RuleActionParameters.IsPoePortAction(actionType) && !string.IsNullOrWhiteSpace(PoePortBox.Text))
        {
            if (!int.TryParse(PoePortBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var poePort))
            {
                StatusText.Text = "PoE port must be a whole number.";
                return;
            }
            actionParamBuilder.SetPoePort(poePort);
        }

        if (RuleActionParameters.IsRecordNvrAction(actionType) && !string.IsNullOrWhiteSpace(RecordDurationBox.Text))
        {
            if (!int.TryParse(RecordDurationBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var recordDuration))
            {
                StatusText.Text = "Recording duration must be a whole number.";
                return;
            }
            actionParamBuilder.SetRecordingDuration(recordDuration);
        }

        if (RuleActionParameters.IsWebhookAction(actionType) && !string.IsNullOrWhiteSpace(WebhookUrlBox.Text))
            actionParamBuilder.SetWebhookUrl(WebhookUrlBox.Text.Trim());

        var triggerDeviceIdText = TriggerDeviceIdBox.Text.Trim();
        var actionDeviceIdText = ActionDeviceIdBox.Text.Trim();

        // Device ids are passed as trimmed text, so an empty box travels as an empty string. An
        // indeterminate Enabled check box counts as enabled through the ?? true.
        var upsert = new RuleUpsert(
            Name: NameBox.Text.Trim(),
            Enabled: EnabledCheckBox.IsChecked ?? true,
            TriggerType: triggerType,
            TriggerParams: triggerParamBuilder,
            TriggerDeviceIdText: triggerDeviceIdText,
            ActionType: actionType,
            ActionParams: actionParamBuilder,
            ActionDeviceIdText: actionDeviceIdText);

        await RunBusyAsync(async () =>
        {
            try
            {
                // The stored edit id chooses between updating that rule and creating a new one;
                // the status reports the id the server returned.
                if (_editingRuleId is { } ruleId)
                {
                    var updated = await _rulesClient.EditAsync(ruleId, upsert);
                    StatusText.Text = $"Rule {updated.Id} updated at {DateTime.Now:t}.";
                }
                else
                {
                    var created = await _rulesClient.CreateAsync(upsert);
                    StatusText.Text = $"Rule {created.Id} created at {DateTime.Now:t}.";
                }

                // The form is only reset after a successful call; on a RulesException or offline
                // error the wizard keeps its inputs so the user can retry.
                ClearForm();
            }
            catch (RulesException ex)
            {
                StatusText.Text = $"Failed to save rule: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void NewRuleButton_Click(object sender, RoutedEventArgs e)
    {
        ClearForm();
    }

    private void ClearForm()
    {
        // Dropping the edit state first means the next save creates a new rule and builds its
        // parameters from nothing instead of from the old rule.
        _editingRuleId = null;
        _editingTriggerType = null;
        _editingTriggerParams = null;
        _editingActionType = null;
        _editingActionParams = null;

        EditingRuleIdText.Text = _locale.Get("rulesTab.newRulePlaceholder");
        NameBox.Text = string.Empty;
        EnabledCheckBox.IsChecked = true;
        TriggerTypeBox.Text = string.Empty;
        TriggerDeviceIdBox.Text = string.Empty;
        ActionTypeBox.Text = string.Empty;
        ActionDeviceIdBox.Text = string.Empty;

        TriggerOfflineMinutesBox.Text = string.Empty;
        TriggerCronBox.Text = string.Empty;
        EmailRecipientBox.Text = string.Empty;
        EmailSubjectBox.Text = string.Empty;
        EmailMessageBox.Text = string.Empty;
        SmsPhoneBox.Text = string.Empty;
        SmsMessageBox.Text = string.Empty;
        PoePortBox.Text = string.Empty;
        RecordDurationBox.Text = string.Empty;
        WebhookUrlBox.Text = string.Empty;
        // After the boxes are emptied, this collapses every parameter panel and the webhook
        // warning.
        UpdateActionTypePanels();

        WizardValidationText.Visibility = Visibility.Collapsed;
        GoToStep(1);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Edit buttons carry the whole Rule in Tag, while Trigger and Delete buttons carry only
        // the int id.
        if (sender is not Button { Tag: Rule rule })
        {
            return;
        }

        _editingRuleId = rule.Id;
        _editingTriggerType = rule.TriggerType;
        _editingTriggerParams = rule.TriggerParams;
        _editingActionType = rule.ActionType;
        _editingActionParams = rule.ActionParams;

        EditingRuleIdText.Text = rule.Id.ToString();
        NameBox.Text = rule.Name;
        EnabledCheckBox.IsChecked = rule.Enabled;
        TriggerTypeBox.Text = rule.TriggerType;
        // Nullable device ids become empty text when absent.
        TriggerDeviceIdBox.Text = rule.TriggerDeviceId?.ToString() ?? string.Empty;
        ActionTypeBox.Text = rule.ActionType;
        ActionDeviceIdBox.Text = rule.ActionDeviceId?.ToString() ?? string.Empty;

        // Parameter values are only recovered when stored as strings; a timeout or port held as a
        // JSON number shows an empty box.
        TriggerOfflineMinutesBox.Text = GetDictionaryValue(rule.TriggerParams, "timeout_minutes");
        TriggerCronBox.Text = GetDictionaryValue(rule.TriggerParams, "cron");
        EmailRecipientBox.Text = GetActionParamString(rule, "email");
        EmailSubjectBox.Text = GetActionParamString(rule, "subject");
        // Email and SMS both read the shared "message" key, so both message boxes receive the same
        // text.
        EmailMessageBox.Text = GetActionParamString(rule, "message");
        SmsPhoneBox.Text = GetActionParamString(rule, "phone");
        SmsMessageBox.Text = GetActionParamString(rule, "message");
        PoePortBox.Text = GetActionParamString(rule, "port");
        RecordDurationBox.Text = GetActionParamString(rule, "duration");
        WebhookUrlBox.Text = GetActionParamString(rule, "url");
        UpdateActionTypePanels();

        WizardValidationText.Visibility = Visibility.Collapsed;
        GoToStep(1);
    }

    private async void TriggerButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int ruleId })
        {
            return;
        }

        // Nothing is sent when the confirmation dialog returns false.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("rulesTab.confirmManualTriggerTitle"),
                string.Format(_locale.Get("rulesTab.confirmManualTriggerMessage"), ruleId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _rulesClient.TriggerAsync(ruleId);
                // The result object is inserted into the status text through its string form.
                StatusText.Text = $"Rule {ruleId} triggered at {DateTime.Now:t}: {result}";
            }
            catch (RulesException ex)
            {
                StatusText.Text = $"Failed to trigger rule {ruleId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int ruleId })
        {
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("rulesTab.confirmDeleteTitle"),
                string.Format(_locale.Get("rulesTab.confirmDeleteMessage"), ruleId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _rulesClient.DeleteAsync(ruleId);
                StatusText.Text = $"Rule {ruleId} deleted at {DateTime.Now:t}.";

                // If the deleted rule was open in the wizard, the form is reset so a later save
                // does not try to edit an id that no longer exists.
                if (_editingRuleId == ruleId)
                {
                    ClearForm();
                }
            }
            catch (RulesException ex)
            {
                StatusText.Text = $"Failed to delete rule {ruleId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The grid reloads after the delete attempt whatever its outcome, with a new load token.
        await LoadRulesAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Switching action type refreshes which parameter panels are visible from
    /// the current ComboBox text; panels that do not match are collapsed.
    /// </summary>
    private void ActionTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActionTypePanels();
    }

    private void ActionTypeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateActionTypePanels();
    }

    private void TriggerTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActionTypePanels();
    }

    private void TriggerTypeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateActionTypePanels();
    }

    private void UpdateActionTypePanels()
    {
        // Raw, untrimmed text is compared here; unlike the save path, leading or trailing spaces
        // stop a panel from showing. Despite the name, the two trigger panels are updated too.
        var triggerType = TriggerTypeBox.Text;
        var actionType = ActionTypeBox.Text;

        OfflineTriggerPanel.Visibility = string.Equals(triggerType, "device_offline", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        ScheduleTriggerPanel.Visibility = string.Equals(triggerType, "schedule", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        EmailActionPanel.Visibility = RuleActionParameters.IsEmailAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;

        SmsActionPanel.Visibility = RuleActionParameters.IsSmsAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;

        PoeActionPanel.Visibility = RuleActionParameters.IsPoePortAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;

        RecordNvrActionPanel.Visibility = RuleActionParameters.IsRecordNvrAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;

        WebhookActionPanel.Visibility = RuleActionParameters.IsWebhookAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The webhook warning follows the webhook panel's visibility exactly.
        WebhookWarningText.Visibility = RuleActionParameters.IsWebhookAction(actionType)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static string GetActionParamString(Rule rule, string key)
    {
        return GetDictionaryValue(rule.ActionParams, key);
    }

    private static string GetDictionaryValue(IReadOnlyDictionary<string, object>? dictionary, string key)
    {
        if (dictionary is null || !dictionary.TryGetValue(key, out var value))
            return string.Empty;
        // Only plain strings and JSON string elements produce text; missing keys, a null
        // dictionary, and values of any other kind, including JSON numbers and booleans, come back
        // as empty strings.
        return value switch
        {
            string asString => asString,
            System.Text.Json.JsonElement element when element.ValueKind == System.Text.Json.JsonValueKind.String
                => element.GetString() ?? string.Empty,
            _ => string.Empty
        };
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        // Load, Save and New are disabled while a call runs, so they cannot start overlapping
        // requests; the Edit, Trigger and Delete buttons in the grid are not affected.
        BusyBar.Visibility = Visibility.Visible;
        LoadRulesButton.IsEnabled = false;
        SaveRuleButton.IsEnabled = false;
        NewRuleButton.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadRulesButton.IsEnabled = true;
            SaveRuleButton.IsEnabled = true;
            NewRuleButton.IsEnabled = true;
        }
    }
}

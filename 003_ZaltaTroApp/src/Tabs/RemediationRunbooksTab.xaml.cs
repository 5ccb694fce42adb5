/*
 * Manages remediation runbooks in a tab: it lists them, edits and saves one at a time, toggles
 * enabled state, dry-runs, executes, deletes, and shows a runbook's execution history, all through
 * the injected client. Every server call runs inside RunBusyAsync, which shows the busy bar and
 * disables the main buttons for its duration. The editor state is the form fields plus
 * _editingRunbookId, which decides whether Save creates or updates. Save, Toggle and Delete each
 * finish by starting a fresh fenced load, so the grid reflects the server after every change,
 * successful or not.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class RemediationRunbooksTab : UserControl
{
    private readonly IRemediationRunbooksClient _remediationClient;
    private readonly LocaleCatalog _locale;

    /// <summary>
    /// Null means the editor holds a new runbook and Save creates it; a value means Save updates
    /// that id. Edit sets it, and ClearEditor resets it after a successful save or on New.
    /// </summary>
    private int? _editingRunbookId;

    public RemediationRunbooksTab(IRemediationRunbooksClient remediationClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _remediationClient = remediationClient;
        _locale = locale;

        // Each Loaded event starts a fenced load, so the grid fills when the tab first appears
        // without a button press.
        Loaded += async (_, _) => await LoadRunbooksAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Fences overlapping runbook loads: only the newest load ever mutates the grid, a
    /// superseded load is a no-op (never an error banner).
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>
    /// Parses the actions-editor JSON text into the <see cref="RemediationAction"/> list
    /// stored with the runbook.
    /// </summary>
    public static IReadOnlyList<RemediationAction> ParseActionsJson(string json)
        => RemediationActionsParser.Parse(json);

    private async void LoadRunbooksButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click takes a new token from the guard, so an older load still in flight will find
        // its token cancelled and discard its result.
        await LoadRunbooksAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// The token is not passed to GetAllAsync, so the fetch always completes; it is only checked
    /// afterwards to decide whether this load may still write to the grid and status text.
    /// Exceptions other than the two caught types propagate after RunBusyAsync restores the
    /// buttons.
    /// </summary>
    private async Task LoadRunbooksAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var runbooks = await _remediationClient.GetAllAsync();
                // A newer load fired while this one was fetching -- applying a stale result
                // would clobber fresher grid data. Treat as a silent no-op, never an error.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                RunbooksGrid.ItemsSource = runbooks;
                // For example, three runbooks loaded at 14:05 produce "Loaded 3 runbook(s) at
                // 14:05." in the current culture's short time format.
                StatusText.Text = $"Loaded {runbooks.Count} runbook(s) at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                // Same fence for error banners: a superseded load never clobbers fresher state
                // with a stale error.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = $"Failed to load runbooks: {exception.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // HttpRequestException covers transport failures, so a localized offline message
                // is shown instead of the exception text.
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveRunbookButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is checked first, so a blank name is reported even when the actions JSON is
        // also invalid.
        if (string.IsNullOrWhiteSpace(RunbookNameBox.Text))
        {
            StatusText.Text = "Enter a runbook name.";
            return;
        }

        // Validate the actions editor before attempting any HTTP so a parse error is shown
        // immediately instead of a generic failure mid-save.
        IReadOnlyList<RemediationAction> actions;
        try
        {
            actions = ParseActionsJson(ActionsJsonBox.Text);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            StatusText.Text = $"Invalid actions JSON: {exception.Message}";
            return;
        }

        var name = RunbookNameBox.Text.Trim();
        // A blank alert type becomes an empty string, while a blank description becomes null, so
        // the two blanks reach the server differently.
        var triggerAlertType = string.IsNullOrWhiteSpace(TriggerAlertTypeBox.Text)
            ? string.Empty
            : TriggerAlertTypeBox.Text.Trim();
        var description = string.IsNullOrWhiteSpace(RunbookDescriptionBox.Text)
            ? null
            : RunbookDescriptionBox.Text.Trim();
        // A blank device type defaults to "any", the same value ClearEditor writes into the box.
        var triggerDeviceType = string.IsNullOrWhiteSpace(TriggerDeviceTypeBox.Text)
            ? "any"
            : TriggerDeviceTypeBox.Text.Trim();
        // Parsing uses the current culture; "75.5" gives 75.5, and blank or unparsable text such
        // as "high" gives a null threshold rather than an error.
        double? triggerThreshold = double.TryParse(TriggerThresholdBox.Text, out var threshold)
            ? threshold
            : null;
        // An unchecked or indeterminate check box both save as disabled.
        var enabled = RunbookEnabledCheckBox.IsChecked ?? false;
        // Non-integer text falls back to 60 minutes, so "" and "1h" both save a 60-minute
        // cooldown, while "15" saves 15.
        var cooldownMinutes = int.TryParse(CooldownMinutesBox.Text, out var cooldown) ? cooldown : 60;

        var upsert = new RunbookUpsert(
            name,
            triggerAlertType,
            actions,
            description,
            triggerDeviceType,
            triggerThreshold,
            enabled,
            cooldownMinutes);

        // The editing id is read here, after the form fields, so the id loaded by Edit decides
        // between update and create.
        await RunBusyAsync(async () =>
        {
            try
            {
                if (_editingRunbookId is { } runbookId)
                {
                    await _remediationClient.UpdateAsync(runbookId, upsert);
                    StatusText.Text = $"Runbook {runbookId} updated at {DateTime.Now:t}.";
                }
                else
                {
                    var createdRunbookId = await _remediationClient.CreateAsync(upsert);
                    StatusText.Text = $"Runbook {createdRunbookId} created at {DateTime.Now:t}.";
                    // The new id is copied into the history box so Load History targets the
                    // runbook just created.
                    HistoryRunbookIdBox.Text = createdRunbookId.ToString();
                }
                // The editor is cleared only on success; after a failed save the user's input
                // stays in place for correction.
                ClearEditor();
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Failed to save runbook: {exception.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The reload runs whether the save succeeded or failed, keeping the grid in step with the
        // server.
        await LoadRunbooksAsync(_loadGuard.BeginLoad());
    }

    private void NewRunbookButton_Click(object sender, RoutedEventArgs e)
    {
        ClearEditor();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Edit, Toggle and Execute buttons carry the whole Runbook in Tag; any other sender is
        // ignored.
        if (sender is not Button { Tag: Runbook runbook })
        {
            return;
        }

        // Setting the id here makes the next Save an update of this runbook instead of a create.
        _editingRunbookId = runbook.Id;
        EditingRunbookIdText.Text = runbook.Id.ToString();
        HistoryRunbookIdBox.Text = runbook.Id.ToString();
        RunbookNameBox.Text = runbook.Name;
        RunbookDescriptionBox.Text = runbook.Description ?? string.Empty;
        TriggerDeviceTypeBox.Text = runbook.TriggerDeviceType;
        TriggerAlertTypeBox.Text = runbook.TriggerAlertType;
        TriggerThresholdBox.Text = runbook.TriggerThreshold?.ToString() ?? string.Empty;
        CooldownMinutesBox.Text = runbook.CooldownMinutes.ToString();
        RunbookEnabledCheckBox.IsChecked = runbook.Enabled;
        // The actions are written back as an indented JSON array of objects with "type" and
        // "params" keys, which is the text Save parses when the runbook is saved again.
        ActionsJsonBox.Text = JsonSerializer.Serialize(
            runbook.Actions.Select(action => new Dictionary<string, object>
            {
                ["type"] = action.Type,
                ["params"] = action.Params,
            }),
            new JsonSerializerOptions { WriteIndented = true });
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Runbook runbook })
        {
            return;
        }

        // Toggling is a full upsert round-trip carrying the runbook's existing fields and
        // actions through unchanged.
        var upsert = new RunbookUpsert(
            runbook.Name,
            runbook.TriggerAlertType,
            runbook.Actions,
            runbook.Description,
            runbook.TriggerDeviceType,
            runbook.TriggerThreshold,
            !runbook.Enabled,
            runbook.CooldownMinutes);

        // Only Enabled is flipped; every other field, including the actions, is sent back exactly
        // as held by the grid row.
        await RunBusyAsync(async () =>
        {
            try
            {
                await _remediationClient.UpdateAsync(runbook.Id, upsert);
                // The message uses the old state: a row that was enabled reports "disabled",
                // because the update just flipped it.
                StatusText.Text = $"Runbook {runbook.Id} {(runbook.Enabled ? "disabled" : "enabled")} at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Failed to toggle runbook: {exception.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await LoadRunbooksAsync(_loadGuard.BeginLoad());
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        // Test and Delete buttons carry only the integer id in Tag, unlike Edit, Toggle and
        // Execute.
        if (sender is not Button { Tag: int runbookId })
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _remediationClient.TestAsync(runbookId);
                // An empty action list is shown as a placeholder line so the result panel never
                // shows an empty actions section.
                var actionLines = result.ActionResults.Count == 0
                    ? "(no actions -- runbook may have been skipped, e.g. cooldown)"
                    : string.Join(
                        Environment.NewLine,
                        result.ActionResults.Select(action => $"  [{action.Type}] {action.RawDetail}"));
                // The reason/error line appears only when ErrorMessage is non-null; otherwise the
                // panel runs straight from status to the action list.
                ResultText.Text =
                    $"DRY RUN of runbook {runbookId} at {DateTime.Now:t}\n" +
                    $"execution_id={result.ExecutionId}, status={result.Status}\n" +
                    (result.ErrorMessage is null ? string.Empty : $"reason/error: {result.ErrorMessage}\n") +
                    $"actions:\n{actionLines}\n\n" +
                    "This was a real, side-effect-free server-side dry run -- no device was actually touched.";
                StatusText.Text = $"Dry-run of runbook {runbookId} completed at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Failed to dry-run runbook {runbookId}: {exception.Message}";
                // Server-side failures are echoed into the result panel; an HTTP failure leaves
                // the panel's previous contents in place.
                ResultText.Text = exception.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Runbook runbook })
        {
            return;
        }

        // Real-world side effects on actual fleet devices -- confirm before executing.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("remediationRunbooksTab.confirmExecuteTitle"),
                string.Format(_locale.Get("remediationRunbooksTab.confirmExecuteMessage"), runbook.Name, runbook.Id)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // No reload follows execution, so the grid keeps showing its last loaded data
                // until the next load.
                await _remediationClient.ExecuteAsync(runbook.Id);
                StatusText.Text = $"Runbook {runbook.Id} executed at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Cannot execute runbook {runbook.Id} for real: {exception.Message}";
                ResultText.Text = exception.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int runbookId })
        {
            return;
        }

        // Deletion needs explicit confirmation; a declined dialog returns before any server call.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("remediationRunbooksTab.confirmDeleteTitle"),
                string.Format(_locale.Get("remediationRunbooksTab.confirmDeleteMessage"), runbookId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _remediationClient.DeleteAsync(runbookId);
                StatusText.Text = $"Runbook {runbookId} deleted at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Failed to delete runbook {runbookId}: {exception.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // As with Save, the reload runs after both successful and failed deletes.
        await LoadRunbooksAsync(_loadGuard.BeginLoad());
    }

    private async void LoadHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // The id must parse as a whole integer: "42" works, while "42a" or an empty box stops here
        // with a prompt.
        if (!int.TryParse(HistoryRunbookIdBox.Text, out var runbookId))
        {
            StatusText.Text = "Enter a numeric runbook id for history.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var executions = await _remediationClient.GetExecutionsAsync(runbookId);
                // The history grid is replaced wholesale, so it always shows only the runbook
                // whose id was entered.
                HistoryGrid.ItemsSource = executions;
                StatusText.Text = $"Loaded {executions.Count} execution(s) for runbook {runbookId} at {DateTime.Now:t}.";
            }
            catch (RemediationException exception)
            {
                StatusText.Text = $"Failed to load runbook history: {exception.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Restores the defaults that Save also falls back to: device type "any", 60-minute cooldown,
    /// enabled checked and no editing id.
    /// </summary>
    private void ClearEditor()
    {
        _editingRunbookId = null;
        EditingRunbookIdText.Text = _locale.Get("remediationRunbooksTab.editingIdNewRunbook");
        RunbookNameBox.Text = string.Empty;
        RunbookDescriptionBox.Text = string.Empty;
        TriggerDeviceTypeBox.Text = "any";
        TriggerAlertTypeBox.Text = string.Empty;
        TriggerThresholdBox.Text = string.Empty;
        CooldownMinutesBox.Text = "60";
        RunbookEnabledCheckBox.IsChecked = true;
        ActionsJsonBox.Text = string.Empty;
    }

    /// <summary>
    /// Only these four buttons are disabled; the row buttons in the grid stay usable while a call
    /// is running.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadRunbooksButton.IsEnabled = false;
        SaveRunbookButton.IsEnabled = false;
        NewRunbookButton.IsEnabled = false;
        LoadHistoryButton.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            // Running in finally means the bar hides and the buttons come back even when the
            // action throws an exception the callers do not catch.
            BusyBar.Visibility = Visibility.Collapsed;
            LoadRunbooksButton.IsEnabled = true;
            SaveRunbookButton.IsEnabled = true;
            NewRunbookButton.IsEnabled = true;
            LoadHistoryButton.IsEnabled = true;
        }
    }
}

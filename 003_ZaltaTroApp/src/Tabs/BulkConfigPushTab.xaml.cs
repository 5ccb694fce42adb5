/*
 * Lets the user compose a bulk configuration push for many devices, submit it, and follow its
 * progress. A three-step wizard collects a job name, a device type, target device ids and
 * `key=value` template text. `BuildPayload` turns those fields into a request, which feeds both
 * the step-3 preview and the confirmed push. Saved templates can be listed, loaded back into the
 * editor, or saved from it. Submitted, retried or opened jobs are polled until they finish. Most
 * network calls run inside `RunBusyAsync`, and client and offline errors are reported in the
 * status text instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class BulkConfigPushTab : UserControl
{
    private readonly IBulkConfigPushClient _bulkConfigPushClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Current wizard page, kept between 1 and 3 by the Back and Next handlers and read by
    /// `UpdateWizardStep` to show the matching panel.
    /// </summary>
    private int _wizardStep = 1;

    public BulkConfigPushTab(IBulkConfigPushClient bulkConfigPushClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _bulkConfigPushClient = bulkConfigPushClient;
        _locale = locale;
        // Applies step 1 before first display, so only the first panel is visible and Back starts
        // disabled.
        UpdateWizardStep();
        // Job history is fetched each time the control raises `Loaded`, not only the first time.
        Loaded += async (_, _) => await LoadJobsButton_ClickAsync();
    }

    /// <summary>
    /// Splits on commas and line breaks, trims each entry, drops empty ones and removes duplicates
    /// ignoring case, keeping the first spelling seen; e.g. "a1, A1\r\nb2,," gives ["a1", "b2"],
    /// and blank text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseTargetDeviceIds(string input)
    {
        return input
            .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void WizardBackButton_Click(object sender, RoutedEventArgs e)
    {
        _wizardStep = Math.Max(1, _wizardStep - 1);
        UpdateWizardStep();
    }

    private void WizardNextButton_Click(object sender, RoutedEventArgs e)
    {
        _wizardStep = Math.Min(3, _wizardStep + 1);
        // The preview is rebuilt every time step 3 is entered, so it shows the fields as they are
        // now rather than as they were on an earlier visit.
        if (_wizardStep == 3) BuildPreview();
        UpdateWizardStep();
    }

    private void UpdateWizardStep()
    {
        // Any step other than 1 or 2 falls through to the step 3 caption.
        WizardStepText.Text = _wizardStep switch
        {
            1 => _locale.Get("bulkConfigPushTab.wizardStep1"),
            2 => _locale.Get("bulkConfigPushTab.wizardStep2"),
            _ => _locale.Get("bulkConfigPushTab.wizardStep3"),
        };
        WizardStep1Panel.Visibility = _wizardStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep2Panel.Visibility = _wizardStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep3Panel.Visibility = _wizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        WizardBackButton.IsEnabled = _wizardStep > 1;
        // Next is disabled on the last page, so `BuildPreview` runs at most once per arrival at
        // step 3.
        WizardNextButton.IsEnabled = _wizardStep < 3;
    }

    private async void LoadTemplatesButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var templates = await _bulkConfigPushClient.GetTemplatesAsync();
                TemplatesListBox.ItemsSource = templates;
                TemplatesListBox.DisplayMemberPath = nameof(ConfigTemplate.Name);
                StatusText.Text = $"Loaded {templates.Count} saved template(s) at {DateTime.Now:t}.";
            }
            catch (BulkConfigPushException ex)
            {
                StatusText.Text = $"Failed to load templates: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        // These checks run before the busy state, so a missing name, a missing type or malformed
        // template text never reaches the client.
        if (string.IsNullOrWhiteSpace(JobNameBox.Text)) { StatusText.Text = "Enter a job or template name first."; return; }
        if (DeviceTypeComboBox.SelectedItem is not ComboBoxItem { Content: string selectedType }) { StatusText.Text = "Select a device type."; return; }
        Dictionary<string, object?> configTemplate;
        try { configTemplate = ParseConfigTemplate(ConfigTemplateBox.Text); }
        catch (FormatException ex) { StatusText.Text = $"Config template has an error: {ex.Message}"; return; }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The name is trimmed here, so surrounding spaces typed in the box are not saved.
                var save = await _bulkConfigPushClient.SaveTemplateAsync(JobNameBox.Text.Trim(), selectedType, configTemplate);
                StatusText.Text = $"Saved template {save.TemplateId} at {DateTime.Now:t}.";
            }
            catch (BulkConfigPushException ex)
            {
                StatusText.Text = $"Failed to save template: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void TemplatesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deselection (a null item) or any item that is not a `ConfigTemplate` leaves the editor
        // untouched.
        if (TemplatesListBox.SelectedItem is not ConfigTemplate template) return;
        JobNameBox.Text = template.Name;
        // If no combo item matches the template's device type, the previous selection stays. The
        // target device ids are never changed by loading a template.
        SelectComboItem(DeviceTypeComboBox, template.DeviceType);
        // The stored body is written back as dotted `key=value` lines, so it can be edited and
        // parsed again by `ParseConfigTemplate`.
        ConfigTemplateBox.Text = FlattenTemplate(template.ConfigTemplateBody);
        StatusText.Text = $"Loaded template \"{template.Name}\" (id {template.Id}) into the editor -- review before pushing.";
    }

    private void BuildPreview()
    {
        try
        {
            var payload = BuildPayload();
            PreviewTextBox.Text = $"Name: {payload.Name}{Environment.NewLine}Type: {payload.DeviceType}{Environment.NewLine}Targets ({payload.TargetDeviceIds.Count}): {string.Join(", ", payload.TargetDeviceIds)}{Environment.NewLine}{Environment.NewLine}{FlattenTemplate(payload.ConfigTemplate)}";
        }
        catch (Exception ex) when (ex is BulkConfigPushException or FormatException)
        {
            // Validation and parse errors are shown in the preview box itself rather than in the
            // status text.
            PreviewTextBox.Text = ex.Message;
        }
    }

    private async void PushButton_Click(object sender, RoutedEventArgs e)
    {
        BulkConfigJobRequestPayload payload;
        // The payload is rebuilt from the current fields instead of reusing the preview, so edits
        // made after previewing are what get pushed.
        try { payload = BuildPayload(); }
        catch (Exception ex) when (ex is BulkConfigPushException or FormatException)
        {
            StatusText.Text = ex.Message;
            return;
        }

        // The localized message receives, in order: name, device type, target count, comma-joined
        // ids and the flattened template.
        var message = string.Format(
            _locale.Get("bulkConfigPushTab.confirmMessage"),
            payload.Name,
            payload.DeviceType,
            payload.TargetDeviceIds.Count,
            string.Join(", ", payload.TargetDeviceIds),
            FlattenTemplate(payload.ConfigTemplate));
        // Uses the typed variant of the dialog and passes the job name to it; declining returns
        // before any network call.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("bulkConfigPushTab.confirmTitle"), message, payload.Name))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                var jobId = await _bulkConfigPushClient.PushAsync(payload);
                // Filling the retry box with the new id lets Retry and Open act on this job
                // without retyping it.
                RetryJobIdBox.Text = jobId.ToString();
                StatusText.Text = $"Bulk config push job {jobId} submitted at {DateTime.Now:t}.";
                JobStatusText.Text = $"Job {jobId} submitted. Polling...";
                // Polling runs inside the busy wrapper, so the action buttons stay disabled until
                // the job finishes or polling gives up, which can take about a minute.
                await PollJobStatusAsync(jobId);
            }
            catch (BulkConfigPushException ex)
            {
                StatusText.Text = $"Failed to push bulk config: {ex.Message}";
                JobStatusText.Text = ex.Message;
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private BulkConfigJobRequestPayload BuildPayload()
    {
        // Checks run in order: device type, then target parsing, then template parsing (which can
        // throw `FormatException`). The client's `BuildRequest` is reached only if all of them
        // pass, and callers catch both exception types.
        if (DeviceTypeComboBox.SelectedItem is not ComboBoxItem { Content: string selectedType })
            throw new BulkConfigPushException(0, "Select a device type.");
        var targets = ParseTargetDeviceIds(TargetDeviceIdsBox.Text);
        var template = ParseConfigTemplate(ConfigTemplateBox.Text);
        return _bulkConfigPushClient.BuildRequest(JobNameBox.Text.Trim(), selectedType, template, targets);
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Empty or non-numeric text stops here, before the confirmation dialog.
        if (!int.TryParse(RetryJobIdBox.Text, out var jobId))
        {
            StatusText.Text = "Enter a numeric job id to retry.";
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("bulkConfigPushTab.confirmRetryTitle"), string.Format(_locale.Get("bulkConfigPushTab.confirmRetryMessage"), jobId)))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                var newJobId = await _bulkConfigPushClient.RetryAsync(jobId);
                // The retry yields a different job id, and the box is updated to it, so a second
                // retry targets the newest attempt rather than the original.
                RetryJobIdBox.Text = newJobId.ToString();
                StatusText.Text = $"Retry of job {jobId} submitted as new job {newJobId} at {DateTime.Now:t}.";
                JobStatusText.Text = $"Job {newJobId} (retry of {jobId}) submitted. Polling...";
                await PollJobStatusAsync(newJobId);
            }
            catch (BulkConfigPushException ex)
            {
                StatusText.Text = $"Failed to retry job {jobId}: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadJobsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadJobsButton_ClickAsync();
    }

    /// <summary>
    /// Shared by the Load Jobs button and the `Loaded` handler, so both go through the same busy
    /// and error handling.
    /// </summary>
    private async Task LoadJobsButton_ClickAsync()
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var jobs = await _bulkConfigPushClient.GetJobsAsync();
                JobsGrid.ItemsSource = jobs;
                StatusText.Text = $"Loaded {jobs.Count} bulk config job(s) at {DateTime.Now:t}.";
            }
            catch (BulkConfigPushException ex)
            {
                StatusText.Text = $"Failed to load jobs: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void OpenJobButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a row bound to a `BulkConfigJobStatus` can be opened; with nothing selected no
        // request is made.
        if (JobsGrid.SelectedItem is not BulkConfigJobStatus selectedStatus)
        {
            StatusText.Text = "Select a job from history first.";
            return;
        }

        RetryJobIdBox.Text = selectedStatus.JobId.ToString();
        JobStatusText.Text = $"Opening job {selectedStatus.JobId}...";
        // This polling is not wrapped in `RunBusyAsync`, so the buttons stay enabled while it
        // runs.
        await PollJobStatusAsync(selectedStatus.JobId);
    }

    /// <summary>
    /// Asks for the job status up to 30 times, waiting 2 seconds after each reply that is not
    /// finished. That gives roughly 60 seconds of waiting, which is the figure in the final
    /// message. A client or offline error stops polling at once.
    /// </summary>
    private async Task PollJobStatusAsync(int jobId)
    {
        const int maxPolls = 30;
        for (var poll = 0; poll < maxPolls; poll++)
        {
            try
            {
                var status = await _bulkConfigPushClient.GetJobStatusAsync(jobId);
                // A missing device name is shown as "?" so every target still gets its own line.
                var resultLines = string.Join(Environment.NewLine, status.Results.Select(r => $"  {r.TargetDeviceId} ({r.DeviceName ?? "?"}): {r.Status}"));
                JobStatusText.Text = $"Job {status.JobId} \"{status.Name}\" -- device_type={status.DeviceType}, status={status.Status}, {status.Succeeded}/{status.Total} succeeded, {status.Failed} failed{Environment.NewLine}{Environment.NewLine}{resultLines}";
                // Only "done", "partial" and "failed" end polling early; any other status counts
                // as still running.
                if (status.Status is "done" or "partial" or "failed")
                {
                    StatusText.Text = $"Job {jobId} finished ({status.Status}) at {DateTime.Now:t}.";
                    return;
                }
            }
            catch (BulkConfigPushException ex)
            {
                JobStatusText.Text = $"Failed to poll job {jobId}: {ex.Message}";
                return;
            }
            catch (System.Net.Http.HttpRequestException)
            {
                JobStatusText.Text = "Offline while polling job status -- check back later.";
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        StatusText.Text = $"Job {jobId} still running after {maxPolls * 2}s -- stopped polling, check back later.";
    }

    /// <summary>
    /// Parses flat, form-shaped text -- one `key=value` per line (blank lines and lines
    /// starting with `#` ignored) -- into a config-template dictionary. `key` may be dotted
    /// (e.g. `telemetry.interval`) to build a nested object, e.g.:
    /// <code>
    /// mode=airplane
    /// telemetry.interval=30
    /// flag.enabled=true
    /// </code>
    /// gives `{ "mode": "airplane", "telemetry": { "interval": 30 }, "flag": { "enabled": true } }`.
    /// Values parse as double when numeric, "true"/"false" as boolean, otherwise as a bare string.
    /// </summary>
    private static Dictionary<string, object?> ParseConfigTemplate(string text)
    {
        // Splitting on '\n' and trimming each line also strips the '\r' of CRLF text.
        var root = new Dictionary<string, object?>();
        // Blank and comment lines still advance the counter, so error line numbers match what the
        // user sees in the editor.
        var lineNumber = 0;
        foreach (var rawLine in text.Split('\n'))
        {
            lineNumber++;
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var separatorIndex = line.IndexOf('=');
            // Rejects lines with no '=' and lines whose key would be empty. Only the first '='
            // separates, so "a=b=c" gives key "a" and value "b=c".
            if (separatorIndex <= 0)
                throw new FormatException($"Line {lineNumber}: expected \"key=value\", got \"{rawLine}\"");
            var key = line[..separatorIndex].Trim();
            var rawValue = line[(separatorIndex + 1)..].Trim();
            // Only lowercase "true" and "false" become booleans. Numbers use invariant culture, so
            // "1e3" becomes 1000.0 and "1,5" stays a string. An empty value becomes an empty
            // string.
            object? value = rawValue switch
            {
                "true" => true,
                "false" => false,
                _ when double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
                _ => rawValue,
            };

            // Empty segments are dropped, so "a..b" nests like "a.b", while a key of only dots
            // such as "." is rejected below.
            var parts = key.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new FormatException($"Line {lineNumber}: empty key");
            var node = root;
            for (var i = 0; i < parts.Length - 1; i++)
            {
                // A scalar already stored at an intermediate segment is replaced by a new object;
                // e.g. "a=1" followed by "a.b=2" yields `{ "a": { "b": 2 } }`.
                if (!node.TryGetValue(parts[i], out var existing) || existing is not Dictionary<string, object?> child)
                {
                    child = new Dictionary<string, object?>();
                    node[parts[i]] = child;
                }
                node = child;
            }
            // A repeated key overwrites the earlier value, so the last line wins; this can also
            // replace a whole nested object with a scalar.
            node[parts[^1]] = value;
        }
        return root;
    }

    /// <summary>
    /// Turns a nested template back into dotted key=value lines, the reverse of
    /// ParseConfigTemplate. Values are written with invariant-culture formatting and no escaping, and
    /// lines follow the dictionary's enumeration order.
    /// </summary>
    private static string FlattenTemplate(IReadOnlyDictionary<string, object?> template, string prefix = "")
    {
        var output = new System.Text.StringBuilder();
        foreach (var (key, value) in template)
        {
            var fullKey = prefix.Length == 0 ? key : $"{prefix}.{key}";
            // Parsed templates nest `Dictionary<string, object?>`, which implements
            // `IReadOnlyDictionary`, so they recurse here. An empty nested object produces no
            // lines, and a null value is written as "key=".
            if (value is IReadOnlyDictionary<string, object?> nested)
                output.Append(FlattenTemplate(nested, fullKey));
            else
                output.AppendLine(FormattableString.Invariant($"{fullKey}={value}"));
        }
        return output.ToString();
    }

    private static void SelectComboItem(ComboBox comboBox, string content)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            // Matching ignores case and stops at the first match; with no match the combo keeps
            // its current selection.
            if (string.Equals(item.Content as string, content, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Disables the six action buttons and shows the busy bar while the action runs. The `finally`
    /// block re-enables all of them even if the action throws, so a failed call never leaves the
    /// tab locked.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadTemplatesButton.IsEnabled = false;
        SaveTemplateButton.IsEnabled = false;
        PushButton.IsEnabled = false;
        RetryButton.IsEnabled = false;
        LoadJobsButton.IsEnabled = false;
        OpenJobButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadTemplatesButton.IsEnabled = true;
            SaveTemplateButton.IsEnabled = true;
            PushButton.IsEnabled = true;
            RetryButton.IsEnabled = true;
            LoadJobsButton.IsEnabled = true;
            OpenJobButton.IsEnabled = true;
        }
    }
}

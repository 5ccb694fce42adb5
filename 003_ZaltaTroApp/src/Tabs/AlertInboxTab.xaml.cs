/*
 * Loads fault alerts and history alerts from the inbox client, plus optional alarm statistics from
 * the dashboard client, and merges them into one list. It overlays locally stored triage (owner
 * and priority) on that list and shows it in a grid that the filter, grouping and empty-state
 * controls reshape. Loading, acknowledging and investigating all run the reload through
 * RunBusyAsync, which locks the load and acknowledge buttons while the work runs. Every filter or
 * grouping change rebuilds the grid view from the in-memory list without refetching. The
 * alert-sound settings (mute, custom WAV file, test playback) are read from and written straight
 * to the preference store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaltaTro.Core.AlarmSpotter;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Ui;
using ZaltaTro.App.AlarmSpotter;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Windows;
using ZaltaTro.App.Windows.WizardSteps;

namespace ZaltaTro.App.Tabs;

public partial class AlertInboxTab : UserControl
{
    private readonly IAlertInboxClient _alertInboxClient;
    private readonly IDashboardClient? _dashboardClient;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Full merged and triage-applied feed; filtering never changes it, and its count decides
    /// whether a failed reload reports stale data or a plain failure.
    /// </summary>
    private List<AlertInboxItem> _allAlerts = new();
    // Carried across triage saves, reloads, and filter-driven re-applies.
    private AlertTriageSet _triageSet = AlertTriageSet.Empty;
    /// <summary>
    /// Persists the triage set; it is reloaded from here on every alert reload.
    /// </summary>
    private AlertTriageStore _triageStore;
    private UserPreferenceStore _preferenceStore;
    private IAlertSoundPlayer _soundPlayer;
    // Live alarm statistics from DashboardSummary.Alarms, refreshed on every reload.
    private AlarmStats? _faultAlarmStats;

    /// <summary>
    /// Only the inbox client is required; the store and sound-player dependencies fall back to new
    /// default instances, and a null dashboard client just disables the alarm statistics.
    /// </summary>
    public AlertInboxTab(
        IAlertInboxClient alertInboxClient,
        IDashboardClient? dashboardClient = null,
        AlertTriageStore? triageStore = null,
        UserPreferenceStore? preferenceStore = null,
        IAlertSoundPlayer? soundPlayer = null)
    {
        InitializeComponent();
        _alertInboxClient = alertInboxClient;
        _dashboardClient = dashboardClient;
        _triageStore = triageStore ?? new AlertTriageStore();
        _preferenceStore = preferenceStore ?? new UserPreferenceStore();
        _soundPlayer = soundPlayer ?? new WindowsAlertSoundPlayer();
        // Both handlers run on every Loaded event, so each time the control is loaded the alerts
        // are refetched and the sound settings are re-read.
        Loaded += async (_, _) =>
        {
            await LoadAlertsAsync(_loadGuard.BeginLoad());
        };
        Loaded += (_, _) => RefreshAlertSoundSettingsUi();
    }

    /// <summary>
    /// Shows the alert-sound mute state and the custom sound file, or the default label
    /// when no custom file is set.
    /// </summary>
    private void RefreshAlertSoundSettingsUi()
    {
        AlertSoundMuteCheck.IsChecked = _preferenceStore.LoadAlertSoundMuted();
        var customPath = _preferenceStore.LoadCustomAlertSoundPath();
        // A null or whitespace stored path means the default sound; otherwise only the file name
        // is shown, not the full path.
        AlertSoundCurrentFileText.Text = string.IsNullOrWhiteSpace(customPath)
            ? L("alertInboxTab.alertSoundDefaultValue")
            : Path.GetFileName(customPath);
    }

    private void AlertSoundMuteCheck_Changed(object sender, RoutedEventArgs e)
    {
        _preferenceStore.SaveAlertSoundMuted(AlertSoundMuteCheck.IsChecked == true);
    }

    private void AlertSoundChooseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only .wav files can be picked here.
        var dialog = new OpenFileDialog { Filter = "WAV audio (*.wav)|*.wav" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The full chosen path is stored; the display and status line show just its file name.
        _preferenceStore.SaveCustomAlertSoundPath(dialog.FileName);
        RefreshAlertSoundSettingsUi();
        StatusText.Text = string.Format(L("alertInboxTab.alertSoundFilePickedStatus"), Path.GetFileName(dialog.FileName));
    }

    private void AlertSoundUseDefaultButton_Click(object sender, RoutedEventArgs e)
    {
        _preferenceStore.SaveCustomAlertSoundPath(null);
        RefreshAlertSoundSettingsUi();
        StatusText.Text = L("alertInboxTab.alertSoundUseDefaultStatus");
    }

    private void AlertSoundTestButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The stored custom path is passed as-is, and it may be null when no custom file is
            // set.
            _soundPlayer.PlayAlert(_preferenceStore.LoadCustomAlertSoundPath());
        }
        catch
        {
            // Preview failure is cosmetic; stay silent.
        }
    }

    /// <summary>
    /// async void is required for the event handler signature; this starts a load with a fresh
    /// guard token.
    /// </summary>
    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAlertsAsync(_loadGuard.BeginLoad());
    }

    private void UnifiedEventsButton_Click(object sender, RoutedEventArgs e)
    {
        // Opened non-modally and owned by the window that hosts this tab.
        var window = new UnifiedEventsWindow { Owner = Window.GetWindow(this) };
        window.Show();
    }

    /// <summary>
    /// Fetches the history-alerts backlog tolerantly: an alert-inbox or HTTP failure, or
    /// malformed JSON, returns an empty list instead of propagating, so a server without
    /// the history endpoint doesn't fail the whole reload.
    /// </summary>
    internal static async Task<IReadOnlyList<AlertInboxItem>> FetchHistoryAlertsTolerantAsync(
        IAlertInboxClient client, int limit = 200)
    {
        try
        {
            // Only the three exception types below become an empty list; any other exception still
            // propagates to the caller.
            return (await client.GetHistoryAlertsAsync(limit)).Alerts;
        }
        catch (AlertInboxException)
        {
            return Array.Empty<AlertInboxItem>();
        }
        catch (HttpRequestException)
        {
            return Array.Empty<AlertInboxItem>();
        }
        catch (JsonException)
        {
            return Array.Empty<AlertInboxItem>();
        }
    }

    /// <summary>
    /// Tolerant fetch of the live alarm statistics. Returns null when there is no dashboard
    /// client, the summary is unsuccessful, or the request fails.
    /// </summary>
    internal static async Task<AlarmStats?> FetchAlarmStatsTolerantAsync(IDashboardClient? dashboardClient)
    {
        if (dashboardClient is null)
        {
            // With no dashboard client, the summary cards work from the alert list and null stats.
            return null;
        }
        try
        {
            var summary = await dashboardClient.GetSummaryAsync();
            // A summary that reports failure is treated the same as a failed request.
            return summary.Success ? summary.Alarms : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs one reload under the given token. The fault-alert fetch is strict, so its failure goes
    /// to the catch blocks. The history and stats fetches are tolerant and fall back to an empty
    /// list or null.
    /// </summary>
    private async Task LoadAlertsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var faultAlerts = await _alertInboxClient.GetAlertsAsync(200, false);
                // The history feed is merged into the grid; a failed history fetch yields
                // an empty list instead of failing the reload.
                var historyAlerts = await FetchHistoryAlertsTolerantAsync(_alertInboxClient);
                var faultAlarmStats = await FetchAlarmStatsTolerantAsync(_dashboardClient);
                // The stats field is written before the cancellation check, so it can change even
                // when the rest of this load is discarded.
                _faultAlarmStats = faultAlarmStats;
                // A load whose token is cancelled after the fetches leaves the list, grid and
                // status untouched.
                if (token.IsCancellationRequested) return;
                // The list is replaced, not appended to, so a reload never duplicates earlier
                // rows.
                _allAlerts = new List<AlertInboxItem>();
                _allAlerts.AddRange(faultAlerts.Alerts);
                _allAlerts.AddRange(historyAlerts);
                // Re-apply the stored triage over the merged feed.
                _triageSet = _triageStore.Load();
                _allAlerts = AlertTriageApplier.Apply(_allAlerts, _triageSet, DateTimeOffset.UtcNow).ToList();
                ApplyFilters();
                UpdateSummaryCards();
                // Combines the server's fault total with the number of history items fetched. For
                // example, 200 fault rows returned out of Total 350, plus 40 history items, gives
                // 390 as the total shown next to the loaded count.
                var total = faultAlerts.Total + historyAlerts.Count;
                StatusText.Text = string.Format(L("alertInboxTab.loadedSummary"), _allAlerts.Count, total, DateTime.Now.ToString("t"));
            }
            catch (AlertInboxException ex)
            {
                // A cancelled load must not overwrite the status text written by a newer load.
                if (token.IsCancellationRequested) return;
                // When earlier data exists, the grid keeps showing it and the message marks it as
                // offline data.
                StatusText.Text = _allAlerts.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : "Failed to load alerts: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _allAlerts.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})"
                    : L("common.offlineError");
            }
            catch (Exception ex) when (ex is TaskCanceledException or JsonException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _allAlerts.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : "Failed to load alerts: " + ex.Message;
            }
        });
    }

    private void FilterChanged(object sender, EventArgs e)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Rebuilds the grid from _allAlerts using every filter control, the triage filter and the
    /// grouping choice, then updates the empty-state panel.
    /// </summary>
    private void ApplyFilters()
    {
        // Filter events can fire while the XAML is still being built, before every named control
        // exists, so the method bails out until all of them are set.
        if (SeverityFilterCombo == null || StatusFilterCombo == null || DeviceFilterBox == null ||
            SiteFilterBox == null || GroupByCombo == null || OwnerFilterBox == null ||
            UnassignedOnlyCheck == null || PriorityFilterCombo == null || SlaFilterCombo == null ||
            AlertsGrid == null) return;

        // An empty or missing Tag means "all", so that filter is skipped.
        var severityFilter = (SeverityFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var statusFilter = (StatusFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var deviceFilter = DeviceFilterBox.Text?.Trim() ?? "";
        var siteFilter = SiteFilterBox.Text?.Trim() ?? "";

        IEnumerable<AlertInboxItem> filtered = _allAlerts.AsEnumerable();

        if (!string.IsNullOrEmpty(severityFilter))
            filtered = filtered.Where(a => a.Severity.Equals(severityFilter, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(statusFilter))
            filtered = filtered.Where(a => a.Status.Equals(statusFilter, StringComparison.OrdinalIgnoreCase));
        // Device text matches the name as a case-insensitive substring, or the id's string form as
        // a substring; "12" matches id 4120.
        if (!string.IsNullOrEmpty(deviceFilter))
            filtered = filtered.Where(a =>
                (a.DeviceName?.Contains(deviceFilter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (a.DeviceId?.ToString().Contains(deviceFilter) ?? false));
        if (!string.IsNullOrEmpty(siteFilter))
            filtered = filtered.Where(a =>
                (a.SiteName?.Contains(siteFilter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (a.SiteId?.ToString().Contains(siteFilter) ?? false));

        // Owner/priority/SLA filters.
        var triageFilter = BuildTriageFilter();
        // Owner, unassigned, priority and SLA conditions are combined in one filter object, which
        // is skipped when it equals Empty.
        if (triageFilter != AlertTriageFilter.Empty)
        {
            filtered = filtered.Where(triageFilter.Matches);
        }

        var filteredList = filtered.ToList();
        // A new view on every pass replaces ItemsSource, which resets grouping and the grid
        // selection.
        var view = new System.Windows.Data.ListCollectionView(filteredList);
        ApplyGrouping(view);
        AlertsGrid.ItemsSource = view;

        // The decision uses both the unfiltered and the filtered counts, so the panel can tell
        // "nothing loaded" apart from "filters hide everything".
        UpdateEmptyState(EmptyStateDecider.Decide(_allAlerts.Count, filteredList.Count));
    }

    private AlertTriageFilter BuildTriageFilter()
    {
        var priority = (PriorityFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // A null or unrecognised SLA tag fails TryParse and leaves the SLA filter off.
        AlertSlaState? sla = Enum.TryParse<AlertSlaState>(
            (SlaFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string,
            out var parsedSla) ? parsedSla : null;
        var owner = OwnerFilterBox.Text?.Trim();
        // Blank owner and priority become null, which the filter reads as "no condition".
        return new AlertTriageFilter(
            string.IsNullOrEmpty(owner) ? null : owner,
            UnassignedOnlyCheck.IsChecked == true,
            string.IsNullOrEmpty(priority) ? null : priority,
            sla);
    }

    private void UpdateEmptyState(TableEmptyState state)
    {
        switch (state)
        {
            case TableEmptyState.None:
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                break;
            // The clear-filters button is shown only when loaded data is hidden by the filters.
            case TableEmptyState.NoMatch:
                EmptyStateTitleText.Text = L("alertInboxTab.emptyStateNoMatchTitle");
                EmptyStateHintText.Text = L("alertInboxTab.emptyStateNoMatchHint");
                EmptyStateClearButton.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Visible;
                break;
            default:
                EmptyStateTitleText.Text = L("alertInboxTab.emptyStateTitle");
                EmptyStateHintText.Text = L("alertInboxTab.emptyStateHint");
                EmptyStateClearButton.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// Resets every filter control to its first entry or to empty text, then applies the filters
    /// once more so the grid reflects the cleared state.
    /// </summary>
    private void EmptyStateClearButton_Click(object sender, RoutedEventArgs e)
    {
        SeverityFilterCombo.SelectedIndex = 0;
        StatusFilterCombo.SelectedIndex = 0;
        DeviceFilterBox.Text = string.Empty;
        SiteFilterBox.Text = string.Empty;
        OwnerFilterBox.Text = string.Empty;
        UnassignedOnlyCheck.IsChecked = false;
        PriorityFilterCombo.SelectedIndex = 0;
        SlaFilterCombo.SelectedIndex = 0;
        ApplyFilters();
    }

    /// <summary>
    /// The GroupBy Tag is used as a property name on the grid items; an empty Tag leaves the view
    /// ungrouped.
    /// </summary>
    private void ApplyGrouping(System.ComponentModel.ICollectionView view)
    {
        // Clearing first makes the method idempotent when it is called on a reused view.
        view.GroupDescriptions.Clear();
        var selected = (GroupByCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (!string.IsNullOrEmpty(selected))
        {
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(selected));
        }
    }

    private void GroupByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilters();
    }

    private void UpdateSummaryCards()
    {
        // Card counts come from both the dashboard alarm stats, which may be null, and the current
        // alert list.
        var counts = AlertCountSummary.From(_faultAlarmStats, _allAlerts);
        SummaryTotalText.Text = counts.Total.ToString();
        SummaryCriticalText.Text = counts.Critical.ToString();
        SummaryHighText.Text = counts.High.ToString();
        SummaryWarningText.Text = counts.Warning.ToString();
        SummaryUnacknowledgedText.Text = counts.Unacknowledged.ToString();
    }

    /// <summary>
    /// Static pass-through to AlertCountSummary, so callers can count unacknowledged alerts without
    /// a tab instance.
    /// </summary>
    internal static int CountUnacknowledged(IEnumerable<AlertInboxItem> alerts)
    {
        return AlertCountSummary.CountUnacknowledged(alerts);
    }

    private void AlertsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = AlertsGrid.SelectedItem as AlertInboxItem;
        // Acknowledge is offered only for a selected alert that is not yet acknowledged;
        // Investigate needs just a selection.
        AcknowledgeButton.IsEnabled = selected != null && !selected.Acknowledged;
        InvestigateButton.IsEnabled = selected != null;
        SyncTriageEditor(selected);
    }

    /// <summary>
    /// Mirrors the selected alert's triage state into the editor.
    /// </summary>
    private void SyncTriageEditor(AlertInboxItem? alert)
    {
        TriageOwnerBox.IsEnabled = alert != null;
        TriagePriorityCombo.IsEnabled = alert != null;
        TriageSaveButton.IsEnabled = alert != null;
        // With no selection the editor is disabled, and its last text and priority stay as they
        // were.
        if (alert == null) return;

        TriageOwnerBox.Text = alert.TriageOwner ?? string.Empty;
        // If no combo item's Tag equals the normalized priority, the previous combo selection is
        // left in place.
        var desired = AlertTriagePriority.Normalize(alert.TriagePriority);
        foreach (var candidate in TriagePriorityCombo.Items.OfType<ComboBoxItem>())
        {
            if (candidate.Tag as string == desired)
            {
                TriagePriorityCombo.SelectedItem = candidate;
                break;
            }
        }
    }

    /// <summary>
    /// Saves owner and priority for the selected alert, updates the in-memory triage set, then
    /// reapplies the triage and rebuilds the grid without a network reload.
    /// </summary>
    private void TriageSaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (AlertsGrid.SelectedItem is not AlertInboxItem alert) return;
        // The key is taken before the grid is rebuilt, because the row is found again by key
        // rather than by reference.
        var key = AlertTriageKey.For(alert);

        var existing = _triageSet;
        AlertTriageSet updated;
        try
        {
            var priority = (TriagePriorityCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            updated = AlertTriageOperations.Upsert(
                existing, key, TriageOwnerBox.Text, priority, DateTimeOffset.UtcNow);
            // The file write comes first, and the in-memory set changes only if it succeeds, so
            // memory and disk stay in step. On an IO or access error neither the set nor the grid
            // changes.
            _triageStore.Save(updated);
            _triageSet = updated; // only after a successful write
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the UI alive when the triage file can't be written.
            StatusText.Text = string.Format(
                L("alertInboxTab.triageSaveFailed"), ex.Message);
            return;
        }

        // The saved triage is reapplied to the current list, so the new owner and priority show
        // without refetching alerts.
        _allAlerts = AlertTriageApplier.Apply(_allAlerts, _triageSet, DateTimeOffset.UtcNow).ToList();
        ApplyFilters();
        UpdateSummaryCards();

        // Re-select the row so the editor keeps showing the just-saved triage.
        var grid = AlertsGrid.ItemsSource;
        // Rebuilding ItemsSource cleared the selection. If the new triage makes the row fail the
        // active filters, no match is found and the grid stays unselected.
        var resynced = grid?.OfType<AlertInboxItem>().FirstOrDefault(
            a => AlertTriageKey.For(a) == key);
        if (resynced != null)
        {
            AlertsGrid.SelectedItem = resynced;
        }

        // Uses the id of the alert that was selected before the save.
        StatusText.Text = string.Format(L("alertInboxTab.triageSaved"), alert.Id);
    }

    private async void InvestigateButton_Click(object sender, RoutedEventArgs e)
    {
        if (AlertsGrid.SelectedItem is not AlertInboxItem alert) return;
        // A one-step wizard; the step's CanAdvance controls whether the wizard can move on.
        var step = new AlertInvestigateStep(_alertInboxClient, alert);
        var steps = new[]
        {
            new WizardStep(L("alertInboxTab.investigate"), step, step.CanAdvance),
        };
        var wizard = new WizardWindow(L("alertInboxTab.investigateWizardTitle"), steps)
        {
            Owner = Window.GetWindow(this),
        };
        // The window is modal, and alerts are reloaded after it closes whatever happened inside
        // it.
        wizard.ShowDialog();
        await LoadAlertsAsync(_loadGuard.BeginLoad());
    }

    private async void AcknowledgeButton_Click(object sender, RoutedEventArgs e)
    {
        if (AlertsGrid.SelectedItem is not AlertInboxItem alert)
        {
            StatusText.Text = L("alertInboxTab.selectRowFirst");
            return;
        }

        if (alert.Acknowledged)
        {
            StatusText.Text = string.Format(L("alertInboxTab.alreadyAcknowledged"), alert.Id);
            return;
        }

        await AcknowledgeCoreAsync(alert);
    }

    private async void RowAcknowledgeButton_Click(object sender, RoutedEventArgs e)
    {
        // A per-row button takes its alert from its DataContext, so the grid selection is not
        // needed.
        if (sender is not FrameworkElement { DataContext: AlertInboxItem alert })
            return;

        if (alert.Acknowledged)
        {
            StatusText.Text = string.Format(L("alertInboxTab.alreadyAcknowledged"), alert.Id);
            return;
        }

        await AcknowledgeCoreAsync(alert);
    }

    private async Task AcknowledgeCoreAsync(AlertInboxItem alert)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // Alerts whose Source is "fault" use the fault acknowledge endpoint; every other
                // Source uses the history acknowledge endpoint.
                var result = alert.Source == "fault"
                    ? await _alertInboxClient.AcknowledgeAlertAsync(alert.Id)
                    : await _alertInboxClient.AcknowledgeHistoryAlertAsync(alert.Id);
                if (result.Success)
                {
                    StatusText.Text = string.Format(L("alertInboxTab.acknowledgedAt"), alert.Id, DateTime.Now.ToString("t"));
                    if (AlertsGrid.SelectedItem == alert)
                    {
                        AcknowledgeButton.IsEnabled = false;
                    }
                }
                else
                {
                    StatusText.Text = string.Format(L("alertInboxTab.acknowledgeFailed"), result.Message);
                }
            }
            catch (AlertInboxException ex)
            {
                StatusText.Text = string.Format(L("alertInboxTab.failedToAcknowledgeError"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });

        // The reload runs after the busy block has finished, whether or not the acknowledgement
        // succeeded, so the grid reflects the server's state.
        await LoadAlertsAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Shows the busy bar and disables Load and Acknowledge while the action runs. The finally
    /// block restores both buttons even when the action throws, without checking the current
    /// selection.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadButton.IsEnabled = false;
        AcknowledgeButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadButton.IsEnabled = true;
            AcknowledgeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Falls back to the key itself when the catalog is null or returns null for the key, so a
    /// missing entry shows as its key instead of blank text.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;
}

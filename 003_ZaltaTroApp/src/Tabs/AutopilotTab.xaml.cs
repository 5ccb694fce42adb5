/*
 * Loads the autopilot site list, settings and recent status feed through IAutopilotClient into
 * this WPF tab, and sends settings saves, per-site pause toggles and undo requests back. On
 * Loaded, sites, settings and status are fetched in that order with one token from _loadGuard, and
 * the sequence stops between steps once that token reports cancellation. Every remote call except
 * the site list runs inside RunBusyAsync, which shows the busy bar and disables the action buttons
 * until the call ends. _currentSettings keeps the last settings the server returned, and the
 * per-site pause panel reads its state from there. Failures go to StatusText: an
 * AutopilotException shows its message, and an HttpRequestException shows the localized offline
 * text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

[SuppressMessage(
    "Style",
    "IDE0044:Add readonly modifier",
    Justification = "WPF injects named controls from XAML.")]
[SuppressMessage(
    "Design",
    "CA1003:Use generic event handler instances",
    Justification = "WPF event subscriptions use the standard RoutedEventHandler signature in XAML-backed code.")]
public partial class AutopilotTab : UserControl
{
    private readonly IAutopilotClient _autopilotClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Hands out the tokens that each load checks after its awaits; the Loaded handler, the load
    /// buttons and the post-undo refresh all draw from it.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Null until the first successful load or save; IsSelectedSitePaused then reports every site
    /// as running.
    /// </summary>
    private AutopilotSettings? _currentSettings;

    public AutopilotTab(IAutopilotClient autopilotClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _autopilotClient = autopilotClient;
        _locale = locale;
        // Sites load first so the combo box has a selection before LoadSettingsAsync calls
        // UpdateSiteOverrideUi. WPF can raise Loaded again when the tab re-enters the visual tree,
        // which reruns the whole sequence with a new token.
        Loaded += async (_, _) =>
        {
            CancellationToken token = _loadGuard.BeginLoad();
            await LoadSitesAsync(token);
            // Skips the later requests once the token is cancelled, rather than just discarding
            // their results.
            if (token.IsCancellationRequested)
            {
                return;
            }

            await LoadSettingsAsync(token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await LoadStatusAsync(token);
        };
    }

    private async void LoadSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadSettingsAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadSettingsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                AutopilotSettings settings = await _autopilotClient.GetSettingsAsync();
                // A response that arrives after cancellation is dropped, so it cannot overwrite
                // fields filled by a newer load.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _currentSettings = settings;
                PausedCheckBox.IsChecked = settings.Paused;
                // Invariant formatting matches the invariant parse in SaveSettingsButton_Click,
                // e.g. 0.85 shows as "0.85" and never "0,85".
                ConfidenceThresholdBox.Text =
                    settings.ConfidenceThreshold.ToString(CultureInfo.InvariantCulture);
                // A null quiet hour shows as an empty box, which parses back to null on save.
                QuietHoursStartBox.Text =
                    settings.QuietHoursStart?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                QuietHoursEndBox.Text =
                    settings.QuietHoursEnd?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                // Calling ApplyClearQuietHoursState directly re-enables the boxes even when
                // IsChecked was already false and no toggle event fires.
                ClearQuietHoursCheckBox.IsChecked = false;
                ApplyClearQuietHoursState();
                // Must follow the _currentSettings assignment above, because the pause state it
                // shows is read from there.
                UpdateSiteOverrideUi();
                UpdateSummaryCards(settings);
                StatusText.Text = $"Settings loaded at {DateTime.Now:t}.";
            }
            catch (AutopilotException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Failed to load autopilot settings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async Task LoadSitesAsync(CancellationToken token)
    {
        try
        {
            IReadOnlyList<AutopilotSite> sites = await _autopilotClient.GetSitesAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The previous choice is matched by Id so a refresh keeps it. Example: site 7
            // selected, but the new list lacks 7, so the selection falls back to options[0], the
            // global entry whose Id is null.
            var selectedId = (SiteComboBox.SelectedItem as SiteOption)?.Id;
            var options = new List<SiteOption>
            {
                new(null, _locale.Get("autopilotTab.globalAllSites")),
            };
            options.AddRange(sites.Select(site => new SiteOption(site.Id, site.Name)));
            SiteComboBox.ItemsSource = options;
            SiteComboBox.SelectedItem = options.FirstOrDefault(option => option.Id == selectedId) ?? options[0];
        }
        catch (AutopilotException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The List<SiteOption> set below passes this check through covariance. It always holds
            // the global entry, so any earlier successful load gives Count > 0 and the message
            // becomes "showing last known data".
            StatusText.Text = SiteComboBox.ItemsSource is IReadOnlyCollection<object> cached && cached.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                : $"Failed to load site list: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = SiteComboBox.ItemsSource is IReadOnlyCollection<object> cached && cached.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t})."
                : _locale.Get("common.offlineError");
        }
    }

    private void ClearQuietHoursCheckBox_Toggled(object sender, RoutedEventArgs e)
    {
        ApplyClearQuietHoursState();
    }

    private void ApplyClearQuietHoursState()
    {
        // IsChecked is bool?, so an indeterminate (null) state counts as not clearing.
        bool clear = ClearQuietHoursCheckBox.IsChecked == true;
        QuietHoursStartBox.IsEnabled = !clear;
        QuietHoursEndBox.IsEnabled = !clear;
        if (clear)
        {
            // The typed hours are discarded, so unticking the box leaves both fields empty until
            // the user types again or reloads.
            QuietHoursStartBox.Text = string.Empty;
            QuietHoursEndBox.Text = string.Empty;
        }
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Empty or unparseable text becomes null and is shown as the "unchanged" placeholder.
        // "0.9" gives 0.9, but "0,9" fails because NumberStyles.Float excludes thousands
        // separators.
        double? confidence = double.TryParse(
            ConfidenceThresholdBox.Text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double value)
            ? value
            : null;

        bool clearQuietHours = ClearQuietHoursCheckBox.IsChecked == true;
        // Ticking clear forces both hours to null whatever the boxes hold. Otherwise the hours
        // parse with the current culture, and bad text becomes null.
        int? quietStart = clearQuietHours
            ? null
            : int.TryParse(QuietHoursStartBox.Text, out int parsedStart) ? parsedStart : null;
        int? quietEnd = clearQuietHours
            ? null
            : int.TryParse(QuietHoursEndBox.Text, out int parsedEnd) ? parsedEnd : null;

        string unchanged = _locale.Get("autopilotTab.unchangedPlaceholder");
        string cleared = _locale.Get("autopilotTab.clearedPlaceholder");
        // The format arguments fill {0} paused, {1} confidence, {2} start and {3} end. Declining
        // returns before any busy state is set.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("autopilotTab.confirmSettingsTitle"),
                string.Format(
                    _locale.Get("autopilotTab.confirmSettingsMessage"),
                    PausedCheckBox.IsChecked == true,
                    confidence?.ToString(CultureInfo.InvariantCulture) ?? unchanged,
                    clearQuietHours ? cleared : quietStart?.ToString(CultureInfo.InvariantCulture) ?? unchanged,
                    clearQuietHours ? cleared : quietEnd?.ToString(CultureInfo.InvariantCulture) ?? unchanged)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // These are the same values the dialog just displayed: null values were shown as
                // unchanged, and ClearQuietHours as cleared.
                var update = new AutopilotSettingsUpdate(
                    PausedCheckBox.IsChecked == true,
                    confidence,
                    quietStart,
                    quietEnd,
                    ClearQuietHours: clearQuietHours);
                AutopilotSettings saved = await _autopilotClient.UpdateSettingsAsync(update);
                // The server's response is stored, not the local values, so the summary cards show
                // what was saved; the input boxes are left as typed.
                _currentSettings = saved;
                UpdateSummaryCards(saved);
                StatusText.Text = $"Saved at {DateTime.Now:t}: paused={saved.Paused}, confidence_threshold={saved.ConfidenceThreshold}.";
            }
            catch (AutopilotException ex)
            {
                StatusText.Text = $"Failed to save autopilot settings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void SiteComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSiteOverrideUi();
    }

    private async void ToggleSitePauseButton_Click(object sender, RoutedEventArgs e)
    {
        // The global entry (null Id) and an empty selection both fail the pattern, so there is no
        // site to toggle.
        if ((SiteComboBox.SelectedItem as SiteOption)?.Id is not int siteId)
        {
            return;
        }

        // The request asks for the opposite of what _currentSettings records for this site,
        // computed before the busy state starts.
        bool pause = !IsSelectedSitePaused();
        await RunBusyAsync(async () =>
        {
            try
            {
                AutopilotSettings saved = await _autopilotClient.UpdateSettingsAsync(new AutopilotSettingsUpdate(
                    pause,
                    SiteId: siteId));
                _currentSettings = saved;
                // BusyBar is still visible here, so this keeps the toggle disabled; RunBusyAsync's
                // finally re-enables it afterwards.
                UpdateSiteOverrideUi();
                StatusText.Text = string.Format(
                    _locale.Get("autopilotTab.siteOverrideSaved"),
                    siteId,
                    DateTime.Now.ToString("t"));
            }
            catch (AutopilotException ex)
            {
                StatusText.Text = $"Failed to save autopilot settings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadStatusButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadStatusAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadStatusAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // Asks the client for 50 entries.
                IReadOnlyList<AutopilotStatusEntry> entries = await _autopilotClient.GetStatusAsync(50);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusGrid.ItemsSource = entries;
                // A count of 1 gives "entry"; 0 or 2 gives "entries".
                StatusText.Text = $"Loaded {entries.Count} status entr{(entries.Count == 1 ? "y" : "ies")} at {DateTime.Now:t}.";
            }
            catch (AutopilotException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Failed to load status feed: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        // The row's button carries the entry id in Tag; any other sender or Tag type is ignored.
        if (sender is not Button { Tag: int entryId })
        {
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("autopilotTab.confirmUndoTitle"),
                string.Format(_locale.Get("autopilotTab.confirmUndoMessage"), entryId)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                string resolution = await _autopilotClient.UndoAsync(entryId);
                StatusText.Text = $"Undo requested for entry {entryId} at {DateTime.Now:t}: {resolution}";
            }
            catch (AutopilotException ex)
            {
                StatusText.Text = $"Failed to undo entry {entryId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The feed reloads after every undo attempt, success or failure, outside the busy wrapper
        // and with a fresh token.
        await LoadStatusAsync(_loadGuard.BeginLoad());
    }

    private void UpdateSummaryCards(AutopilotSettings settings)
    {
        SummaryStatusText.Text = settings.Paused
            ? _locale.Get("autopilotTab.sitePaused")
            : _locale.Get("autopilotTab.siteRunning");
        // A threshold of 0.85 shows "85%". Math.Round rounds halves to even, so 0.125 gives 12.5,
        // which shows "12%".
        SummaryConfidenceText.Text = $"{Math.Round(settings.ConfidenceThreshold * 100.0)}%";
    }

    private void UpdateSiteOverrideUi()
    {
        // The panel is hidden for the global entry; the toggle's enabled state is left for
        // RunBusyAsync to settle.
        if ((SiteComboBox.SelectedItem as SiteOption)?.Id is not int)
        {
            SiteOverrideStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        bool paused = IsSelectedSitePaused();
        SiteOverrideStatusPanel.Visibility = Visibility.Visible;
        // Keeps the toggle disabled while a RunBusyAsync call is still running.
        ToggleSitePauseButton.IsEnabled = BusyBar.Visibility != Visibility.Visible;
        SitePauseStateText.Text = string.Format(
            _locale.Get("autopilotTab.siteState"),
            paused
                ? _locale.Get("autopilotTab.sitePaused")
                : _locale.Get("autopilotTab.siteRunning"));
        ToggleSitePauseButton.Content = paused
            ? _locale.Get("autopilotTab.resumeSite")
            : _locale.Get("autopilotTab.pauseSite");
    }

    private bool IsSelectedSitePaused()
    {
        if ((SiteComboBox.SelectedItem as SiteOption)?.Id is not int siteId)
        {
            return false;
        }

        // PerSite is keyed by the id as an invariant string, e.g. 42 becomes "42". A null settings
        // object, a missing dictionary or a missing entry all count as running.
        return _currentSettings?.PerSite?.TryGetValue(
            siteId.ToString(CultureInfo.InvariantCulture), out AutopilotSiteOverride? entry) == true
            && entry.Paused;
    }

    /// <summary>
    /// The finally block restores the buttons even when the action throws an exception its own
    /// catch blocks don't handle. The toggle comes back only when the site panel is visible, so it
    /// stays off for the global entry.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadSettingsButton.IsEnabled = false;
        SaveSettingsButton.IsEnabled = false;
        LoadStatusButton.IsEnabled = false;
        ToggleSitePauseButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadSettingsButton.IsEnabled = true;
            SaveSettingsButton.IsEnabled = true;
            LoadStatusButton.IsEnabled = true;
            ToggleSitePauseButton.IsEnabled = SiteOverrideStatusPanel.Visibility == Visibility.Visible;
        }
    }

    /// <summary>
    /// A null Id marks the "all sites" entry at the head of the combo box.
    /// </summary>
    private sealed record SiteOption(int? Id, string Name);
}

/*
 * Drives the self-healing tab. On load it fetches stats and logs, then fills the device and switch
 * pickers. Each button handler validates the selected item or the typed input, and asks for a
 * typed or plain confirmation before anything that changes a device or a rule. It then calls
 * ISelfHealingClient inside RunBusyAsync, writes the outcome to StatusText and reloads the
 * affected grid or the overview. The selected device and rule live in two fields that selection
 * events fill and later actions read. Network failures arrive as HttpRequestException and become
 * an offline status message instead of escaping the handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.SelfHealing;
using System.Text.Json;

namespace ZaltaTro.App.Tabs;

public partial class SelfHealingTab : UserControl
{
    /// <summary>
    /// Number of rows copied into RecentEventsGrid. EventsGrid still gets the full list, and the
    /// count beyond this cap feeds TimelineMoreHintText.
    /// </summary>
    private const int RecentEventsRowCap = 5;

    /// <summary>
    /// Hands out the CancellationToken for overview and picker loads. Every load path calls
    /// BeginLoad and passes the token down, so each await can check it before touching the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    private readonly ISelfHealingClient _healingClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly LocaleCatalog _locale;
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Set only by DeviceCombo_SelectionChanged. Device actions read it through
    /// TryGetSelectedDevice, so null here means no device is picked.
    /// </summary>
    private HealableDevice? _selectedDevice;
    /// <summary>
    /// Set by RulesGrid_SelectionChanged and cleared after a delete. Update and Delete refuse to
    /// run while it is null.
    /// </summary>
    private SelfHealingRule? _selectedRule;

    public SelfHealingTab(
        ISelfHealingClient healingClient,
        IDeviceListClient deviceListClient,
        LocaleCatalog locale,
        UiPreferencesStore uiPreferencesStore)
    {
        InitializeComponent();
        _healingClient = healingClient;
        _deviceListClient = deviceListClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;

        // Not awaited, because a constructor cannot await. The stored mode is applied whenever the
        // preference read completes, which may be after Loaded has already fired.
        _ = InitializeModeAsync();

        Loaded += async (_, _) =>
        {
            // Overview first, pickers second, both on the same token. If that token is cancelled
            // during the overview refresh, the picker load is skipped entirely.
            var token = _loadGuard.BeginLoad();
            await RefreshOverviewAsync(token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await LoadPickersAsync(token);
        };
    }

    private async Task InitializeModeAsync()
    {
        // Any stored value other than exactly "advanced", including null on a first run, leaves
        // the toggle unchecked and the tab in basic mode.
        var mode = await _uiPreferencesStore.GetAsync("tab.SelfHealingTab.mode");
        ModeToggle.IsChecked = mode == "advanced";
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The preference write is not awaited. The visibility change above has already happened
        // and does not depend on the save finishing.
        _ = _uiPreferencesStore.SetAsync("tab.SelfHealingTab.mode", advanced ? "advanced" : "basic");
    }

    private void SelfHealingSubTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged from the nested grids and combo boxes bubbles up to
        // this handler too -- only react when the tab control itself raised it.
        if (e.Source != SelfHealingSubTabs)
        {
            return;
        }

        // Clears any message left by the previously selected sub-tab.
        StatusText.Text = string.Empty;
    }

    /// <summary>
    /// Only these five sub-tabs change visibility; the others stay visible in both modes.
    /// Collapsed, unlike Hidden, also removes their tab headers from the layout.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        foreach (var tab in new[] { LogsTabItem, BackupsTabItem, AdoptionEventsTabItem, HealingRulesTabItem, SimulateTabItem })
        {
            tab.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void RefreshOverviewButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async void LoadLogsButton_Click(object sender, RoutedEventArgs e)
    {
        // The logs grid is filled by the overview refresh, so this button reruns that refresh with
        // a new token instead of making a separate logs call.
        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async Task RefreshOverviewAsync(CancellationToken token)
    {
        // Stats and logs are fetched one after the other. A cancelled token after either await
        // returns before any control is written, so a superseded refresh never overwrites newer
        // data.
        await RunBusyAsync(async () =>
        {
            try
            {
                var stats = await _healingClient.GetStatsAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Fixed limit of 50 and no filters, so GetLogsAsync skips its backend version
                // check on this path.
                var logs = await _healingClient.GetLogsAsync(50);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Stat labels change only on success. On failure they keep their previous values,
                // and only the status line reports the error.
                if (stats.Success)
                {
                    TotalEventsText.Text = stats.TotalEvents.ToString();
                    AutoRecoveredText.Text = stats.AutoRecovered.ToString();
                    FailedText.Text = stats.Failed.ToString();
                    UptimeImprovementText.Text = stats.UptimeImprovement;
                    HealedTodayText.Text = stats.HealedToday.ToString();
                    InProgressText.Text = stats.InProgress.ToString();
                    // Example: Other 4 with 2 unaccounted events renders as "4 (+2?)"; with 0
                    // unaccounted it is just "4".
                    OtherText.Text = stats.UnaccountedEvents > 0
                        ? $"{stats.Other} (+{stats.UnaccountedEvents}?)"
                        : stats.Other.ToString();
                    // One decimal place plus "s". For example, 12.34 becomes "12.3s", with the
                    // decimal separator taken from the current culture.
                    AvgRecoverySecText.Text = $"{stats.AvgRecoverySec:0.0}s";
                    BackupSuccessRateText.Text = FormatBackupSuccessRate(stats.BackupSuccessRate);
                }

                if (logs.Success)
                {
                    EventsGrid.ItemsSource = logs.Events;
                    // Take yields at most five rows, and ToList fixes that subset as the recent
                    // band's source.
                    RecentEventsGrid.ItemsSource = logs.Events.Take(RecentEventsRowCap).ToList();

                    // The recent-events band shows at most RecentEventsRowCap
                    // rows -- surface the "+N more" hint whenever the logs
                    // query returned more rows than that band holds.
                    if (logs.Events.Count > RecentEventsRowCap)
                    {
                        // Example: 12 events gives "+7 more in Logs tab". The catalog string is
                        // used when a catalog is set and returns a value; otherwise the English
                        // fallback is used. Either way the string needs a {0} placeholder for the
                        // count.
                        TimelineMoreHintText.Text = string.Format(
                            LocKeyExtension.Catalog?.Get("selfHealingTab.timelineMoreHint")
                            ?? "+{0} more in Logs tab",
                            logs.Events.Count - RecentEventsRowCap);
                        TimelineMoreHintText.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TimelineMoreHintText.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // A failed logs call clears both grids and the hint, so old rows never sit
                    // next to a new error message.
                    EventsGrid.ItemsSource = null;
                    RecentEventsGrid.ItemsSource = null;
                    TimelineMoreHintText.Visibility = Visibility.Collapsed;
                }

                // The tuple switch picks one of four messages, so success of only the stats or
                // only the logs is reported separately from total failure.
                StatusText.Text = (stats.Success, logs.Success) switch
                {
                    (true, true) => $"Loaded {logs.Events.Count} healing event(s) at {DateTime.Now:t}.",
                    (true, false) => $"Stats refreshed, but failed to load healing logs: "
                                     + $"{logs.ErrorMessage} ({DateTime.Now:t}).",
                    (false, true) => $"Loaded {logs.Events.Count} healing event(s), but stats failed "
                                     + $"to refresh: {stats.ErrorMessage} ({DateTime.Now:t}).",
                    _ => $"Failed to refresh Self-Healing data (stats: {stats.ErrorMessage}; "
                         + $"logs: {logs.ErrorMessage}) ({DateTime.Now:t}).",
                };
            }
            catch (HttpRequestException)
            {
                // A cancelled load drops the network error silently and leaves the status line to
                // whichever load replaced it.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads devices, then switches, outside RunBusyAsync, so the action buttons stay enabled while
    /// the pickers fill.
    /// </summary>
    private async Task LoadPickersAsync(CancellationToken token)
    {
        try
        {
            var devices = await _healingClient.GetHealableDevicesAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Assigned before the switch request, so the device list stays populated even if the
            // switch call then throws.
            DeviceCombo.ItemsSource = devices;

            var switches = await _healingClient.GetSwitchesAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            SwitchCombo.ItemsSource = switches;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = "Offline -- could not load device/switch pickers.";
        }
    }

    /// <summary>
    /// Lists backups for the selected device only. No limit is passed, so the count returned is
    /// left to the server.
    /// </summary>
    private async void LoadBackupsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // GetRecoveryBackupsAsync returns an empty list on a non-success HTTP status, so a
                // server error shows here as "Loaded 0 backup(s)".
                var backups = await _healingClient.GetRecoveryBackupsAsync(device.Id);
                BackupsGrid.ItemsSource = backups;
                StatusText.Text = $"Loaded {backups.Count} backup(s) for {device.Name} at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void BackupNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The server's message is shown when present; otherwise a default line naming the
                // device is used.
                var result = await _healingClient.CreateRecoveryBackupAsync(device.Id);
                StatusText.Text = result.Success
                    ? result.Message ?? $"Backup created for {device.Name}."
                    : "Failed to create backup: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Reuse the same reload logic rather than duplicating it.
        LoadBackupsButton_Click(sender, e);
    }

    private async void LoadAdoptionEventsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // Most recent 50 adoption events with no device filter, so the client's version
                // check is skipped.
                var result = await _healingClient.GetAdoptionEventsAsync(50);
                if (!result.Success)
                {
                    StatusText.Text = "Failed to load adoption events: " + result.ErrorMessage;
                    return;
                }

                AdoptionEventsGrid.ItemsSource = result.Events;
                StatusText.Text = $"Loaded {result.Events.Count} adoption event(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // Hidden by default - hitting a toggle button should show the weekly report
    // box; hitting it again should hide it again, not just always re-fetch.
    private async void WeeklyReportToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (WeeklyReportBox.Visibility == Visibility.Visible)
        {
            WeeklyReportBox.Visibility = Visibility.Collapsed;
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Uses the same 50 most recent adoption events with no date filter applied here.
                // The report counts come from exactly those rows.
                var result = await _healingClient.GetAdoptionEventsAsync(50);
                if (!result.Success)
                {
                    StatusText.Text = "Failed to generate weekly report: " + result.ErrorMessage;
                    return;
                }

                // The box is shown only after a successful fetch. After a failure it stays
                // collapsed, so the next click tries again.
                WeeklyReportBox.Text = BuildWeeklyReportText(result.Events);
                WeeklyReportBox.Visibility = Visibility.Visible;
                StatusText.Text = $"Weekly report generated at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Null renders as an em dash. A value is formatted with the invariant culture, so the
    /// separator is always '.'; for example, 97.5 becomes "97.5%". The number is shown as given,
    /// not scaled by 100.
    /// </summary>
    internal static string FormatBackupSuccessRate(double? rate) =>
        rate is null
            ? "—"
            : rate.Value.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Counts rows by exact, case-sensitive EventType. Example: 3 adopt, 4 recovery and 1
    /// replacement give maintenanceSaved 5 and hoursSaved 10, at a flat two hours each. The
    /// "maintenance events" sentence uses events.Count, the total of all rows (8 in this example),
    /// including types outside the three counted.
    /// </summary>
    internal static string BuildWeeklyReportText(IReadOnlyList<AdoptionEvent> events)
    {
        var adoptions = events.Count(ev => ev.EventType == "adopt");
        var recoveries = events.Count(ev => ev.EventType == "recovery");
        var replacements = events.Count(ev => ev.EventType == "replacement");
        var maintenanceSaved = recoveries + replacements;
        var hoursSaved = maintenanceSaved * 2;
        // The generation time uses DateTime.Now in the current culture's default date and time
        // format.
        return "FenvoRix Auto-Maintenance Weekly Report\n\n"
               + $"Generated at: {DateTime.Now}\n\n"
               + "This Week's Stats\n"
               + $"- Device Adoptions: {adoptions} times\n"
               + $"- Auto-Recovery: {recoveries} times\n"
               + $"- Device Replacements: {replacements} times\n"
               + $"- Maintenance Saved: {maintenanceSaved} times\n\n"
               + "System Value\n"
               + $"Through BelraRix Auto Recovery, {events.Count} maintenance events were automatically handled this week,\n"
               + $"saving an estimated {hoursSaved} hours of manual repair.\n\n"
               + "Conclusion\n"
               + "The system is operating normally. It is recommended to keep monitoring and regularly back up device configurations.";
    }

    private async void AdoptDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        // Confirmation comes before RunBusyAsync, so cancelling sends no request and never
        // disables the buttons.
        if (!ConfirmManualAction($"Queue adoption for \"{device.Name}\"", device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.AdoptDeviceAsync(device.Id);
                StatusText.Text = result.Success
                    ? $"{result.Message ?? "Adoption queued."} ({DateTime.Now:t})"
                    : "Failed to adopt device: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Reuse the same reload logic rather than duplicating it.
        LoadAdoptionEventsButton_Click(sender, e);
    }

    private async void LoadPickersButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadPickersAsync(_loadGuard.BeginLoad());
    }

    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, or an item that is not a HealableDevice, sets the field back to
        // null.
        _selectedDevice = DeviceCombo.SelectedItem as HealableDevice;
    }

    /// <summary>
    /// On false, device holds null despite its non-nullable type. Every caller returns at once in
    /// that case and never reads it.
    /// </summary>
    private bool TryGetSelectedDevice(out HealableDevice device)
    {
        device = _selectedDevice!;
        if (_selectedDevice is null)
        {
            StatusText.Text = "Select a device first.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Typed-target confirmation before a manual action is dispatched.
    /// Cancel aborts without POSTing at all.
    /// </summary>
    private bool ConfirmManualAction(string actionDescription, HealableDevice device)
    {
        // The user must type the IP when one is known and the device name when the IP is blank or
        // whitespace.
        var target = string.IsNullOrWhiteSpace(device.Ip) ? device.Name : device.Ip;
        // The localized template receives four arguments: {0} the action text, {1} the name, {2}
        // the IP and {3} the string to type. It may use fewer of them, but a placeholder above {3}
        // makes string.Format throw FormatException.
        var message = string.Format(
            _locale.Get("selfHealingTab.confirmActionMessage"),
            actionDescription,
            device.Name,
            device.Ip,
            target);
        // The action goes ahead only when AskTyped returns true.
        return ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            _locale.Get("selfHealingTab.confirmActionTitle"),
            message,
            target);
    }

    private async void PoeRestartButton_Click(object sender, RoutedEventArgs e)
    {
        // PoE restart targets a switch chosen in SwitchCombo, not the device in DeviceCombo.
        if (SwitchCombo.SelectedItem is not HealingSwitch sw)
        {
            StatusText.Text = "Select a switch for the PoE restart target first.";
            return;
        }

        // Rejects non-numbers, zero and negatives. No upper bound is checked here, so any positive
        // int is sent to the server.
        if (!int.TryParse(PoePortBox.Text, out var port) || port < 1)
        {
            StatusText.Text = "Enter a valid PoE port number.";
            return;
        }

        // Wraps the switch as a HealableDevice so ConfirmManualAction can reuse its IP-or-name
        // typed target. That method reads only Name and Ip from it.
        var switchAsDevice = new HealableDevice(sw.Id, sw.Name, sw.Ip, "switch", "unknown", null, null, null, null);
        if (!ConfirmManualAction($"PoE-restart port {port} on switch \"{sw.Name}\"", switchAsDevice))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The port is sent as parsed, with a fixed reason string.
                var result = await _healingClient.PoeRestartAsync(sw.Id, port, "Manual PoE restart");
                StatusText.Text = FormatActionResult("PoE restart", result);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Refreshes stats and logs after the action whether it succeeded or not. This starts its
        // own busy cycle after the action's cycle has ended.
        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async void DeviceRebootButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        if (!ConfirmManualAction($"Reboot device \"{device.Name}\"", device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.DeviceRebootAsync(device.Id, "Manual device reboot");
                StatusText.Text = FormatActionResult("Device reboot", result);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Same post-action overview refresh as the other recovery actions, run whatever the
        // result.
        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async void AutoHealButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        if (!ConfirmManualAction($"Auto-heal \"{device.Name}\" (PoE-restart its uplink switch port)", device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The server chooses the uplink port to restart; only the device id is sent from
                // here.
                var result = await _healingClient.AutoHealAsync(device.Id);
                StatusText.Text = FormatActionResult("Auto-heal", result);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async void ConfigRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        if (!ConfirmManualAction($"Restore the latest config backup onto \"{device.Name}\"", device))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Sends "Config auto-restore" as the reason instead of the interface default.
                var result = await _healingClient.ConfigRestoreAsync(
                    device.Id,
                    "Config auto-restore");
                StatusText.Text = FormatActionResult("Config restore", result);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    private async void CameraRecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedDevice(out var device))
        {
            return;
        }

        if (!ConfirmManualAction($"Trigger Camera-First Recovery diagnostics on \"{device.Name}\"", device))
        {
            return;
        }

        // Formats its own success and failure text instead of using FormatActionResult, and
        // triggers no overview refresh afterwards.
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.CameraRecoveryAsync(device.Id);
                StatusText.Text = result.Success
                    ? $"{result.Message ?? "Camera-First Recovery triggered."} ({DateTime.Now:t})"
                    : "Failed to trigger Camera-First Recovery: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void VpnReconnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed values are both sent and used as the typed confirmation target, so the user
        // never types surrounding spaces.
        var tunnelName = VpnTunnelNameBox.Text.Trim();
        var remoteIp = VpnRemoteIpBox.Text.Trim();
        if (string.IsNullOrEmpty(tunnelName) || string.IsNullOrEmpty(remoteIp))
        {
            StatusText.Text = "Enter both a tunnel name and a remote IP.";
            return;
        }

        // No device is involved, so the typed target is the tunnel name itself rather than an IP
        // or device name.
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm recovery action",
                $"Attempt to reconnect VPN tunnel \"{tunnelName}\" ({remoteIp})? Type \"{tunnelName}\" to confirm.",
                tunnelName))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.VpnReconnectAsync(
                    tunnelName,
                    remoteIp,
                    "Auto VPN reconnect");
                StatusText.Text = FormatActionResult("VPN reconnect", result);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Failure returns the server error first. On success, the server's Result string picks the
    /// wording. Example: "recovered" with DurationSec 4.26 gives "Device reboot succeeded at
    /// &lt;time&gt; (4.3s)."; without a duration the message just ends with a period.
    /// </summary>
    private static string FormatActionResult(string actionLabel, HealingActionResult result)
    {
        if (!result.Success)
        {
            return $"{actionLabel} failed: {result.ErrorMessage}";
        }

        // Any other or null Result value falls through to the generic "completed" line.
        return result.Result switch
        {
            "queued" => $"{actionLabel}: {result.Message ?? "target is offline, action queued for next heartbeat."} ({DateTime.Now:t})",
            "recovered" => $"{actionLabel} succeeded at {DateTime.Now:t}"
                           + (result.DurationSec is { } seconds ? $" ({seconds:0.0}s)." : "."),
            "failed" => $"{actionLabel} did not succeed -- see healing logs for details. ({DateTime.Now:t})",
            _ => $"{actionLabel} completed at {DateTime.Now:t}.",
        };
    }

    private async void LoadRulesButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.GetRulesAsync();
                if (!result.Success)
                {
                    StatusText.Text = "Failed to load self-healing rules: " + result.ErrorMessage;
                    return;
                }

                // Replaces the grid contents with the server's current list.
                RulesGrid.ItemsSource = result.Rules;
                StatusText.Text = $"Loaded {result.Rules.Count} self-healing rule(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deselecting a row leaves the editor fields holding the last rule's values; only a
        // non-null selection repopulates them.
        _selectedRule = RulesGrid.SelectedItem as SelfHealingRule;
        if (_selectedRule is null)
        {
            return;
        }

        // Only name, enabled, cooldown, trigger and action are copied into the editor. The
        // max-retries box and the target combo keep whatever they held before.
        RuleNameBox.Text = _selectedRule.Name;
        RuleEnabledCheck.IsChecked = _selectedRule.Enabled;
        RuleCooldownBox.Text = _selectedRule.CooldownSeconds.ToString();
        SelectComboItem(RuleTriggerTypeCombo, _selectedRule.TriggerType);
        SelectComboItem(RuleActionTypeCombo, _selectedRule.ActionType);
    }

    /// <summary>
    /// Matches ComboBoxItem content by exact string. If nothing matches, the combo keeps its
    /// current selection. The foreach cast requires every item to be a ComboBoxItem.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if (item.Content as string == value)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Checks the editor fields in order: name, cooldown, max retries. It stops at the first
    /// problem and writes a status message for it. Combos with no selection default to
    /// device_offline, notify and auto.
    /// </summary>
    private bool TryBuildRuleWrite(out SelfHealingRuleWrite? rule)
    {
        rule = null;

        var name = RuleNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a rule name.";
            return false;
        }

        // Zero is accepted; negative or non-numeric text is rejected.
        if (!int.TryParse(RuleCooldownBox.Text, out var cooldown) || cooldown < 0)
        {
            StatusText.Text = "Enter a non-negative cooldown in seconds.";
            return false;
        }

        if (!int.TryParse(RuleMaxRetriesBox.Text, out var maxRetries) || maxRetries < 0)
        {
            StatusText.Text = "Enter a non-negative max-retries value.";
            return false;
        }

        var triggerType = (RuleTriggerTypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "device_offline";
        var actionType = (RuleActionTypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "notify";
        var targetType = (RuleTargetTypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "auto";

        rule = new SelfHealingRuleWrite(
            Name: name,
            TriggerType: triggerType,
            ActionType: actionType,
            TargetType: targetType,
            CooldownSeconds: cooldown,
            MaxRetries: maxRetries,
            Enabled: RuleEnabledCheck.IsChecked == true);

        return true;
    }

    /// <summary>
    /// Only enabling a rule whose action IsDisruptive flags needs the typed rule name; every other
    /// case gets a yes/no dialog. verb must be non-empty, because its first letter is upper-cased;
    /// for example, "create" becomes "Create".
    /// </summary>
    private bool ConfirmRuleWrite(string verb, string ruleName, string actionType, bool isEnabling)
    {
        if (isEnabling && SelfHealingRuleTypes.IsDisruptive(actionType))
        {
            return ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                $"Confirm self-healing rule {verb} -- disruptive action",
                $"This rule (\"{ruleName}\") will automatically {DescribeAction(actionType)} whenever its trigger fires -- unattended, with NO further confirmation, from now until it is disabled or deleted. Type the rule name to confirm you understand this will run automatically in the future.",
                ruleName);
        }

        return ConfirmationDialog.Ask(
            Window.GetWindow(this),
            $"Confirm self-healing rule {verb}",
            $"{char.ToUpperInvariant(verb[0])}{verb[1..]} self-healing rule \"{ruleName}\" ({actionType})?");
    }

    /// <summary>
    /// Plain wording for the two actions described in the warning; any other action type is quoted
    /// as is.
    /// </summary>
    private static string DescribeAction(string actionType) => actionType switch
    {
        "device_reboot" => "reboot the affected device",
        "poe_restart" => "cut and restore PoE power on the affected switch port",
        _ => $"perform \"{actionType}\"",
    };

    private async void CreateRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The null test only satisfies nullable flow analysis, since TryBuildRuleWrite sets rule
        // whenever it returns true.
        if (!TryBuildRuleWrite(out var rule) || rule is null)
        {
            return;
        }

        if (!ConfirmRuleWrite("create", rule.Name, rule.ActionType, rule.Enabled))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.CreateRuleAsync(rule);
                StatusText.Text = result.Success
                    ? $"Rule \"{rule.Name}\" created at {DateTime.Now:t}."
                    : "Failed to create rule: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The reload runs after the busy cycle ends and even after a failed create, so the grid
        // always reflects the server.
        await ReloadRulesAsync();
    }

    private async void UpdateRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRule is null)
        {
            StatusText.Text = "Select a rule row first.";
            return;
        }

        if (!TryBuildRuleWrite(out var rule) || rule is null)
        {
            return;
        }

        // Id captured before the dialog opens, so the update goes to the row that was selected
        // when the button was clicked.
        var ruleId = _selectedRule.Id;

        if (!ConfirmRuleWrite("update", rule.Name, rule.ActionType, rule.Enabled))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.UpdateRuleAsync(ruleId, rule);
                StatusText.Text = result.Success
                    ? $"Rule \"{rule.Name}\" (id={ruleId}) updated at {DateTime.Now:t}."
                    : "Failed to update rule: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await ReloadRulesAsync();
    }

    private async void DeleteRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRule is null)
        {
            StatusText.Text = "Select a rule row first.";
            return;
        }

        // Local copy, so the request and messages keep naming this rule after _selectedRule is
        // cleared below.
        var target = _selectedRule;

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm self-healing rule delete",
                $"This permanently deletes self-healing rule \"{target.Name}\" (id={target.Id}). Continue?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.DeleteRuleAsync(target.Id);
                StatusText.Text = result.Success
                    ? $"Rule \"{target.Name}\" deleted at {DateTime.Now:t}."
                    : "Failed to delete rule: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Cleared whether or not the delete succeeded, so Update and Delete need a fresh row
        // selection after the reload.
        _selectedRule = null;
        await ReloadRulesAsync();
    }

    private async void ToggleRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // Wired as a per-row button Click rather than a live IsChecked binding,
        // so rebinding RulesGrid never fires a state-changing PUT on its own.
        var target = (sender as Button)?.Tag as SelfHealingRule;
        if (target is null)
        {
            return;
        }

        // Enabling a disruptive rule needs the same typed-name "this will run
        // unattended" gate the create path uses; disabling, or enabling a
        // non-disruptive rule, needs a plain confirm.
        var willEnable = !target.Enabled;
        var confirmed = willEnable && SelfHealingRuleTypes.IsDisruptive(target.ActionType)
            ? ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm self-healing rule enable -- disruptive action",
                $"Enabling \"{target.Name}\" means it will automatically {DescribeAction(target.ActionType)} whenever its trigger fires -- unattended, with NO further confirmation, from now until it is disabled or deleted. Type the rule name to confirm you understand this will run automatically in the future.",
                target.Name)
            : ConfirmationDialog.Ask(
                Window.GetWindow(this),
                $"Confirm self-healing rule {(willEnable ? "enable" : "disable")}",
                $"{(willEnable ? "Enable" : "Disable")} self-healing rule \"{target.Name}\"?");

        if (!confirmed)
        {
            return;
        }

        // Recover target_type and max_retries from the rule's action params
        // so the update keeps them.
        var targetType = TryExtractTargetType(target.ActionParamsJson);
        // Defaults to 3 when the stored params lack a usable value, matching TryExtractMaxRetries.
        var maxRetries = TryExtractMaxRetries(target.ActionParamsJson);

        // Every field except Enabled comes from the row itself, so the PUT changes only the
        // enabled state and ignores the editor boxes.
        var write = new SelfHealingRuleWrite(
            Name: target.Name,
            TriggerType: target.TriggerType,
            ActionType: target.ActionType,
            TargetType: targetType,
            CooldownSeconds: target.CooldownSeconds,
            MaxRetries: maxRetries,
            Enabled: willEnable);

        await RunBusyAsync(async () =>
        {
            try
            {
                // Uses the id of the row whose button was clicked, independent of _selectedRule.
                var result = await _healingClient.UpdateRuleAsync(target.Id, write);
                StatusText.Text = result.Success
                    ? $"Rule \"{target.Name}\" {(willEnable ? "enabled" : "disabled")} at {DateTime.Now:t}."
                    : "Failed to toggle rule: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        await ReloadRulesAsync();
    }

    /// <summary>
    /// Returns "auto" for null or blank input, unparseable JSON, a missing key or a non-string
    /// value. Example: {"target_type":"x"} yields "x".
    /// </summary>
    private static string TryExtractTargetType(string? actionParamsJson)
    {
        if (string.IsNullOrWhiteSpace(actionParamsJson))
        {
            return "auto";
        }

        try
        {
            using var doc = JsonDocument.Parse(actionParamsJson);
            return doc.RootElement.TryGetProperty("target_type", out var prop) && prop.ValueKind == JsonValueKind.String
                ? prop.GetString() ?? "auto"
                : "auto";
        }
        catch (JsonException)
        {
            return "auto";
        }
    }

    /// <summary>
    /// Falls back to 3 for null, blank or unparseable JSON, a missing key, or a value that is not a
    /// whole number fitting Int32, such as 2.5 or "4". Example: {"max_retries":5} yields 5.
    /// </summary>
    private static int TryExtractMaxRetries(string? actionParamsJson)
    {
        if (string.IsNullOrWhiteSpace(actionParamsJson))
        {
            return 3;
        }

        try
        {
            using var doc = JsonDocument.Parse(actionParamsJson);
            return doc.RootElement.TryGetProperty("max_retries", out var prop) && prop.TryGetInt32(out var value)
                ? value
                : 3;
        }
        catch (JsonException)
        {
            return 3;
        }
    }

    /// <summary>
    /// A failed result leaves the grid unchanged and writes no status message.
    /// </summary>
    private async Task ReloadRulesAsync()
    {
        try
        {
            var result = await _healingClient.GetRulesAsync();
            if (result.Success)
            {
                RulesGrid.ItemsSource = result.Rules;
            }
        }
        catch (HttpRequestException)
        {
            // best-effort refresh after a write - the write result already
            // reported the real outcome above.
        }
    }

    private async void SimulateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _healingClient.SimulateAsync();
                StatusText.Text = result.Success
                    ? $"Simulated {result.Healed} healing event(s) at {DateTime.Now:t}."
                    : "Simulate failed: " + result.ErrorMessage;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // Refreshes the overview so simulated events appear in the logs and counters.
        await RefreshOverviewAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Shows the busy bar and disables every action button while action runs; finally re-enables
    /// them even when action throws. Calls are not counted, so if two overlap, the first to finish
    /// re-enables everything. A new action button has to be added to both lists.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshOverviewButton.IsEnabled = false;
        LoadPickersButton.IsEnabled = false;
        LoadLogsButton.IsEnabled = false;
        LoadBackupsButton.IsEnabled = false;
        BackupNowButton.IsEnabled = false;
        LoadAdoptionEventsButton.IsEnabled = false;
        AdoptDeviceButton.IsEnabled = false;
        WeeklyReportToggleButton.IsEnabled = false;
        PoeRestartButton.IsEnabled = false;
        DeviceRebootButton.IsEnabled = false;
        AutoHealButton.IsEnabled = false;
        ConfigRestoreButton.IsEnabled = false;
        CameraRecoveryButton.IsEnabled = false;
        VpnReconnectButton.IsEnabled = false;
        LoadRulesButton.IsEnabled = false;
        CreateRuleButton.IsEnabled = false;
        UpdateRuleButton.IsEnabled = false;
        DeleteRuleButton.IsEnabled = false;
        SimulateButton.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshOverviewButton.IsEnabled = true;
            LoadPickersButton.IsEnabled = true;
            LoadLogsButton.IsEnabled = true;
            LoadBackupsButton.IsEnabled = true;
            BackupNowButton.IsEnabled = true;
            LoadAdoptionEventsButton.IsEnabled = true;
            AdoptDeviceButton.IsEnabled = true;
            WeeklyReportToggleButton.IsEnabled = true;
            PoeRestartButton.IsEnabled = true;
            DeviceRebootButton.IsEnabled = true;
            AutoHealButton.IsEnabled = true;
            ConfigRestoreButton.IsEnabled = true;
            CameraRecoveryButton.IsEnabled = true;
            VpnReconnectButton.IsEnabled = true;
            LoadRulesButton.IsEnabled = true;
            CreateRuleButton.IsEnabled = true;
            UpdateRuleButton.IsEnabled = true;
            DeleteRuleButton.IsEnabled = true;
            SimulateButton.IsEnabled = true;
        }
    }
}

/*
 * Shows a reseller's portal data in one tab and edits its notification profile. A basic/advanced
 * toggle, stored in the UI preference store, shows or hides the detail sub-tabs. A full refresh,
 * run on load and from the refresh button, starts seven client requests together and fills the
 * summary texts, grids, profile fields and branding only after all of them finish. The contracts
 * button reloads only the expiring-contracts grid. Both load paths take a token from the shared
 * load guard and drop their results if it is cancelled once the request returns.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Portal;
using ZaltaTro.Core.Preferences;

namespace ZaltaTro.App.Tabs;

public partial class ResellerPortalTab : UserControl
{
    private readonly IResellerPortalClient _client;
    private readonly LocaleCatalog _locale;
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Supplies the cancellation token for each refresh; both load paths call BeginLoad on it
    /// before starting.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public ResellerPortalTab(
        IResellerPortalClient client,
        LocaleCatalog locale,
        UiPreferencesStore uiPreferencesStore)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        // Not awaited, so the constructor returns before the stored mode is read and the toggle
        // and tab visibility are applied afterwards.
        _ = InitializeModeAsync();
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async Task InitializeModeAsync()
    {
        var mode = await _uiPreferencesStore.GetAsync("tab.ResellerPortalTab.mode");
        // Any stored value other than exactly "advanced", including null or a different case,
        // selects basic mode.
        ModeToggle.IsChecked = string.Equals(mode, "advanced", StringComparison.Ordinal);
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The write is not awaited, so the visible mode changes at once whether or not the
        // preference is saved.
        _ = _uiPreferencesStore.SetAsync("tab.ResellerPortalTab.mode", advanced ? "advanced" : "basic");
    }

    private void ApplyMode(bool advanced)
    {
        TabItem[] advancedTabs =
        [
            DevicesTabItem, AlertsTabItem, SlaTabItem, ContractsTabItem, ProfileTabItem
        ];
        foreach (var tab in advancedTabs)
        {
            tab.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        }

        // A hidden tab could stay selected, so the selection moves to the first item in the
        // control.
        if (!advanced && advancedTabs.Contains(SubTabControl.SelectedItem))
        {
            SubTabControl.SelectedItem = SubTabControl.Items[0];
        }
    }

    /// <summary>
    /// Reads the contract look-ahead from free text. For example, "abc", null or an out-of-range
    /// integer gives 30, "3" becomes 7, "500" becomes 365 and "90" stays 90.
    /// </summary>
    public static int NormalizeExpiringContractDays(string? raw)
    {
        const int defaultDays = 30;
        const int minDays = 7;
        const int maxDays = 365;

        return int.TryParse(raw, out var parsed)
            ? Math.Clamp(parsed, minDays, maxDays)
            : defaultDays;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(_loadGuard.BeginLoad());

    private async void LoadContractsButton_Click(object sender, RoutedEventArgs e)
        => await RefreshContractsAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            RefreshButton.IsEnabled = false;
            LoadContractsButton.IsEnabled = false;
            BusyBar.Visibility = Visibility.Visible;

            // Read before the requests start, which also writes the clamped value back into the
            // text box.
            var contractDays = GetSelectedExpiringContractDays();
            var dashboardTask = _client.GetDashboardAsync();
            var devicesTask = _client.GetDevicesAsync();
            var alertsTask = _client.GetAlertsAsync(100);
            var slaTask = _client.GetSlaReportAsync(null);
            var contractsTask = _client.GetExpiringContractsAsync(contractDays);
            var profileTask = _client.GetProfileAsync();
            var brandingTask = _client.GetBrandingAsync();

            // If any request fails, awaiting WhenAll rethrows the first failure, so nothing from
            // the successful requests is shown.
            await Task.WhenAll(dashboardTask, devicesTask, alertsTask, slaTask, contractsTask, profileTask, brandingTask);
            // A cancelled refresh returns without touching the display, but the finally block
            // still re-enables the buttons and hides the busy bar.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var dashboard = await dashboardTask;
            TotalDevicesText.Text = dashboard.TotalDevices.ToString();
            OnlineText.Text = dashboard.Online.ToString();
            OfflineText.Text = dashboard.Offline.ToString();
            // Counts devices that are neither online nor offline. Total 10, online 6 and offline 3
            // gives 1. If online plus offline exceeds the total, it shows 0 instead of a negative
            // number.
            OtherText.Text = Math.Max(0, dashboard.TotalDevices - dashboard.Online - dashboard.Offline).ToString();
            UptimeText.Text = $"{dashboard.UptimePercent:N1}%";
            AlertsMonthText.Text = dashboard.AlertsThisMonth.ToString();
            ContractsText.Text = dashboard.ContractsExpiring.ToString();
            DevicesGrid.ItemsSource = await devicesTask;
            AlertsGrid.ItemsSource = await alertsTask;

            var sla = await slaTask;
            SlaGrid.ItemsSource = sla.Devices;
            // The localized template takes five arguments in this order. Missing period, uptime or
            // recovery values appear as "-".
            SlaSummaryText.Text = string.Format(
                _locale.Get("resellerPortal.slaSummary"),
                sla.PeriodLabel ?? "-",
                sla.TotalDevices,
                sla.OfflineCount,
                sla.UptimePercentage?.ToString("N1") ?? "-",
                sla.AverageRecoveryTime ?? "-");

            ContractsGrid.ItemsSource = await contractsTask;
            PopulateProfile(await profileTask);
            var branding = await brandingTask;
            BrandCompanyText.Text = branding.CompanyName ?? _locale.Get("resellerPortal.noBranding");
            BrandDetailsText.Text = string.Format(
                _locale.Get("resellerPortal.brandingDetails"),
                branding.LogoUrl ?? "-",
                branding.PrimaryColor ?? "-");

            StatusText.Text = string.Format(_locale.Get("resellerPortal.updated"), DateTime.Now.ToString("t"));
        }
        catch (ResellerPortalException ex)
        {
            // A failure from a cancelled load is ignored so it does not overwrite the status text.
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(_locale.Get("resellerPortal.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = _locale.Get("resellerPortal.networkError");
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            LoadContractsButton.IsEnabled = true;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Refreshes only the contracts grid with the current day count. It leaves the refresh button
    /// and busy bar alone and cancels in the same way as the full refresh.
    /// </summary>
    private async Task RefreshContractsAsync(CancellationToken token)
    {
        try
        {
            LoadContractsButton.IsEnabled = false;
            var contracts = await _client.GetExpiringContractsAsync(GetSelectedExpiringContractDays());
            if (token.IsCancellationRequested)
            {
                return;
            }

            ContractsGrid.ItemsSource = contracts;
            StatusText.Text = string.Format(_locale.Get("resellerPortal.updated"), DateTime.Now.ToString("t"));
        }
        catch (ResellerPortalException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(_locale.Get("resellerPortal.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = _locale.Get("resellerPortal.networkError");
        }
        finally
        {
            LoadContractsButton.IsEnabled = true;
        }
    }

    private void PopulateProfile(ResellerPortalProfile? profile)
    {
        CompanyBox.Text = profile?.CompanyName ?? string.Empty;
        EmailBox.Text = profile?.NotifyEmail ?? string.Empty;
        TelegramBox.Text = profile?.TelegramChatId ?? string.Empty;
        LineTokenBox.Text = profile?.LineToken ?? string.Empty;
        WebhookBox.Text = profile?.WebhookUrl ?? string.Empty;
        // A null profile gives an empty list, so every checkbox is cleared. Saving is disabled
        // until a profile has been loaded.
        IReadOnlyList<string> notifyOn = profile?.NotifyOn ?? Array.Empty<string>();
        DownCheck.IsChecked = notifyOn.Contains("down");
        RecoveryCheck.IsChecked = notifyOn.Contains("recovery");
        EscalationCheck.IsChecked = notifyOn.Contains("escalation");
        SaveProfileButton.IsEnabled = profile is not null;
    }

    /// <summary>
    /// Builds the notify-on list from the three checkboxes in a fixed down, recovery, escalation
    /// order. Text fields are trimmed, so blank boxes are sent as empty strings.
    /// </summary>
    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveProfileButton.IsEnabled = false;
            var notifyOn = new List<string>();
            if (DownCheck.IsChecked == true)
            {
                notifyOn.Add("down");
            }

            if (RecoveryCheck.IsChecked == true)
            {
                notifyOn.Add("recovery");
            }

            if (EscalationCheck.IsChecked == true)
            {
                notifyOn.Add("escalation");
            }

            await _client.UpdateProfileAsync(new ResellerPortalProfileUpdate(
                CompanyBox.Text.Trim(),
                EmailBox.Text.Trim(),
                TelegramBox.Text.Trim(),
                LineTokenBox.Text.Trim(),
                WebhookBox.Text.Trim(),
                notifyOn));
            StatusText.Text = _locale.Get("resellerPortal.saveSuccess");
        }
        catch (ResellerPortalException ex)
        {
            StatusText.Text = string.Format(_locale.Get("resellerPortal.saveFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("resellerPortal.networkError");
        }
        finally
        {
            // Re-enabled after both success and failure so the user can try saving again.
            SaveProfileButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Writes the normalized value back so the box shows the number that was actually requested.
    /// For example, "1000" becomes "365".
    /// </summary>
    private int GetSelectedExpiringContractDays()
    {
        var normalized = NormalizeExpiringContractDays(ExpiringDaysBox.Text);
        ExpiringDaysBox.Text = normalized.ToString();
        return normalized;
    }
}

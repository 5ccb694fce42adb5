/*
 * Runs a WPF tab that manages guest portals through four injected service clients. It lists portal
 * configurations and templates, edits and creates them, applies a template to a portal, and
 * handles the selected portal's vouchers, revenue, sessions, analytics and CSV export. A row
 * selection in the portal grid drives most of the tab: it fills the edit form and loads the
 * dependent grids, and most actions end by reloading data and reselecting by id. Each server call
 * runs inside RunBusyAsync, which shows the busy bar and disables the action buttons, while each
 * handler turns client exceptions and HttpRequestException into a localized status line. Loads
 * drop their results when their load-guard token reports cancellation, and selection-dependent
 * loads also drop results once the selected portal object has changed.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Portal;
using ZaltaTro.Core.Preferences;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs;

public partial class PortalManagementTab : UserControl
{
    /// <summary>
    /// Each client reports failures through its own exception type (PortalConfigException,
    /// PortalTemplateException, PortalVoucherException, PortalAnalyticsException). The handlers
    /// below catch the types of the clients they call, plus HttpRequestException for a failed
    /// connection.
    /// </summary>
    private readonly IPortalConfigClient _configClient;
    private readonly IPortalTemplateClient _templateClient;
    private readonly IPortalVoucherClient _voucherClient;
    private readonly IPortalAnalyticsClient _analyticsClient;
    /// <summary>
    /// Every user-visible message is looked up by key and filled with string.Format. A translated
    /// text must keep the placeholder count the call passes; for example, sessionsSummary receives
    /// two values and confirmApplyTemplateMessage receives three.
    /// </summary>
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Stores the basic/advanced choice under the key "tab.PortalManagementTab.mode".
    /// InitializeModeAsync reads that key and ModeToggle_Changed writes it.
    /// </summary>
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Set from the portal grid's selection and set to null after a delete. Async loads compare it
    /// by reference with a captured copy. A reload that replaces the grid's objects therefore
    /// counts as a new selection, even when the portal has the same Id.
    /// </summary>
    private PortalConfig? _selectedConfig;
    /// <summary>
    /// When null, saving the template editor creates a new custom template. When set, saving
    /// updates this template, and it is also the template that delete and apply act on.
    /// </summary>
    private PortalTemplate? _selectedTemplate;
    /// <summary>
    /// The voucher that revoke acts on. It is cleared whenever the portal selection changes and
    /// after a successful revoke, so it never points into another portal's list.
    /// </summary>
    private Voucher? _selectedVoucher;
    /// <summary>
    /// Set only by the "new template from portal" button. It is cleared again by a template
    /// selection, the new-template button, and a save or delete. While set, it supplies the
    /// portal's values for template fields the editor does not show.
    /// </summary>
    private PortalConfig? _newTemplateSourceConfig;
    /// <summary>
    /// Each load gets its CancellationToken from BeginLoad. The load methods check it after every
    /// await and leave the grids unchanged once it reports cancellation, so a load that is passed
    /// by a newer one does not overwrite fresher data.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>
    /// The template editor and the two ad-type combo boxes get their defaults before the clients
    /// are stored; those calls only touch controls. Mode initialization is started but not awaited,
    /// so the constructor returns before the preference is read. Until then the toggle shows its
    /// XAML state.
    /// </summary>
    public PortalManagementTab(IPortalConfigClient configClient, IPortalTemplateClient templateClient, IPortalVoucherClient voucherClient, IPortalAnalyticsClient analyticsClient, LocaleCatalog locale, UiPreferencesStore uiPreferencesStore)
    {
        InitializeComponent();
        ResetTemplateEditor();
        SetComboBoxValue(NewAdTypeBox, "video");
        SetComboBoxValue(EditAdTypeBox, "video");
        _configClient = configClient;
        _templateClient = templateClient;
        _voucherClient = voucherClient;
        _analyticsClient = analyticsClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        _ = InitializeModeAsync();

        // WPF can raise Loaded more than once, for example when the control is taken out of the
        // visual tree and added again. Each time, a full refresh starts with a fresh token.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Any stored value other than the exact string "advanced" gives basic mode, and that includes
    /// a missing preference. The mode is applied directly after setting the toggle, so the tab
    /// visibility matches the stored value whether or not the toggle raises its own event.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        var stored = await _uiPreferencesStore.GetAsync("tab.PortalManagementTab.mode");
        ModeToggle.IsChecked = stored == "advanced";
        ApplyMode(ModeToggle.IsChecked.GetValueOrDefault());
    }

    /// <summary>
    /// The mode is applied at once and saved without waiting. The saved strings must stay identical
    /// to the one that InitializeModeAsync compares against, or the choice will not survive a
    /// restart.
    /// </summary>
    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked.GetValueOrDefault();
        ApplyMode(advanced);
        _ = _uiPreferencesStore.SetAsync("tab.PortalManagementTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Only the three tabs in this array are ever hidden. VouchersTabItem is never touched, so it
    /// is the one tab that is always a valid place to move the selection to.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        // Advance einblenden/ausblenden + Cursor sicher zurück auf Vouchers
        var advancedTabs = new[] { TemplatesTabItem, SessionsTabItem, AnalyticsTabItem };
        foreach (var tabItem in advancedTabs)
            tabItem.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;

        // Collapsing a TabItem does not by itself change SubTabControl.SelectedItem. Without this
        // step, the content of a hidden advanced tab would stay selected in basic mode.
        if (!advanced && advancedTabs.Contains(SubTabControl.SelectedItem))
            SubTabControl.SelectedItem = VouchersTabItem;
    }


    /// <summary>
    /// Each click asks the guard for a new token, so results from an earlier refresh that is still
    /// running are dropped once that token reports cancellation.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Reloads only the templates grid. The portal grid, the KPI cards and the portal's voucher and
    /// session data keep their current contents.
    /// </summary>
    private async void TemplateRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        var token = _loadGuard.BeginLoad();
        await RunBusyAsync(async () =>
        {
            try
            {
                await LoadTemplatesAsync(token);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.templatesRefreshedAt"), DateTime.Now.ToShortTimeString());
            }
            catch (PortalTemplateException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadTemplates"), exception.Message);
            }
            catch (HttpRequestException)
            {
                // The templates grid keeps its previous ItemsSource, because it is only replaced
                // after a successful call. The time shown is the time of the failed attempt, and
                // the data on screen is from the last successful load.
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.offlineLastKnownData"), DateTime.Now.ToShortTimeString());
            }
        });
    }

    /// <summary>
    /// Loads configurations first and templates second. A config error ends the refresh before
    /// templates are requested, so the templates grid keeps its old contents. The "last updated"
    /// time is only written when both loads finished and the token was never cancelled.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                await LoadConfigsAsync(token);
                // Stops here when a newer load has taken over, so this refresh writes neither
                // templates nor the status line.
                if (token.IsCancellationRequested) return;
                await LoadTemplatesAsync(token);
                if (token.IsCancellationRequested) return;
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.lastUpdatedAt"), DateTime.Now.ToShortTimeString());
            }
            catch (PortalConfigException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadConfigs"), exception.Message);
            }
            catch (PortalTemplateException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadTemplates"), exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.offlineLastKnownData"), DateTime.Now.ToShortTimeString());
            }
        });
    }

    /// <summary>
    /// The client call takes no token, so the request always runs to its end. The token only
    /// decides whether the result replaces the grid and the KPI cards. Setting ItemsSource can
    /// change the grid's selection and so raise ConfigsGrid_SelectionChanged, which reloads the
    /// portal-dependent views.
    /// </summary>
    private async Task LoadConfigsAsync(CancellationToken token)
    {
        var configs = await _configClient.GetConfigsAsync();
        if (token.IsCancellationRequested) return;
        ConfigsGrid.ItemsSource = configs;
        UpdateTopStatsKpiCards(configs);
    }

    /// <summary>
    /// Four counters over the loaded list, formatted with the invariant culture. Example: A is
    /// enabled with AuthVoucher, B is enabled with AuthGoogle and AuthWhatsapp, and C is disabled
    /// with neither. That gives 3 total, 2 active, 1 voucher and 1 social, because B is counted
    /// once even with both social flags set.
    /// </summary>
    private void UpdateTopStatsKpiCards(IReadOnlyList<PortalConfig> configs)
    {
        TotalPortalsText.Text = configs.Count.ToString(CultureInfo.InvariantCulture);
        ActivePortalsText.Text = configs.Count(c => c.Enabled).ToString(CultureInfo.InvariantCulture);
        VoucherAuthPortalsText.Text = configs.Count(c => c.AuthVoucher).ToString(CultureInfo.InvariantCulture);
        SocialAuthPortalsText.Text = configs.Count(c => c.AuthGoogle || c.AuthWhatsapp).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Status matching ignores case. Statuses "active", "ACTIVE" and "ended" count 2 active out of
    /// 3, and the localized text receives the numbers in that order. An empty list gives 0 and 0.
    /// </summary>
    private void UpdateSessionsSummary(IReadOnlyList<GuestSession> sessions)
    {
        var active = sessions.Count(s => string.Equals(s.Status, "active", StringComparison.OrdinalIgnoreCase));
        SessionsSummaryText.Text = string.Format(_locale.Get("portalManagementTab.sessionsSummary"), active, sessions.Count);
    }

    /// <summary>
    /// Amounts use the invariant format "0.##": at most two decimals, no trailing zeros and a dot
    /// as separator. For example, 12.5 gives "12.5", 19.999 gives "20" and 40 gives "40". The
    /// currency code from the server is appended after a space.
    /// </summary>
    private void UpdateVoucherRevenue(VoucherRevenue revenue)
    {
        RevenueTotalText.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", revenue.RevenueTotal, revenue.Currency);
        RevenueUnusedText.Text = FormatRevenueStatus(revenue.Unused, revenue.Currency);
        RevenueActiveText.Text = FormatRevenueStatus(revenue.Active, revenue.Currency);
        RevenueUsedText.Text = FormatRevenueStatus(revenue.Used, revenue.Currency);
        RevenueExpiredText.Text = FormatRevenueStatus(revenue.Expired, revenue.Currency);
        RevenueRevokedText.Text = FormatRevenueStatus(revenue.Revoked, revenue.Currency);
    }

    /// <summary>
    /// Writes the count first and the amount in brackets. A status with Count 4 and Amount 10 in
    /// currency EUR becomes "4 (10 EUR)".
    /// </summary>
    private static string FormatRevenueStatus(VoucherRevenueStatus status, string currency)
        => string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##} {2})", status.Count, status.Amount, currency);

    /// <summary>
    /// Empties every revenue label. It runs when the portal selection changes, so amounts from the
    /// previous portal are not shown while the new revenue loads or after that load fails.
    /// </summary>
    private void ClearVoucherRevenue()
    {
        RevenueTotalText.Text = string.Empty;
        RevenueUnusedText.Text = string.Empty;
        RevenueActiveText.Text = string.Empty;
        RevenueUsedText.Text = string.Empty;
        RevenueExpiredText.Text = string.Empty;
        RevenueRevokedText.Text = string.Empty;
    }

    /// <summary>
    /// As with configs, the request itself is not cancelled; a cancelled token only stops the
    /// result from replacing the grid.
    /// </summary>
    private async Task LoadTemplatesAsync(CancellationToken token)
    {
        var templates = await _templateClient.GetTemplatesAsync();
        if (token.IsCancellationRequested) return;
        TemplatesGrid.ItemsSource = templates;
    }

    /// <summary>
    /// This async void handler first clears every view that belongs to the previous portal, then
    /// fills the edit form synchronously from the selected object. After that it loads vouchers,
    /// revenue and sessions. The analytics grid is not reloaded here; it stays empty until
    /// LoadAnalyticsButton is used.
    /// </summary>
    private async void ConfigsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedConfig = ConfigsGrid.SelectedItem as PortalConfig;
        VouchersGrid.ItemsSource = null;
        ClearVoucherRevenue();
        SessionsGrid.ItemsSource = null;
        SessionsSummaryText.Text = string.Empty;
        AnalyticsByDayGrid.ItemsSource = null;
        AnalyticsSummaryText.Text = string.Empty;
        _selectedVoucher = null;

        // No row is selected, for example after a delete or when a reload drops the selection. The
        // whole edit form is blanked and the ad type falls back to "video", so Save cannot reuse
        // values from a portal that is no longer selected.
        if (_selectedConfig is null)
        {
            EditNameBox.Text = string.Empty;
            EditEnabledCheck.IsChecked = false;
            EditSessionTimeoutBox.Text = string.Empty;
            EditBandwidthLimitBox.Text = string.Empty;
            EditMaxDevicesBox.Text = string.Empty;
            EditDailyDataLimitBox.Text = string.Empty;
            EditBackgroundColorBox.Text = string.Empty;
            EditAccentColorBox.Text = string.Empty;
            EditRedirectUrlBox.Text = string.Empty;
            EditRedirectDelayBox.Text = string.Empty;
            EditMacCacheDaysBox.Text = string.Empty;
            EditRoamingEnabledCheck.IsChecked = false;
            EditRoamingGroupBox.Text = string.Empty;
            EditAuthSplashCheck.IsChecked = false;
            EditAuthPasswordCheck.IsChecked = false;
            EditAuthEmailOtpCheck.IsChecked = false;
            EditAuthSmsOtpCheck.IsChecked = false;
            EditAuthGoogleCheck.IsChecked = false;
            EditAuthLineCheck.IsChecked = false;
            EditLineChannelIdBox.Text = string.Empty;
            EditLineChannelSecretBox.Text = string.Empty;
            EditAuthWhatsappCheck.IsChecked = false;
            EditWhatsappPhoneIdBox.Text = string.Empty;
            EditWhatsappTokenBox.Text = string.Empty;
            EditAuthAdCheck.IsChecked = false;
            EditAdUrlBox.Text = string.Empty;
            EditAdDurationBox.Text = string.Empty;
            SetComboBoxValue(EditAdTypeBox, "video");
            EditAuthRadiusCheck.IsChecked = false;
            EditRadiusServerBox.Text = string.Empty;
            EditRadiusPortBox.Text = string.Empty;
            EditRadiusSecretBox.Text = string.Empty;
            EditRadiusNasIpBox.Text = string.Empty;
            EditRadiusNasIdBox.Text = string.Empty;
            EditRadiusTimeoutBox.Text = string.Empty;
            EditAuthVoucherCheck.IsChecked = false;
            EditAuthPasswordBox.Password = string.Empty;
            EditWelcomeTextBox.Text = string.Empty;
            EditTermsTextBox.Text = string.Empty;
            EditFooterTextBox.Text = string.Empty;
            EditCustomCssBox.Text = string.Empty;
            EditCustomHtmlBox.Text = string.Empty;
            return;
        }

        // Nullable values are shown as empty text, and numbers use the invariant culture. For
        // example, a BandwidthLimitMbps of null shows "" and 2.5 shows "2.5". A missing
        // RadiusConfig leaves all six RADIUS boxes empty.
        EditNameBox.Text = _selectedConfig.Name;
        EditEnabledCheck.IsChecked = _selectedConfig.Enabled;
        EditSessionTimeoutBox.Text = _selectedConfig.SessionTimeoutMin.ToString();
        EditBandwidthLimitBox.Text = _selectedConfig.BandwidthLimitMbps?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        EditMaxDevicesBox.Text = _selectedConfig.MaxDevicesPerGuest.ToString(CultureInfo.InvariantCulture);
        EditDailyDataLimitBox.Text = _selectedConfig.DailyDataLimitMb?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        EditBackgroundColorBox.Text = _selectedConfig.BackgroundColor;
        EditAccentColorBox.Text = _selectedConfig.AccentColor;
        EditRedirectUrlBox.Text = _selectedConfig.RedirectUrl;
        EditRedirectDelayBox.Text = _selectedConfig.RedirectDelaySec.ToString(CultureInfo.InvariantCulture);
        EditMacCacheDaysBox.Text = _selectedConfig.MacCacheDays.ToString(CultureInfo.InvariantCulture);
        EditRoamingEnabledCheck.IsChecked = _selectedConfig.RoamingEnabled;
        EditRoamingGroupBox.Text = _selectedConfig.RoamingGroup ?? string.Empty;
        EditAuthSplashCheck.IsChecked = _selectedConfig.AuthSplash;
        EditAuthPasswordCheck.IsChecked = _selectedConfig.AuthPassword;
        EditAuthEmailOtpCheck.IsChecked = _selectedConfig.AuthEmailOtp;
        EditAuthSmsOtpCheck.IsChecked = _selectedConfig.AuthSmsOtp;
        EditAuthGoogleCheck.IsChecked = _selectedConfig.AuthGoogle;
        EditAuthLineCheck.IsChecked = _selectedConfig.AuthLine;
        EditLineChannelIdBox.Text = _selectedConfig.LineChannelId ?? string.Empty;
        EditLineChannelSecretBox.Text = _selectedConfig.LineChannelSecret ?? string.Empty;
        EditAuthWhatsappCheck.IsChecked = _selectedConfig.AuthWhatsapp;
        EditWhatsappPhoneIdBox.Text = _selectedConfig.WhatsappPhoneId ?? string.Empty;
        EditWhatsappTokenBox.Text = _selectedConfig.WhatsappToken ?? string.Empty;
        EditAuthAdCheck.IsChecked = _selectedConfig.AuthAd;
        EditAdUrlBox.Text = _selectedConfig.AdUrl ?? string.Empty;
        EditAdDurationBox.Text = _selectedConfig.AdDurationSec.ToString(CultureInfo.InvariantCulture);
        SetComboBoxValue(EditAdTypeBox, _selectedConfig.AdType);
        EditAuthRadiusCheck.IsChecked = _selectedConfig.AuthRadius;
        EditRadiusServerBox.Text = _selectedConfig.RadiusConfig?.Server ?? string.Empty;
        EditRadiusPortBox.Text = _selectedConfig.RadiusConfig?.Port?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        EditRadiusSecretBox.Text = _selectedConfig.RadiusConfig?.Secret ?? string.Empty;
        EditRadiusNasIpBox.Text = _selectedConfig.RadiusConfig?.NasIp ?? string.Empty;
        EditRadiusNasIdBox.Text = _selectedConfig.RadiusConfig?.NasId ?? string.Empty;
        EditRadiusTimeoutBox.Text = _selectedConfig.RadiusConfig?.Timeout?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        EditAuthVoucherCheck.IsChecked = _selectedConfig.AuthVoucher;
        EditWelcomeTextBox.Text = _selectedConfig.WelcomeText;
        EditTermsTextBox.Text = _selectedConfig.TermsText ?? string.Empty;
        EditFooterTextBox.Text = _selectedConfig.FooterText ?? string.Empty;
        EditCustomCssBox.Text = _selectedConfig.CustomCss ?? string.Empty;
        EditCustomHtmlBox.Text = _selectedConfig.CustomHtml ?? string.Empty;
        // The password box always starts empty. BuildUpdateFromSelected keeps the stored password
        // when the box is empty, so saving without typing leaves the password unchanged.
        EditAuthPasswordBox.Password = string.Empty;

        var selected = _selectedConfig;
        // The three loads run one after another. A voucher failure ends the chain, so revenue and
        // sessions stay empty. A session failure leaves the vouchers and revenue that were already
        // shown.
        await RunBusyAsync(async () =>
        {
            try
            {
                // The lambda works on a copy of the selected portal. The same value feeds the
                // requests and the error messages, and results are dropped once the selection moved on.
                var vouchers = await _voucherClient.GetVouchersAsync(selected.Id);
                // If the user picked another portal during the await, these results are dropped,
                // and later requests for the old portal are not sent.
                if (!ReferenceEquals(_selectedConfig, selected)) return;
                VouchersGrid.ItemsSource = vouchers;
                var revenue = await _voucherClient.GetRevenueAsync(selected.Id);
                if (!ReferenceEquals(_selectedConfig, selected)) return;
                UpdateVoucherRevenue(revenue);
                var sessions = await _analyticsClient.GetSessionsAsync(selected.Id);
                if (!ReferenceEquals(_selectedConfig, selected)) return;
                SessionsGrid.ItemsSource = sessions;
                UpdateSessionsSummary(sessions);
            }
            catch (PortalVoucherException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadVouchers"), selected.Id, exception.Message);
            }
            catch (PortalAnalyticsException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadSessions"), selected.Id, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Choosing a template always ends "from portal" mode, so the fallback values for the hidden
    /// fields come from the template itself and not from a portal chosen earlier.
    /// </summary>
    private void TemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedTemplate = TemplatesGrid.SelectedItem as PortalTemplate;
        _newTemplateSourceConfig = null;
        // When the selection is cleared, the editor keeps what it shows. The callers that clear
        // the selection on purpose reset or refill the editor themselves.
        if (_selectedTemplate is null)
        {
            return;
        }

        PopulateTemplateEditorFromTemplate(_selectedTemplate);
    }

    /// <summary>
    /// Setting SelectedItem to null only raises the selection handler if something was selected.
    /// The explicit assignments below cover the case where nothing was selected, and the editor is
    /// then reset to the defaults that SaveTemplateButton_Click also falls back to.
    /// </summary>
    private void NewTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        TemplatesGrid.SelectedItem = null;
        _selectedTemplate = null;
        _newTemplateSourceConfig = null;
        ResetTemplateEditor();
    }

    /// <summary>
    /// Prefills the editor from the selected portal. Because _selectedTemplate is null afterwards,
    /// saving creates a new template instead of changing an existing one.
    /// </summary>
    private void NewTemplateFromPortalButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectPortalFirst");
            return;
        }

        // Clearing the grid selection can raise TemplatesGrid_SelectionChanged, which sets
        // _newTemplateSourceConfig to null. The portal is therefore stored after that step, or it
        // would be wiped at once.
        TemplatesGrid.SelectedItem = null;
        _selectedTemplate = null;
        _newTemplateSourceConfig = _selectedConfig;
        PopulateTemplateEditorFromConfig(_selectedConfig);
        StatusText.Text = string.Format(_locale.Get("portalManagementTab.templatePrefilledFromPortal"), _selectedConfig.Id);
    }

    /// <summary>
    /// Checks every form field before anything is sent; the first failed check writes its message
    /// and stops. Then it either creates the portal directly or, when options the create request
    /// cannot carry are used, creates it and then updates it. In both cases the form is reset and
    /// everything is reloaded.
    /// </summary>
    private async void AddConfigButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = _locale.Get("portalManagementTab.enterConfigName");
            return;
        }

        // Site id is optional: empty text sends null, and any text must parse as an int.
        int? siteId = null;
        var siteText = NewSiteIdBox.Text.Trim();
        if (!string.IsNullOrEmpty(siteText))
        {
            if (!int.TryParse(siteText, out var parsed))
            {
                StatusText.Text = _locale.Get("portalManagementTab.siteIdMustBeNumber");
                return;
            }
            siteId = parsed;
        }

        // These five numbers are required. An empty box fails int.TryParse and stops the create
        // with that field's message. The reset after a successful create refills them with "480",
        // "3", "3", "0" and "15".
        if (!int.TryParse(NewSessionTimeoutBox.Text.Trim(), out var sessionTimeoutMin))
        {
            StatusText.Text = _locale.Get("portalManagementTab.sessionTimeoutMustBeNumber");
            return;
        }

        if (!int.TryParse(NewMaxDevicesBox.Text.Trim(), out var maxDevicesPerGuest))
        {
            StatusText.Text = _locale.Get("portalManagementTab.maxDevicesMustBeNumber");
            return;
        }

        if (!int.TryParse(NewRedirectDelayBox.Text.Trim(), out var redirectDelaySec))
        {
            StatusText.Text = _locale.Get("portalManagementTab.redirectDelayMustBeNumber");
            return;
        }

        if (!int.TryParse(NewMacCacheDaysBox.Text.Trim(), out var macCacheDays))
        {
            StatusText.Text = _locale.Get("portalManagementTab.macCacheDaysMustBeNumber");
            return;
        }

        if (!int.TryParse(NewAdDurationBox.Text.Trim(), out var adDurationSec))
        {
            StatusText.Text = _locale.Get("portalManagementTab.adDurationMustBeNumber");
            return;
        }

        // Empty means no limit (null). Otherwise the invariant culture is used with exponent and
        // thousands separators allowed, so "1,000.5" gives 1000.5 and "1e3" gives 1000.
        if (!TryParseOptionalDouble(NewBandwidthLimitBox.Text, out var bandwidthLimitMbps))
        {
            StatusText.Text = _locale.Get("portalManagementTab.bandwidthLimitMustBeNumber");
            return;
        }

        if (!TryParseOptionalDouble(NewDailyDataLimitBox.Text, out var dailyDataLimitMb))
        {
            StatusText.Text = _locale.Get("portalManagementTab.dailyDataLimitMustBeNumber");
            return;
        }

        var backgroundColor = NewBackgroundColorBox.Text.Trim();
        var accentColor = NewAccentColorBox.Text.Trim();
        var newAuthPassword = NewAuthPasswordBox.Password;
        var newRedirectUrl = NewRedirectUrlBox.Text.Trim();
        var newRoamingGroup = NewRoamingGroupBox.Text.Trim();
        var newLineChannelId = NewLineChannelIdBox.Text.Trim();
        var newLineChannelSecret = NewLineChannelSecretBox.Text.Trim();
        var newWhatsappPhoneId = NewWhatsappPhoneIdBox.Text.Trim();
        var newWhatsappToken = NewWhatsappTokenBox.Text.Trim();
        var newAdUrl = NewAdUrlBox.Text.Trim();
        var newRadiusServer = NewRadiusServerBox.Text.Trim();
        var newRadiusPortText = NewRadiusPortBox.Text.Trim();
        var newRadiusSecret = NewRadiusSecretBox.Text.Trim();
        var newRadiusNasIp = NewRadiusNasIpBox.Text.Trim();
        var newRadiusNasId = NewRadiusNasIdBox.Text.Trim();
        var newRadiusTimeoutText = NewRadiusTimeoutBox.Text.Trim();

        // Port and timeout are optional whole numbers. Empty gives null, and text that is not an
        // int stops the create.
        if (!TryParseOptionalInt(newRadiusPortText, out var newRadiusPort))
        {
            StatusText.Text = _locale.Get("portalManagementTab.radiusPortMustBeNumber");
            return;
        }

        if (!TryParseOptionalInt(newRadiusTimeoutText, out var newRadiusTimeout))
        {
            StatusText.Text = _locale.Get("portalManagementTab.radiusTimeoutMustBeNumber");
            return;
        }

        // A RadiusConfig is only sent when at least one RADIUS field has a value; all six empty
        // gives null. For example, only port "1812" gives RadiusConfig(null, 1812, null, null,
        // null, null), with blank texts normalized to null.
        var newRadiusConfig = !string.IsNullOrWhiteSpace(newRadiusServer)
            || !string.IsNullOrWhiteSpace(newRadiusSecret)
            || !string.IsNullOrWhiteSpace(newRadiusNasIp)
            || !string.IsNullOrWhiteSpace(newRadiusNasId)
            || newRadiusPort is not null
            || newRadiusTimeout is not null
            ? new RadiusConfig(
                NormalizeOptionalText(newRadiusServer),
                newRadiusPort,
                NormalizeOptionalText(newRadiusSecret),
                NormalizeOptionalText(newRadiusNasIp),
                NormalizeOptionalText(newRadiusNasId),
                newRadiusTimeout)
            : null;

        var newWelcomeText = NewWelcomeTextBox.Text.Trim();
        var newTermsText = NewTermsTextBox.Text.Trim();
        var newFooterText = NewFooterTextBox.Text.Trim();

        // Blank text fields become null, so server defaults apply. An indeterminate Enabled or
        // Roaming checkbox counts as true, and the auth checkboxes count as false.
        var create = new PortalConfigCreate(
            Name: name,
            SiteId: siteId,
            Enabled: NewEnabledCheck.IsChecked ?? true,
            BackgroundColor: string.IsNullOrEmpty(backgroundColor) ? null : backgroundColor,
            AccentColor: string.IsNullOrEmpty(accentColor) ? null : accentColor,
            WelcomeText: string.IsNullOrEmpty(newWelcomeText) ? null : newWelcomeText,
            TermsText: string.IsNullOrEmpty(newTermsText) ? null : newTermsText,
            FooterText: string.IsNullOrEmpty(newFooterText) ? null : newFooterText,
            AuthSplash: NewAuthSplashCheck.IsChecked ?? false,
            AuthPassword: NewAuthPasswordCheck.IsChecked ?? false,
            AuthPasswordValue: string.IsNullOrEmpty(newAuthPassword) ? null : newAuthPassword,
            AuthEmailOtp: NewAuthEmailOtpCheck.IsChecked ?? false,
            AuthSmsOtp: NewAuthSmsOtpCheck.IsChecked ?? false,
            AuthGoogle: NewAuthGoogleCheck.IsChecked ?? false,
            AuthVoucher: NewAuthVoucherCheck.IsChecked ?? false,
            AuthLine: NewAuthLineCheck.IsChecked ?? false,
            AuthWhatsapp: NewAuthWhatsappCheck.IsChecked ?? false,
            AuthAd: NewAuthAdCheck.IsChecked ?? false,
            AuthRadius: NewAuthRadiusCheck.IsChecked ?? false,
            RadiusConfig: newRadiusConfig,
            SessionTimeoutMin: sessionTimeoutMin,
            BandwidthLimitMbps: bandwidthLimitMbps,
            MaxDevicesPerGuest: maxDevicesPerGuest,
            DailyDataLimitMb: dailyDataLimitMb,
            RoamingEnabled: NewRoamingEnabledCheck.IsChecked ?? true,
            RoamingGroup: string.IsNullOrWhiteSpace(newRoamingGroup) ? null : newRoamingGroup,
            RedirectUrl: string.IsNullOrWhiteSpace(newRedirectUrl) ? null : newRedirectUrl,
            // The create form has no slug, images, title, walled garden or devices; null leaves them out.
            Slug: null, LogoUrl: null, BackgroundUrl: null, WelcomeTitle: null, WalledGarden: null, DeviceIds: null);

        // The request values are fixed before this point; the lambda only sends them and re-reads
        // some form boxes in the two-step branch.
        await RunBusyAsync(async () =>
        {
            try
            {
                // The create request above has no LINE, WhatsApp, ad, RADIUS, redirect delay or
                // MAC cache fields. When any of the LINE, WhatsApp, ad or RADIUS options is
                // checked or filled in, or the redirect delay, MAC cache days or ad duration differ
                // from the form defaults, the portal is first created and then updated with the
                // full field set.
                if (create.AuthLine
                    || redirectDelaySec != 3
                    || macCacheDays != 0
                    || adDurationSec != 15
                    || !string.IsNullOrWhiteSpace(newLineChannelId)
                    || !string.IsNullOrWhiteSpace(newLineChannelSecret)
                    || create.AuthWhatsapp
                    || !string.IsNullOrWhiteSpace(newWhatsappPhoneId)
                    || !string.IsNullOrWhiteSpace(newWhatsappToken)
                    || create.AuthAd
                    || !string.IsNullOrWhiteSpace(newAdUrl)
                    || create.AuthRadius
                    || newRadiusConfig is not null)
                {
                    // Creates the portal, then reloads the full config list to get the server's
                    // stored version by its new id, which becomes the base of the follow-up
                    // update.
                    var createdId = await _configClient.CreateAsync(create);
                    // If the new id is missing from the reloaded list, this throws
                    // PortalConfigException. That is caught below and shows the create-failure
                    // message, even though the create call itself succeeded.
                    var created = (await _configClient.GetConfigsAsync()).FirstOrDefault(x => x.Id == createdId)
                        ?? throw new PortalConfigException(500, $"Portal config {createdId} was created but could not be reloaded.");
                    // Fields the create request already set come back from the stored portal.
                    // LINE, WhatsApp, ad and RADIUS values come from the form and fall back to the
                    // stored value when a box is blank. Redirect delay, MAC cache days, ad
                    // duration and the limits come from the parsed form values. A blank redirect
                    // URL is sent as an empty string here, while the create request sent null.
                    var update = BuildUpdateFromSelected(
                        source: created,
                        name: created.Name,
                        enabled: created.Enabled,
                        sessionTimeoutMin: created.SessionTimeoutMin,
                        newAuthPassword: created.AuthPasswordValue,
                        backgroundColor: created.BackgroundColor,
                        accentColor: created.AccentColor,
                        authSplash: created.AuthSplash,
                        authPassword: created.AuthPassword,
                        authEmailOtp: created.AuthEmailOtp,
                        authSmsOtp: created.AuthSmsOtp,
                        authGoogle: created.AuthGoogle,
                        authLine: NewAuthLineCheck.IsChecked ?? created.AuthLine,
                        lineChannelId: NormalizeOptionalText(NewLineChannelIdBox.Text) ?? created.LineChannelId,
                        lineChannelSecret: NormalizeOptionalText(NewLineChannelSecretBox.Text) ?? created.LineChannelSecret,
                        authWhatsapp: NewAuthWhatsappCheck.IsChecked ?? created.AuthWhatsapp,
                        whatsappPhoneId: NormalizeOptionalText(NewWhatsappPhoneIdBox.Text) ?? created.WhatsappPhoneId,
                        whatsappToken: NormalizeOptionalText(NewWhatsappTokenBox.Text) ?? created.WhatsappToken,
                        authAd: NewAuthAdCheck.IsChecked ?? created.AuthAd,
                        adType: GetComboBoxValue(NewAdTypeBox),
                        adUrl: string.IsNullOrWhiteSpace(newAdUrl) ? created.AdUrl : newAdUrl,
                        adDurationSec: adDurationSec,
                        authRadius: NewAuthRadiusCheck.IsChecked ?? created.AuthRadius,
                        radiusConfig: newRadiusConfig ?? created.RadiusConfig,
                        authVoucher: created.AuthVoucher,
                        bandwidthLimitMbps: bandwidthLimitMbps,
                        maxDevicesPerGuest: maxDevicesPerGuest,
                        dailyDataLimitMb: dailyDataLimitMb,
                        roamingEnabled: NewRoamingEnabledCheck.IsChecked ?? created.RoamingEnabled,
                        roamingGroup: string.IsNullOrWhiteSpace(newRoamingGroup) ? null : newRoamingGroup,
                        redirectUrl: string.IsNullOrWhiteSpace(newRedirectUrl) ? string.Empty : newRedirectUrl,
                        redirectDelaySec: redirectDelaySec,
                        macCacheDays: macCacheDays,
                        welcomeText: created.WelcomeText,
                        termsText: created.TermsText,
                        footerText: created.FooterText,
                        customCss: created.CustomCss,
                        customHtml: created.CustomHtml);
                    // If this update fails, the portal stays created with only the create fields,
                    // and the failure message is shown instead of the created message.
                    await _configClient.UpdateAsync(createdId, update);
                    StatusText.Text = string.Format(_locale.Get("portalManagementTab.configCreatedAt"), createdId, name, DateTime.Now.ToShortTimeString());
                }
                else
                {
                    // None of the extra options differ from their defaults, so a single create
                    // call is enough.
                    var id = await _configClient.CreateAsync(create);
                    StatusText.Text = string.Format(_locale.Get("portalManagementTab.configCreatedAt"), id, name, DateTime.Now.ToShortTimeString());
                }

                // Felder zurücksetzen
                NewNameBox.Text = string.Empty;
                // The reset only happens after a successful create, so a failed attempt keeps the
                // user's input for another try.
                NewSiteIdBox.Text = string.Empty;
                NewEnabledCheck.IsChecked = true;
                NewBackgroundColorBox.Text = string.Empty;
                NewAccentColorBox.Text = string.Empty;
                NewAuthSplashCheck.IsChecked = false;
                NewAuthPasswordCheck.IsChecked = false;
                NewAuthPasswordBox.Password = string.Empty;
                NewAuthEmailOtpCheck.IsChecked = false;
                NewAuthSmsOtpCheck.IsChecked = false;
                NewAuthGoogleCheck.IsChecked = false;
                NewAuthLineCheck.IsChecked = false;
                NewLineChannelIdBox.Text = string.Empty;
                NewLineChannelSecretBox.Text = string.Empty;
                NewAuthWhatsappCheck.IsChecked = false;
                NewWhatsappPhoneIdBox.Text = string.Empty;
                NewWhatsappTokenBox.Text = string.Empty;
                NewAuthAdCheck.IsChecked = false;
                SetComboBoxValue(NewAdTypeBox, "video");
                NewAdUrlBox.Text = string.Empty;
                NewAdDurationBox.Text = "15";
                NewAuthRadiusCheck.IsChecked = false;
                NewRadiusServerBox.Text = string.Empty;
                NewRadiusPortBox.Text = string.Empty;
                NewRadiusSecretBox.Text = string.Empty;
                NewRadiusNasIpBox.Text = string.Empty;
                NewRadiusNasIdBox.Text = string.Empty;
                NewRadiusTimeoutBox.Text = string.Empty;
                NewAuthVoucherCheck.IsChecked = false;
                // These default texts match the values the two-step check compares against
                // (redirect delay 3, MAC cache 0, ad duration 15). If a default changes here, the
                // check above must change with it, or an untouched form would always take the
                // create-then-update path.
                NewSessionTimeoutBox.Text = "480";
                NewBandwidthLimitBox.Text = string.Empty;
                NewMaxDevicesBox.Text = "3";
                NewDailyDataLimitBox.Text = string.Empty;
                NewRedirectUrlBox.Text = string.Empty;
                NewRedirectDelayBox.Text = "3";
                NewMacCacheDaysBox.Text = "0";
                NewRoamingEnabledCheck.IsChecked = true;
                NewRoamingGroupBox.Text = string.Empty;
                NewWelcomeTextBox.Text = string.Empty;
                NewTermsTextBox.Text = string.Empty;
                NewFooterTextBox.Text = string.Empty;

                // This is a nested RunBusyAsync call. Its finally block re-enables the buttons and
                // hides the busy bar, which is harmless only because the refresh is the last step
                // of this action.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PortalConfigException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToCreateConfig"), exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Validates the edit form, builds the full update from the selected portal plus the form, asks
    /// for confirmation and only then sends it. Nothing reaches the server when a check fails or
    /// the dialog is declined.
    /// </summary>
    private async void SaveConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectConfigToEdit");
            return;
        }

        var name = EditNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = _locale.Get("portalManagementTab.enterConfigName");
            return;
        }

        // The same required and optional number rules as the create form. Here, RADIUS port and
        // timeout are also checked before any update is built.
        if (!int.TryParse(EditSessionTimeoutBox.Text.Trim(), out var sessionTimeoutMin))
        {
            StatusText.Text = _locale.Get("portalManagementTab.sessionTimeoutMustBeNumber");
            return;
        }

        if (!int.TryParse(EditMaxDevicesBox.Text.Trim(), out var maxDevicesPerGuest))
        {
            StatusText.Text = _locale.Get("portalManagementTab.maxDevicesMustBeNumber");
            return;
        }

        if (!int.TryParse(EditRedirectDelayBox.Text.Trim(), out var redirectDelaySec))
        {
            StatusText.Text = _locale.Get("portalManagementTab.redirectDelayMustBeNumber");
            return;
        }

        if (!int.TryParse(EditMacCacheDaysBox.Text.Trim(), out var macCacheDays))
        {
            StatusText.Text = _locale.Get("portalManagementTab.macCacheDaysMustBeNumber");
            return;
        }

        if (!int.TryParse(EditAdDurationBox.Text.Trim(), out var adDurationSec))
        {
            StatusText.Text = _locale.Get("portalManagementTab.adDurationMustBeNumber");
            return;
        }

        if (!TryParseOptionalDouble(EditBandwidthLimitBox.Text, out var bandwidthLimitMbps))
        {
            StatusText.Text = _locale.Get("portalManagementTab.bandwidthLimitMustBeNumber");
            return;
        }

        if (!TryParseOptionalDouble(EditDailyDataLimitBox.Text, out var dailyDataLimitMb))
        {
            StatusText.Text = _locale.Get("portalManagementTab.dailyDataLimitMustBeNumber");
            return;
        }

        if (!TryParseOptionalInt(EditRadiusPortBox.Text, out var radiusPort))
        {
            StatusText.Text = _locale.Get("portalManagementTab.radiusPortMustBeNumber");
            return;
        }

        if (!TryParseOptionalInt(EditRadiusTimeoutBox.Text, out var radiusTimeout))
        {
            StatusText.Text = _locale.Get("portalManagementTab.radiusTimeoutMustBeNumber");
            return;
        }

        var newRadiusServer = EditRadiusServerBox.Text.Trim();
        var newRadiusSecret = EditRadiusSecretBox.Text.Trim();
        var newRadiusNasIp = EditRadiusNasIpBox.Text.Trim();
        var newRadiusNasId = EditRadiusNasIdBox.Text.Trim();
        // Leaving all RADIUS fields blank sends a null RadiusConfig, which replaces the portal's
        // stored RADIUS settings.
        var newRadiusConfig = !string.IsNullOrWhiteSpace(newRadiusServer)
            || !string.IsNullOrWhiteSpace(newRadiusSecret)
            || !string.IsNullOrWhiteSpace(newRadiusNasIp)
            || !string.IsNullOrWhiteSpace(newRadiusNasId)
            || radiusPort is not null
            || radiusTimeout is not null
            ? new RadiusConfig(
                NormalizeOptionalText(newRadiusServer),
                radiusPort,
                NormalizeOptionalText(newRadiusSecret),
                NormalizeOptionalText(newRadiusNasIp),
                NormalizeOptionalText(newRadiusNasId),
                radiusTimeout)
            : null;

        // The id is captured before the dialog and the await, so the request and the messages name
        // this portal even if the selection changes while the call runs.
        var configId = _selectedConfig.Id;
        var newAuthPassword = EditAuthPasswordBox.Password;
        var backgroundColor = EditBackgroundColorBox.Text.Trim();
        var accentColor = EditAccentColorBox.Text.Trim();
        // A blank color box keeps the stored color, and an indeterminate checkbox keeps the stored
        // flag. Other blank optional texts are sent as null and so clear the stored value. Welcome
        // text and redirect URL are sent as trimmed text, even when empty.
        var update = BuildUpdateFromSelected(
            source: _selectedConfig,
            name: name,
            enabled: EditEnabledCheck.IsChecked ?? _selectedConfig.Enabled,
            sessionTimeoutMin: sessionTimeoutMin,
            newAuthPassword: newAuthPassword,
            backgroundColor: string.IsNullOrEmpty(backgroundColor) ? _selectedConfig.BackgroundColor : backgroundColor,
            accentColor: string.IsNullOrEmpty(accentColor) ? _selectedConfig.AccentColor : accentColor,
            authSplash: EditAuthSplashCheck.IsChecked ?? _selectedConfig.AuthSplash,
            authPassword: EditAuthPasswordCheck.IsChecked ?? _selectedConfig.AuthPassword,
            authEmailOtp: EditAuthEmailOtpCheck.IsChecked ?? _selectedConfig.AuthEmailOtp,
            authSmsOtp: EditAuthSmsOtpCheck.IsChecked ?? _selectedConfig.AuthSmsOtp,
            authGoogle: EditAuthGoogleCheck.IsChecked ?? _selectedConfig.AuthGoogle,
            authLine: EditAuthLineCheck.IsChecked ?? _selectedConfig.AuthLine,
            lineChannelId: NormalizeOptionalText(EditLineChannelIdBox.Text),
            lineChannelSecret: NormalizeOptionalText(EditLineChannelSecretBox.Text),
            authWhatsapp: EditAuthWhatsappCheck.IsChecked ?? _selectedConfig.AuthWhatsapp,
            whatsappPhoneId: NormalizeOptionalText(EditWhatsappPhoneIdBox.Text),
            whatsappToken: NormalizeOptionalText(EditWhatsappTokenBox.Text),
            authAd: EditAuthAdCheck.IsChecked ?? _selectedConfig.AuthAd,
            adType: GetComboBoxValue(EditAdTypeBox),
            adUrl: NormalizeOptionalText(EditAdUrlBox.Text),
            adDurationSec: adDurationSec,
            authRadius: EditAuthRadiusCheck.IsChecked ?? _selectedConfig.AuthRadius,
            radiusConfig: newRadiusConfig,
            authVoucher: EditAuthVoucherCheck.IsChecked ?? _selectedConfig.AuthVoucher,
            bandwidthLimitMbps: bandwidthLimitMbps,
            maxDevicesPerGuest: maxDevicesPerGuest,
            dailyDataLimitMb: dailyDataLimitMb,
            roamingEnabled: EditRoamingEnabledCheck.IsChecked ?? _selectedConfig.RoamingEnabled,
            roamingGroup: NormalizeOptionalText(EditRoamingGroupBox.Text),
            redirectUrl: EditRedirectUrlBox.Text.Trim(),
            redirectDelaySec: redirectDelaySec,
            macCacheDays: macCacheDays,
            welcomeText: EditWelcomeTextBox.Text.Trim(),
            termsText: NormalizeOptionalText(EditTermsTextBox.Text),
            footerText: NormalizeOptionalText(EditFooterTextBox.Text),
            customCss: NormalizeOptionalText(EditCustomCssBox.Text),
            customHtml: NormalizeOptionalText(EditCustomHtmlBox.Text));

        // The dialog is shown only after every field has been checked and the update has been
        // built, so a declined dialog has nothing left to undo.
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmUpdateTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmUpdateMessage"), name, configId));
        if (!confirmed)
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _configClient.UpdateAsync(configId, update);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.configUpdatedAt"), configId, DateTime.Now.ToShortTimeString());
                // Clearing the password box after success means a second save does not send the
                // same new password again; an empty box keeps the stored one.
                EditAuthPasswordBox.Password = string.Empty;
                // The refresh replaces the grid objects. Any selection that results from it loads
                // the portal's data again from the server.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PortalConfigException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToUpdateConfig"), configId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Builds a complete update from the given values. Fields the editor has no inputs for (slug,
    /// site, logo and background images, welcome title, Google client id, walled garden, template
    /// id and devices) are copied from source, so the update does not erase them. An empty
    /// newAuthPassword keeps source.AuthPasswordValue, while any other value replaces it.
    /// </summary>
    internal static PortalConfigUpdate BuildUpdateFromSelected(
        PortalConfig source,
        string name,
        bool enabled,
        int sessionTimeoutMin,
        string newAuthPassword,
        string? backgroundColor,
        string? accentColor,
        bool authSplash,
        bool authPassword,
        bool authEmailOtp,
        bool authSmsOtp,
        bool authGoogle,
        bool authLine,
        string? lineChannelId,
        string? lineChannelSecret,
        bool authWhatsapp,
        string? whatsappPhoneId,
        string? whatsappToken,
        bool authAd,
        string? adType,
        string? adUrl,
        int adDurationSec,
        bool authRadius,
        RadiusConfig? radiusConfig,
        bool authVoucher,
        double? bandwidthLimitMbps,
        int maxDevicesPerGuest,
        double? dailyDataLimitMb,
        bool roamingEnabled,
        string? roamingGroup,
        string? redirectUrl,
        int redirectDelaySec,
        int macCacheDays,
        string welcomeText,
        string? termsText,
        string? footerText,
        string? customCss,
        string? customHtml)
        => new(
            Name: name,
            Slug: source.Slug,
            SiteId: source.SiteId,
            Enabled: enabled,
            LogoUrl: source.LogoUrl,
            BackgroundUrl: source.BackgroundUrl,
            BackgroundColor: backgroundColor,
            AccentColor: accentColor,
            WelcomeTitle: source.WelcomeTitle,
            WelcomeText: welcomeText,
            TermsText: termsText,
            FooterText: footerText,
            CustomCss: customCss,
            CustomHtml: customHtml,
            AuthSplash: authSplash,
            AuthPassword: authPassword,
            AuthPasswordValue: string.IsNullOrEmpty(newAuthPassword) ? source.AuthPasswordValue : newAuthPassword,
            AuthEmailOtp: authEmailOtp,
            AuthSmsOtp: authSmsOtp,
            AuthGoogle: authGoogle,
            AuthVoucher: authVoucher,
            AuthLine: authLine,
            AuthWhatsapp: authWhatsapp,
            AuthAd: authAd,
            AdUrl: adUrl,
            AdDurationSec: adDurationSec,
            AdType: adType,
            MacCacheDays: macCacheDays,
            RedirectDelaySec: redirectDelaySec,
            GoogleClientId: source.GoogleClientId,
            LineChannelId: lineChannelId,
            LineChannelSecret: lineChannelSecret,
            WhatsappPhoneId: whatsappPhoneId,
            WhatsappToken: whatsappToken,
            AuthRadius: authRadius,
            RadiusConfig: radiusConfig,
            SessionTimeoutMin: sessionTimeoutMin,
            BandwidthLimitMbps: bandwidthLimitMbps,
            MaxDevicesPerGuest: maxDevicesPerGuest,
            DailyDataLimitMb: dailyDataLimitMb,
            RoamingEnabled: roamingEnabled,
            RoamingGroup: roamingGroup,
            RedirectUrl: redirectUrl,
            WalledGarden: source.WalledGarden,
            TemplateId: source.TemplateId,
            DeviceIds: source.DeviceIds);

    /// <summary>
    /// Fills each field the editor does not show from the selected template first, then from the
    /// portal chosen with "from portal", then from a fixed default. Example: a new template based
    /// on a portal with SessionTimeoutMin 60 gets 60, and a blank new template gets 480 and
    /// MaxDevicesPerGuest 3. BandwidthLimitMbps and DailyDataLimitMb have no default and stay null
    /// when neither source has them.
    /// </summary>
    internal static PortalTemplateCreate BuildTemplateRequestFromEditor(
        PortalTemplate? sourceTemplate,
        PortalConfig? sourceConfig,
        string name,
        string? description,
        string? welcomeTitle,
        string? logoUrl,
        string backgroundColor,
        string accentColor,
        bool authSplash,
        bool authPassword,
        bool authEmailOtp,
        bool authSmsOtp,
        bool authGoogle,
        bool authWhatsapp,
        bool authAd,
        bool authVoucher)
        => new(
            Name: name,
            Description: description,
            Icon: sourceTemplate?.Icon ?? "pi pi-palette",
            BgColor: backgroundColor,
            FgColor: sourceTemplate?.FgColor ?? "#ffffff",
            AccentColor: accentColor,
            WelcomeTitle: welcomeTitle,
            WelcomeText: sourceTemplate?.WelcomeText ?? sourceConfig?.WelcomeText ?? string.Empty,
            LogoUrl: logoUrl,
            BackgroundUrl: sourceTemplate?.BackgroundUrl ?? sourceConfig?.BackgroundUrl ?? string.Empty,
            FooterText: sourceTemplate?.FooterText ?? sourceConfig?.FooterText ?? string.Empty,
            TermsText: sourceTemplate?.TermsText ?? sourceConfig?.TermsText ?? string.Empty,
            CustomCss: sourceTemplate?.CustomCss ?? sourceConfig?.CustomCss ?? string.Empty,
            CustomHtml: sourceTemplate?.CustomHtml ?? sourceConfig?.CustomHtml ?? string.Empty,
            AuthSplash: authSplash,
            AuthPassword: authPassword,
            AuthEmailOtp: authEmailOtp,
            AuthSmsOtp: authSmsOtp,
            AuthGoogle: authGoogle,
            AuthWhatsapp: authWhatsapp,
            AuthAd: authAd,
            AuthVoucher: authVoucher,
            SessionTimeoutMin: sourceTemplate?.SessionTimeoutMin ?? sourceConfig?.SessionTimeoutMin ?? 480,
            BandwidthLimitMbps: sourceTemplate?.BandwidthLimitMbps ?? sourceConfig?.BandwidthLimitMbps,
            MaxDevicesPerGuest: sourceTemplate?.MaxDevicesPerGuest ?? sourceConfig?.MaxDevicesPerGuest ?? 3,
            DailyDataLimitMb: sourceTemplate?.DailyDataLimitMb ?? sourceConfig?.DailyDataLimitMb);

    /// <summary>
    /// Merges a template into a portal. Branding, texts, custom CSS/HTML, the template's auth flags
    /// and the session limits come from the template. Identity, password, LINE, RADIUS, ad
    /// settings, roaming, redirect, walled garden and devices stay as they are on the portal.
    /// TemplateId records the link as "custom-" plus the template id, so template 7 gives
    /// "custom-7".
    /// </summary>
    internal static PortalConfigUpdate BuildTemplateApplyUpdate(PortalConfig source, PortalTemplate template)
        => new(
            Name: source.Name,
            Slug: source.Slug,
            SiteId: source.SiteId,
            Enabled: source.Enabled,
            LogoUrl: template.LogoUrl,
            BackgroundUrl: template.BackgroundUrl,
            BackgroundColor: template.BgColor,
            AccentColor: template.AccentColor,
            WelcomeTitle: template.WelcomeTitle,
            WelcomeText: template.WelcomeText,
            TermsText: template.TermsText,
            FooterText: template.FooterText,
            CustomCss: template.CustomCss,
            CustomHtml: template.CustomHtml,
            AuthSplash: template.AuthSplash,
            AuthPassword: template.AuthPassword,
            AuthPasswordValue: source.AuthPasswordValue,
            AuthEmailOtp: template.AuthEmailOtp,
            AuthSmsOtp: template.AuthSmsOtp,
            AuthGoogle: template.AuthGoogle,
            AuthVoucher: template.AuthVoucher,
            AuthLine: source.AuthLine,
            AuthWhatsapp: template.AuthWhatsapp,
            AuthAd: template.AuthAd,
            AdUrl: source.AdUrl,
            AdDurationSec: source.AdDurationSec,
            AdType: source.AdType,
            MacCacheDays: source.MacCacheDays,
            RedirectDelaySec: source.RedirectDelaySec,
            GoogleClientId: source.GoogleClientId,
            LineChannelId: source.LineChannelId,
            LineChannelSecret: source.LineChannelSecret,
            WhatsappPhoneId: source.WhatsappPhoneId,
            WhatsappToken: source.WhatsappToken,
            AuthRadius: source.AuthRadius,
            RadiusConfig: source.RadiusConfig,
            SessionTimeoutMin: template.SessionTimeoutMin,
            BandwidthLimitMbps: template.BandwidthLimitMbps,
            MaxDevicesPerGuest: template.MaxDevicesPerGuest,
            DailyDataLimitMb: template.DailyDataLimitMb,
            RoamingEnabled: source.RoamingEnabled,
            RoamingGroup: source.RoamingGroup,
            RedirectUrl: source.RedirectUrl,
            WalledGarden: source.WalledGarden,
            TemplateId: $"custom-{template.Id}",
            DeviceIds: source.DeviceIds);

    /// <summary>
    /// Saves the editor as a new template when none is selected and as an update of the selected
    /// one otherwise. In both cases the list is reloaded and the saved template is selected again.
    /// </summary>
    private async void SaveTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = TemplateNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = _locale.Get("portalManagementTab.enterTemplateName");
            return;
        }

        // Blank color boxes fall back to the same colors ResetTemplateEditor writes, and an
        // indeterminate splash checkbox counts as true, like the editor default.
        var request = BuildTemplateRequestFromEditor(
            sourceTemplate: _selectedTemplate,
            sourceConfig: _newTemplateSourceConfig,
            name: name,
            description: TemplateDescriptionBox.Text.Trim(),
            welcomeTitle: TemplateWelcomeTitleBox.Text.Trim(),
            logoUrl: TemplateLogoUrlBox.Text.Trim(),
            backgroundColor: string.IsNullOrWhiteSpace(TemplateBackgroundColorBox.Text) ? "#1a1a2e" : TemplateBackgroundColorBox.Text.Trim(),
            accentColor: string.IsNullOrWhiteSpace(TemplateAccentColorBox.Text) ? "#3b82f6" : TemplateAccentColorBox.Text.Trim(),
            authSplash: TemplateAuthSplashCheck.IsChecked ?? true,
            authPassword: TemplateAuthPasswordCheck.IsChecked ?? false,
            authEmailOtp: TemplateAuthEmailOtpCheck.IsChecked ?? false,
            authSmsOtp: TemplateAuthSmsOtpCheck.IsChecked ?? false,
            authGoogle: TemplateAuthGoogleCheck.IsChecked ?? false,
            authWhatsapp: TemplateAuthWhatsappCheck.IsChecked ?? false,
            authAd: TemplateAuthAdCheck.IsChecked ?? false,
            authVoucher: TemplateAuthVoucherCheck.IsChecked ?? false);

        await RunBusyAsync(async () =>
        {
            try
            {
                // RunBusyAsync starts this lambda at once, so the check sees the same selection
                // that the request was built from.
                if (_selectedTemplate is null)
                {
                    var createdId = await _templateClient.CreateCustomTemplateAsync(request);
                    // Selecting the new template by id raises TemplatesGrid_SelectionChanged,
                    // which refills the editor from the server's copy. If the reload was dropped
                    // because of a cancelled token, the id is searched in the old list and the
                    // selection can end up empty.
                    await LoadTemplatesAsync(_loadGuard.BeginLoad());
                    SelectTemplateById(createdId);
                    _newTemplateSourceConfig = null;
                    StatusText.Text = string.Format(_locale.Get("portalManagementTab.templateCreatedAt"), createdId, DateTime.Now.ToShortTimeString());
                }
                else
                {
                    var templateId = _selectedTemplate.Id;
                    await _templateClient.UpdateCustomTemplateAsync(templateId, request);
                    await LoadTemplatesAsync(_loadGuard.BeginLoad());
                    SelectTemplateById(templateId);
                    StatusText.Text = string.Format(_locale.Get("portalManagementTab.templateUpdatedAt"), templateId, DateTime.Now.ToShortTimeString());
                }
            }
            catch (PortalTemplateException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToSaveTemplate"), exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Deletes the selected custom template after confirmation. The id is captured before the
    /// dialog, so the request and messages use it even if the selection changes.
    /// </summary>
    private async void DeleteTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectTemplateToDelete");
            return;
        }

        var templateId = _selectedTemplate.Id;
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmDeleteTemplateTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmDeleteTemplateMessage"), _selectedTemplate.Name, templateId));

        if (!confirmed)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _templateClient.DeleteCustomTemplateAsync(templateId);
                // The selection and editor are cleared before the reload. That way the editor
                // never keeps showing a template that no longer exists, and a later save creates a
                // new template instead of updating a deleted one.
                TemplatesGrid.SelectedItem = null;
                _selectedTemplate = null;
                _newTemplateSourceConfig = null;
                ResetTemplateEditor();
                await LoadTemplatesAsync(_loadGuard.BeginLoad());
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.templateDeletedAt"), templateId, DateTime.Now.ToShortTimeString());
            }
            catch (PortalTemplateException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToDeleteTemplate"), templateId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Needs both a selected template and a selected portal. After confirmation it sends the merged
    /// update, then reloads the portals and selects the changed one again.
    /// </summary>
    private async void ApplyTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectTemplateToApply");
            return;
        }

        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectPortalFirst");
            return;
        }

        var portalId = _selectedConfig.Id;
        var templateId = _selectedTemplate.Id;
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmApplyTemplateTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmApplyTemplateMessage"), _selectedTemplate.Name, _selectedConfig.Name, portalId));

        if (!confirmed)
        {
            return;
        }

        // The update is built after confirmation from the objects selected right now. It keeps the
        // portal's password and other settings the template does not cover.
        var update = BuildTemplateApplyUpdate(_selectedConfig, _selectedTemplate);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _configClient.UpdateAsync(portalId, update);
                // Only configurations are reloaded, not templates. Reselecting by id raises
                // ConfigsGrid_SelectionChanged, which refills the edit form with the applied
                // values and reloads vouchers and sessions.
                await LoadConfigsAsync(_loadGuard.BeginLoad());
                SelectConfigById(portalId);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.templateAppliedAt"), templateId, portalId, DateTime.Now.ToShortTimeString());
            }
            catch (PortalConfigException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToApplyTemplate"), templateId, portalId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Deletes the selected portal after confirmation, then refreshes both grids.
    /// </summary>
    private async void DeleteConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectConfigToDelete");
            return;
        }

        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmDeleteConfigTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmDeleteConfigMessage"), _selectedConfig.Name, _selectedConfig.Id));
        if (!confirmed)
            return;

        var deletedId = _selectedConfig.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _configClient.DeleteAsync(deletedId);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.configDeletedAt"), deletedId, DateTime.Now.ToShortTimeString());
                // The selection is cleared before the refresh. Selection-dependent loads still
                // running for the deleted portal then fail their reference check and drop their
                // results, and actions that need a portal stop until a new row is chosen.
                _selectedConfig = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PortalConfigException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToDeleteConfig"), deletedId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void VouchersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedVoucher = VouchersGrid.SelectedItem as Voucher;
    }

    /// <summary>
    /// Generates a batch of vouchers for the selected portal after validation and confirmation,
    /// then reloads that portal's voucher list and revenue.
    /// </summary>
    private async void GenerateVouchersButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectPortalFirst");
            return;
        }

        // The count must be a whole number of at least 1, so "0", "-3" and "" are all rejected.
        if (!int.TryParse(VoucherCountBox.Text.Trim(), out var count) || count <= 0)
        {
            StatusText.Text = _locale.Get("portalManagementTab.voucherCountMustBePositive");
            return;
        }

        // Each of these fields is optional: blank sends null. The checks stop at the first bad
        // value, and one shared message is shown for any of them.
        if (!TryParseOptionalInt(VoucherDurationBox.Text, out var durationMinutes)
            || !TryParseOptionalDouble(VoucherDataLimitBox.Text, out var dataLimitMb)
            || !TryParseOptionalDouble(VoucherBandwidthBox.Text, out var bandwidthLimitMbps)
            || !TryParseOptionalInt(VoucherMaxDevicesBox.Text, out var maxDevices)
            || !TryParseOptionalDouble(VoucherPriceBox.Text, out var priceAmount))
        {
            StatusText.Text = _locale.Get("portalManagementTab.voucherFieldsMustBeNumeric");
            return;
        }

        var portalId = _selectedConfig.Id;
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmGenerateVouchersTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmGenerateVouchersMessage"), count, _selectedConfig.Name, portalId));
        if (!confirmed)
            return;

        // A blank currency becomes null; the other nulls come from blank number fields.
        var options = new VoucherBatchCreate(
            Count: count,
            DurationMin: durationMinutes,
            DataLimitMb: dataLimitMb,
            BandwidthMbps: bandwidthLimitMbps,
            MaxDevices: maxDevices,
            Price: priceAmount,
            Currency: NormalizeOptionalText(VoucherCurrencyBox.Text));

        await RunBusyAsync(async () =>
        {
            try
            {
                // The status reports the count and batch name returned by the server, which can
                // differ from the number requested.
                var batch = await _voucherClient.GenerateVouchersWithOptionsAsync(portalId, options);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.vouchersGeneratedAt"), batch.Created, batch.BatchName, DateTime.Now.ToShortTimeString());
                // Reloads for the portal id captured at the click, without comparing it with the
                // current selection.
                var vouchers = await _voucherClient.GetVouchersAsync(portalId);
                VouchersGrid.ItemsSource = vouchers;
                var revenue = await _voucherClient.GetRevenueAsync(portalId);
                UpdateVoucherRevenue(revenue);
            }
            catch (PortalVoucherException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToGenerateVouchers"), portalId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Revokes the selected voucher after confirmation, then reloads the voucher list and revenue
    /// of the portal selected at that time.
    /// </summary>
    private async void RevokeVoucherButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedVoucher is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectVoucherToRevoke");
            return;
        }

        var voucherId = _selectedVoucher.Id;
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("portalManagementTab.confirmRevokeVoucherTitle"),
            string.Format(_locale.Get("portalManagementTab.confirmRevokeVoucherMessage"), _selectedVoucher.Code, voucherId));
        if (!confirmed)
            return;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _voucherClient.RevokeVoucherAsync(voucherId);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.voucherRevokedAt"), voucherId, DateTime.Now.ToShortTimeString());
                // The revoked voucher is cleared first, so a second click without a new selection
                // shows the "select a voucher" message instead of sending the same request again.
                _selectedVoucher = null;
                // The portal is read after the revoke, and each reload result is dropped if the
                // selection moves on during its await.
                var portal = _selectedConfig;
                if (portal is not null)
                {
                    var vouchers = await _voucherClient.GetVouchersAsync(portal.Id);
                    if (!ReferenceEquals(_selectedConfig, portal)) return;
                    VouchersGrid.ItemsSource = vouchers;
                    var revenue = await _voucherClient.GetRevenueAsync(portal.Id);
                    if (!ReferenceEquals(_selectedConfig, portal)) return;
                    UpdateVoucherRevenue(revenue);
                }
            }
            catch (PortalVoucherException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToRevokeVoucher"), voucherId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads analytics for the selected portal over a number of days and fills the summary text and
    /// the per-day grid.
    /// </summary>
    private async void LoadAnalyticsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectPortalFirst");
            return;
        }

        // An invalid, zero or negative day count is replaced by 30, and the box is corrected to
        // show the value that is actually used.
        if (!int.TryParse(AnalyticsDaysBox.Text.Trim(), out var days) || days <= 0)
        {
            days = 30;
            AnalyticsDaysBox.Text = "30";
        }

        var portalId = _selectedConfig.Id;

        await RunBusyAsync(async () =>
        {
            try
            {
                var analytics = await _analyticsClient.GetAnalyticsAsync(portalId, days);
                // Counts per auth method are joined as key=value pairs, for example "voucher=12,
                // password=3". An empty dictionary gives an empty string in that placeholder.
                AnalyticsSummaryText.Text = string.Format(
                    _locale.Get("portalManagementTab.analyticsSummary"),
                    analytics.TotalSessions,
                    analytics.UniqueVisitors,
                    analytics.ReturningVisitors,
                    analytics.NewVisitors,
                    string.Join(", ", analytics.ByAuthMethod.Select(kv => $"{kv.Key}={kv.Value}")));
                AnalyticsByDayGrid.ItemsSource = analytics.ByDay;
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.analyticsLoadedAt"), portalId, DateTime.Now.ToShortTimeString());
            }
            catch (PortalAnalyticsException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToLoadAnalytics"), portalId, exception.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Downloads the session export first and only then asks where to save it. A failed download
    /// therefore never opens the file dialog.
    /// </summary>
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConfig is null)
        {
            StatusText.Text = _locale.Get("portalManagementTab.selectPortalFirst");
            return;
        }

        var portalId = _selectedConfig.Id;

        await RunBusyAsync(async () =>
        {
            // Declared outside the first try so the file-writing part below can use the downloaded
            // bytes.
            byte[] bytes;
            try
            {
                // The 403 case comes before the general PortalAnalyticsException catch, so a
                // permission error gets its own message instead of the general export failure.
                bytes = await _analyticsClient.ExportAsync(portalId);
            }
            catch (PortalAnalyticsException exception) when (exception.StatusCode == 403)
            {
                StatusText.Text = _locale.Get("portalManagementTab.exportPermissionDenied");
                return;
            }
            catch (PortalAnalyticsException exception)
            {
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToExportSessions"), portalId, exception.Message);
                return;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }

            // The suggested name includes the portal id; portal 42 gives "portal-42-sessions.csv".
            // The CSV filter is listed first, so it is the one selected when the dialog opens.
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"portal-{portalId}-sessions.csv",
            };
            // ShowDialog returns a nullable bool. Cancelling and closing the dialog both end the
            // export without a status message, and the downloaded bytes are dropped.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // IOException and UnauthorizedAccessException are handled here. Other file errors
                // are not caught in this method.
                await File.WriteAllBytesAsync(dialog.FileName, bytes);
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.exportedSessionsAt"), portalId, dialog.FileName, DateTime.Now.ToShortTimeString());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The message only shows the exception text; the file name is not repeated.
                StatusText.Text = string.Format(_locale.Get("portalManagementTab.failedToSaveExport"), exception.Message);
            }
        });
    }


    /// <summary>
    /// Writes the defaults for a new template. The two colors and the checked splash box match the
    /// fallbacks in SaveTemplateButton_Click, so a reset editor and a blank editor save the same
    /// values.
    /// </summary>
    private void ResetTemplateEditor()
    {
        TemplateNameBox.Text = string.Empty;
        TemplateDescriptionBox.Text = string.Empty;
        TemplateWelcomeTitleBox.Text = string.Empty;
        TemplateLogoUrlBox.Text = string.Empty;
        TemplateBackgroundColorBox.Text = "#1a1a2e";
        TemplateAccentColorBox.Text = "#3b82f6";
        TemplateAuthSplashCheck.IsChecked = true;
        TemplateAuthPasswordCheck.IsChecked = false;
        TemplateAuthEmailOtpCheck.IsChecked = false;
        TemplateAuthSmsOtpCheck.IsChecked = false;
        TemplateAuthGoogleCheck.IsChecked = false;
        TemplateAuthWhatsappCheck.IsChecked = false;
        TemplateAuthAdCheck.IsChecked = false;
        TemplateAuthVoucherCheck.IsChecked = false;
    }

    /// <summary>
    /// Copies only the fields the editor shows. The other template fields are taken from
    /// _selectedTemplate again when saving.
    /// </summary>
    private void PopulateTemplateEditorFromTemplate(PortalTemplate template)
    {
        TemplateNameBox.Text = template.Name;
        TemplateDescriptionBox.Text = template.Description;
        TemplateWelcomeTitleBox.Text = template.WelcomeTitle;
        TemplateLogoUrlBox.Text = template.LogoUrl;
        TemplateBackgroundColorBox.Text = template.BgColor;
        TemplateAccentColorBox.Text = template.AccentColor;
        TemplateAuthSplashCheck.IsChecked = template.AuthSplash;
        TemplateAuthPasswordCheck.IsChecked = template.AuthPassword;
        TemplateAuthEmailOtpCheck.IsChecked = template.AuthEmailOtp;
        TemplateAuthSmsOtpCheck.IsChecked = template.AuthSmsOtp;
        TemplateAuthGoogleCheck.IsChecked = template.AuthGoogle;
        TemplateAuthWhatsappCheck.IsChecked = template.AuthWhatsapp;
        TemplateAuthAdCheck.IsChecked = template.AuthAd;
        TemplateAuthVoucherCheck.IsChecked = template.AuthVoucher;
    }

    /// <summary>
    /// Description starts empty because a portal has none, and a null logo URL is shown as empty
    /// text. The portal's hidden fields are supplied later through _newTemplateSourceConfig.
    /// </summary>
    private void PopulateTemplateEditorFromConfig(PortalConfig config)
    {
        TemplateNameBox.Text = config.Name;
        TemplateDescriptionBox.Text = string.Empty;
        TemplateWelcomeTitleBox.Text = config.WelcomeTitle;
        TemplateLogoUrlBox.Text = config.LogoUrl ?? string.Empty;
        TemplateBackgroundColorBox.Text = config.BackgroundColor;
        TemplateAccentColorBox.Text = config.AccentColor;
        TemplateAuthSplashCheck.IsChecked = config.AuthSplash;
        TemplateAuthPasswordCheck.IsChecked = config.AuthPassword;
        TemplateAuthEmailOtpCheck.IsChecked = config.AuthEmailOtp;
        TemplateAuthSmsOtpCheck.IsChecked = config.AuthSmsOtp;
        TemplateAuthGoogleCheck.IsChecked = config.AuthGoogle;
        TemplateAuthWhatsappCheck.IsChecked = config.AuthWhatsapp;
        TemplateAuthAdCheck.IsChecked = config.AuthAd;
        TemplateAuthVoucherCheck.IsChecked = config.AuthVoucher;
    }


    /// <summary>
    /// Parses an optional decimal number with the invariant culture. Empty or whitespace text
    /// succeeds with null, valid text succeeds with its value (for example " 2.5 " gives 2.5), and
    /// anything else fails with null. Only a false result tells a bad value apart from a blank one.
    /// </summary>
    private static bool TryParseOptionalDouble(string text, out double? value)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            value = null;
            return true;
        }

        if (double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Same pattern for whole numbers. NumberStyles.Integer allows surrounding whitespace and a
    /// sign, so "-5" gives -5, but thousands separators are rejected, so "1,000" fails.
    /// </summary>
    private static bool TryParseOptionalInt(string text, out int? value)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            value = null;
            return true;
        }

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Trims the text and turns an empty result into null. For example, "  " gives null and " abc "
    /// gives "abc". This is how the forms send "not set" for optional text.
    /// </summary>
    private static string? NormalizeOptionalText(string text)
    {
        var trimmed = text.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Returns the selected item's Tag when it is not blank, otherwise its Content if that is a
    /// string, otherwise the combo box's trimmed Text. An item with Tag "video" returns "video"
    /// whatever its displayed label.
    /// </summary>
    private static string GetComboBoxValue(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem selectedItem)
        {
            var tag = selectedItem.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }

            if (selectedItem.Content is string content)
            {
                return content;
            }
        }

        return comboBox.Text.Trim();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag or Content matches the value, ignoring case; for
    /// example, a stored "VIDEO" matches an item tagged "video". Items that are not ComboBoxItem
    /// are skipped.
    /// </summary>
    private static void SetComboBoxValue(ComboBox comboBox, string value)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is not ComboBoxItem comboBoxItem)
            {
                continue;
            }

            var tag = comboBoxItem.Tag?.ToString();
            var content = comboBoxItem.Content?.ToString();
            if (!string.Equals(tag, value, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(content, value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            comboBox.SelectedItem = comboBoxItem;
            return;
        }

        // No item matched, so the first item is selected instead. An empty combo box gets -1,
        // meaning no selection.
        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Does nothing unless the grid's ItemsSource is a list of templates. An id that is not in the
    /// list clears the selection, because FirstOrDefault returns null.
    /// </summary>
    private void SelectTemplateById(int id)
    {
        if (TemplatesGrid.ItemsSource is not IEnumerable<PortalTemplate> templates)
        {
            return;
        }

        TemplatesGrid.SelectedItem = templates.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Same lookup for portals. A changed selection raises ConfigsGrid_SelectionChanged, which
    /// fills the edit form and reloads the portal's data.
    /// </summary>
    private void SelectConfigById(int id)
    {
        if (ConfigsGrid.ItemsSource is not IEnumerable<PortalConfig> configs)
        {
            return;
        }

        ConfigsGrid.SelectedItem = configs.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Shows the busy bar and disables every action button while the action runs, so a second
    /// request cannot start from a click. The finally block restores them even when the action
    /// throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        var busyIndicator = BusyBar;
        busyIndicator.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        TemplateRefreshButton.IsEnabled = false;
        NewTemplateButton.IsEnabled = false;
        NewTemplateFromPortalButton.IsEnabled = false;
        SaveTemplateButton.IsEnabled = false;
        DeleteTemplateButton.IsEnabled = false;
        ApplyTemplateButton.IsEnabled = false;
        DeleteConfigButton.IsEnabled = false;
        AddConfigButton.IsEnabled = false;
        SaveConfigButton.IsEnabled = false;
        GenerateVouchersButton.IsEnabled = false;
        RevokeVoucherButton.IsEnabled = false;
        LoadAnalyticsButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        // Calls are not counted: when two overlap, the first to finish re-enables all buttons and
        // hides the bar while the other is still running. Buttons are always set back to enabled,
        // whatever state they had before.
        try
        {
            await action();
        }
        finally
        {
            busyIndicator.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            TemplateRefreshButton.IsEnabled = true;
            NewTemplateButton.IsEnabled = true;
            NewTemplateFromPortalButton.IsEnabled = true;
            SaveTemplateButton.IsEnabled = true;
            DeleteTemplateButton.IsEnabled = true;
            ApplyTemplateButton.IsEnabled = true;
            DeleteConfigButton.IsEnabled = true;
            AddConfigButton.IsEnabled = true;
            SaveConfigButton.IsEnabled = true;
            GenerateVouchersButton.IsEnabled = true;
            RevokeVoucherButton.IsEnabled = true;
            LoadAnalyticsButton.IsEnabled = true;
            ExportButton.IsEnabled = true;
        }
    }
}

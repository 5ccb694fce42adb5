/*
 * Shows the current site's fleet devices in a filterable grid and runs per-device and batch
 * operations from an operation panel. The constructor subscribes the device cache and the optional
 * site context to RefreshAsync. Each refresh takes a token from _loadGuard.BeginLoad, reads the
 * cache, applies the site filter into _allDevices and calls ApplyFilters, which rebuilds the type
 * chips, summary counts, grid rows and empty-state panel. Grid selection sets _selectedDevice and
 * resets the operation panel. Click handlers copy _selectedDevice into a local before awaiting, so
 * a selection change mid-call does not redirect the operation. Locally discovered devices come
 * from the SQLite sync store queue, and per-device credentials come from the local SQLite
 * credential store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Windows;
using ZaltaTro.App.Windows.WizardSteps;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.App.Tabs;

public partial class DeviceListTab : UserControl, IDisposable
{
    /// <summary>
    /// Model substrings that make NeedsVpnSetup true whatever the protocol version. They are
    /// matched with a case-insensitive Contains, so a model string that merely embeds either entry
    /// also matches.
    /// </summary>
    private static readonly string[] VpnModels = { "W6 184QAX", "W6184QAX" };

    /// <summary>
    /// The refresh handlers are kept as fields so Dispose can unsubscribe the same delegate
    /// instances. A freshly written lambda would not remove the original subscription.
    /// </summary>
    private Action<DeviceCacheChangedEventArgs>? _onDevicesChangedRefresh;
    private Action? _onSiteChangedRefresh;
    /// <summary>
    /// Set on the first Dispose call so later calls return at once and do not unsubscribe twice.
    /// </summary>
    private bool _disposed;

    private readonly IDeviceListClient _deviceListClient;
    private readonly IDeviceCache _deviceCache;
    private readonly IDeviceSharesClient _deviceSharesClient;
    private readonly IDeviceTerminalClient _terminalClient;
    private readonly IQrConfigImportClient _qrConfigImportClient;
    private readonly ILiveViewClient _liveViewClient;
    private readonly LocaleCatalog _locale;
    private readonly Func<FleetDevice, Task> _navigateToConfig;
    private readonly ICredentialStore _credentialStore;
    private readonly Action _openDiscoveryWindow;
    private readonly ISyncStore _syncStore;
    private readonly ISwitchConfigClient _switchConfigClient;
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Optional. When null, there is no site-change subscription, ApplySiteFilter receives a null
    /// site id, and ClaimSwitchWindow gets an empty site list.
    /// </summary>
    private readonly SiteContext? _siteContext;
    /// <summary>
    /// When null, the constructor disables ClaimSwitchButton and ClaimSwitchButton_Click returns
    /// without opening a window.
    /// </summary>
    private readonly IDeviceClaimClient? _deviceClaimClient;
    private readonly IBaselineClient? _baselineClient;
    /// <summary>
    /// Each local poll client gets its own HttpClient with an 8-second timeout; the CGI probe below
    /// gets 5 seconds. An expired timeout surfaces as TaskCanceledException, which the local poll
    /// and camera handlers list among the exceptions they treat as a device failure.
    /// </summary>
    private readonly INvrCgiPollClient _nvrCgiPollClient = new NvrCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly ICameraOlderCgiPollClient _cameraOlderCgiPollClient = new CameraOlderCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly IOnvifDeviceClient _onvifDeviceClient = new OnvifDeviceClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly ISwitchCgiPollClient _switchCgiPollClient = new SwitchCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    /// <summary>
    /// The router client's handler turns off automatic redirects, so a redirect response reaches
    /// RouterCgiPollClient itself instead of being followed.
    /// </summary>
    private readonly IRouterCgiPollClient _routerCgiPollClient = new RouterCgiPollClient(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) });
    private readonly IDeviceCgiProbe _deviceCgiProbe = new DeviceCgiProbe(new HttpClient { Timeout = TimeSpan.FromSeconds(5) });
    /// <summary>
    /// Per-device credentials keyed by device id. They are read by local polling and by the camera
    /// single and batch operations. They are written after a credential prompt is accepted and
    /// after a successful batch password change.
    /// </summary>
    private readonly ILocalDeviceCredentialStore _deviceCredentialStore = new SqliteLocalDeviceCredentialStore();
    private readonly Func<Task>? _reprovisionSyncAgent;
    private readonly ScanLabelClient? _scanLabelClient;
    /// <summary>
    /// Site-filtered snapshot from the last successful refresh. Filters, summary counts, CSV export
    /// and the camera batch operations all read from it. It stays empty until the first cache read
    /// succeeds and keeps its old contents when a refresh fails.
    /// </summary>
    private IReadOnlyList<FleetDevice> _allDevices = [];
    /// <summary>
    /// The status filter and _typeFilter are kept mutually exclusive by FilterButton_Click. An
    /// empty string means no status filter.
    /// </summary>
    private string _statusFilter = "";
    private string? _typeFilter;
    /// <summary>
    /// Starts true so the first ApplyFilters builds the type chips. RefreshAsync sets it again
    /// whenever a new device list arrives.
    /// </summary>
    private bool _typeFilterChipsDirty = true;
    /// <summary>
    /// Mirrors the grid's selected row. Handlers re-read it in their finally blocks to decide
    /// whether buttons should be enabled again.
    /// </summary>
    private FleetDevice? _selectedDevice;
    /// <summary>
    /// Every refresh takes a fresh token from BeginLoad and checks IsCancellationRequested after
    /// each await, returning before it touches the UI once cancellation is set.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    private bool _advancedMode;
    /// <summary>
    /// Unmasked VPN password for the loaded guide, kept so the show/hide toggle can switch between
    /// it and its mask. It is cleared on every selection change.
    /// </summary>
    private string _vpnPassword = "";
    private bool _vpnPasswordMasked = true;

    /// <summary>
    /// Outcome of DecideEmptyState, consumed by UpdateEmptyState to pick the empty-panel texts and
    /// whether the Clear button shows.
    /// </summary>
    internal enum DeviceListEmptyState
    {
        None,
        NoDevices,
        NoMatch,
    }

    // A CSV import takes an explicit "this applies N rows" confirmation. The modal shows
    // a bounded sample of the MACs, not all N.
    private const int ImportCsvConfirmPreviewCount = 5;

    /// <summary>
    /// Carries the parsed rows that are about to be posted, so the confirmation text and the test
    /// override see exactly what will be sent.
    /// </summary>
    internal sealed record DeviceCsvImportConfirmation(
        IReadOnlyList<ReportDeviceRequest> Rows);

    // Seam for headless tests: a non-null override stands in for the confirmation modal.
    // Null in production — the real ConfirmationDialog runs.
    internal Func<DeviceCsvImportConfirmation, bool>? ConfirmImportCsvOverride { get; set; }

    // Seam for tests (no WPF Window exists to host the dialog).
    internal (string Title, string Message, string Detail) BuildImportCsvConfirmText(
        DeviceCsvImportConfirmation confirmation)
    {
        // Worked example: with 7 rows, the preview holds the first 5 MACs and remaining is 2, so a
        // localized "more rows" line with 2 is appended. With 5 rows or fewer, remaining is zero
        // or negative and no extra line is added.
        var macs = confirmation.Rows.Select(r => r.Mac).ToList();
        var preview = string.Join("\n", macs.Take(ImportCsvConfirmPreviewCount));
        var remaining = macs.Count - ImportCsvConfirmPreviewCount;
        if (remaining > 0)
        {
            preview += "\n" + string.Format(
                CultureInfo.CurrentCulture,
                _locale.Get("deviceListTab.importCsvConfirmMoreRows"),
                remaining);
        }
        // The message carries the full row count, while the detail carries only the bounded
        // preview built above.
        return (
            _locale.Get("deviceListTab.importCsvConfirmTitle"),
            string.Format(CultureInfo.CurrentCulture,
                _locale.Get("deviceListTab.importCsvConfirmMessage"), macs.Count),
            string.Format(CultureInfo.CurrentCulture,
                _locale.Get("deviceListTab.importCsvConfirmDetail"), preview));
    }

    /// <summary>
    /// The test override wins when set. Otherwise the real dialog is owned by the window hosting
    /// this control.
    /// </summary>
    private bool ConfirmImportCsv(DeviceCsvImportConfirmation confirmation)
    {
        if (ConfirmImportCsvOverride != null)
        {
            return ConfirmImportCsvOverride(confirmation);
        }

        var (title, message, detail) = BuildImportCsvConfirmText(confirmation);
        return ConfirmationDialog.Ask(Window.GetWindow(this), title, message, detail);
    }

    /// <summary>
    /// The setter re-renders both the password text and the toggle label. Assigning the same value
    /// still refreshes the display, which is why callers assign true after changing _vpnPassword.
    /// </summary>
    private bool VpnPasswordMasked
    {
        get => _vpnPasswordMasked;
        set
        {
            _vpnPasswordMasked = value;
            VpnPasswordText.Text = value ? MaskPassword(_vpnPassword) : _vpnPassword;
            VpnPasswordToggleButton.Content = _locale.Get(value ? "deviceListTab.vpnSetupShowPassword" : "deviceListTab.vpnSetupHidePassword");
        }
    }

    /// <summary>
    /// The mask keeps the password's length; for example, "abc" becomes "***". Null or empty gives
    /// an empty string.
    /// </summary>
    private static string MaskPassword(string password)
        => string.IsNullOrEmpty(password) ? "" : new string('*', password.Length);

    /// <summary>
    /// Most dependencies are injected, but the sync store is created here. The last four parameters
    /// are optional; each one that stays null disables or narrows the feature that depends on it.
    /// </summary>
    public DeviceListTab(
        IDeviceListClient deviceListClient,
        IDeviceCache deviceCache,
        IDeviceSharesClient deviceSharesClient,
        IDeviceTerminalClient terminalClient,
        IQrConfigImportClient qrConfigImportClient,
        ILiveViewClient liveViewClient,
        IEventsWebSocketClient eventsClient,
        LocaleCatalog locale,
        Func<FleetDevice, Task> navigateToConfig,
        ICredentialStore credentialStore,
        Action openDiscoveryWindow,
        ISwitchConfigClient switchConfigClient,
        UiPreferencesStore uiPreferencesStore,
        SiteContext? siteContext = null,
        Func<Task>? reprovisionSyncAgent = null,
        IDeviceClaimClient? deviceClaimClient = null,
        IBaselineClient? baselineClient = null,
        ScanLabelClient? scanLabelClient = null)
    {
        InitializeComponent();
        _reprovisionSyncAgent = reprovisionSyncAgent;
        _deviceClaimClient = deviceClaimClient;
        _baselineClient = baselineClient;
        _scanLabelClient = scanLabelClient;
        _deviceListClient = deviceListClient;
        _deviceCache = deviceCache;
        _deviceSharesClient = deviceSharesClient;
        _terminalClient = terminalClient;
        _qrConfigImportClient = qrConfigImportClient;
        _liveViewClient = liveViewClient;
        _locale = locale;
        _navigateToConfig = navigateToConfig;
        _credentialStore = credentialStore;
        _openDiscoveryWindow = openDiscoveryWindow;
        _syncStore = new SqliteSyncStore();
        _switchConfigClient = switchConfigClient;
        _uiPreferencesStore = uiPreferencesStore;
        _siteContext = siteContext;

        // Dispatcher.InvokeAsync queues the refresh on the control's UI thread, so the cache event
        // can update controls whichever thread raises it. Each event starts a new load with its
        // own token.
        _onDevicesChangedRefresh = _ => Dispatcher.InvokeAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
        _deviceCache.DevicesChanged += _onDevicesChangedRefresh;

        if (siteContext != null)
        {
            // A site switch must refilter the grid, because ApplySiteFilter reads CurrentSiteId at
            // refresh time.
            _onSiteChangedRefresh = () => Dispatcher.InvokeAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
            siteContext.SiteChanged += _onSiteChangedRefresh;
        }

        // RefreshAsync only reaches its own pending-discovery step when the cache read succeeds.
        // This second call fills the discovery summary after an offline first load too, unless a
        // newer load has cancelled this one.
        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshAsync(token);
            if (token.IsCancellationRequested)
                return;
            await RefreshPendingDiscoveryAsync(token);
        };

        // Nothing is selected yet, so this shows the hint and hides the operation panel.
        UpdateOperationPanelVisibility();

        // Not awaited. Until the stored mode arrives, the columns and panels keep their XAML
        // defaults.
        _ = InitializeModeAsync();
        // Claiming needs the optional claim client. Without it the button stays disabled for the
        // control's lifetime.
        ClaimSwitchButton.IsEnabled = _deviceClaimClient is not null;
    }

    /// <summary>
    /// Only detaches the two event subscriptions, so the cache and the site context stop refreshing
    /// a control that is gone. The null checks cover the site handler, which is assigned only when
    /// a site context was given.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_onDevicesChangedRefresh != null)
        {
            _deviceCache.DevicesChanged -= _onDevicesChangedRefresh;
        }

        if (_onSiteChangedRefresh != null && _siteContext != null)
        {
            _siteContext.SiteChanged -= _onSiteChangedRefresh;
        }
    }

    #region Mode (Basic / Advanced)

    /// <summary>
    /// Any stored value other than "advanced", including no stored value, selects Basic mode.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        var stored = await _uiPreferencesStore.GetAsync("tab.DeviceListTab.mode");
        ModeToggle.IsChecked = stored == "advanced";
        ApplyMode(ModeToggle.IsChecked == true);
    }

    /// <summary>
    /// Persists the choice without awaiting. The UI change through ApplyMode does not wait for the
    /// store.
    /// </summary>
    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        _ = _uiPreferencesStore.SetAsync("tab.DeviceListTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// The four advanced grid columns and the ten advanced panels share one visibility value. The
    /// camera CGI panel is recomputed last because it depends on both the mode and the current
    /// selection.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        var v = advanced ? Visibility.Visible : Visibility.Collapsed;
        MacColumn.Visibility = v;
        SnColumn.Visibility = v;
        ConnColumn.Visibility = v;
        OwnerColumn.Visibility = v;
        foreach (FrameworkElement p in new FrameworkElement[] { PollLocalStatusPanel, ConfigHistoryPanel, ReportIssuePanel, PoeRebootPanel, VpnSetupPanel, WhatsAppQrPanel, ClaimQrConfigRoutePanel, TerminalQrScanLiveViewPanel, ConfigHistoryGroup, RemoteAccessGroup })
        {
            p.Visibility = v;
        }

        _advancedMode = advanced;
        // _advancedMode is assigned before this call because UpdateCameraCgiPanelVisibility reads
        // it.
        UpdateCameraCgiPanelVisibility(IsCameraXai(_selectedDevice) && !string.IsNullOrWhiteSpace(_selectedDevice?.Ip));
    }

    // The camera-XAI CGI panel needs both Advanced mode and a camera selection.
    private void UpdateCameraCgiPanelVisibility(bool cameraXaiSelected)
    {
        // Example: Advanced mode with a camera_xai device that has an IP shows the panel. In Basic
        // mode it is collapsed whatever is selected.
        CameraCgiPanel.Visibility = _advancedMode && cameraXaiSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region Data loading

    /// <summary>
    /// Reads the cache, stores the site-filtered list, rebuilds filters and rows, then refreshes
    /// the pending-discovery summary and the last-updated text. A cancelled token after either
    /// await returns before later UI updates, so an older load cannot overwrite a newer one.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            var devices = await _deviceCache.GetDevicesAsync();
            if (token.IsCancellationRequested)
                return;

            // The stale banner follows the cache's own flag. The cache can return last-known data
            // and still report it as stale.
            StaleBannerBorder.Visibility = _deviceCache.IsStale ? Visibility.Visible : Visibility.Collapsed;

            // The site filter is applied before storing, so chips, counts, export and batch camera
            // operations see only the current site's devices.
            _allDevices = ApplySiteFilter(devices, _siteContext?.CurrentSiteId);
            // Type counts may have changed with the new list, so the chips are marked for
            // rebuilding on the next ApplyFilters.
            _typeFilterChipsDirty = true;
            ApplyFilters();

            await RefreshPendingDiscoveryAsync(token);
            if (token.IsCancellationRequested)
                return;
            LastUpdatedText.Text = _deviceCache.IsStale
                ? $"Last updated: {DateTime.Now:t}{" (last-known data -- the last refresh from the backend failed; this list may be outdated)"}"
                : $"Last updated: {DateTime.Now:t}";
        }
        catch (HttpRequestException)
        {
            // On a failed cache read, the previous _allDevices and grid rows stay in place; only
            // the banner and the last-updated text change.
            if (token.IsCancellationRequested)
                return;
            StaleBannerBorder.Visibility = _deviceCache.IsStale ? Visibility.Visible : Visibility.Collapsed;
            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    /// <summary>
    /// Exposed as internal static so the site-scoping rule can be tested without a control. The
    /// work is done by DeviceSiteScope.Apply.
    /// </summary>
    internal static IReadOnlyList<FleetDevice> ApplySiteFilter(
        IReadOnlyList<FleetDevice> devices, int? siteId) =>
        DeviceSiteScope.Apply(devices, siteId);

    /// <summary>
    /// Parses the queued "discovered_device" items and counts those with a blank DeviceType as
    /// unmatched. Example: 4 pending with 1 untyped gives a summary of 4 and 1. Both bulk buttons
    /// are enabled only while at least one device is pending.
    /// </summary>
    private async Task RefreshPendingDiscoveryAsync(CancellationToken token)
    {
        var pending = await _syncStore.GetPendingAsync("discovered_device");
        var devices = DeviceOnboardingQueue.ParsePendingDevices(pending);
        if (token.IsCancellationRequested)
            return;

        var unmatched = devices.Count(device => string.IsNullOrWhiteSpace(device.DeviceType));

        PendingDiscoverySummaryText.Text = devices.Count == 0
            ? _locale.Get("deviceListTab.noPendingDiscovery")
            : string.Format(_locale.Get("deviceListTab.pendingDiscoverySummary"), devices.Count, unmatched);
        AutoClassifyPendingButton.IsEnabled = devices.Count > 0;
        AddAllPendingButton.IsEnabled = devices.Count > 0;
    }

    /// <summary>
    /// Re-enqueues each item AutoClassify returns, then rebuilds the pending summary with a fresh
    /// load token.
    /// </summary>
    private async void AutoClassifyPendingButton_Click(object sender, RoutedEventArgs e)
    {
        var pending = await _syncStore.GetPendingAsync("discovered_device");
        var updated = DeviceOnboardingQueue.AutoClassify(pending);
        foreach (var item in updated)
        {
            await _syncStore.EnqueueAsync(item);
        }
        PendingDiscoverySummaryText.Text = string.Format(_locale.Get("deviceListTab.autoClassifyComplete"), updated.Count);
        await RefreshPendingDiscoveryAsync(_loadGuard.BeginLoad());
    }

    private async void AddAllPendingButton_Click(object sender, RoutedEventArgs e)
    {
        // The site comes only from the credential store's remembered site id. Without one, nothing
        // is queued and the summary explains why.
        if (_credentialStore.LoadSiteId() is not { } rememberedSiteId)
        {
            // Never guess a site.
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.noClaimSiteSelected");
            return;
        }

        var pending = DeviceOnboardingQueue.ParsePendingDevices(
            await _syncStore.GetPendingAsync("discovered_device"));
        // The already queued "adoption_intent" items are handed to BuildAdoptionIntents together
        // with the pending devices and the site id.
        var existing = await _syncStore.GetPendingAsync("adoption_intent");
        var intents = DeviceOnboardingQueue.BuildAdoptionIntents(pending, existing, rememberedSiteId);
        foreach (var intent in intents)
        {
            await _syncStore.EnqueueAsync(intent);
        }

        // The message reports how many intents were queued and for which site.
        PendingDiscoverySummaryText.Text = string.Format(
            _locale.Get("deviceListTab.addAllQueued"), intents.Count, rememberedSiteId);
        await RefreshPendingDiscoveryAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Posts every pending discovered device to the backend as a ReportDeviceRequest with a null
    /// fourth field. The outcomes are then sorted into three counts for the summary. The button is
    /// disabled for the call and re-enabled in the finally block, whatever the outcome.
    /// </summary>
    private async void ReportToCloudButton_Click(object sender, RoutedEventArgs e)
    {
        var pending = DeviceOnboardingQueue.ParsePendingDevices(
            await _syncStore.GetPendingAsync("discovered_device"));
        if (pending.Count == 0)
        {
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.reportToCloudNonePending");
            return;
        }

        try
        {
            ReportToCloudButton.IsEnabled = false;
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.reportToCloudInProgress");

            var requests = pending.Select(p =>
                new ReportDeviceRequest(p.Mac, p.Ip, p.Hostname, null)).ToList();
            var results = await _deviceListClient.ReportDevicesAsync(requests);

            // The three counts split the results by DeviceId presence and the approval flag, so
            // they add up to the result count. Example: results (id 5, pending), (id 6, not
            // pending), (no id) give 1 reported, 1 already in the cloud and 1 missing a site.
            var reported = results.Count(r => r.DeviceId.HasValue && r.PendingXadminApproval);
            var alreadyCloud = results.Count(r => r.DeviceId.HasValue && !r.PendingXadminApproval);
            var missingSite = results.Count(r => !r.DeviceId.HasValue);
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.reportToCloudResult"), reported, alreadyCloud, missingSite);
        }
        catch (DeviceListException ex)
        {
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.reportToCloudFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.reportToCloudOffline");
        }
        finally
        {
            ReportToCloudButton.IsEnabled = true;
        }
    }

    private void AdoptButton_Click(object sender, RoutedEventArgs e)
    {
        // Discovery and adoption live in a separate window supplied by the host.
        _openDiscoveryWindow();
    }

    /// <summary>
    /// Exports _allDevices, which is the site-filtered list and not the grid's status, type or
    /// search view. An empty list reports and returns before any file dialog opens.
    /// </summary>
    private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        if (_allDevices.Count == 0)
        {
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.exportCsvEmpty");
            return;
        }

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"device_list_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
        };

        // A cancelled or closed save dialog returns without writing or changing the status text.
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var sb = new System.Text.StringBuilder();
            // The header order must match the field order in the loop below, or columns shift
            // under the wrong headings.
            sb.AppendLine("id,name,type,mac,ip,model,sn,connection,owner,registered,status");
            foreach (var d in _allDevices)
            {
                // The id is written with invariant culture and is not quoted; every other value
                // goes through CsvField.
                sb.AppendLine(string.Join(",",
                    d.Id.ToString(CultureInfo.InvariantCulture),
                    CsvField(d.Name), CsvField(d.FriendlyType), CsvField(d.Mac),
                    CsvField(d.Ip), CsvField(d.Model), CsvField(d.Sn),
                    CsvField(d.ConnectionMethod), CsvField(d.OwnerDisplay),
                    CsvField(d.RegDateDisplay), CsvField(d.Status)));
            }
            // Writes UTF-8 with a byte-order mark, so spreadsheet tools that look for it read
            // non-ASCII names correctly.
            File.WriteAllText(saveDialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.exportCsvDone"), _allDevices.Count, saveDialog.FileName);
        }
        catch (IOException ex)
        {
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.exportCsvFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Quotes a field in the usual RFC 4180 way only when it contains a comma, a quote or a line
    /// break, doubling inner quotes. Example: a,"b" becomes "a,""b""". Null or empty gives an empty
    /// field.
    /// </summary>
    private static string CsvField(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Reads the whole file on the UI thread and hands the text to RunImportCsvAsync without
    /// awaiting it. A read IOException shows the invalid-file message, and nothing is parsed.
    /// </summary>
    private void ImportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        var openDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
        };

        if (openDialog.ShowDialog() != true)
        {
            return;
        }

        string content;
        try
        {
            content = File.ReadAllText(openDialog.FileName);
        }
        catch (IOException ex)
        {
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.importCsvInvalidFile"), ex.Message);
            return;
        }

        _ = RunImportCsvAsync(content);
    }

    /// <summary>
    /// Seam for headless tests: the Import CSV button opens a file picker that cannot be
    /// driven in tests, so the parse-and-post path is exercised through this method
    /// directly, with the file content inline.
    /// </summary>
    internal async Task RunImportCsvAsync(string csvContent)
    {
        var parsed = DeviceCsvImportParser.Parse(csvContent);

        // A file-level parse error stops the import. The parser's detail is shown when present;
        // otherwise the error enum's name is shown.
        if (parsed.HasFileError)
        {
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.importCsvInvalidFile"),
                parsed.FileErrorDetail ?? parsed.FileError.ToString());
            return;
        }

        // No importable rows. If nothing was skipped either, the plain no-rows text shows.
        // Otherwise the result format is reused with zeros plus the skipped-row list; for example,
        // 3 invalid rows give 0, 0, 0, 3.
        if (parsed.Rows.Count == 0)
        {
            PendingDiscoverySummaryText.Text = parsed.SkippedRows.Count == 0
                ? _locale.Get("deviceListTab.importCsvNoRows")
                : string.Format(CultureInfo.CurrentCulture,
                    _locale.Get("deviceListTab.importCsvResult"),
                    0, 0, 0, parsed.SkippedRows.Count)
                    + BuildSkippedRowsDetail(parsed.SkippedRows);
            return;
        }

        // A CSV file can span the whole inventory, so the rows are confirmed before posting.
        if (!ConfirmImportCsv(new DeviceCsvImportConfirmation(parsed.Rows)))
        {
            PendingDiscoverySummaryText.Text =
                _locale.Get("deviceListTab.importCsvConfirmCancelled");
            return;
        }

        try
        {
            ImportCsvButton.IsEnabled = false;
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.importCsvInProgress");

            // The same three-way split as ReportToCloudButton_Click, with the skipped-row count
            // and details appended to the result.
            var results = await _deviceListClient.ReportDevicesAsync(parsed.Rows);

            var reported = results.Count(r => r.DeviceId.HasValue && r.PendingXadminApproval);
            var alreadyCloud = results.Count(r => r.DeviceId.HasValue && !r.PendingXadminApproval);
            var missingSite = results.Count(r => !r.DeviceId.HasValue);
            PendingDiscoverySummaryText.Text = string.Format(CultureInfo.CurrentCulture,
                    _locale.Get("deviceListTab.importCsvResult"),
                    reported, alreadyCloud, missingSite, parsed.SkippedRows.Count)
                + BuildSkippedRowsDetail(parsed.SkippedRows);
        }
        catch (DeviceListException ex)
        {
            PendingDiscoverySummaryText.Text = string.Format(
                _locale.Get("deviceListTab.importCsvFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            PendingDiscoverySummaryText.Text = _locale.Get("deviceListTab.importCsvOffline");
        }
        finally
        {
            ImportCsvButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Example: one skipped row 4 with reason R gives a newline, "Skipped rows:", a newline and
    /// "Row 4: R". An empty list gives an empty string, so callers can append the result
    /// unconditionally.
    /// </summary>
    private static string BuildSkippedRowsDetail(IReadOnlyList<DeviceCsvRowSkip> skipped)
    {
        if (skipped.Count == 0)
        {
            return string.Empty;
        }

        var detail = skipped.Select(s => $"Row {s.RowNumber}: {s.Reason}");
        return "\nSkipped rows:\n" + string.Join("\n", detail);
    }

    #endregion

    #region Filter chips

    /// <summary>
    /// Shared by the four fixed status chips and the generated type chips, so each chip needs a
    /// string Tag. A "type:" prefix selects a type filter; for example, "type:Switch" sets
    /// _typeFilter to "Switch" and clears the status. Any other tag, such as "online", becomes the
    /// status filter and clears the type.
    /// </summary>
    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        var chip = (ToggleButton)sender;

        var tag = (string)chip.Tag!;
        SetActiveFilterChip(chip);

        if (tag.StartsWith("type:", StringComparison.Ordinal))
        {
            _statusFilter = "";
            _typeFilter = tag.Substring("type:".Length);
        }
        else
        {
            _statusFilter = tag;
            _typeFilter = null;
        }

        ApplyFilters();
    }

    /// <summary>Mutually exclusive: the clicked chip stays checked, every other one unchecks.</summary>
    private void SetActiveFilterChip(ToggleButton active)
    {
        foreach (var chip in new[] { FilterAllButton, FilterOnlineButton, FilterOfflineButton, FilterNeverCheckedInButton })
        {
            chip.IsChecked = ReferenceEquals(chip, active);
        }

        // Generated type chips live in TypeFilterChipsPanel, so they are walked too; a type chip
        // click thus unchecks the status chips and the other type chips.
        foreach (var item in TypeFilterChipsPanel.Items)
        {
            if (item is ToggleButton chip)
            {
                chip.IsChecked = ReferenceEquals(chip, active);
            }
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Groups devices that have a non-blank DeviceType by FriendlyType, case-insensitively and in
    /// sorted order, into chips labelled "name (count)". Devices with a blank DeviceType get no
    /// chip even if FriendlyType has a value. Example: FriendlyTypes "Switch" and "switch" form one
    /// chip with count 2.
    /// </summary>
    private void BuildTypeFilterChips()
    {
        // Chips only change when a new device list arrives, so skip the rebuild until
        // RefreshAsync flips _typeFilterChipsDirty again.
        if (!_typeFilterChipsDirty)
            return;

        // Captured before the chips are cleared, so the chip matching the active type filter comes
        // back checked after the rebuild.
        var selectedType = _typeFilter;
        var types = _allDevices
            .Where(d => !string.IsNullOrWhiteSpace(d.DeviceType))
            .GroupBy(d => d.FriendlyType, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, Count: g.Count()))
            .ToList();

        // The old chips and their Click handlers are discarded with the items; each new chip gets
        // FilterButton_Click attached below.
        TypeFilterChipsPanel.Items.Clear();
        foreach (var (name, count) in types)
        {
            var chip = new ToggleButton
            {
                Style = (Style)FindResource("FilterChipStyle"),
                Content = $"{name} ({count})",
                Tag = "type:" + name,
                Margin = new Thickness(0, 0, 8, 0),
                IsChecked = string.Equals(selectedType, name, StringComparison.OrdinalIgnoreCase),
            };
            chip.Click += FilterButton_Click;
            TypeFilterChipsPanel.Items.Add(chip);
        }

        _typeFilterChipsDirty = false;
    }

    /// <summary>
    /// Summary counts are taken over all of _allDevices and not the filtered rows. The same online
    /// window and timestamp feed both the summary and the online/offline filters, so a device
    /// counted as online is also shown by the Online chip.
    /// </summary>
    private void ApplyFilters()
    {
        BuildTypeFilterChips();

        SummaryTotalText.Text = _allDevices.Count.ToString();
        var onlineWindow = OnlineWindow.AssumedDefault();
        var now = DateTime.UtcNow;
        var summary = DeviceListSummary.FromDevices(_allDevices, onlineWindow, now);
        SummaryOnlineText.Text = summary.Online.ToString();
        SummaryOfflineText.Text = summary.Offline.ToString();
        SummaryNeverCheckedInText.Text = summary.NeverCheckedIn.ToString();

        IEnumerable<FleetDevice> filtered = _allDevices;
        // Branch order sets precedence: never-checked-in, online, offline, any other status text,
        // and the type filter last. The chip handler and the Clear button keep at most one of
        // status and type set, so the precedence only matters if both were set.
        if (string.Equals(_statusFilter, "never_checked_in", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(IsNeverCheckedIn);
        }
        else if (string.Equals(_statusFilter, "online", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(d => DeviceOnline.IsOnline(d, onlineWindow, now));
        }
        else if (string.Equals(_statusFilter, "offline", StringComparison.OrdinalIgnoreCase))
        {
            // "Offline" is the non-online, not-never-checked-in bucket, consistent with
            // the summary counts (never-checked-in is its own filter).
            filtered = filtered.Where(d => !IsNeverCheckedIn(d)
                && !DeviceOnline.IsOnline(d, onlineWindow, now));
        }
        else if (!string.IsNullOrEmpty(_statusFilter))
        {
            // Status tags other than the three computed buckets are compared with the device's raw
            // Status text, case-insensitively.
            filtered = filtered.Where(d =>
                string.Equals(d.Status, _statusFilter, StringComparison.OrdinalIgnoreCase));
        }
        else if (!string.IsNullOrEmpty(_typeFilter))
        {
            filtered = filtered.Where(d =>
                string.Equals(d.FriendlyType, _typeFilter, StringComparison.OrdinalIgnoreCase));
        }

        // The trimmed search narrows whichever status or type filter is already applied.
        var search = SearchBox.Text?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            filtered = filtered.Where(d => DeviceMatchesSearch(d, search));
        }

        // Materialized once, so the grid and the empty-state decision see the same list. The grid
        // receives a new list instance on each pass.
        var rows = filtered.ToList();
        DevicesGrid.ItemsSource = rows;

        var hasActiveFilterOrSearch = !string.IsNullOrEmpty(_statusFilter)
            || !string.IsNullOrEmpty(_typeFilter)
            || !string.IsNullOrEmpty(search);
        UpdateEmptyState(DecideEmptyState(
            _allDevices.Count, rows.Count, hasActiveFilterOrSearch));
    }

    // Zero matches with no filter means an empty fleet; a filter or search that matches
    // nothing is a NoMatch, which gets a Clear-filter affordance. Pure so it is testable
    // without the render path.
    internal static DeviceListEmptyState DecideEmptyState(
        int allCount, int visibleCount, bool hasActiveFilterOrSearch)
    {
        // Examples: 10 devices, 0 visible and a search typed gives NoMatch. 0 devices with a
        // search typed gives NoDevices, because there is nothing a Clear could bring back.
        if (visibleCount > 0)
            return DeviceListEmptyState.None;
        return allCount > 0 && hasActiveFilterOrSearch
            ? DeviceListEmptyState.NoMatch
            : DeviceListEmptyState.NoDevices;
    }

    internal static bool IsNeverCheckedIn(FleetDevice device)
        => DeviceOnline.IsNeverCheckedIn(device);

    /// <summary>
    /// Case-insensitive substring match across six fields; a null field simply does not match.
    /// Example: "sw" matches a FriendlyType of "Switch". An empty search matches every device.
    /// </summary>
    internal static bool DeviceMatchesSearch(FleetDevice device, string search)
        => string.IsNullOrEmpty(search)
           || (device.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
           || (device.Mac?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
           || (device.Ip?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
           || (device.Sn?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
           || (device.OwnerDisplay?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
           || (device.FriendlyType?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// None hides the panel. The other two states set title and hint texts, and only NoMatch offers
    /// the Clear button.
    /// </summary>
    private void UpdateEmptyState(DeviceListEmptyState state)
    {
        if (state == DeviceListEmptyState.None)
        {
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            return;
        }

        if (state == DeviceListEmptyState.NoMatch)
        {
            EmptyStateTitleText.Text = _locale.Get("deviceListTab.emptyStateNoMatchTitle");
            EmptyStateHintText.Text = _locale.Get("deviceListTab.emptyStateNoMatchHint");
            EmptyStateClearButton.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyStateTitleText.Text = _locale.Get("deviceListTab.emptyStateTitle");
            EmptyStateHintText.Text = _locale.Get("deviceListTab.emptyStateHint");
            EmptyStateClearButton.Visibility = Visibility.Collapsed;
        }

        EmptyStatePanel.Visibility = Visibility.Visible;
    }

    private void EmptyStateClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text raises TextChanged, which already runs ApplyFilters with the old chip
        // filters; the explicit call below redraws after the filters are cleared too.
        SearchBox.Text = string.Empty;
        _statusFilter = "";
        _typeFilter = null;
        SetActiveFilterChip(FilterAllButton);
        ApplyFilters();
    }

    #endregion

    #region Selection & Operation panel

    /// <summary>
    /// Recomputes each operation button from the new selection and clears the previous device's
    /// results, including the VPN password, QR image, edit form and status texts. A handler that is
    /// still awaiting for the previous device keeps its own local copy of that device.
    /// </summary>
    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDevice = DevicesGrid.SelectedItem as FleetDevice;
        VerifyButton.IsEnabled = _selectedDevice != null;
        PollLocalStatusButton.IsEnabled = _selectedDevice != null;
        ConfigHistoryButton.IsEnabled = _selectedDevice != null;
        var cameraXaiSelected = IsCameraXai(_selectedDevice) && !string.IsNullOrWhiteSpace(_selectedDevice?.Ip);
        CameraChangeIpButton.IsEnabled = cameraXaiSelected;
        CameraRebootButton.IsEnabled = cameraXaiSelected;
        UpdateCameraCgiPanelVisibility(cameraXaiSelected);
        // The guided-setup button stays enabled but is shown only for switch-shell devices. Its
        // handler opens the generic guide when the selection does not qualify.
        GuidedSetupSwitchButton.IsEnabled = true;
        GuidedSetupSwitchButton.Visibility = _selectedDevice != null && SwitchConfigTab.IsSwitchShellDevice(_selectedDevice)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Save and Rollback wait for a config history load for the new device;
        // RefreshConfigVersionsAsync enables Save and the version grid selection enables Rollback.
        SaveVersionButton.IsEnabled = false;
        RollbackVersionButton.IsEnabled = false;
        ConfigVersionsGrid.SelectedItem = null;
        ReportIssueButton.IsEnabled = _selectedDevice != null &&
                                       IsReportableStatus(_selectedDevice.Status);
        if (!ReportIssueButton.IsEnabled)
            ReportFormPanel.Visibility = Visibility.Collapsed;
        DeleteButton.IsEnabled = _selectedDevice != null;
        PoeRebootButton.IsEnabled = _selectedDevice != null;
        PoeRebootStatusText.Text = "";
        VpnSetupButton.IsEnabled = NeedsVpnSetup(_selectedDevice);
        VpnSetupStatusText.Text = "";
        VpnSetupResultsPanel.Visibility = Visibility.Collapsed;
        // Cleared and re-masked here so the previous device's VPN password cannot stay on screen
        // for the new selection.
        _vpnPassword = "";
        VpnPasswordMasked = true;
        WhatsAppQrButton.IsEnabled = _selectedDevice != null;
        WhatsAppQrStatusText.Text = "";
        WhatsAppQrImagePanel.Visibility = Visibility.Collapsed;
        EditButton.IsEnabled = CanEdit(_selectedDevice);
        EditFormPanel.Visibility = Visibility.Collapsed;
        EditStatusText.Text = "";
        ClaimQrButton.IsEnabled = _selectedDevice != null;
        ClaimQrPanel.Visibility = Visibility.Collapsed;
        ClaimQrStatusText.Text = "";
        ConfigRouteButton.IsEnabled = HasConfigRoute(_selectedDevice);
        TerminalButton.IsEnabled = _selectedDevice != null && !string.IsNullOrWhiteSpace(_selectedDevice.Ip);
        QrScanButton.IsEnabled = _selectedDevice != null;
        LiveViewButton.IsEnabled = IsCamera(_selectedDevice);
        DeviceActionsStatusText.Text = "";
        UpdateOperationPanelVisibility();
    }

    /// <summary>
    /// The operation panel and the hint swap visibility depending on whether a row is selected.
    /// </summary>
    private void UpdateOperationPanelVisibility()
    {
        var hasSelection = _selectedDevice != null;
        OperationPanelBorder.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        OperationHintBorder.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// With no qualifying switch selected, the generic setup guide window opens. Otherwise a
    /// one-step wizard runs, driven by SwitchOnboardStep for the selected device's id, with
    /// step.CanAdvance gating its progress.
    /// </summary>
    private void GuidedSetupSwitchButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || !SwitchConfigTab.IsSwitchShellDevice(_selectedDevice))
        {
            var cloudWindow = new SwitchSetupGuideWindow { Owner = Window.GetWindow(this) };
            cloudWindow.ShowDialog();
            return;
        }

        var step = new SwitchOnboardStep(_switchConfigClient, _selectedDevice.Id);
        var steps = new[]
        {
            new WizardStep("Switch Setup", step, step.CanAdvance),
        };
        var window = new WizardWindow("Onboard a Switch", steps)
        {
            Owner = Window.GetWindow(this),
        };

        window.ShowDialog();
    }

    /// <summary>
    /// Opens the claim dialog with the optional baseline and scan-label clients and the site
    /// context's sites and current site. The device cache is refreshed only when the dialog returns
    /// true and reports a claim.
    /// </summary>
    private async void ClaimSwitchButton_Click(object sender, RoutedEventArgs e)
    {
        if (_deviceClaimClient == null)
        {
            return;
        }

        var window = new ClaimSwitchWindow(
            _deviceClaimClient, _baselineClient, _scanLabelClient, _locale,
            _siteContext?.Sites ?? Array.Empty<Site>(), _siteContext?.CurrentSiteId)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true && window.Claimed)
        {
            await _deviceCache.RefreshAsync();
        }
    }

    /// <summary>
    /// Owned devices are editable. Shared ones are editable only with the "control" permission; for
    /// example, a "view" share returns false.
    /// </summary>
    private static bool CanEdit(FleetDevice? device)
        => device is not null && (!device.Shared
            || string.Equals(device.SharePermission, "control", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The lower-cased DeviceType must equal one of the listed types exactly; a null type yields no
    /// route.
    /// </summary>
    private static bool HasConfigRoute(FleetDevice? device)
    {
        return device?.DeviceType?.ToLowerInvariant() is "wifi_ap" or "wireless_controller" or "switch" or "camera" or "cgi_switch" or "camera_xai" or "nvr" or "olt" or "onu" or "camera_older";
    }

    /// <summary>
    /// Only "offline" and "broken" devices can be reported, case-insensitively; any other status
    /// disables the report button and hides the form.
    /// </summary>
    private static bool IsReportableStatus(string? status)
    {
        return string.Equals(status, "offline", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "broken", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A substring test, so "camera_xai", "camera_older" and any type containing "ipcam" all count
    /// as cameras for live view.
    /// </summary>
    private static bool IsCamera(FleetDevice? device)
    {
        return device?.DeviceType != null && (device.DeviceType.Contains("camera", StringComparison.OrdinalIgnoreCase) ||
                                              device.DeviceType.Contains("ipcam", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An exact case-insensitive match; this type gates the camera CGI panel and the camera batch
    /// operations.
    /// </summary>
    private static bool IsCameraXai(FleetDevice? device) =>
        string.Equals(device?.DeviceType, "camera_xai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The terminal needs an IP. Without one, the reason is shown instead of a window.
    /// </summary>
    private void TerminalButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || string.IsNullOrWhiteSpace(_selectedDevice.Ip))
        {
            DeviceActionsStatusText.Text = _locale.Get("deviceListTab.terminalRequiresIp");
            return;
        }

        var window = new TerminalWindow(_terminalClient, _selectedDevice, _locale)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    private void QrScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
            return;

        // The QR import window is given only the client and the locale, not the selected device.
        var window = new QrConfigImportWindow(_qrConfigImportClient, _locale)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    private void LiveViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsCamera(_selectedDevice))
        {
            DeviceActionsStatusText.Text = _locale.Get("deviceListTab.liveViewRequiresCamera");
            return;
        }

        var window = new LiveViewWindow(_liveViewClient, _selectedDevice!, _locale)
        {
            Owner = Window.GetWindow(this)
        };
        // Live view uses Show and not ShowDialog, so the tab stays usable while it runs;
        // _selectedDevice is non-null here because IsCamera returned true.
        window.Show();
    }

    /// <summary>
    /// A model containing either VPN model string qualifies directly. Otherwise the device needs
    /// protocol "v2" and type "Router", both case-insensitive. Example: model "X W6184QAX"
    /// qualifies whatever its protocol.
    /// </summary>
    internal static bool NeedsVpnSetup(FleetDevice? device)
    {
        if (device is null)
        {
            return false;
        }

        var model = device.Model ?? "";
        if (VpnModels.Any(m => model.Contains(m, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return string.Equals(device.ProtocolVersion, "v2", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(device.DeviceType, "Router", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Verification runs on the backend by device id, but only for devices with an IP. Each
    /// returned step is listed as "step: status", with " -- detail" added when a detail is present.
    /// </summary>
    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            VerifyStatusText.Text = "Select a device to verify.";
            return;
        }

        var device = _selectedDevice;

        if (string.IsNullOrEmpty(device.Ip))
        {
            VerifyStepsList.ItemsSource = null;
            VerifyStatusText.Text = device.Name + " has no IP address configured.";
            return;
        }

        try
        {
            VerifyButton.IsEnabled = false;
            VerifyStepsList.ItemsSource = null;
            VerifyStatusText.Text = "Verifying " + device.Name + "...";

            var result = await _deviceListClient.VerifyDeviceAsync(device.Id);

            VerifyStatusText.Text = $"Verification result for {device.Name}: {result.VerifiedStatus} ({DateTime.Now:t})";

            VerifyStepsList.ItemsSource = result.Steps
                .Select(s => s.Step + ": " + s.Status + (string.IsNullOrEmpty(s.Detail) ? "" : " -- " + s.Detail))
                .ToList();
        }
        catch (DeviceListException ex)
        {
            VerifyStatusText.Text = "Failed to verify " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            VerifyStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            // Re-enabled from the current selection, which may have changed while the call was
            // pending.
            VerifyButton.IsEnabled = _selectedDevice != null;
        }
    }

    /// <summary>
    /// Polls the device directly on the LAN using the plan LocalPollPlanner picks for the
    /// lower-cased type. A credential is loaded or prompted when the plan needs one, then
    /// LocalPollExecutor calls back with a driver key. The local outcome is pushed to the backend
    /// as online or offline, and the grid is refreshed afterwards. Plans that need no credential
    /// pass a null credential into the callback.
    /// </summary>
    private async void PollLocalStatusButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            return;
        }

        var device = _selectedDevice;

        if (string.IsNullOrEmpty(device.Ip))
        {
            PollLocalStatusText.Text = string.Format(_locale.Get("deviceListTab.pollLocalStatusFailed"), device.Name, _locale.Get("deviceListTab.pollLocalStatusNoIp"));
            return;
        }

        var plan = LocalPollPlanner.For(device.DeviceType?.ToLowerInvariant());
        if (plan is null)
        {
            PollLocalStatusText.Text = string.Format(_locale.Get("deviceListTab.pollLocalStatusFailed"), device.Name, _locale.Get("deviceListTab.pollLocalStatusUnsupportedType"));
            return;
        }

        // Per-device stored credential (SQLite, keyed by device id) takes precedence over the
        // type default; the prompt remains the fallback when none is stored.
        DeviceCredential? credential = null;
        if (plan.RequiresCredential)
        {
            credential = _deviceCredentialStore.LoadCredential(device.Id);
            if (credential is null)
            {
                var prompt = new DeviceCredentialPromptWindow(
                    _locale, device.Name, plan.DefaultUsername, plan.DefaultPassword)
                {
                    Owner = Window.GetWindow(this),
                };
                // Cancelling the credential prompt ends the poll before any network call or status
                // push.
                if (prompt.ShowDialog() != true)
                {
                    return;
                }

                credential = new DeviceCredential(prompt.ResultUsername, prompt.ResultPassword);
                _deviceCredentialStore.SaveCredential(device.Id, credential.Username, credential.Password);
                // The accepted credential is saved before polling, and the returned reprovisioning
                // task is not awaited.
                _reprovisionSyncAgent?.Invoke();
            }
        }

        try
        {
            PollLocalStatusButton.IsEnabled = false;
            PollLocalStatusText.Text = string.Format(_locale.Get("deviceListTab.pollLocalStatusPolling"), device.Name);

            string? detail = null;
            // The failure is captured instead of leaving the method, so the status push below runs
            // for both outcomes.
            Exception? localFailure = null;
            try
            {
                // The executor supplies a driver key and a cancellation token. Each branch returns
                // one short text for the success message, and unhandled keys fall through to the
                // generic CGI probe.
                detail = await LocalPollExecutor.PollAsync(plan, async (driverKey, pollToken) =>
                {
                    if (driverKey == "nvr")
                    {
                        // NVRs are read over ONVIF at the standard device-service path. The result
                        // is the firmware version, else the model, else an empty string.
                        var info = await _onvifDeviceClient.GetDeviceInformationAsync($"http://{device.Ip}/onvif/device_service", credential!.Username, credential.Password);
                        return info.FirmwareVersion ?? info.Model ?? "";
                    }
                    else if (driverKey == "camera_xai")
                    {
                        var info = await _nvrCgiPollClient.GetDeviceInfoAsync(device.Ip!, credential!.Username, credential.Password, pollToken);
                        return info.Version ?? "";
                    }
                    else if (driverKey == "camera_older")
                    {
                        var info = await _cameraOlderCgiPollClient.GetDeviceInfoAsync(device.Ip!, credential!.Username, credential.Password, pollToken);
                        return info.Oem;
                    }
                    else if (driverKey is "switch" or "cgi_switch")
                    {
                        // Reads data.sysName from the returned JSON; a missing property gives an
                        // empty string instead of a failure.
                        var sysInfo = await _switchCgiPollClient.GetSysInfoAsync(device.Ip!, credential!.Username, credential.Password);
                        return sysInfo.TryGetProperty("data", out var data) && data.TryGetProperty("sysName", out var sysName) ? sysName.GetString() ?? "" : "";
                    }
                    else if (driverKey == "router")
                    {
                        // The router call takes only the password, and the success text is the
                        // JSON "model" property.
                        var sysInfo = await _routerCgiPollClient.GetSystemInfoAsync(device.Ip!, credential!.Password);
                        return sysInfo.TryGetProperty("model", out var model) ? model.GetString() ?? "" : "";
                    }
                    else
                    {
                        // With no response, the probe returns null and the branch throws
                        // InvalidOperationException, which the filter below counts as a local
                        // failure.
                        var probe = await _deviceCgiProbe.ProbeAsync(device.Ip!, device.Mac);
                        if (probe is null)
                        {
                            throw new InvalidOperationException(_locale.Get("deviceListTab.pollLocalStatusProbeNoResponse"));
                        }

                        return probe.Model;
                    }
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Xml.XmlException)
            {
                localFailure = ex;
            }

            var localSucceeded = localFailure is null;
            // LocalPollStatusSync wraps the backend update so an unreachable cloud yields
            // DeferredCloudUnreachable instead of an exception.
            var pushResult = await LocalPollStatusSync.PushStatusAsync(
                () => _deviceListClient.UpdateDeviceAsync(
                    device.Id, new DeviceUpdateRequest(Status: localSucceeded ? "online" : "offline")));

            string text = localSucceeded
                ? string.Format(_locale.Get("deviceListTab.pollLocalStatusSuccess"), device.Name, detail)
                : string.Format(_locale.Get("deviceListTab.pollLocalStatusFailed"), device.Name, localFailure!.Message);
            // A deferred push adds a note that the cloud status will sync later.
            if (pushResult == LocalPollCloudPushResult.DeferredCloudUnreachable)
            {
                text += _locale.Get("deviceListTab.pollLocalStatusCloudSyncPending");
            }

            PollLocalStatusText.Text = text;
            // Refreshed so the grid shows the status that was just pushed.
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        finally
        {
            PollLocalStatusButton.IsEnabled = _selectedDevice != null;
        }
    }

    /// <summary>
    /// Returns the stored credential for the device if one exists. Otherwise it prompts with the
    /// camera_xai plan's defaults, which the null-forgiving operator expects the planner to
    /// provide. An accepted prompt is saved and triggers reprovisioning; a cancel returns null.
    /// </summary>
    private DeviceCredential? GetOrPromptCameraCredential(FleetDevice device)
    {
        var stored = _deviceCredentialStore.LoadCredential(device.Id);
        if (stored is not null)
        {
            return stored;
        }

        var plan = LocalPollPlanner.For("camera_xai")!;
        var prompt = new DeviceCredentialPromptWindow(_locale, device.Name, plan.DefaultUsername, plan.DefaultPassword)
        {
            Owner = Window.GetWindow(this),
        };
        if (prompt.ShowDialog() != true)
        {
            return null;
        }

        var credential = new DeviceCredential(prompt.ResultUsername, prompt.ResultPassword);
        _deviceCredentialStore.SaveCredential(device.Id, credential.Username, credential.Password);
        _reprovisionSyncAgent?.Invoke();
        return credential;
    }

    /// <summary>
    /// Reads the camera's current network settings, shows them in an editable prompt, requires a
    /// typed confirmation keyed to the device MAC, then writes the new IP, mask and gateway.
    /// Cancelling any step returns without a change.
    /// </summary>
    private async void CameraChangeIpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || string.IsNullOrWhiteSpace(_selectedDevice.Ip))
        {
            return;
        }

        var device = _selectedDevice;
        var credential = GetOrPromptCameraCredential(device);
        if (credential is null)
        {
            return;
        }

        // Declared outside the try so the value read there is available to the prompt after the
        // finally block.
        NvrCgiNetworkConfig current;
        try
        {
            CameraChangeIpButton.IsEnabled = false;
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiWorking"), device.Name);
            current = await _nvrCgiPollClient.GetNetworkConfigAsync(device.Ip, credential.Username, credential.Password);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Xml.XmlException)
        {
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiFailed"), device.Name, ex.Message);
            return;
        }
        finally
        {
            // Re-enabled from the current selection, not from the captured device.
            CameraChangeIpButton.IsEnabled = IsCameraXai(_selectedDevice) && !string.IsNullOrWhiteSpace(_selectedDevice?.Ip);
        }

        var prompt = new CameraNetworkConfigPromptWindow(_locale, device.Name, current.Ip, current.Submask, current.Gateway)
        {
            Owner = Window.GetWindow(this),
        };
        if (prompt.ShowDialog() != true)
        {
            return;
        }

        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.cameraChangeIpConfirmTitle"),
                string.Format(_locale.Get("deviceListTab.cameraChangeIpConfirmMessage"), device.Name, prompt.ResultIp),
                device.Mac))
        {
            return;
        }

        try
        {
            CameraChangeIpButton.IsEnabled = false;
            var result = await _nvrCgiPollClient.SetNetworkConfigAsync(
                device.Ip, credential.Username, credential.Password,
                prompt.ResultIp, prompt.ResultSubmask, prompt.ResultGateway, "0");
            // A reply that the device rejected shows result.Error; transport failures are handled
            // by the catch below.
            CameraCgiStatusText.Text = result.Success
                ? string.Format(_locale.Get("deviceListTab.cameraChangeIpSuccess"), device.Name, prompt.ResultIp)
                : string.Format(_locale.Get("deviceListTab.cameraCgiOperationFailed"), device.Name, result.Error);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Xml.XmlException)
        {
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiFailed"), device.Name, ex.Message);
        }
        finally
        {
            CameraChangeIpButton.IsEnabled = IsCameraXai(_selectedDevice) && !string.IsNullOrWhiteSpace(_selectedDevice?.Ip);
        }
    }

    /// <summary>
    /// Needs the same camera credential and a typed confirmation keyed to the device MAC before the
    /// reboot call. The success text includes the local time of the request.
    /// </summary>
    private async void CameraRebootButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || string.IsNullOrWhiteSpace(_selectedDevice.Ip))
        {
            return;
        }

        var device = _selectedDevice;
        var credential = GetOrPromptCameraCredential(device);
        if (credential is null)
        {
            return;
        }

        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.cameraRebootConfirmTitle"),
                string.Format(_locale.Get("deviceListTab.cameraRebootConfirmMessage"), device.Name),
                device.Mac))
        {
            return;
        }

        try
        {
            CameraRebootButton.IsEnabled = false;
            await _nvrCgiPollClient.RebootAsync(device.Ip, credential.Username, credential.Password);
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraRebootSuccess"), device.Name, DateTime.Now);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Xml.XmlException)
        {
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiFailed"), device.Name, ex.Message);
        }
        finally
        {
            CameraRebootButton.IsEnabled = IsCameraXai(_selectedDevice) && !string.IsNullOrWhiteSpace(_selectedDevice?.Ip);
        }
    }

    /// <summary>
    /// Targets every camera_xai device with an IP in the site-filtered list, not just grid rows.
    /// The typed confirmation is keyed to the camera count as an invariant string; for example, 12
    /// cameras give "12". Cameras with no stored credential are skipped and named in the result.
    /// </summary>
    private async void CameraBatchPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Each camera's stored credential is the old password the batch change signs in with.
        var xaiDevices = _allDevices
            .Where(d => IsCameraXai(d) && !string.IsNullOrWhiteSpace(d.Ip))
            .ToList();

        if (xaiDevices.Count == 0)
        {
            CameraCgiStatusText.Text = _locale.Get("deviceListTab.cameraBatchPasswordNoDevices");
            return;
        }

        var prompt = new CameraBatchPasswordPromptWindow(_locale, xaiDevices.Count)
        {
            Owner = Window.GetWindow(this),
        };
        if (prompt.ShowDialog() != true)
        {
            return;
        }

        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.cameraBatchPasswordConfirmTitle"),
                string.Format(_locale.Get("deviceListTab.cameraBatchPasswordConfirmMessage"), xaiDevices.Count),
                xaiDevices.Count.ToString(CultureInfo.InvariantCulture)))
        {
            return;
        }

        var requests = new List<NvrCgiPasswordChangeRequest>();
        var skipped = new List<string>();
        foreach (var device in xaiDevices)
        {
            var stored = _deviceCredentialStore.LoadCredential(device.Id);
            if (stored is null)
            {
                skipped.Add(device.Name);
                continue;
            }

            requests.Add(new NvrCgiPasswordChangeRequest(device.Ip!, stored.Username, stored.Password, "0", prompt.ResultNewPassword));
        }

        try
        {
            CameraBatchPasswordButton.IsEnabled = false;
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiWorking"), $"{requests.Count} camera(s)");
            var results = await _nvrCgiPollClient.SetUserPasswordBatchAsync(requests);
            foreach (var ok in results.Where(x => x.Success))
            {
                // Results are matched back to devices by IP, so the first device with that IP gets
                // the stored password update, keeping its stored username.
                var changed = xaiDevices.FirstOrDefault(d => d.Ip == ok.DeviceIp);
                var old = changed is null ? null : _deviceCredentialStore.LoadCredential(changed.Id);
                if (old is not null)
                {
                    _deviceCredentialStore.SaveCredential(changed!.Id, old.Username, prompt.ResultNewPassword);
                }
            }
            // Reprovisioning runs once if at least one camera accepted the new password.
            if (results.Any(x => x.Success))
            {
                _reprovisionSyncAgent?.Invoke();
            }
            // One line per camera, "IP: OK" or "IP: detail", followed by the skipped-camera line
            // when any were skipped.
            var lines = results.Select(r => r.DeviceIp + ": " + (r.Success ? "OK" : r.Detail)).ToList();
            if (skipped.Count > 0)
            {
                lines.Add(string.Format(_locale.Get("deviceListTab.cameraBatchPasswordSkipped"), string.Join(", ", skipped)));
            }

            CameraCgiStatusText.Text = string.Join("\n", lines);
        }
        finally
        {
            CameraBatchPasswordButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Collects camera_xai devices with IPs, lets the batch window choose new addresses, and
    /// confirms with the row count typed. It then applies the changes, shows results at once and
    /// re-shows them after checking any camera whose outcome was unknown. Cancelling the window or
    /// returning no rows exits without a change.
    /// </summary>
    private async void CameraBatchIpButton_Click(object sender, RoutedEventArgs e)
    {
        var xaiDevices = _allDevices
            .Where(d => IsCameraXai(d) && !string.IsNullOrWhiteSpace(d.Ip))
            .ToList();

        if (xaiDevices.Count == 0)
        {
            CameraCgiStatusText.Text = _locale.Get("deviceListTab.cameraBatchIpNoDevices");
            return;
        }

        var rows = xaiDevices
            .Select(d =>
            {
                // The window is told whether each camera has a stored credential, since rows
                // without one are skipped later.
                var hasSavedPassword = _deviceCredentialStore.LoadCredential(d.Id) is not null;
                return (d.Id.ToString(CultureInfo.InvariantCulture), d.Name, d.Mac, d.Ip!, hasSavedPassword);
            })
            .ToList();

        var window = new CameraBatchIpConfigWindow(_locale, rows)
        {
            Owner = Window.GetWindow(this),
        };
        if (window.ShowDialog() != true || window.ResultRows is null || window.ResultRows.Count == 0)
        {
            return;
        }

        // The confirmation lists each change as "name  old -> new" between a localized header and
        // a warning.
        var previewLines = window.ResultRows.Select(r => $"{r.Name}  {r.CurrentIp} -> {r.NewIp}");
        var confirmMessage = string.Format(_locale.Get("deviceListTab.cameraBatchIpConfirmHeader"), window.ResultRows.Count)
            + "\n" + string.Join("\n", previewLines) + "\n"
            + _locale.Get("deviceListTab.cameraBatchIpConfirmWarning");
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.cameraBatchIpConfirmTitle"),
                confirmMessage,
                window.ResultRows.Count.ToString(CultureInfo.InvariantCulture)))
        {
            return;
        }

        var skippedNoCredential = new List<string>();
        var requests = new List<NvrCgiNetworkChangeRequest>();
        // Keyed by the camera's current IP, which is how batch results identify devices; if two
        // rows share a current IP, the later row's details win.
        var requestOwners = new Dictionary<string, (string Name, string Mac, string NewIp)>();
        foreach (var row in window.ResultRows)
        {
            // DeviceId is the invariant string built for the window rows above, so parsing it back
            // yields the device id.
            var deviceId = int.Parse(row.DeviceId, CultureInfo.InvariantCulture);
            var credential = _deviceCredentialStore.LoadCredential(deviceId);
            if (credential is null)
            {
                skippedNoCredential.Add(row.Name);
                continue;
            }

            requests.Add(new NvrCgiNetworkChangeRequest(
                row.CurrentIp, credential.Username, credential.Password,
                row.NewIp, row.Submask, row.Gateway, "0"));
            // Skipped rows get no owner entry, so they appear only in the skipped list.
            requestOwners[row.CurrentIp] = (row.Name, row.Mac, row.NewIp);
        }

        IReadOnlyList<NvrCgiBatchItemResult> results;
        try
        {
            CameraBatchIpButton.IsEnabled = false;
            CameraCgiStatusText.Text = string.Format(_locale.Get("deviceListTab.cameraCgiWorking"), $"{requests.Count} camera(s)");
            // Only a finally surrounds this call; it restores the button whatever the outcome.
            results = await _nvrCgiPollClient.SetNetworkConfigBatchAsync(requests);
        }
        finally
        {
            CameraBatchIpButton.IsEnabled = true;
        }

        RenderBatchIpResults(results, requestOwners, skippedNoCredential);

        // ConnectivityUnknown results are re-checked in parallel at their new addresses. Each
        // check can take up to its 60-second deadline, and the grid is refreshed after that wait.
        var unknownResults = results.Where(r => r.ConnectivityUnknown).ToList();
        if (unknownResults.Count > 0)
        {
            var verified = await Task.WhenAll(unknownResults.Select(r => VerifyNewIpAsync(r, requestOwners)));
            RenderBatchIpResults(results, requestOwners, skippedNoCredential, verified.ToDictionary(v => v.DeviceIp, v => v.StatusLine));
        }

        // Reprovision and refresh also run when only unknown outcomes exist, since those cameras
        // may already have moved.
        if (results.Any(r => r.Success) || unknownResults.Count > 0)
        {
            _reprovisionSyncAgent?.Invoke();
            await RefreshAsync(_loadGuard.BeginLoad());
        }
    }

    /// <summary>
    /// Builds one line per batch result, then appends the skipped-camera lines. A verified override
    /// for an IP replaces that result's default line. A result whose IP has no owner entry falls
    /// back to the IP as the name and "?" as the new IP.
    /// </summary>
    private void RenderBatchIpResults(
        IReadOnlyList<NvrCgiBatchItemResult> results,
        IReadOnlyDictionary<string, (string Name, string Mac, string NewIp)> requestOwners,
        IReadOnlyList<string> skippedNoCredential,
        IReadOnlyDictionary<string, string>? verifiedOverrides = null)
    {
        var lines = new List<string>();
        foreach (var result in results)
        {
            var owner = requestOwners.TryGetValue(result.DeviceIp, out var o) ? o : (Name: result.DeviceIp, Mac: "", NewIp: "?");
            if (verifiedOverrides is not null && verifiedOverrides.TryGetValue(result.DeviceIp, out var verified))
            {
                lines.Add($"{owner.Name}  {result.DeviceIp} -> {owner.NewIp}: {verified}");
                continue;
            }
            if (result.Success)
            {
                lines.Add(string.Format(_locale.Get("deviceListTab.cameraBatchIpResultApplied"), owner.Name, result.DeviceIp, owner.NewIp));
            }
            else if (result.ConnectivityUnknown)
            {
                lines.Add(string.Format(_locale.Get("deviceListTab.cameraBatchIpResultUnknownVerifying"), owner.Name, result.DeviceIp, owner.NewIp));
            }
            else
            {
                lines.Add(string.Format(_locale.Get("deviceListTab.cameraBatchIpResultFailed"), owner.Name, result.DeviceIp, result.Detail));
            }
        }

        foreach (var name in skippedNoCredential)
        {
            lines.Add(string.Format(_locale.Get("deviceListTab.cameraBatchPasswordSkipped"), name));
        }

        CameraCgiStatusText.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Needs an owner entry and a stored credential, else it returns not-verified at once. It then
    /// polls the new IP every 2.5 seconds until 60 seconds pass, so about 24 attempts at most,
    /// fewer when requests are slow. The first reply decides: a matching MAC means verified, and
    /// any other MAC means a different device answered.
    /// </summary>
    private async Task<(string DeviceIp, string StatusLine)> VerifyNewIpAsync(
        NvrCgiBatchItemResult result,
        IReadOnlyDictionary<string, (string Name, string Mac, string NewIp)> requestOwners)
    {
        if (!requestOwners.TryGetValue(result.DeviceIp, out var owner))
        {
            return (result.DeviceIp, _locale.Get("deviceListTab.cameraBatchIpResultUnknownNotVerified"));
        }

        // The credential is found through the old IP in _allDevices, which still holds the list
        // from before the change. When no device matches, id -1 is passed to the store.
        var credential = _deviceCredentialStore.LoadCredential(_allDevices.FirstOrDefault(d => d.Ip == result.DeviceIp)?.Id ?? -1);
        if (credential is null)
        {
            return (result.DeviceIp, _locale.Get("deviceListTab.cameraBatchIpResultUnknownNotVerified"));
        }

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before the first attempt, giving the camera time to apply its new
            // address.
            await Task.Delay(TimeSpan.FromSeconds(2.5));
            try
            {
                var info = await _nvrCgiPollClient.GetDeviceInfoAsync(owner.NewIp, credential.Username, credential.Password);
                if (string.Equals(info.MacAddr, owner.Mac, StringComparison.OrdinalIgnoreCase))
                {
                    return (result.DeviceIp, string.Format(_locale.Get("deviceListTab.cameraBatchIpResultVerified"), owner.NewIp));
                }
                return (result.DeviceIp, _locale.Get("deviceListTab.cameraBatchIpResultDifferentDeviceAtNewIp"));
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Xml.XmlException)
            {
                // not reachable yet; keep polling until the deadline
            }
        }

        return (result.DeviceIp, _locale.Get("deviceListTab.cameraBatchIpResultUnknownNotVerified"));
    }

    #endregion

    #region Config history

    /// <summary>
    /// The first load of history for the selected device; success enables Save.
    /// </summary>
    private async void ConfigHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            ConfigHistoryStatusText.Text = "Select a device to view config history.";
            return;
        }

        await RefreshConfigVersionsAsync(_selectedDevice);
    }

    /// <summary>
    /// When completedStatus is given, it replaces the count text so a rollback outcome stays
    /// visible after the reload. If the reload itself fails, the outcome is kept and the reload
    /// error is appended. Rollback stays disabled until a version is picked in the freshly loaded
    /// grid.
    /// </summary>
    private async Task RefreshConfigVersionsAsync(FleetDevice device, string? completedStatus = null)
    {
        try
        {
            ConfigHistoryButton.IsEnabled = false;
            ConfigHistoryStatusText.Text = "Loading config history for " + device.Name + "...";

            var versions = await _deviceListClient.GetConfigVersionsAsync(device.Id);
            ConfigVersionsGrid.ItemsSource = versions;
            ConfigVersionsGrid.SelectedItem = null;
            RollbackVersionButton.IsEnabled = false;

            ConfigHistoryStatusText.Text = completedStatus ??
                (versions.Count == 0
                    ? "No config version history for " + device.Name + "."
                    : $"{versions.Count} config version(s) for {device.Name} ({DateTime.Now:t})");
            SaveVersionButton.IsEnabled = true;
        }
        catch (DeviceListException ex)
        {
            ConfigHistoryStatusText.Text = completedStatus == null
                ? "Failed to load config history for " + device.Name + ": " + ex.Message
                : completedStatus + " Failed to refresh config history: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            ConfigHistoryStatusText.Text = completedStatus ?? _locale.Get("common.offlineError");
        }
        finally
        {
            ConfigHistoryButton.IsEnabled = _selectedDevice != null;
        }
    }

    private void ConfigVersionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rollback needs both a selected device and a ConfigVersion row.
        RollbackVersionButton.IsEnabled = _selectedDevice != null &&
                                          ConfigVersionsGrid.SelectedItem is ConfigVersion;
    }

    /// <summary>
    /// Rolls the device back to the chosen version after a typed confirmation keyed to the device
    /// MAC. Every outcome, including 403 access-denied, other backend errors and offline, becomes
    /// completedStatus, which is then shown through a history reload.
    /// </summary>
    private async void RollbackVersionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || ConfigVersionsGrid.SelectedItem is not ConfigVersion selectedVersion)
        {
            ConfigHistoryStatusText.Text = "Select a device and config version to roll back.";
            return;
        }

        var device = _selectedDevice;
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.configHistoryRollbackConfirmTitle"),
                string.Format(_locale.Get("deviceListTab.configHistoryRollbackConfirmMessage"), device.Name, device.Mac, selectedVersion.Version),
                device.Mac))
        {
            return;
        }

        string completedStatus;
        try
        {
            RollbackVersionButton.IsEnabled = false;
            ConfigHistoryStatusText.Text = $"Rolling back {device.Name} to config version {selectedVersion.Version}...";

            var result = await _deviceListClient.RollbackConfigVersionAsync(device.Id, selectedVersion.Id);
            // The message key depends on whether pushing the config to the device succeeded; the
            // arguments are the version, device name and push detail.
            completedStatus = string.Format(
                _locale.Get(result.PushSuccess ? "deviceListTab.configHistoryRollbackSuccess" : "deviceListTab.configHistoryRollbackPushFailed"),
                result.Version, device.Name, result.PushDetail ?? "");
        }
        catch (DeviceListException ex) when (ex.StatusCode == 403)
        {
            completedStatus = string.Format(_locale.Get("deviceListTab.configHistoryRollbackAccessDenied"), ex.Message);
        }
        catch (DeviceListException ex)
        {
            completedStatus = string.Format(_locale.Get("deviceListTab.configHistoryRollbackFailed"), device.Name, ex.Message);
        }
        catch (HttpRequestException)
        {
            completedStatus = string.Format(_locale.Get("deviceListTab.configHistoryRollbackFailed"), device.Name, _locale.Get("common.offlineError"));
        }

        // The reload runs after both success and failure, so the version list shows the backend's
        // current state.
        await RefreshConfigVersionsAsync(device, completedStatus);
    }

    /// <summary>
    /// A blank label is sent as null. The label box is cleared and the history reloaded only after
    /// a successful save; reload errors are reported by RefreshConfigVersionsAsync itself.
    /// </summary>
    private async void SaveVersionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            ConfigHistoryStatusText.Text = "Select a device to save a config version.";
            return;
        }

        var device = _selectedDevice;

        try
        {
            SaveVersionButton.IsEnabled = false;
            ConfigHistoryStatusText.Text = "Saving config version for " + device.Name + "...";

            var label = string.IsNullOrWhiteSpace(VersionLabelBox.Text) ? null : VersionLabelBox.Text.Trim();
            await _deviceListClient.SaveConfigVersionAsync(device.Id, label);
            VersionLabelBox.Text = "";

            await RefreshConfigVersionsAsync(device);
        }
        catch (DeviceListException ex)
        {
            ConfigHistoryStatusText.Text = "Failed to save config version for " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            ConfigHistoryStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            SaveVersionButton.IsEnabled = _selectedDevice != null;
        }
    }

    #endregion

    #region Report Device Issue

    private void ReportIssueButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || !IsReportableStatus(_selectedDevice.Status))
        {
            return;
        }

        // Toggles the form: a second click hides it, and fields are reset only when it opens.
        ReportFormPanel.Visibility = ReportFormPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (ReportFormPanel.Visibility == Visibility.Visible)
        {
            // Index 1 is chosen for a broken device and 0 otherwise, so the combo's item order
            // must match.
            ReportStatusTypeCombo.SelectedIndex =
                string.Equals(_selectedDevice.Status, "broken", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ReportEmailBox.Text = "";
            ReportNotesBox.Text = "";
            RequestSupportAccessCheck.IsChecked = false;
            ShareWithEmailBox.Text = "";
            ReportStatusText.Text = "";
        }
    }

    /// <summary>
    /// Builds the report from the selected device and form fields, with the status tag from the
    /// chosen combo item or "offline" by default. A reporter email is required. After a successful
    /// submit, an optional view share is created; share failures only append a note to the status
    /// text.
    /// </summary>
    private async void SubmitReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            ReportStatusText.Text = "Select a device to report an issue.";
            return;
        }

        var device = _selectedDevice;
        var statusTag = (ReportStatusTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "offline";
        var reporterEmail = ReportEmailBox.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(statusTag) || string.IsNullOrEmpty(reporterEmail))
        {
            ReportStatusText.Text = "Status and reporter email are required.";
            return;
        }

        try
        {
            SubmitReportButton.IsEnabled = false;
            ReportStatusText.Text = $"Submitting report for {device.Name}...";

            // SiteId is sent as null, and blank notes are sent as null rather than an empty
            // string.
            var request = new DeviceReportRequest(
                DeviceId: device.Id,
                DeviceName: device.Name,
                DeviceModel: device.Model,
                DeviceIp: device.Ip,
                DeviceSn: device.Sn,
                SiteId: null,
                StatusType: statusTag,
                ReporterEmail: reporterEmail,
                Notes: string.IsNullOrWhiteSpace(ReportNotesBox.Text) ? null : ReportNotesBox.Text.Trim(),
                RequestSupportAccess: RequestSupportAccessCheck.IsChecked == true);

            await _deviceListClient.SubmitDeviceReportAsync(request);

            ReportStatusText.Text = $"Report submitted for {device.Name}, tech team notified.";

            // Opt-in "also share with an email address" — never automatic.
            var shareEmail = ShareWithEmailBox.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(shareEmail))
            {
                try
                {
                    // View-only share that expires after 7 days.
                    await _deviceSharesClient.CreateShareAsync(
                        device.Id,
                        shareEmail,
                        permission: "view",
                        expiresAt: DateTime.UtcNow.AddDays(7));
                    ReportStatusText.Text += " " + _locale.Get("deviceListTab.shareSucceeded");
                }
                catch (DeviceSharesException ex) when (ex.StatusCode == 404)
                {
                    ReportStatusText.Text += " " + _locale.Get("deviceListTab.shareFailedNotRegistered");
                }
                catch (DeviceSharesException)
                {
                    ReportStatusText.Text += " " + _locale.Get("deviceListTab.shareFailedGeneric");
                }
            }

            // Form fields are cleared only after a successful submit; on failure the user's input
            // stays for a retry.
            ReportEmailBox.Text = "";
            ReportNotesBox.Text = "";
            RequestSupportAccessCheck.IsChecked = false;
            ShareWithEmailBox.Text = "";
        }
        catch (DeviceListException ex)
        {
            ReportStatusText.Text = "Failed to submit report for " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            ReportStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            SubmitReportButton.IsEnabled = true;
        }
    }

    #endregion

    #region Delete Device

    /// <summary>
    /// Deletes after a plain yes/no confirmation, clears _selectedDevice and refreshes the grid.
    /// The button is re-enabled from the selection afterwards, so it stays disabled once the
    /// deleted device is gone.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            DeleteStatusText.Text = "Select a device to delete.";
            return;
        }

        var device = _selectedDevice;

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm device delete",
            $"Delete device \"{device.Name}\" (id {device.Id})? This permanently removes the device and its history from FenvoRix.")) return;

        try
        {
            DeleteButton.IsEnabled = false;
            DeleteStatusText.Text = "Deleting " + device.Name + "...";

            await _deviceListClient.DeleteDeviceAsync(device.Id);

            DeleteStatusText.Text = $"{device.Name} deleted at {DateTime.Now:t}.";
            _selectedDevice = null;
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (DeviceListException ex)
        {
            DeleteStatusText.Text = "Failed to delete " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            DeleteStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            DeleteButton.IsEnabled = _selectedDevice != null;
        }
    }

    #endregion

    #region PoE Reboot

    /// <summary>
    /// Power-cycles the device through the backend after a typed confirmation keyed to its MAC. A
    /// 404 is reported as the device having no PoE switch topology linked. On success, the switch
    /// id and port are shown, with "?" when the port is unknown.
    /// </summary>
    private async void PoeRebootButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            PoeRebootStatusText.Text = "Select a device to PoE reboot.";
            return;
        }

        var device = _selectedDevice;

        var message = string.Format(_locale.Get("deviceListTab.poeRebootConfirmMessage"), device.Name, device.Mac);
        if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                _locale.Get("deviceListTab.poeRebootConfirmTitle"),
                message,
                device.Mac))
        {
            return;
        }

        try
        {
            PoeRebootButton.IsEnabled = false;
            PoeRebootStatusText.Text = "PoE rebooting " + device.Name + "...";

            var result = await _deviceListClient.PoeCycleAsync(device.Id);

            PoeRebootStatusText.Text = $"PoE reboot triggered for {device.Name} (switch #{result.SwitchId}, port {result.Port ?? "?"}) at {DateTime.Now:t}.";
        }
        catch (DeviceListException ex) when (ex.StatusCode == 404)
        {
            PoeRebootStatusText.Text = device.Name + " has no PoE switch topology linked: " + ex.Message;
        }
        catch (DeviceListException ex)
        {
            PoeRebootStatusText.Text = "Failed to PoE reboot " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            PoeRebootStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            PoeRebootButton.IsEnabled = _selectedDevice != null;
        }
    }

    #endregion

    #region VPN Setup Info

    /// <summary>
    /// Loads the VPN guide for a device that qualifies under NeedsVpnSetup. The results panel is
    /// hidden while loading and shown only after every field is filled. The password goes into
    /// _vpnPassword and is displayed masked.
    /// </summary>
    private async void VpnSetupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || !NeedsVpnSetup(_selectedDevice))
        {
            VpnSetupStatusText.Text = "Select a device that requires VPN setup.";
            return;
        }

        var device = _selectedDevice;

        try
        {
            VpnSetupButton.IsEnabled = false;
            VpnSetupResultsPanel.Visibility = Visibility.Collapsed;
            VpnSetupStatusText.Text = "Fetching VPN setup guide for " + device.Name + "...";

            var result = await _deviceListClient.GetVpnSetupAsync(device.Id);

            // The model is appended in parentheses only when present.
            VpnDeviceNameModelText.Text = string.IsNullOrEmpty(result.Model) ? result.DeviceName : result.DeviceName + " (" + result.Model + ")";
            VpnProtocolText.Text = result.Vpn.Protocol;
            VpnServerLanText.Text = result.Vpn.ServerLan;
            VpnServerWanText.Text = result.Vpn.ServerWan;
            VpnUsernameText.Text = result.Vpn.Username;
            _vpnPassword = result.Vpn.Password;
            VpnPasswordMasked = true;
            VpnInstructionsList.ItemsSource = result.Instructions;

            VpnSetupResultsPanel.Visibility = Visibility.Visible;
            VpnSetupStatusText.Text = $"VPN setup guide loaded for {device.Name} at {DateTime.Now:t}.";
        }
        catch (DeviceListException ex)
        {
            VpnSetupStatusText.Text = "Failed to fetch VPN setup guide for " + device.Name + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            VpnSetupStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            VpnSetupButton.IsEnabled = NeedsVpnSetup(_selectedDevice);
        }
    }

    private void VpnPasswordToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips the property, whose setter redraws the text and the toggle label.
        VpnPasswordMasked = !VpnPasswordMasked;
    }

    #endregion

    #region WhatsApp QR

    /// <summary>
    /// Loads QR image bytes for the selected device and shows them. Any exception, including an
    /// image decode failure, is reported in the status text. The button is re-enabled
    /// unconditionally afterwards.
    /// </summary>
    private async void WhatsAppQrButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
        {
            return;
        }

        WhatsAppQrStatusText.Text = _locale.Get("deviceListTab.whatsAppQrLoading");
        WhatsAppQrImagePanel.Visibility = Visibility.Collapsed;
        WhatsAppQrButton.IsEnabled = false;

        try
        {
            var bytes = await _deviceListClient.GetWhatsAppQrAsync(_selectedDevice.Id);
            WhatsAppQrImage.Source = BytesToImageSource(bytes);
            WhatsAppQrImagePanel.Visibility = Visibility.Visible;
            WhatsAppQrStatusText.Text = _locale.Get("deviceListTab.whatsAppQrSuccess");
        }
        catch (Exception ex)
        {
            WhatsAppQrStatusText.Text = _locale.Get("deviceListTab.whatsAppQrFailed") + ": " + ex.Message;
        }
        finally
        {
            WhatsAppQrButton.IsEnabled = true;
        }
    }

    #endregion

    #region Edit Device

    /// <summary>
    /// Fills the edit form from the selected device, with the password box left blank because that
    /// field is write-only. The claim QR panel is hidden, and the form's visibility toggles so a
    /// second click closes it.
    /// </summary>
    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is not { } device || !CanEdit(device))
        {
            return;
        }

        EditNameBox.Text = device.Name;
        EditIpBox.Text = device.Ip ?? "";
        EditPortBox.Text = device.Port?.ToString() ?? "";
        EditUsernameBox.Text = device.Username ?? "";
        EditPasswordBox.Password = ""; // write-only: blank client-side = leave unchanged
        EditLocationBox.Text = device.InstallLocation ?? "";
        EditNotesBox.Text = device.Notes ?? "";
        PopulateDriverCombo(device.DriverType);
        ClaimQrPanel.Visibility = Visibility.Collapsed;
        EditFormPanel.Visibility = EditFormPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Validates the port, builds a request holding only the changed fields, and sends it unless
    /// nothing changed. It then refreshes the cache and the grid and refills the form from the
    /// refreshed device.
    /// </summary>
    private async void SaveEditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is not { } device)
        {
            return;
        }

        if (!CanEdit(device))
        {
            return;
        }

        int? port = null;
        if (!string.IsNullOrWhiteSpace(EditPortBox.Text))
        {
            // Example: "0" or "70000" is rejected, while an empty box leaves port as null, meaning
            // it is not sent.
            if (!int.TryParse(EditPortBox.Text, out var parsedPort) || parsedPort is < 1 or > 65535)
            {
                EditStatusText.Text = "Enter a port from 1 to 65535.";
                return;
            }
            port = parsedPort;
        }

        // Only send fields that actually changed. The backend rejects the whole
        // request ("no fields to update") when nothing was sent at all.
        var request = new DeviceUpdateRequest(
            Name: Changed(device.Name, EditNameBox.Text),
            Ip: Changed(device.Ip, EditIpBox.Text),
            Port: port == device.Port ? null : port,
            Username: Changed(device.Username, EditUsernameBox.Text),
            Password: string.IsNullOrEmpty(EditPasswordBox.Password) ? null : EditPasswordBox.Password,
            Notes: Changed(device.Notes, EditNotesBox.Text),
            InstallLocation: Changed(device.InstallLocation, EditLocationBox.Text),
            DriverType: DeviceDriverCatalog.ResolveDriverTypeUpdate(
                device.DriverType, (EditDriverTypeBox.SelectedItem as ComboBoxItem)?.Tag as string));

        // A request built with no arguments has every field at its default, so this comparison
        // detects an edit where nothing differs.
        if (request == new DeviceUpdateRequest())
        {
            EditStatusText.Text = "No changes to save.";
            return;
        }

        try
        {
            SaveEditButton.IsEnabled = false;
            await _deviceListClient.UpdateDeviceAsync(device.Id, request);

            EditStatusText.Text = "Device saved.";
            // The cache is refreshed first so the RefreshAsync that follows reads the saved
            // values.
            await _deviceCache.RefreshAsync();
            await RefreshAsync(_loadGuard.BeginLoad());

            // Re-select the edited row from the refreshed grid; the selection handler
            // resets the form, so it is refilled from the fresh device.
            if (DevicesGrid.ItemsSource is IEnumerable<FleetDevice> visibleRows)
            {
                // Setting SelectedItem runs the selection handler, which sets _selectedDevice and
                // collapses the edit form; the block below reopens it. If search or filters hide
                // the row, nothing is selected and the form stays closed.
                DevicesGrid.SelectedItem = visibleRows.FirstOrDefault(d => d.Id == device.Id);
            }

            if (_selectedDevice is { } refreshed)
            {
                EditNameBox.Text = refreshed.Name;
                EditIpBox.Text = refreshed.Ip ?? "";
                EditPortBox.Text = refreshed.Port?.ToString() ?? "";
                EditUsernameBox.Text = refreshed.Username ?? "";
                EditPasswordBox.Password = "";
                EditLocationBox.Text = refreshed.InstallLocation ?? "";
                EditNotesBox.Text = refreshed.Notes ?? "";
                EditFormPanel.Visibility = Visibility.Visible;
                EditStatusText.Text = "Device saved.";
            }
        }
        catch (DeviceListException ex)
        {
            EditStatusText.Text = "Failed to save device: " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            EditStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            SaveEditButton.IsEnabled = true;
        }
    }

    // Null (not the value) for an unchanged field — PATCH-style, matching
    // the backend's "only update this field if the key is present".
    private static string? Changed(string? original, string updated)
        => string.Equals(original ?? "", updated, StringComparison.Ordinal) ? null : updated;

    // An "(unchanged)" entry (Tag = null, i.e. "send nothing") plus every supported
    // driver; the device's current driver is selected when it is in the list.
    private void PopulateDriverCombo(string? current)
    {
        EditDriverTypeBox.Items.Clear();

        var unchangedItem = new ComboBoxItem
        {
            Content = "(unchanged)",
            Tag = null,
        };
        EditDriverTypeBox.Items.Add(unchangedItem);

        ComboBoxItem? matching = null;
        foreach (var driver in DeviceDriverCatalog.DriverTypes)
        {
            // The label is the display name plus the raw key in parentheses; an unknown key shows
            // as "key (key)".
            var item = new ComboBoxItem
            {
                Content = DriverTypeDisplayName(driver) + " (" + driver + ")",
                Tag = driver,
            };
            EditDriverTypeBox.Items.Add(item);
            // An exact ordinal match, so a driver key in different letter case is not preselected.
            if (string.Equals(driver, current, StringComparison.Ordinal))
            {
                matching = item;
            }
        }

        // No hardcoded fallback choice: an unknown driver_type leaves "(unchanged)" shown.
        EditDriverTypeBox.SelectedItem = matching ?? unchangedItem;
    }

    // Friendlier labels for the raw driver_type keys; an unknown key shows as-is.
    private static string DriverTypeDisplayName(string driverType) => driverType switch
    {
        "sw_cgi_v1" => "Switch — CGI v1",
        "sw_managed_realtek" => "Switch — Managed (Realtek)",
        "sw_cgi_v2" => "Switch — CGI v2",
        "sw_rest_v1" => "Switch — REST v1",
        "sw_rest_v2" => "Switch — REST v2",
        "sw_json_v1" => "Switch — JSON v1",
        "sw_cloud_mqtt" => "Switch — Cloud (MQTT)",
        "sw_json_mqtt" => "Switch — JSON (MQTT)",
        "ap_luci" => "WiFi AP — OpenWrt (LuCI)",
        "ap_aldatec_cgi" => "WiFi AP — AldaTec CGI",
        "ap_aldatec_opcode" => "WiFi AP — AldaTec Opcode",
        "ap_mtk_cgi" => "WiFi AP — MediaTek CGI",
        "ap_cloud_mqtt" => "WiFi AP — Cloud (MQTT)",
        "ap_cloud_v2" => "WiFi AP — Cloud v2",
        "gw_m2m_tcp" => "Gateway — M2M (TCP)",
        "cam_cgi_v1" => "Camera — CGI v1",
        "cam_xai" => "Camera — XAI",
        "nvr_sdk" => "NVR — SDK",
        "gpon_cli" => "GPON OLT — CLI",
        "sw_ubiquiti_ssh" => "Switch — Ubiquiti (SSH)",
        "sw_mikrotik_ssh" => "Switch — MikroTik (SSH)",
        "sw_mikrotik_rest" => "Switch — MikroTik (REST)",
        "sw_unifi_rest" => "Switch — UniFi (REST)",
        "sw_alcatel_stellar_ssh" => "Switch — Alcatel Stellar (SSH)",
        "sw_cisco_ssh" => "Switch — Cisco (SSH)",
        "sw_netgear_ssh" => "Switch — Netgear (SSH)",
        "nvr_onvif" => "NVR — ONVIF",
        _ => driverType,
    };

    #endregion

    #region Cloud claim

    /// <summary>
    /// Fetches the claim info and then the QR image for the device. The panel is shown only after
    /// both calls succeed. Opening this panel hides the edit form, just as opening the edit form
    /// hides this panel.
    /// </summary>
    private async void ClaimQrButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null)
            return;

        var device = _selectedDevice;

        try
        {
            ClaimQrButton.IsEnabled = false;
            EditFormPanel.Visibility = Visibility.Collapsed;
            ClaimQrPanel.Visibility = Visibility.Collapsed;
            ClaimQrStatusText.Text = _locale.Get("deviceListTab.claimQrLoading");

            var info = await _deviceListClient.GetClaimQrInfoAsync(device.Id);
            ClaimQrImage.Source = BytesToImageSource(await _deviceListClient.GetClaimQrImageAsync(device.Id));
            ClaimQrLinkText.Text = info.Url;
            ClaimQrPanel.Visibility = Visibility.Visible;
            ClaimQrStatusText.Text = _locale.Get("deviceListTab.claimQrLoaded");
        }
        catch (DeviceListException ex)
        {
            ClaimQrStatusText.Text = _locale.Get("deviceListTab.claimQrFailed") + ": " + ex.Message;
        }
        catch (HttpRequestException ex)
        {
            ClaimQrStatusText.Text = HttpFailureMessages.Describe(_locale, ex);
        }
        finally
        {
            ClaimQrButton.IsEnabled = _selectedDevice != null;
        }
    }

    private void CopyClaimLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies only when a link has been loaded; otherwise the click does nothing.
        if (!string.IsNullOrWhiteSpace(ClaimQrLinkText.Text))
        {
            Clipboard.SetText(ClaimQrLinkText.Text);
            ClaimQrStatusText.Text = _locale.Get("deviceListTab.claimQrCopied");
        }
    }
    #endregion

    #region Configure route

    /// <summary>
    /// Navigation is delegated to the host callback for device types that HasConfigRoute accepts.
    /// </summary>
    private async void ConfigRouteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice == null || !HasConfigRoute(_selectedDevice))
        {
            return;
        }

        await _navigateToConfig(_selectedDevice);
    }

    #endregion

    #region QR image bytes

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the stream can be disposed when the method
    /// returns. Freeze makes the bitmap immutable, so it can be shared across threads. Invalid
    /// image bytes make EndInit throw to the caller.
    /// </summary>
    private static BitmapImage BytesToImageSource(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    #endregion
}

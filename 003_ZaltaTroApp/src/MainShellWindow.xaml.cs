using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZaltaTro.Core;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.CameraHealth;
using ZaltaTro.Core.Ai;
using ZaltaTro.Core.Access;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Dispatch;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Gateway;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.SelfHealing;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Core.Infra;
using ZaltaTro.Core.Billing;
using ZaltaTro.Core.Vendor;
using ZaltaTro.Core.Portal;
using ZaltaTro.Core.Messaging;
using ZaltaTro.Core.Channel;
using ZaltaTro.Core.Content;
using ZaltaTro.Core.Licensing;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Updates;
using ZaltaTro.Core.Mqtt;
using ZaltaTro.Core.Storage;
using ZaltaTro.Core.Sync;
using ZaltaTro.Core.Throughput;
using ZaltaTro.Core.Events;
using WpfPlacement = System.Windows.Controls.Primitives;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
    private readonly ReleaseNotesDismissStore _releaseNotesDismissStore = new();
    private string _releaseNotesAccountKey = "unknown-account";
    private List<ReleaseNoteEntry> _releaseNotesPending = new();

    private readonly IOnvifMediaClient _onvifMediaClient = new OnvifMediaClient(
        new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) });

    private List<AlertInboxItem> _alertBellItems = new();

    // Active announcements to display in the banner strip.
    private List<AnnouncementItem> _activeAnnouncements = new();

    private readonly Dictionary<string, FrameworkElement> _tabContent = new();
    private readonly Dictionary<string, Func<FrameworkElement>> _tabContentFactories = new();
    // Commercial gating: license tier and RBAC group together decide which
    // sidebar items are shown.
    private readonly LicenseGateService _licenseGate = new LicenseGateService();
    private readonly UiPreferencesStore _uiPreferencesStore = new UiPreferencesStore();
    private readonly Dictionary<ListBoxItem, bool> _tierAllowed = new();
    private readonly Dictionary<ListBoxItem, bool> _deviceTypeAllowed = new();
    private readonly Dictionary<ListBoxItem, bool> _vendorAdminAllowed = new();
    // Endpoint Pricing — sidebar visibility of the pricing item.
    private readonly Dictionary<ListBoxItem, bool> _pricingAllowed = new();
    // Demo Catalog — sidebar visibility of the demo catalog item.
    private readonly Dictionary<ListBoxItem, bool> _demoCatalogAllowed = new();

    public MainShellWindow(
        string apiToken,
        ICredentialStore credentialStore,
        LocaleCatalog locale)
    {
        // After sign-in the login window is still the main window; the shell takes that role on
        // every path, so it gets the release notes, update progress and bring-to-front.
        Application.Current.MainWindow = this;
        InitializeComponent();
        // The update status text is filled before anything else, independent of sign-in; the
        // locale it is formatted with is assigned first.
        _locale = locale;
        PopulateUpdateStatusText();

        // The ContentHost lives inside an inner ScrollViewer, so mouse-wheel
        // events from the tab area are intercepted here, including handled ones.
        ContentHost.AddHandler(
            UIElement.PreviewMouseWheelEvent,
            new System.Windows.Input.MouseWheelEventHandler(ContentHost_PreviewMouseWheel),
            handledEventsToo: true);

        // Tag the shell with the embedded build version and SHA.
        BuildInfoText.Text = ZaltaTro.App.Diagnostics.BuildInfo.VersionAndShaLine;

        // License evaluation and banner.
        EvaluateLicenseAndApplyBanner();

        // Window layout is restored before the rest of setup; the API token and stores are
        // assigned after it, so restoring cannot depend on them.
        ZaltaTro.App.WindowLayout.WindowLayoutController.RestoreMainWindowLayout(this);
        _apiToken = apiToken;
        _credentialStore = credentialStore;
        // Search runs 300 ms after the last keystroke rather than on every key.
        _globalSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _globalSearchDebounceTimer.Tick += GlobalSearchDebounceTimer_Tick;

        // Alert bell.
        _alertBellPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _alertBellPollTimer.Tick += AlertBellPollTimer_Tick;

        // Site context. Initialized here so it's available before any
        // tab loads; the per-site entries get appended once the sites list arrives.
        _siteContext = new SiteContext(credentialStore);
        _siteContext.SiteChanged += OnSiteContextChanged;
        // The switcher starts with an empty site list and is repopulated once
        // LoadSiteContextSitesAsync returns; selecting the stored id now keeps the current site
        // shown meanwhile.
        SiteSwitcherCombo.ItemsSource = BuildSiteSwitcherItems(Array.Empty<ZaltaTro.Core.Sites.Site>());
        SiteSwitcherCombo.SelectedValue = _siteContext.CurrentSiteId;
        // This client has no timeout of its own, so any limit on a request must come from a
        // cancellation token; the inbox stream client reuses it, and a finite timeout would cut a
        // long-lived stream.
        var httpClient = new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // The base URL is read through a delegate on each call, so a later change to
        // ServerEndpoint.BaseUrl takes effect without rebuilding the client.
        _api = new FenvoRixApiClient(httpClient, () => ServerEndpoint.BaseUrl);
        // The token must be set before GetAccountIdentityClaim below, which reads the identity
        // from this client.
        _api.SetBearerToken(apiToken);

        // Populate the "Signed in as {email}" row beneath the brand.
        // The row stays hidden if no identity is available.
        var signedInAs = _api.GetAccountIdentityClaim();
        if (!string.IsNullOrWhiteSpace(signedInAs))
        {
            SidebarAccountIdentityText.Text = string.Format(_locale.Get("profileTab.signedInAs"), signedInAs);
            SidebarAccountIdentityText.Visibility = Visibility.Visible;
            // The release-notes dismissals are keyed per account; without a signed-in identity
            // they stay under the shared "unknown-account" key.
            _releaseNotesAccountKey = signedInAs;
        }

        // Adopt-progress clients shared across tabs.
        _claimStatusClient = new ClaimStatusClient(_api);
        _deviceClaimClient = new DeviceClaimClient(_api);
        _scanLabelClient = new ScanLabelClient(_api);

        // Bring the offline sync store + connectivity monitor + background
        // engine online.
        _syncStore = new SqliteSyncStore();
        _connectivityMonitor = new ConnectivityMonitor(_api);
        // The engine gets the app's assembly version, or null when none is set, so the server can
        // tell companion builds apart.
        _syncEngine = new SyncEngine(_syncStore, _connectivityMonitor,
            new AdoptWizardClient(_api),
            _claimStatusClient,
            new CompanionSyncClient(_api, Assembly.GetExecutingAssembly().GetName().Version?.ToString()));
        _connectivityMonitor.OnlineStatusChanged += OnConnectivityChanged;

        // Drain the sync queue on a slow timer (45s).
        _syncDrainTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // The drain runs on the UI dispatcher; an exception thrown by TryDrainAsync surfaces
        // through this async void handler.
        _syncDrainTimer.Tick += async (_, _) => await _syncEngine.TryDrainAsync();
        _syncDrainTimer.Start();

        // Drain any sync errors logged since last session so the badge isn't blank
        // until the user clicks Retry once.
        RefreshSyncIssuesBadgeAsync();

        // Auto-discovery orchestrator. The CGI probes share one HttpClient.
        var discoveryHttpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        // The null arguments leave the mDNS, SSDP and EMS sources out; only the ARP sweep, the CGI
        // probes and ONVIF WS-Discovery feed discovery.
        _discoveryService = new DiscoveryService(
            new ArpSweeper(),
            new CompositeDeviceCgiProbe(
                new DeviceCgiProbe(discoveryHttpClient),
                new FunnameActionDeviceCgiProbe(discoveryHttpClient),
                new SirivisionSwitchCgiProbe(discoveryHttpClient),
                new HydraHeaderProbe(discoveryHttpClient),
                new RouterDiscoveryProbe(discoveryHttpClient)),
                    null,   // no mDNS client
                    null,   // no SSDP client
            new OnvifWsDiscoveryClient(),  // ONVIF WS-Discovery
            null);  // no EMS probe

        // Bulk-register client.
        _siteManagementClient = new ZaltaTro.Core.Sites.SiteManagementClient(_api);

        // Open the WebSocket now that the bearer token exists.
        _eventsClient = new EventsWebSocketClient(ServerEndpoint.WebSocketBaseUri);
        // Connect is fired without awaiting, so the constructor does not block on the network; the
        // Disconnected and Reconnected handlers are attached right after and can miss an event
        // raised before that.
        _ = _eventsClient.ConnectAsync(apiToken);
        _eventsClient.Disconnected += OnEventsClientDisconnectedBackground;
        _eventsClient.Reconnected += OnEventsClientReconnectedBackground;

        _dashboardClient = new DashboardClient(_api);
        // DeviceListClient observes _eventsClient.
        var deviceListClient = new DeviceListClient(_api, _eventsClient);
        _deviceListClient = deviceListClient;
        // The cache and the device-list client both observe the same WebSocket client, so live
        // events reach both without a second connection.
        _deviceCache = new DeviceCache(deviceListClient, _eventsClient);
        // OnDevicesSynced refreshes the cache in the background and logs a failed refresh. The
        // delegate is kept in a field so the Closed handler can unsubscribe the same instance.
        _onAdoptionsSynced = OnDevicesSynced;
        _syncEngine.AdoptionsSynced += _onAdoptionsSynced;
        _deviceSharesClient = new DeviceSharesClient(_api);
        _deviceTerminalClient = new DeviceTerminalClient(_api);
        _qrConfigImportClient = new ZaltaTro.Core.Config.QrConfigImportClient(_api);
        _liveViewClient = new LiveViewClient(_api);

        // Alarm Spotter: subscribed to the WS client + cache.
        _alarmSpotterController = new ZaltaTro.App.AlarmSpotter.AlarmSpotterController(
            _eventsClient,
            _deviceCache,
            OnLiveViewRequested,
            new ZaltaTro.App.AlarmSpotter.WindowsAlertSoundPlayer(),
            () => !GlobalAppSettings.Instance.Settings.AlarmSpotterActivateOnAlarm,
            () => GlobalAppSettings.Instance.Settings.AlarmSpotterChime,
            // Wall takeover hook: bring the camera wall to the front in the alarm's split preset.
            OnAlarmLayoutPresetRequested,
            () => GlobalAppSettings.Instance.Settings.AlarmSpotterWallLayoutRule,
            null);
        _alarmSpotterController.Start();

        // Fleet-wide search client.
        _searchClient = new SearchClient(_api);

        // Tab content is created lazily: each factory is keyed by the sidebar item name and runs
        // only when that tab is first shown.
        _tabContentFactories["DeviceListTabItem"] = () => BuildDeviceListTab();
        _tabContentFactories["ThinApTabItem"] = () => BuildThinApTab();
        _tabContentFactories["DiscoverTabItem"] = () => BuildDiscoverTab();
        _tabContentFactories["BulkDeviceRegistrationTabItem"] = () => BuildBulkDeviceRegistrationTab();

        // Topology client + tab content factory.
        _topologyClient = new TopologyClient(_api);
        _tabContentFactories["TopologyTabItem"] = () => BuildTopologyTab();
        _tabContentFactories["WifiClientsTabItem"] = () => BuildWifiClientsTab();

        // NMS client + tab content factory.
        _nmsClient = new NmsClient(_api);
        _tabContentFactories["NmsTabItem"] = () => BuildNmsTab();

        // M2M client + tab content factory.
        _m2mClient = new M2MClient(_api);
        _tabContentFactories["M2MTabItem"] = () => BuildM2MTab();

        // AccessControl client + tab content factory.
        _accessControlClient = new AccessControlClient(_api);
        _tabContentFactories["AccessControlTabItem"] = () => BuildAccessControlTab();

        // AI Tracking tab.
        _tabContentFactories["AiTrackingTabItem"] = () => BuildAiTrackingTab();

        // Self-Healing Network status dashboard client.
        _selfHealingClient = new SelfHealingClient(_api);
        _tabContentFactories["SelfHealingTabItem"] = () => BuildSelfHealingTab();

        // Speed Test + Data Meter client.
        _throughputClient = new ThroughputClient(_api);
        _tabContentFactories["DataMeterTabItem"] = () => BuildDataMeterTab();
        _tabContentFactories["NetworkToolsTabItem"] = () => BuildNetworkToolsTab();

        // SwitchConfigTab deps.
        _switchConfigClient = new SwitchConfigClient(_api);
        _vlanConfigClient = new VlanConfigClient(_api, _eventsClient);
        _switchListClient = new SwitchListClient(_api);
        _tabContentFactories["SwitchConfigTabItem"] = () => BuildSwitchConfigTab();
        _tabContentFactories["SwitchesTabItem"] = () => BuildSwitchesTab();
        _tabContentFactories["VlanManagementTabItem"] = () => BuildVlanManagementTab();

        // ApConfig tab.
        _apConfigClient = new ApConfigClient(_api);
        _apConfigMacClient = new ApConfigMacClient(_api);
        _subApConfigClient = new SubApConfigClient(_api);
        _wifiTemplateClient = new WifiTemplateClient(_api);
        _configTemplateClient = new ConfigTemplateClient(_api);
        _deviceGroupsClient = new DeviceGroupsClient(_api);
        _tabContentFactories["ApConfigTabItem"] = () => BuildApConfigTab();

        // Firmware Updates tab.
        _firmwareClient = new FirmwareClient(_api);
        _tabContentFactories["FirmwareTabItem"] = () => BuildFirmwareTab();

        // Configuration Management tab.
        _configMgmtClient = new ConfigMgmtClient(_api);
        _tabContentFactories["ConfigMgmtTabItem"] = () => BuildConfigMgmtTab();

        // Baseline Config tab.
        _baselineClient = new BaselineClient(_api);
        _tabContentFactories["BaselineTabItem"] = () => BuildBaselineTab();
        _tabContentFactories["BaselineReportsTabItem"] = () => BuildBaselineReportsTab();

        // Fiber Health + OLT devices + PON segments tabs.
        _fiberHealthClient = new ZaltaTro.Core.Fiber.FiberHealthClient(_api);
        _tabContentFactories["FiberHealthTabItem"] = () => BuildFiberHealthTab();
        _tabContentFactories["OltTabItem"] = () => BuildOltTab();
        _ponClient = new ZaltaTro.Core.Fiber.PonClient(_api);
        _ponSpeedTestClient = new ZaltaTro.Core.Fiber.PonSpeedTestClient(_api);
        _tabContentFactories["PonTabItem"] = () => BuildPonTab();
        _tabContentFactories["OnuProfilesTabItem"] = () => BuildOnuProfilesTab();

        _tabContentFactories["SpeedTestTabItem"] = () => BuildSpeedTestTab();
        _onuAssignmentClient = new ZaltaTro.Core.Fiber.OnuAssignmentClient(_api);
        _tabContentFactories["OnuAssignmentsTabItem"] = () => BuildOnuAssignmentsTab();

        _cameraClient = new CameraClient(_api);

        // Camera Health tab.
        _cameraHealthClient = new CameraHealthClient(_api);
        _tabContentFactories["CameraHealthTabItem"] = () => BuildCameraHealthTab();

        _stickyNotesClient = new StickyNotesClient(_api);
        _nvrClient = new NvrClient(_api);

        ReprovisionSyncAgentAsync();

        var recordingDataDir = UserDataPaths.Combine("Recordings");
        var ffmpegDownloadDir = UserDataPaths.Combine("ffmpeg");
        // The bundled-binary directory next to the .exe is searched as well.
        var bundledFfmpeg = System.IO.Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", "ffmpeg");
        // ffmpeg is looked up in the download directory and the bundled runtimes folder, and
        // downloaded into the download directory when neither has it.
        var ffmpegLocator = new FfmpegLocator(
            downloadDirectory: ffmpegDownloadDir,
            runDownload: ZaltaTro.Core.Recording.FfmpegDownloader.DownloadAsync,
            extraDirectories: new[] { bundledFfmpeg });
        _recordingFfmpegLocator = ffmpegLocator;

        // Ops MQTT publishing — one long-lived MQTTnet client for recording notices.
        var recordingMqttClient = new MQTTnet.MqttClientFactory().CreateMqttClient();
        var recordingMqttPublisher = new ZaltaTro.Core.Mqtt.RecordingMqttPublisher(recordingMqttClient);
        // Connecting runs on the thread pool so startup is not held up by the broker; the
        // publisher is used by recording and detection even before it connects.
        _ = System.Threading.Tasks.Task.Run(() => recordingMqttPublisher.ConnectAsync());

        // Camera detection pipeline: local SQLite event store
        // plus an object detector reused by the DetectionPipelineScheduler.
        var companionDbPath = UserDataPaths.Combine("companion.db");
        // Detection events and bookmarks share companion.db, each store creating its own schema
        // through EnsureInstalledAsync in the background.
        var detectionEventStore = new DetectionEventStore("Data Source=" + companionDbPath);

        // 1_000_000_000L is passed as a byte count style limit to the coordinator; the 2-minute
        // span and the retention getters are read by the coordinator, the getters on each use so
        // settings changes apply without restart. No NAS backup root is configured, so NAS backup
        // stays off; cameras are keyed by their MAC, so no MAC lookup is needed.
        _recordingCoordinator = new CameraRecordingCoordinator(
            recordingDataDir,
            ffmpegLocator,
            () => new ProcessRunner(),
            new RecordingStorageManager(null),
            new NasBackupWriter(),
            1_000_000_000L,
            null,
            TimeSpan.FromMinutes(2),
            null,
            recordingMqttPublisher,
            null,
            null,
            () => new UserPreferenceStore().LoadDeleteLocalAfterNasBackup(),
            () => GlobalAppSettings.Instance.Settings.EventRetention,
            cameraId => detectionEventStore.ListEventTimesAsync(cameraId),
            _syncStore);
        _recordingClient = new RecordingClient(_api);

        var instantReplayDir = UserDataPaths.Combine("InstantReplay");
        _instantReplayCoordinator = new InstantReplayCoordinator(
            instantReplayDir,
            ffmpegLocator,
            () => new ProcessRunner(),
            8);

        var userModelPath = System.IO.Path.Combine(UserDataPaths.Combine("models"), "yolox.onnx");
        var bundledModelPath = System.IO.Path.Combine(AppContext.BaseDirectory, "models", "yolox.onnx");
        // The user's models folder is tried before the bundled copy; when neither resolves,
        // NullObjectDetector keeps the pipeline running without producing detections.
        var modelPath = ZaltaTro.App.Detection.DetectionModelResolver.Resolve(
            userModelPath,
            bundledModelPath,
            ZaltaTro.App.Diagnostics.AppFileLog.Append);
        IObjectDetector detector = modelPath == null
            ? new NullObjectDetector()
            : new YoloXObjectDetector(modelPath);
        _ = System.Threading.Tasks.Task.Run(() => detectionEventStore.EnsureInstalledAsync());

        // Bookmark store — shares the companion database.
        var bookmarkStore = new ZaltaTro.Core.Recording.Bookmarks.BookmarkStore("Data Source=" + companionDbPath);
        // Singleton accessor for the BookmarkCameraOverlay UI surface.
        BookmarkServices.Store = bookmarkStore;
        _ = System.Threading.Tasks.Task.Run(() => bookmarkStore.EnsureInstalledAsync());

        var detectionPipeline = new DetectionPipeline(
            new SegmentWatcher(),
            new FrameExtractor(ffmpegLocator),
            detector,
            detectionEventStore,
            recordingMqttPublisher,
            _syncStore);
        var detectionScheduler = new DetectionPipelineScheduler(
            _recordingCoordinator,
            detectionPipeline);
        // First scheduler tick: 2 minutes after launch; each tick re-arms the timer when it ends.
        _detectionPipelineTimer = new System.Threading.Timer(
            _ => Dispatcher.Invoke(() => _ = RunDetectionPipelineTickAsync(detectionScheduler)),
            state: null,
            dueTime: TimeSpan.FromMinutes(2),
            period: System.Threading.Timeout.InfiniteTimeSpan);

        // AI Events client.
        _aiEventsClient = new AiEventsClient(_api);

        // Unified event bus, shared via UnifiedEventServices.Service.
        var alarmClient = new AlarmClient(_api);
        // Local analytics contribute at most 200 detection events to each unified query.
        UnifiedEventServices.Service = new UnifiedEventQueryService(
            _aiEventsClient,
            alarmClient,
            localDetectionsProvider: () => detectionEventStore.QueryAsync(new DetectionEventQuery { Limit = 200 }));

        _tabContentFactories["CameraWallTabItem"] = () => BuildCameraWallTab();
        _tabContentFactories["NvrTabItem"] = () => BuildNvrTab();
        _kvmClient = new KvmClient(_api);
        _tabContentFactories["KvmTabItem"] = () => BuildKvmTab();
        _envSensorClient = new EnvSensorClient(_api);
        _tabContentFactories["EnvSensorsTabItem"] = () => BuildEnvSensorsTab();
        _routerClient = new RouterClient(_api);
        _tabContentFactories["RoutersTabItem"] = () => BuildRoutersTab();
        _wlcClient = new WlcClient(_api);
        _tabContentFactories["WlcTabItem"] = () => BuildWlcTab();
        _nasClient = new NasClient(_api);
        _tabContentFactories["NasTabItem"] = () => BuildNasTab();
        _tenantAdminClient = new TenantAdminClient(_api);
        _tierClient = new TierClient(_api);
        _rbacClient = new RbacClient(_api);
        _profileClient = new ProfileClient(_api);
        _whatsAppLinkClient = new WhatsAppLinkClient(_api);
        _resellerClient = new ResellerClient(_api);
        _distributorClient = new DistributorClient(_api);
        _tabContentFactories["AdminTabItem"] = () => BuildAdminTab();

        // MQTT diagnostics tab.
        _mqttDiagnosticsClient = new ZaltaTro.Core.Admin.MqttDiagnosticsClient(_api);
        _tabContentFactories["MqttDiagnosticsTabItem"] = () => BuildMqttDiagnosticsTab();

        // Vendor-Admin Branding tab.
        _vendorAdminClient = new VendorAdminClient(_api);
        _tabContentFactories["VendorAdminTabItem"] = () => BuildVendorAdminTab();

        // Google OAuth one-click sign-in. The client id is a placeholder
        // so missing configuration is visible on the first sign-in attempt.
        _googleOAuthClient = new GoogleOAuthClient(new System.Net.Http.HttpClient(),
            clientId: "REPLACE_WITH_REAL_CLIENT_ID");
        _tabContentFactories["ProfileTabItem"] = () => BuildProfileTab();

        // Audit Log tab.
        _auditLogClient = new AuditLogClient(_api);
        _tabContentFactories["AuditLogTabItem"] = () => BuildAuditLogTab();

        // MAC Lookup tab.
        _assetInventoryClient = new AssetInventoryClient(_api);
        _tabContentFactories["AssetInventoryTabItem"] = () => BuildAssetInventoryTab();
        _macLookupClient = new MacLookupClient(_api);
        _tabContentFactories["MacLookupTabItem"] = () => BuildMacLookupTab();
        _tabContentFactories["DeviceMapTabItem"] = () => BuildDeviceMapTab();

        // Notifications tab.
        _notificationsClient = new NotificationsClient(_api);
        _tabContentFactories["NotificationsTabItem"] = () => BuildNotificationsTab();

        // Connectivity Check tab.
        _connectivityClient = new ConnectivityClient(_api);
        _tabContentFactories["ConnectivityTabItem"] = () => BuildConnectivityTab();

        // PDU tab — uses the generic InfraDeviceClient.
        _pduClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "pdu");
        _tabContentFactories["PduTabItem"] = () => BuildPduTab();

        // UPS tab.
        _upsClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "ups");
        _tabContentFactories["UpsTabItem"] = () => BuildUpsTab();

        // BMC tab.
        _bmcClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "bmc");
        _tabContentFactories["BmcTabItem"] = () => BuildBmcTab();

        // Load Balancer tab.
        _lbClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "lb");
        _tabContentFactories["LoadBalancerTabItem"] = () => BuildLoadBalancerTab();

        // SD-WAN tab.
        _sdwanClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "sdwan");
        _tabContentFactories["SdwanTabItem"] = () => BuildSdwanTab();

        // Power Management tab.
        _powerManagementClient = new ZaltaTro.Core.Infra.PowerManagementClient(_api);
        _tabContentFactories["PowerManagementTabItem"] = () => BuildPowerManagementTab();

        // VOIP tab.
        _voipClient = new ZaltaTro.Core.Infra.InfraDeviceClient(_api, "voip");
        _tabContentFactories["VoipTabItem"] = () => BuildVoipTab();

        // Autopilot dashboard.
        _autopilotClient = new AutopilotClient(_api);
        _tabContentFactories["AutopilotTabItem"] = () => BuildAutopilotTab();

        // Rules + Maintenance windows.
        _rulesClient = new ZaltaTro.Core.Automation.RulesClient(_api);
        _tabContentFactories["RulesTabItem"] = () => BuildRulesTab();

        _maintenanceClient = new ZaltaTro.Core.Automation.MaintenanceClient(_api);
        _tabContentFactories["MaintenanceTabItem"] = () => BuildMaintenanceTab();

        // Work Orders.
        _workOrdersClient = new ZaltaTro.Core.Dispatch.WorkOrdersClient(_api);
        _tabContentFactories["WorkOrdersTabItem"] = () => BuildWorkOrdersTab();
        _tabContentFactories["AiEventsTabItem"] = () => BuildAiEventsTab();

        // AI Suggestions tab.
        _aiSuggestionsClient = new ZaltaTro.Core.Ai.AiSuggestionsClient(_api);
        _tabContentFactories["AiSuggestionsTabItem"] = () => BuildAiSuggestionsTab();

        // Alert inbox.
        _alertInboxClient = new AlertInboxClient(_api);
        _tabContentFactories["AlertInboxTabItem"] = () => BuildAlertInboxTab();

        // Sync Issues tab.
        _tabContentFactories["SyncIssuesTabItem"] = () => BuildSyncIssuesTab();

        // Inbox tab.
        _inboxClient = new ZaltaTro.Core.Inbox.InboxClient(_api);
        // Shares the main HttpClient, whose infinite timeout lets the stream stay open
        // indefinitely.
        _inboxStreamClient = new ZaltaTro.Core.Inbox.InboxStreamClient(httpClient, _api);
        _inboxStreamClient.Start();
        _tabContentFactories["InboxTabItem"] = () => BuildInboxTab();
        _tabContentFactories["SearchTabItem"] = () => BuildSearchTab();

        // Alert bell badge: poll immediately + every 60 s.
        _ = PollAlertBellAsync();
        _alertBellPollTimer.Start();

        // In-app Announcements — load active items and surface in the banner.
        _announcementsClient = new AnnouncementsClient(_api);
        _ = LoadAnnouncementsAsync();

        _ = LoadCurrentUserEmailAsync();

        // Remediation Runbooks.
        _remediationRunbooksClient = new ZaltaTro.Core.Automation.RemediationRunbooksClient(_api);
        _tabContentFactories["RemediationRunbooksTabItem"] = () => BuildRemediationRunbooksTab();

        // Bulk Operations.
        _bulkOpsClient = new ZaltaTro.Core.Automation.BulkOpsClient(_api);
        _tabContentFactories["BulkOpsTabItem"] = () => BuildBulkOpsTab();

        // Bulk Config Push.
        _bulkConfigPushClient = new ZaltaTro.Core.Automation.BulkConfigPushClient(_api);
        _tabContentFactories["BulkConfigPushTabItem"] = () => BuildBulkConfigPushTab();

        // AI Assistant.
        _aiAssistantClient = new ZaltaTro.Core.Automation.AiAssistantClient(_api);
        _tabContentFactories["AiAssistantTabItem"] = () => BuildAiAssistantTab();

        // Billing & Plans tab.
        _billingClient = new ZaltaTro.Core.Billing.BillingClient(_api);
        _tabContentFactories["BillingTabItem"] = () => BuildBillingTab();

        // Reports tab.
        _reportsClient = new ZaltaTro.Core.Billing.ReportsClient(_api);
        _tabContentFactories["ReportsTabItem"] = () => BuildReportsTab();

        // SLA Reports tab.
        _slaClient = new ZaltaTro.Core.Billing.SlaClient(_api);
        _tabContentFactories["SlaTabItem"] = () => BuildSlaTab();

        // Reseller Portal.
        _resellerPortalClient = new ZaltaTro.Core.Portal.ResellerPortalClient(_api);
        _tabContentFactories["ResellerPortalTabItem"] = () => BuildResellerPortalTab();

        // Channel Partners tab — built on its own API client with an
        // InfiniteTimeSpan timeout.
        var sadminHttp = new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        var sadminSession = new ZaltaTro.Core.FenvoRixApiClient(sadminHttp, () => ServerEndpoint.BaseUrl);
        _sadminSessionClient = new ZaltaTro.Core.Channel.SadminSessionClient(_api, sadminSession);
        _channelPartnerClient = new ZaltaTro.Core.Channel.ChannelPartnerClient(sadminSession);
        _tabContentFactories["ChannelPartnersTabItem"] = () => BuildChannelPartnersTab();

        // Site management + gateway.
        _sitesClient = new ZaltaTro.Core.Sites.SitesClient(_api);
        _siteCache = new ZaltaTro.Core.Sites.SiteCache(_sitesClient);
        _siteTemplateClient = new ZaltaTro.Core.Sites.SiteTemplateClient(_api);
        _ = LoadSiteContextSitesAsync();
        _tabContentFactories["SiteManagementTabItem"] = () => BuildSiteManagementTab();
        _gatewayClient = new ZaltaTro.Core.Gateway.GatewayClient(_api);
        _siteVpnClient = new ZaltaTro.Core.Gateway.VpnClient(_api);
        _vpnTunnelClient = new ZaltaTro.Core.Vpn.VpnTunnelClient(_api);
        _tabContentFactories["GatewayTabItem"] = () => BuildGatewayTab();
        _tabContentFactories["SiteTemplatesTabItem"] = () => BuildSiteTemplatesTab();

        // AI Configuration Assistant tab.
        _aiConfigAssistantClient = new ZaltaTro.Core.Ai.AiConfigAssistantClient(_api);
        _tabContentFactories["AiConfigAssistantTabItem"] = () => BuildAiConfigAssistantTab();

        // Unified device dashboard.
        _unifiedDeviceClient = new ZaltaTro.Core.Fleet.UnifiedDeviceClient(_api);
        _tabContentFactories["UnifiedDeviceTabItem"] = () => BuildUnifiedDeviceTab();

        // Companion Dashboard.
        _tabContentFactories["DashboardTabItem"] = () => BuildDashboardTab();

        // WhatsApp Bridge tab.
        _whatsAppClient = new ZaltaTro.Core.Messaging.WhatsAppClient(_api);
        _tabContentFactories["WhatsAppTabItem"] = () => BuildWhatsAppTab();

        // Portal self-service.
        _portalConfigClient = new ZaltaTro.Core.Portal.PortalConfigClient(_api);
        _portalTemplateClient = new ZaltaTro.Core.Portal.PortalTemplateClient(_api);
        _portalVoucherClient = new ZaltaTro.Core.Portal.PortalVoucherClient(_api);
        _portalAnalyticsClient = new ZaltaTro.Core.Portal.PortalAnalyticsClient(_api);
        _tabContentFactories["PortalManagementTabItem"] = () => BuildPortalManagementTab();

        // Endpoint Pricing.
        _tabContentFactories["PricingTabItem"] = () => BuildPricingTab();

        // API Docs tab.
        _tabContentFactories["ApiDocsTabItem"] = () => BuildApiDocsTab();

        // Help Centre.
        _helpCentreClient = new ZaltaTro.Core.Content.HelpCentreClient(_api);
        _tabContentFactories["HelpCentreTabItem"] = () => BuildHelpCentreTab();

        // Product Catalog bridge tab.
        _tabContentFactories["ProductCatalogTabItem"] = () => BuildProductCatalogTab();

        // Video Center bridge tab.
        _tabContentFactories["VideoCenterTabItem"] = () => BuildVideoCenterTab();
        _tabContentFactories["VideoTutorialsTabItem"] = () => BuildVideoTutorialsTab();

        // Device Support bridge tab.
        _deviceSupportClient = new ZaltaTro.Core.Admin.DeviceSupportClient(_api);
        _tabContentFactories["DeviceSupportTabItem"] = () => BuildDeviceSupportTab();

        // Device Model catalog.
        _deviceModelsClient = new ZaltaTro.Core.Admin.DeviceModelsClient(_api);
        _tabContentFactories["DeviceModelCatalogTabItem"] = () => BuildDeviceModelCatalogTab();

        // Approved Connectivity Devices.
        _certifiedDevicesClient = new ZaltaTro.Core.Admin.CertifiedDevicesClient(_api);
        _tabContentFactories["CertifiedDevicesTabItem"] = () => BuildCertifiedDevicesTab();

        // Per-tier tab visibility.
        var tierClient = new ZaltaTro.Core.Auth.TierCapabilityClient(_api);
        // Pricing and demo visibility apply synchronously before the async gating tasks, so the
        // sidebar is trimmed on first paint; tier, group and vendor results arrive later and can
        // hide more items.
        ApplyPricingVisibility();
        ApplyDemoSidebarSimplification();
        var tierTask = ApplyTierGatingAsync(tierClient);
        var vendorSidebarTask = ApplySidebarGroupVisibilityAsync();
        var vendorTask = ApplyVendorAdminVisibilityAsync();
        // Once the gates are applied, the continuation sets up the groups' collapse state on the
        // dispatcher; failures of the three gating tasks are not observed here.
        _ = System.Threading.Tasks.Task.WhenAll(tierTask, vendorSidebarTask, vendorTask).ContinueWith(
            OnLocalizedUiInitialized, System.Threading.Tasks.TaskScheduler.Default);

        // Locale picker. On LocaleChanged the sidebar labels are rebuilt.
        var localePicker = new LocalePicker(locale, new ZaltaTro.App.Theming.ThemeCatalog(locale));
        // The same LocaleCatalog instance is passed so the rebuild reads the newly selected
        // language.
        localePicker.LocaleChanged += () => RebuildSidebarLabels(locale);
        localePicker.ThemeChanged += ResetSidebarItemThemeBrushes;
        LocalePickerHost.Content = localePicker;
        Closed += (_, _) =>
        {
            if (SiteSwitcherCombo != null) SiteSwitcherCombo.SelectionChanged -= SiteSwitcherCombo_SelectionChanged;
            if (AlertBellList != null) AlertBellList.SelectionChanged -= AlertBellList_SelectionChanged;
            if (_siteContext != null) _siteContext.SiteChanged -= OnSiteContextChanged;
            // Unsubscribing needs the exact delegate stored in _onAdoptionsSynced; a fresh lambda
            // would not match and the engine would keep this window alive.
            if (_syncEngine != null && _onAdoptionsSynced != null) _syncEngine.AdoptionsSynced -= _onAdoptionsSynced;
        };
        // Settings are saved on Closing, before Closed, while the window is still live.
        Closing += (_, _) => GlobalAppSettings.Instance.Save();
        Closing += SaveCameraWallArrangementOnClosing;

        // Selecting the dashboard is done last, after every factory is registered, so the
        // selection change can build the dashboard tab.
        NavList.SelectedItem = DashboardTabItem;
    }
}

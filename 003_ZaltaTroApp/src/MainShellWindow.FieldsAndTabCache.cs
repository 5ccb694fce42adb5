/*
 * Holds the window's shared state and caches its tab pages. Most fields are nullable service
 * clients, timers and flags that other parts of the class read, while the readonly ones must be
 * assigned during construction. Tab pages are built on first request from a factory table and kept
 * in a content cache. SetTabContent replaces a cached page and disposes the old one when it is
 * disposable. A license decision field drives both a banner and a per-tab block check, and
 * clearing it makes every tab render normally.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZaltaTro.App.AlarmSpotter;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core;
using ZaltaTro.Core.Access;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Channel;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Gateway;
using ZaltaTro.Core.Infra;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Portal;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Vpn;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
    /// <summary>
    /// Readonly fields like this can only be assigned in a constructor or initializer, so they stay
    /// fixed for the window's lifetime. The nullable clients below can be replaced or left null at
    /// any time, so each use has to handle null.
    /// </summary>
    private readonly string _apiToken;
    private readonly ICredentialStore _credentialStore;
    private readonly LocaleCatalog _locale;
    private IBaselineClient? _baselineClient;
    private FenvoRixApiClient? _api;
    private IDashboardClient? _dashboardClient;
    private IDeviceListClient? _deviceListClient;
    private IDeviceSharesClient? _deviceSharesClient;
    private IDeviceTerminalClient? _deviceTerminalClient;
    private IQrConfigImportClient? _qrConfigImportClient;
    private ILiveViewClient? _liveViewClient;
    private AlarmSpotterController? _alarmSpotterController;
    private ITopologyClient? _topologyClient;
    private INmsClient? _nmsClient;
    private IM2MClient? _m2mClient;
    private IAccessControlClient? _accessControlClient;
    private global::ZaltaTro.Core.Realtime.IEventsWebSocketClient? _eventsClient;
    private bool _releaseNotesExpanded;
    private global::ZaltaTro.Core.Realtime.IDeviceCache? _deviceCache;
    private global::ZaltaTro.Core.Sites.ISiteCache? _siteCache;
    private Action<int>? _onAdoptionsSynced;
    private global::ZaltaTro.Core.SelfHealing.ISelfHealingClient? _selfHealingClient;
    private global::ZaltaTro.Core.Throughput.IThroughputClient? _throughputClient;
    private global::ZaltaTro.Core.Config.ISwitchConfigClient? _switchConfigClient;
    private global::ZaltaTro.Core.Config.IVlanConfigClient? _vlanConfigClient;
    private global::ZaltaTro.Core.Config.ISwitchListClient? _switchListClient;
    private global::ZaltaTro.Core.Config.IApConfigClient? _apConfigClient;
    private global::ZaltaTro.Core.Config.IApConfigMacClient? _apConfigMacClient;
    private global::ZaltaTro.Core.Config.ISubApConfigClient? _subApConfigClient;
    private global::ZaltaTro.Core.Config.IWifiTemplateClient? _wifiTemplateClient;
    private global::ZaltaTro.Core.Config.IConfigTemplateClient? _configTemplateClient;
    private global::ZaltaTro.Core.Config.IDeviceGroupsClient? _deviceGroupsClient;
    private global::ZaltaTro.Core.Config.IFirmwareClient? _firmwareClient;
    private global::ZaltaTro.Core.Config.IConfigMgmtClient? _configMgmtClient;
    private global::ZaltaTro.Core.Fiber.IFiberHealthClient? _fiberHealthClient;
    private global::ZaltaTro.Core.Fiber.IPonClient? _ponClient;
    private global::ZaltaTro.Core.Fiber.IPonSpeedTestClient? _ponSpeedTestClient;
    private global::ZaltaTro.Core.Fiber.IOnuAssignmentClient? _onuAssignmentClient;
    private global::ZaltaTro.Core.Surveillance.ICameraClient? _cameraClient;
    private global::ZaltaTro.Core.CameraHealth.ICameraHealthClient? _cameraHealthClient;
    private global::ZaltaTro.Core.Surveillance.IStickyNotesClient? _stickyNotesClient;
    private global::ZaltaTro.Core.Surveillance.INvrClient? _nvrClient;
    private global::ZaltaTro.Core.Recording.IFfmpegLocator? _recordingFfmpegLocator;
    private global::ZaltaTro.Core.Recording.CameraRecordingCoordinator? _recordingCoordinator;
    private global::ZaltaTro.Core.Recording.InstantReplayCoordinator? _instantReplayCoordinator;
    private global::ZaltaTro.Core.Recording.IRecordingClient? _recordingClient;
    private readonly global::ZaltaTro.Core.Sync.ISyncStore _syncStore;
    private readonly global::ZaltaTro.Core.Sync.IConnectivityMonitor _connectivityMonitor;
    private readonly global::ZaltaTro.Core.Sync.SyncEngine _syncEngine;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so its handler can touch controls directly
    /// without marshalling. The same holds for the two readonly DispatcherTimer fields further
    /// down.
    /// </summary>
    private readonly DispatcherTimer _syncDrainTimer;
    /// <summary>
    /// Unlike the DispatcherTimer fields, a System.Threading.Timer calls back on a thread-pool
    /// thread, so any UI work from its callback has to go through the Dispatcher. It is nullable
    /// and not readonly, so it can be created and disposed after construction.
    /// </summary>
    private System.Threading.Timer? _detectionPipelineTimer;
    private IKvmClient? _kvmClient;
    private IEnvSensorClient? _envSensorClient;
    private IRouterClient? _routerClient;
    private IWlcClient? _wlcClient;
    private INasClient? _nasClient;
    /// <summary>
    /// These six fields share the IInfraDeviceClient interface, so the field an instance is stored
    /// in is the only thing that decides which instance a call reaches.
    /// </summary>
    private IInfraDeviceClient? _pduClient;
    private IInfraDeviceClient? _upsClient;
    private IInfraDeviceClient? _bmcClient;
    private IInfraDeviceClient? _lbClient;
    private IInfraDeviceClient? _sdwanClient;
    private IInfraDeviceClient? _voipClient;
    private IPowerManagementClient? _powerManagementClient;
    private ITenantAdminClient? _tenantAdminClient;
    private global::ZaltaTro.Core.Admin.ITierClient? _tierClient;
    private IRbacClient? _rbacClient;
    private IProfileClient? _profileClient;
    private IWhatsAppLinkClient? _whatsAppLinkClient;
    private global::ZaltaTro.Core.Admin.IResellerClient? _resellerClient;
    private IResellerPortalClient? _resellerPortalClient;
    private ISadminSessionClient? _sadminSessionClient;
    private IChannelPartnerClient? _channelPartnerClient;
    private global::ZaltaTro.Core.Admin.IDistributorClient? _distributorClient;
    private IGoogleOAuthClient? _googleOAuthClient;
    private IAuditLogClient? _auditLogClient;
    private IAssetInventoryClient? _assetInventoryClient;
    private IMacLookupClient? _macLookupClient;
    private INotificationsClient? _notificationsClient;
    private global::ZaltaTro.Core.Admin.IConnectivityClient? _connectivityClient;
    private IDeviceSupportClient? _deviceSupportClient;
    private IDeviceModelsClient? _deviceModelsClient;
    private ICertifiedDevicesClient? _certifiedDevicesClient;
    private global::ZaltaTro.Core.Vendor.IVendorAdminClient? _vendorAdminClient;
    private global::ZaltaTro.Core.Admin.IMqttDiagnosticsClient? _mqttDiagnosticsClient;
    private global::ZaltaTro.Core.Automation.IAutopilotClient? _autopilotClient;
    private global::ZaltaTro.Core.Automation.IRulesClient? _rulesClient;
    private global::ZaltaTro.Core.Automation.IMaintenanceClient? _maintenanceClient;
    private global::ZaltaTro.Core.Dispatch.IWorkOrdersClient? _workOrdersClient;
    private global::ZaltaTro.Core.Automation.IAiEventsClient? _aiEventsClient;
    private global::ZaltaTro.Core.Ai.IAiSuggestionsClient? _aiSuggestionsClient;
    private global::ZaltaTro.Core.Automation.IRemediationRunbooksClient? _remediationRunbooksClient;
    private global::ZaltaTro.Core.Automation.IBulkOpsClient? _bulkOpsClient;
    private global::ZaltaTro.Core.Automation.IBulkConfigPushClient? _bulkConfigPushClient;
    private global::ZaltaTro.Core.Automation.IAiAssistantClient? _aiAssistantClient;
    private global::ZaltaTro.Core.Billing.IBillingClient? _billingClient;
    private global::ZaltaTro.Core.Billing.IReportsClient? _reportsClient;
    private global::ZaltaTro.Core.Billing.ISlaClient? _slaClient;
    private global::ZaltaTro.Core.Messaging.IWhatsAppClient? _whatsAppClient;
    private IPortalConfigClient? _portalConfigClient;
    private IPortalTemplateClient? _portalTemplateClient;
    private IPortalVoucherClient? _portalVoucherClient;
    private IPortalAnalyticsClient? _portalAnalyticsClient;
    private ISitesClient? _sitesClient;
    private ISiteManagementClient? _siteManagementClient;
    private IClaimStatusClient? _claimStatusClient;
    private IDeviceClaimClient? _deviceClaimClient;
    private ScanLabelClient? _scanLabelClient;
    private DiscoveryService? _discoveryService;
    private readonly SiteContext _siteContext;
    private IGatewayClient? _gatewayClient;
    private IVpnClient? _siteVpnClient;
    private global::ZaltaTro.Core.Vpn.IVpnTunnelClient? _vpnTunnelClient;
    private global::ZaltaTro.Core.Sites.ISiteTemplateClient? _siteTemplateClient;
    private global::ZaltaTro.Core.Ai.IAiConfigAssistantClient? _aiConfigAssistantClient;
    private global::ZaltaTro.Core.Alerts.IAlertInboxClient? _alertInboxClient;
    private global::ZaltaTro.Core.Admin.IAnnouncementsClient? _announcementsClient;
    private global::ZaltaTro.Core.Inbox.IInboxClient? _inboxClient;
    private global::ZaltaTro.Core.Inbox.IInboxStreamClient? _inboxStreamClient;
    private global::ZaltaTro.Core.Fleet.IUnifiedDeviceClient? _unifiedDeviceClient;
    private global::ZaltaTro.Core.Fleet.ISearchClient? _searchClient;
    private global::ZaltaTro.Core.Content.IHelpCentreClient? _helpCentreClient;
    private readonly DispatcherTimer _globalSearchDebounceTimer;
    private CancellationTokenSource? _globalSearchCancellation;
    private readonly DispatcherTimer _alertBellPollTimer;
    /// <summary>
    /// A plain bool with no locking, so it prevents overlap only as long as every read and write
    /// happens on the same thread.
    /// </summary>
    private bool _isAlertPollInFlight;
    private DispatcherTimer? _offlineBannerHideTimer;
    private bool _updatingGroupSubNav;
    private global::ZaltaTro.Core.Licensing.LicenseGateDecision? _licenseDecision;
    private bool _announcementsExpanded;

    private const int LoadSiteContextSitesMaxAttempts = 3;
    private bool _updateCheckInFlight;

    /// <summary>
    /// Returns the page for a tab key in one of three ways. It returns the cached page if one
    /// exists, or builds one with the key's factory and caches it, or returns null when no factory
    /// is registered for that key. A failed build is logged and answered with a placeholder that is
    /// never cached, so the next request for the same key runs the factory again.
    /// </summary>
    private System.Windows.FrameworkElement? GetOrBuildTab(string key)
    {
        // A cache hit skips the factory entirely, so repeated navigation returns the same page
        // instance with whatever state it holds.
        if (_tabContent.TryGetValue(key, out var existing)) return existing;

        // Build lazily on first navigation. Wrap in try/catch so one tab's
        // build failure doesn't cascade and collapse the whole window.
        if (_tabContentFactories.TryGetValue(key, out var factory))
        {
            try
            {
                var built = factory();
                // The page is cached only after the factory returns, so a throwing factory leaves
                // no entry and the key can be retried. It is stored directly rather than through
                // SetTabContent because the cache miss above means there is no old page to
                // dispose.
                _tabContent[key] = built;
                return built;
            }
            catch (System.Exception ex)
            {
                // The key goes into the log category, so a failure for key "sites" is logged under
                // "Nav:sites" and can be traced to its tab.
                AppLog.Exception($"Nav:{key}", ex);
                // A fresh placeholder is built on each failed attempt and kept out of the cache,
                // which is why the message can suggest clicking again.
                return BuildTabLoadFailedPlaceholder(key);
            }
        }

        // Null tells the caller the key has no factory at all, which differs from a failed build,
        // where a placeholder is returned.
        return null;
    }

    /// <summary>
    /// Builds a centred, wrapped message naming the failed key. TextPrimaryBrush must be resolvable
    /// from this window, because FindResource throws when a resource key cannot be found.
    /// </summary>
    private System.Windows.FrameworkElement BuildTabLoadFailedPlaceholder(string key)
    {
        var border = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(32) };
        border.Child = new System.Windows.Controls.TextBlock
        {
            Text = $"This page ({key}) failed to load. Try clicking it again, or restart the app if it keeps happening.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 14,
            MaxWidth = 640,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
        };
        return border;
    }

    /// <summary>
    /// Stash the constructed <paramref name="content"/> under <paramref name="key"/>,
    /// disposing a previously stored instance that is being replaced.
    /// </summary>
    private void SetTabContent(string key, System.Windows.FrameworkElement content)
    {
        // The ReferenceEquals check stops a page from being disposed when the same instance is
        // stored again under its key, which would tear down the page being kept. An old page that
        // is not disposable is simply dropped from the cache.
        if (_tabContent.TryGetValue(key, out var existing) && !ReferenceEquals(existing, content))
        {
            if (existing is System.IDisposable d)
                d.Dispose();
        }
        _tabContent[key] = content;
    }

    /// <summary>
    /// License gate hook. The gate is currently disabled: clears the cached
    /// decision and hides the license banner.
    /// </summary>
    private void EvaluateLicenseAndApplyBanner()
    {
        // With the decision null, IsManagedFeatureBlocked returns false for every key and
        // BuildLicenseBlockedPlaceholder falls back to its built-in text.
        _licenseDecision = null;
        // Collapsed rather than Hidden, so the banner takes up no layout space.
        LicenseBannerBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Per-tab gate. Returns true when the tab should render a blocked
    /// placeholder instead of live data. The whitelist of gated tabs lives
    /// in LicenseGateDecision.ManagedFeatureTabKeys.
    /// </summary>
    private bool IsManagedFeatureBlocked(string tabKey)
    {
        // The field is copied to a local so that the null check and the property reads all use the
        // same object, even if the field is replaced in between.
        var d = _licenseDecision;
        // All three conditions must hold: a decision exists, it disables managed features, and the
        // key is in the gated set. For example, a null decision, or a key outside the set, returns
        // false.
        return d != null
            && !d.ManagedFeaturesEnabled
            && ManagedFeatureTabKeys.Contains(tabKey);
    }

    /// <summary>
    /// Builds a placeholder for a tab the user can't use under their current
    /// license. The body text comes from LicenseGateDecision.BannerMessage.
    /// </summary>
    private System.Windows.FrameworkElement BuildLicenseBlockedPlaceholder()
    {
        // Falls back to the built-in text when there is no decision or when its BannerMessage is
        // null.
        var msg = _licenseDecision?.BannerMessage
                  ?? "This feature requires an active FenvoRix license. Contact AldaTec.";
        // Uses the same layout as the load-failure placeholder: padding of 32, and wrapped text at
        // font size 14, capped at 640 wide and centred both ways.
        var border = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(32),
        };
        border.Child = new System.Windows.Controls.TextBlock
        {
            Text = msg,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 14,
            MaxWidth = 640,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
        };
        return border;
    }
}

/*
 * Runs the shell's header bells, global search routing, logout and the factories that build each
 * sidebar page from the window's shared clients, stores and locale. The sync-issues badge is fed
 * by counting failed sync items from the sync store. The alert bell opens a popup that loads
 * unacknowledged alerts from the inbox client; choosing one or clearing all acknowledges on the
 * server, then refreshes and re-polls. Navigation helpers pick a page by setting
 * NavList.SelectedItem. Some then look up the built page in _tabContent by its tab item name to
 * select a device or open a result. Most builders only pass fields into a constructor, sometimes
 * with callbacks back into this window.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Billing;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Inbox;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Sync;
using ZaltaTro.Core.Vendor;
using ZaltaTro.App.Services;
using ZaltaTro.Core.Throughput;
using ZaltaTro.SyncAgent.Credentials;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;

namespace ZaltaTro.App;

/// <summary>
/// Host for every engineer-facing feature, with a persistent sidebar navigation list.
/// </summary>
public partial class MainShellWindow : Window
{
    private void UpdateSyncIssuesBadge(int count)
    {
        // Zero and negative counts both hide the badge. Counts above 99 are capped in the text, so
        // 150 shows "99+" while 7 shows "7".
        if (count > 0)
        {
            SyncIssuesBadgeText.Text = count > 99 ? "99+" : count.ToString();
            SyncIssuesBadge.Visibility = Visibility.Visible;
        }
        else
        {
            SyncIssuesBadge.Visibility = Visibility.Collapsed;
        }
    }
    private void StartupSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks this handler until the settings window closes. Setting Owner keeps the
        // dialog tied to the shell.
        var window = new Windows.StartupSettingsWindow(_locale) { Owner = this };
        window.ShowDialog();
    }
    private void SyncIssuesBellButton_Click(object sender, RoutedEventArgs e)
    {
        // The bell only switches the sidebar to the sync issues page. Loading that page is left to
        // the page itself.
        NavList.SelectedItem = SyncIssuesTabItem;
    }
    private async Task RefreshSyncIssuesBadgeAsync()
    {
        try
        {
            // The length of the sync engine's backoff schedule is passed as the argument, so which
            // items count as failed follows that schedule's length. If the query throws, the catch
            // below leaves the badge as it was.
            var issues = await _syncStore.GetFailedAsync(SyncEngine.BackoffSchedule.Length);
            UpdateSyncIssuesBadge(issues.Count);
        }
        catch (Exception) { }
    }
    private async void AlertBellButton_Click(object sender, RoutedEventArgs e)
    {
        // Without an inbox client the popup would have nothing to load, so the bell falls back to
        // opening the full alert inbox page.
        if (_alertInboxClient is null)
        {
            NavList.SelectedItem = AlertInboxTabItem;
            return;
        }
        // The popup is opened before the await, so it appears at once and then fills with the old
        // list or the new one.
        AlertBellPopup.IsOpen = true;
        await RefreshAlertBellPopupAsync();
    }
    private async Task RefreshAlertBellPopupAsync()
    {
        if (_alertInboxClient is null) return;
        try
        {
            // Asks for at most 200 alerts and leaves out acknowledged ones. If the request fails,
            // _alertBellItems keeps its previous list and that list is shown again below.
            var result = await _alertInboxClient.GetAlertsAsync(200, includeAcknowledged: false);
            _alertBellItems = result.Alerts.ToList();
        }
        catch (AlertInboxException) { }
        catch (HttpRequestException) { }
        AlertBellList.ItemsSource = _alertBellItems;
        // An empty list shows the no-results text and disables Clear All. A list with any item
        // hides the text and enables the button.
        AlertBellNoResultsText.Visibility = _alertBellItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AlertBellClearAllButton.IsEnabled = _alertBellItems.Count > 0;
    }
    private async void AlertBellList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection below fires this handler again with a null item. The pattern
        // check makes that second call return at once.
        if (AlertBellList.SelectedItem is not AlertInboxItem alert || _alertInboxClient is null)
            return;

        // Resetting the selection lets the same alert row be chosen again later. Closing the popup
        // first hides it before the network call begins.
        AlertBellList.SelectedItem = null;
        AlertBellPopup.IsOpen = false;

        try
        {
            // A failed acknowledge is ignored, and the handler still moves on to the inbox page.
            await _alertInboxClient.AcknowledgeAlertAsync(alert.Id);
        }
        catch (AlertInboxException) { }
        catch (HttpRequestException) { }

        // The full inbox page is shown whether or not the acknowledge succeeded, and then the bell
        // is polled again.
        NavList.SelectedItem = AlertInboxTabItem;
        await PollAlertBellAsync();
    }
    private async void AlertBellClearAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns when there is no client or when the last refresh found no items. The button is
        // also disabled in that second case.
        if (_alertInboxClient is null || _alertBellItems.Count == 0) return;
        // Disabling the button stops a second click from starting another loop while the
        // acknowledgements are still pending.
        AlertBellClearAllButton.IsEnabled = false;
        // The ids are copied before the loop because RefreshAlertBellPopupAsync replaces
        // _alertBellItems. The loop therefore acknowledges exactly the set shown when the user
        // clicked.
        var ids = _alertBellItems.Select(a => a.Id).ToList();
        foreach (var id in ids)
        {
            // Alerts are acknowledged one request at a time, in list order. A failure on one id is
            // skipped so the rest still go through.
            try { await _alertInboxClient.AcknowledgeAlertAsync(id); }
            catch (AlertInboxException) { }
            catch (HttpRequestException) { }
        }
        // The refresh sets IsEnabled again, so the button comes back only if unacknowledged alerts
        // remain, for example ones whose acknowledge failed.
        await RefreshAlertBellPopupAsync();
        await PollAlertBellAsync();
    }
    private void GlobalSearchResult_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The first added SearchResult is used. A removal-only change, such as the clearing just
        // below, has no added item and returns early.
        var result = e.AddedItems.OfType<SearchResult>().FirstOrDefault();
        if (result is null) return;

        GlobalSearchPopup.IsOpen = false;
        ((ListBox)sender).SelectedItem = null; // clear so re-clicking the same row fires again

        // Navigation is queued at ContextIdle, so the popup close and the selection reset are
        // handled before the sidebar switches pages.
        _ = Dispatcher.BeginInvoke(() =>
        {
            var target = GlobalSearchRouting.ResolveTargetTabItemName(result.Type);
            if (target is not null)
            {
                // The routed name is turned into the matching tab item field. A name not in this
                // list sets the selection to null.
                NavList.SelectedItem = target switch
                {
                    "DeviceListTabItem" => DeviceListTabItem,
                    "AlertInboxTabItem" => AlertInboxTabItem,
                    "AuditLogTabItem" => AuditLogTabItem,
                    "HelpCentreTabItem" => HelpCentreTabItem,
                    _ => (object?)null,
                };

                // For knowledge results, open the specific result after the tab is shown.
                if (GlobalSearchRouting.IsKnowledgeResult(result.Type) &&
                    _tabContent.TryGetValue("HelpCentreTabItem", out var tabContent) &&
                    tabContent is Tabs.HelpCentreTab helpTab)
                {
                    // The open runs without being awaited, and it needs the Help Centre page to
                    // already have an entry in _tabContent. If there is no entry, only the page
                    // switch happens.
                    _ = helpTab.OpenKnowledgeResultAsync(result.Title);
                }
            }
        }, DispatcherPriority.ContextIdle);
    }

    private Tabs.BaselineTab BuildBaselineTab() =>
        new(_baselineClient, _credentialStore);

    private Tabs.BaselineReportsTab BuildBaselineReportsTab() =>
        new(_baselineClient, _credentialStore);

    /// <summary>
    /// The dashboard gets two callbacks into this window: one opens discovery, and the other lets
    /// its shortcuts switch sidebar pages through NavigateToDashboardShortcut.
    /// </summary>
    private DashboardTab BuildDashboardTab() =>
        new(_dashboardClient, _eventsClient, _deviceListClient, _sitesClient, _baselineClient, _fiberHealthClient, _aiAssistantClient, _macLookupClient, _siteManagementClient, _assetInventoryClient, _selfHealingClient, _nmsClient, _locale, _discoveryService, _claimStatusClient, _deviceCache, _siteContext, _apConfigMacClient, _uiPreferencesStore,
            () => OpenDiscoveryWindow(),
            NavigateToDashboardShortcut);

    private void NavigateToDashboardShortcut(string shortcutKey)
    {
        // Keys are a mix of short words and tab item names, for example "pon" selects PonTabItem
        // while "ApConfigTabItem" selects ApConfigTabItem. An unknown key keeps the current
        // selection.
        NavList.SelectedItem = shortcutKey switch
        {
            "bulkOps" => BulkOpsTabItem,
            "topology" => TopologyTabItem,
            "pon" => PonTabItem,
            "alerts" => AlertInboxTabItem,
            "sla" => SlaTabItem,
            "billing" => BillingTabItem,
            "devices" => DeviceListTabItem,
            "SelfHealingTabItem" => SelfHealingTabItem,
            "ApConfigTabItem" => ApConfigTabItem,
            _ => NavList.SelectedItem,
        };
    }

    /// <summary>
    /// Re-provisions the sync agent: if the stored service token no longer
    /// validates, a fresh one is minted with the portal API token and swapped in.
    /// Best-effort and fully async: never blocks the UI, never throws into it.
    /// </summary>
    private Task ReprovisionSyncAgentAsync() =>
        Task.Run(async () =>
        {
            // The work runs on the thread pool. Because any exception is caught, the returned task
            // always completes without a fault, so the device list and NVR pages can await it
            // safely.
            try
            {
                // New credential stores are created on every call. The site id is read when the
                // call runs, so a site change made in between is picked up.
                await SyncAgentProvisioning.ProvisionAsync(
                    _apiToken,
                    _cameraClient,
                    _deviceListClient,
                    new SqliteLocalDeviceCredentialStore(),
                    new ZaltaTro.SyncAgent.Credentials.SyncAgentCredentialStore(
                        new ZaltaTro.SyncAgent.Credentials.DpapiLocalMachineDataProtector()),
                    _credentialStore.LoadSiteId(),
                    validateToken: SyncAgentProvisioning.CreateServiceTokenValidator(),
                    mintToken: SyncAgentProvisioning.CreateServiceTokenMinter(_apiToken));
            }
            catch (Exception) { }
        });

    /// <summary>
    /// The device list is given NavigateToDeviceConfigAsync, so opening a device's configuration
    /// routes through the type switch below.
    /// </summary>
    private DeviceListTab BuildDeviceListTab() =>
        new(_deviceListClient, _deviceCache, _deviceSharesClient, _deviceTerminalClient, _qrConfigImportClient, _liveViewClient, _eventsClient, _locale,
            device => NavigateToDeviceConfigAsync(device),
            _credentialStore,
            () => OpenDiscoveryWindow(),
            _switchConfigClient, _uiPreferencesStore, _siteContext, ReprovisionSyncAgentAsync, _deviceClaimClient, _baselineClient, _scanLabelClient);

    private async Task NavigateToDeviceConfigAsync(FleetDevice device)
    {
        // Matching uses the lowercased device type. A null or unknown type matches no case, and
        // nothing changes.
        switch (device.DeviceType?.ToLowerInvariant())
        {
            // Each case selects the sidebar page first and then reads _tabContent with the
            // indexer. That read throws KeyNotFoundException if no entry exists for that key by
            // then, and the cast throws if the stored page has another type.
            case "switch" or "cgi_switch":
                NavList.SelectedItem = SwitchConfigTabItem;
                ((Tabs.SwitchConfigTab)_tabContent["SwitchConfigTabItem"]).SelectDevice(device.Id);
                break;
            case "wifi_ap" or "wireless_controller":
                NavList.SelectedItem = ApConfigTabItem;
                ((Tabs.ApConfigTab)_tabContent["ApConfigTabItem"]).SelectDevice(device.Id);
                break;
            case "olt" or "onu":
                NavList.SelectedItem = PonTabItem;
                ((Tabs.PonTab)_tabContent["PonTabItem"]).SelectDevice(device.Id);
                break;
            // NVR and camera pages select devices asynchronously, so this method awaits them. The
            // switch, access point and PON pages select synchronously.
            case "nvr":
                NavList.SelectedItem = NvrTabItem;
                await ((Tabs.NvrTab)_tabContent["NvrTabItem"]).SelectDeviceAsync(device.Id);
                break;
            case "camera" or "camera_xai" or "camera_older":
                NavList.SelectedItem = CameraWallTabItem;
                await ((Tabs.CameraWallTab)_tabContent["CameraWallTabItem"]).SelectDeviceAsync(device.Id);
                break;
        }
    }

    private ThinApTab BuildThinApTab() =>
        new(_deviceListClient, _locale, () => OpenDiscoveryWindow());

    private TopologyTab BuildTopologyTab() => new(_topologyClient, _eventsClient);

    private WifiClientsTab BuildWifiClientsTab() => new(_api);

    private NmsTab BuildNmsTab() =>
        new(_nmsClient, _deviceListClient, _discoveryService, _claimStatusClient, _siteManagementClient, _locale, _uiPreferencesStore, _deviceCache, _siteContext);

    private M2MTab BuildM2MTab() => new(_m2mClient, _deviceListClient, _switchConfigClient, () => OpenDiscoveryWindow(), _uiPreferencesStore);

    private AccessControlTab BuildAccessControlTab() =>
        new(_accessControlClient, openDiscoveryWindow: OpenDiscoveryWindow);

    private AiTrackingTab BuildAiTrackingTab() => new(_api);

    private SelfHealingTab BuildSelfHealingTab() => new(_selfHealingClient, _deviceListClient, _locale, _uiPreferencesStore);

    private Tabs.DataMeterTab BuildDataMeterTab() => new(_throughputClient);

    private NetworkToolsTab BuildNetworkToolsTab() => new();

    private SwitchConfigTab BuildSwitchConfigTab() =>
        new(_switchConfigClient, _vlanConfigClient, _deviceListClient, _nmsClient, _locale, () => OpenDiscoveryWindow(), _uiPreferencesStore, _switchListClient, _deviceCache, _siteContext);

    private SwitchesTab BuildSwitchesTab() => new(_switchListClient);

    /// <summary>
    /// Discovery runs in its own window; the Discover item shows a short page that opens it.
    /// </summary>
    private FrameworkElement BuildDiscoverTab()
    {
        // Discover is built as a plain panel, not a page class. Its only action opens the same
        // discovery window that other pages reach through their callbacks.
        var openButton = new Button
        {
            Content = "Open device discovery",
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        openButton.Click += (_, _) => OpenDiscoveryWindow();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Scan the local network for cameras, NVRs, switches, access points and other devices, then adopt or register them.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
        });
        panel.Children.Add(openButton);
        return panel;
    }

    private VlanManagementTab BuildVlanManagementTab() =>
        new(_vlanConfigClient, _switchConfigClient, _locale);

    private ApConfigTab BuildApConfigTab() =>
        new(_apConfigClient, _apConfigMacClient, _subApConfigClient, _wifiTemplateClient, _configTemplateClient, _deviceListClient, _locale, () => OpenDiscoveryWindow(), _uiPreferencesStore, _deviceGroupsClient, _api, _deviceCache, _siteContext);

    private FirmwareTab BuildFirmwareTab() => new(_firmwareClient, _deviceListClient, _deviceCache, _assetInventoryClient);

    private ConfigMgmtTab BuildConfigMgmtTab() => new(_configMgmtClient, _deviceListClient);

    private FiberHealthTab BuildFiberHealthTab() => new(_fiberHealthClient);

    private OltTab BuildOltTab() =>
        new(_deviceListClient, () => OpenDiscoveryWindow());

    private PonTab BuildPonTab() =>
        new(_ponClient, _ponSpeedTestClient, () => OpenDiscoveryWindow(), _locale, _uiPreferencesStore);

    /// <summary>
    /// ONU Profiles is a page of the PON tab: the one PON tab instance is shown, and the selection
    /// handler turns it to its profiles page.
    /// </summary>
    private FrameworkElement BuildOnuProfilesTab() => GetOrBuildTab(PonTabItem.Name)!;

    private SpeedTestTab BuildSpeedTestTab() => new(_api);

    private OnuAssignmentsTab BuildOnuAssignmentsTab() =>
        new(_onuAssignmentClient, _deviceListClient, _api, _locale);

    private CameraWallTab BuildCameraWallTab() =>
        new(_cameraClient, _liveViewClient, _nvrClient, _aiEventsClient, _recordingClient, _stickyNotesClient, _locale, () => OpenDiscoveryWindow(),
            _instantReplayCoordinator,
            _onvifMediaClient);
    private CameraHealthTab BuildCameraHealthTab() => new(_cameraHealthClient);

    private NvrTab BuildNvrTab() =>
        new(_nvrClient, _cameraClient, _recordingCoordinator,
            _recordingClient, _locale, () => OpenDiscoveryWindow(), ReprovisionSyncAgentAsync,
            _recordingFfmpegLocator, _onvifMediaClient);

    private KvmTab BuildKvmTab() => new(_kvmClient);

    private EnvSensorsTab BuildEnvSensorsTab() => new(_envSensorClient);

    private RoutersTab BuildRoutersTab() => new(_routerClient);

    private WlcTab BuildWlcTab() => new(_wlcClient);

    private NasTab BuildNasTab() => new(_nasClient, _locale);

    /// <summary>
    /// One InfraDeviceTab class serves six device kinds. Each builder passes its own client, a type
    /// key, a display label and the matching card set.
    /// </summary>
    private Tabs.InfraDeviceTab BuildPduTab() => new(_pduClient, "pdu", "PDU", Tabs.InfraDeviceTab.PduCards(_locale));

    private Tabs.InfraDeviceTab BuildUpsTab() => new(_upsClient, "ups", "UPS", Tabs.InfraDeviceTab.UpsCards(_locale));

    private Tabs.InfraDeviceTab BuildBmcTab() => new(_bmcClient, "bmc", "BMC", Tabs.InfraDeviceTab.BmcCards(_locale));

    private Tabs.InfraDeviceTab BuildLoadBalancerTab() => new(_lbClient, "lb", "Load Balancer", Tabs.InfraDeviceTab.LoadBalancerCards(_locale));

    private Tabs.InfraDeviceTab BuildSdwanTab() => new(_sdwanClient, "sdwan", "SD-WAN", Tabs.InfraDeviceTab.SdwanCards(_locale));

    private Tabs.InfraDeviceTab BuildVoipTab() => new(_voipClient, "voip", "VoIP", Tabs.InfraDeviceTab.VoipCards(_locale));

    private Tabs.PowerManagementTab BuildPowerManagementTab() =>
        new(_powerManagementClient, _deviceListClient, _locale, _uiPreferencesStore);

    private Tabs.AdminTab BuildAdminTab() =>
        new(_tenantAdminClient, _tierClient, _rbacClient, _profileClient, _resellerClient, _distributorClient, _deviceListClient, _api, _locale, _uiPreferencesStore, _deviceCache);

    private Tabs.MqttDiagnosticsTab BuildMqttDiagnosticsTab() => new(_mqttDiagnosticsClient, _eventsClient, _locale);

    private Tabs.VendorAdminTab BuildVendorAdminTab() => new(_vendorAdminClient, _locale);

    private Tabs.ProfileTab BuildProfileTab()
    {
        // The logout event is hooked here when the page is built, so the profile page can end the
        // session through this window.
        var tab = new Tabs.ProfileTab(_profileClient, _googleOAuthClient, _whatsAppLinkClient, _locale);
        tab.LogoutRequested += ProfileTab_LogoutRequested;
        return tab;
    }

    private void ProfileTab_LogoutRequested(object? sender, EventArgs e)
    {
        // The token, site id and VPN client id are all cleared before the login window opens, so
        // the next sign-in starts with no stored session.
        _credentialStore.ClearToken();
        _credentialStore.ClearSiteId();
        _credentialStore.ClearVpnClientId();
        // The new login window gets a fresh HttpClient and API client whose base URL is read
        // through a lambda when needed. It is shown before this window closes, so one window stays
        // open during the switch.
        new LoginWindow(new AuthClient(new ZaltaTro.Core.FenvoRixApiClient(new System.Net.Http.HttpClient(), () => ServerEndpoint.BaseUrl)), _credentialStore, _locale, new GoogleOAuthClient(new System.Net.Http.HttpClient(), "REPLACE_WITH_REAL_CLIENT_ID")).Show();
        Close();
    }

    private void SidebarLogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the sidebar button asks for confirmation here. A confirmed answer runs the same
        // logout path as the profile page's event.
        if (Controls.ConfirmationDialog.Ask(this, _locale.Get("profileTab.logout"), _locale.Get("profileTab.logoutConfirm")))
            ProfileTab_LogoutRequested(sender, EventArgs.Empty);
    }

    private Tabs.AuditLogTab BuildAuditLogTab() => new(_auditLogClient, _locale);

    private Tabs.AssetInventoryTab BuildAssetInventoryTab() => new(_assetInventoryClient);

    private Tabs.MacLookupTab BuildMacLookupTab() => new(_macLookupClient, _deviceListClient, _locale);

    private Tabs.DeviceMapTab BuildDeviceMapTab() => new(_assetInventoryClient);

    private Tabs.PricingTab BuildPricingTab() => new(_locale, _api);

    private Tabs.NotificationsTab BuildNotificationsTab() => new(_notificationsClient);

    private Tabs.ConnectivityTab BuildConnectivityTab() => new(_connectivityClient, _locale);

    private Tabs.DeviceSupportTab BuildDeviceSupportTab() => new(_deviceSupportClient, _locale);
    private Tabs.DeviceModelCatalogTab BuildDeviceModelCatalogTab() => new(_deviceModelsClient, _locale);
    private Tabs.CertifiedDevicesTab BuildCertifiedDevicesTab() => new(_certifiedDevicesClient, _locale);

    /// <summary>
    /// The Help Centre receives the server base URL and the API token as they stand when the page
    /// is built.
    /// </summary>
    private Tabs.HelpCentreTab BuildHelpCentreTab() => new(_helpCentreClient, ServerEndpoint.BaseUrl, _apiToken, _locale);

    private Tabs.ApiDocsTab BuildApiDocsTab() => new();

    /// <summary>
    /// A new content client is made on each build. The null-forgiving operator hides the compiler
    /// warning but does not stop a null _api from reaching the client.
    /// </summary>
    private Tabs.ProductCatalogTab BuildProductCatalogTab() => new(new ZaltaTro.Core.Content.ProductCatalogClient(_api!));

    private Tabs.VideoCenterTab BuildVideoTutorialsTab() =>
        new(new ZaltaTro.Core.Content.VideoCenterClient(_api!), ServerEndpoint.BaseUrl, _locale);

    private Tabs.AutopilotTab BuildAutopilotTab() => new(_autopilotClient, _locale);

    private Tabs.RulesTab BuildRulesTab() => new(_rulesClient, _locale);

    private Tabs.MaintenanceTab BuildMaintenanceTab() => new(_maintenanceClient, _locale);

    private Tabs.WorkOrdersTab BuildWorkOrdersTab() => new(_workOrdersClient, _deviceListClient, _sitesClient, _deviceCache);

    private Tabs.AiEventsTab BuildAiEventsTab() =>
        new(_aiEventsClient, _locale);

    private Tabs.AiSuggestionsTab BuildAiSuggestionsTab() =>
        new(_aiSuggestionsClient, _locale);

    private Tabs.AlertInboxTab BuildAlertInboxTab() => new(_alertInboxClient, _dashboardClient);

    /// <summary>
    /// The callback drops the refresh task, so the sync issues page can ask for a badge recount
    /// without waiting for it.
    /// </summary>
    private Tabs.SyncIssuesTab BuildSyncIssuesTab() =>
        new(_syncStore, _locale, () => _ = RefreshSyncIssuesBadgeAsync());

    private Tabs.InboxTab BuildInboxTab() => new(_inboxClient, _inboxStreamClient);

    private Tabs.SearchTab BuildSearchTab() => new(_searchClient, _locale, NavigateToSearchResultTabAsync);

    private Task NavigateToSearchResultTabAsync(string resultType)
    {
        // This uses the same routing and name mapping as the global search popup. It navigates at
        // once, and it does not open the knowledge result afterwards.
        var target = GlobalSearchRouting.ResolveTargetTabItemName(resultType);
        if (target is not null)
        {
            NavList.SelectedItem = target switch
            {
                "DeviceListTabItem" => DeviceListTabItem,
                "AlertInboxTabItem" => AlertInboxTabItem,
                "AuditLogTabItem" => AuditLogTabItem,
                "HelpCentreTabItem" => HelpCentreTabItem,
                _ => (object?)null,
            };
        }
        // All of the work here is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
    private Tabs.RemediationRunbooksTab BuildRemediationRunbooksTab() =>
        new(_remediationRunbooksClient, _locale);

    private Tabs.BulkOpsTab BuildBulkOpsTab() => new(_bulkOpsClient, _deviceListClient, _locale, _deviceCache);
    private Tabs.BulkConfigPushTab BuildBulkConfigPushTab() => new(_bulkConfigPushClient, _locale);

    private Tabs.AiAssistantTab BuildAiAssistantTab() =>
        new(_aiAssistantClient, _locale);

    /// <summary>
    /// Billing is built from its client and the locale only, like most of the simple builders
    /// above.
    /// </summary>
    private Tabs.BillingTab BuildBillingTab() =>
        new(_billingClient, _locale);
}

/*
 * Builds the content for every navigation tab once, at start-up, and registers each piece under
 * the name of its tab item through SetTabContent. It then shows whichever content matches the nav
 * entry already selected. Two tab names reuse content built earlier in the same sequence, so the
 * order of the calls matters. The rest of the file saves the camera wall layout when the window
 * closes, and runs one detection pipeline pass per timer tick. Each pass re-arms a one-shot timer
 * only after it finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Recording.Detection;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
    private void InitializeTabContent()
    {
        // Runs before any builder, so whatever flow direction it applies for the current UI
        // culture name is already in place while the tabs are constructed.
        App.ApplyFlowDirection(System.Globalization.CultureInfo.CurrentUICulture.Name);

        // Each call pairs a tab item name with freshly built content. The same names are looked up
        // later from _tabContent, for example by the closing handler and the initial selection
        // below.
        SetTabContent("BaselineTabItem", BuildBaselineTab());
        SetTabContent("BaselineReportsTabItem", BuildBaselineReportsTab());
        SetTabContent("DashboardTabItem", BuildDashboardTab());
        SetTabContent("DeviceListTabItem", BuildDeviceListTab());
        SetTabContent("ThinApTabItem", BuildThinApTab());
        SetTabContent("TopologyTabItem", BuildTopologyTab());
        SetTabContent("WifiClientsTabItem", BuildWifiClientsTab());
        SetTabContent("NmsTabItem", BuildNmsTab());
        SetTabContent("M2MTabItem", BuildM2MTab());
        SetTabContent("AccessControlTabItem", BuildAccessControlTab());
        SetTabContent("AiTrackingTabItem", BuildAiTrackingTab());
        SetTabContent("SelfHealingTabItem", BuildSelfHealingTab());
        SetTabContent("DataMeterTabItem", BuildDataMeterTab());
        SetTabContent("NetworkToolsTabItem", BuildNetworkToolsTab());
        SetTabContent("SwitchConfigTabItem", BuildSwitchConfigTab());

        // VLAN Management shares the Switch Config tab: rather than a duplicate tab we
        // point VlanManagementTabItem at the one instance.
        SetTabContent("VlanManagementTabItem", _tabContent["SwitchConfigTabItem"]);
        SetTabContent("ApConfigTabItem", BuildApConfigTab());
        SetTabContent("FirmwareTabItem", BuildFirmwareTab());
        SetTabContent("ConfigMgmtTabItem", BuildConfigMgmtTab());
        SetTabContent("FiberHealthTabItem", BuildFiberHealthTab());
        SetTabContent("OltTabItem", BuildOltTab());
        SetTabContent("PonTabItem", BuildPonTab());

        // ONU Profiles is a sub-view of the PON tab, which is already built by the time
        // we get here.
        SetTabContent("OnuProfilesTabItem", _tabContent["PonTabItem"]);
        SetTabContent("SpeedTestTabItem", BuildSpeedTestTab());
        SetTabContent("OnuAssignmentsTabItem", BuildOnuAssignmentsTab());
        SetTabContent("CameraWallTabItem", BuildCameraWallTab());

        SetTabContent("CameraHealthTabItem", BuildCameraHealthTab());
        // This tab comes from a stored factory rather than a Build method. Invoking the factory
        // here creates its content eagerly, like the others.
        SetTabContent("DiscoverTabItem", _tabContentFactories["DiscoverTabItem"]());
        SetTabContent("NvrTabItem", BuildNvrTab());
        SetTabContent("KvmTabItem", BuildKvmTab());
        SetTabContent("EnvSensorsTabItem", BuildEnvSensorsTab());
        SetTabContent("RoutersTabItem", BuildRoutersTab());
        SetTabContent("WlcTabItem", BuildWlcTab());
        SetTabContent("NasTabItem", BuildNasTab());
        SetTabContent("PduTabItem", BuildPduTab());
        SetTabContent("UpsTabItem", BuildUpsTab());
        SetTabContent("BmcTabItem", BuildBmcTab());
        SetTabContent("LoadBalancerTabItem", BuildLoadBalancerTab());
        SetTabContent("SdwanTabItem", BuildSdwanTab());
        SetTabContent("VoipTabItem", BuildVoipTab());
        SetTabContent("PowerManagementTabItem", BuildPowerManagementTab());
        SetTabContent("AdminTabItem", BuildAdminTab());
        SetTabContent("MqttDiagnosticsTabItem", BuildMqttDiagnosticsTab());
        SetTabContent("VendorAdminTabItem", BuildVendorAdminTab());
        SetTabContent("ProfileTabItem", BuildProfileTab());
        SetTabContent("AuditLogTabItem", BuildAuditLogTab());
        SetTabContent("AssetInventoryTabItem", BuildAssetInventoryTab());
        SetTabContent("MacLookupTabItem", BuildMacLookupTab());
        SetTabContent("DeviceMapTabItem", BuildDeviceMapTab());
        SetTabContent("PricingTabItem", BuildPricingTab());
        SetTabContent("NotificationsTabItem", BuildNotificationsTab());
        SetTabContent("ConnectivityTabItem", BuildConnectivityTab());
        SetTabContent("AutopilotTabItem", BuildAutopilotTab());
        SetTabContent("RulesTabItem", BuildRulesTab());
        SetTabContent("MaintenanceTabItem", BuildMaintenanceTab());
        SetTabContent("WorkOrdersTabItem", BuildWorkOrdersTab());
        SetTabContent("AiEventsTabItem", BuildAiEventsTab());
        SetTabContent("AiSuggestionsTabItem", BuildAiSuggestionsTab());
        SetTabContent("GatewayTabItem", BuildGatewayTab());
        SetTabContent("AlertInboxTabItem", BuildAlertInboxTab());
        SetTabContent("SyncIssuesTabItem", BuildSyncIssuesTab());
        SetTabContent("InboxTabItem", BuildInboxTab());
        SetTabContent("SearchTabItem", BuildSearchTab());
        SetTabContent("RemediationRunbooksTabItem", BuildRemediationRunbooksTab());
        SetTabContent("BulkOpsTabItem", BuildBulkOpsTab());
        SetTabContent("BulkConfigPushTabItem", BuildBulkConfigPushTab());
        SetTabContent("AiAssistantTabItem", BuildAiAssistantTab());
        SetTabContent("BillingTabItem", BuildBillingTab());
        SetTabContent("ReportsTabItem", BuildReportsTab());
        SetTabContent("SlaTabItem", BuildSlaTab());
        SetTabContent("ResellerPortalTabItem", BuildResellerPortalTab());
        SetTabContent("ChannelPartnersTabItem", BuildChannelPartnersTab());
        SetTabContent("BulkDeviceRegistrationTabItem", BuildBulkDeviceRegistrationTab());
        SetTabContent("WhatsAppTabItem", BuildWhatsAppTab());
        SetTabContent("PortalManagementTabItem", BuildPortalManagementTab());
        SetTabContent("SiteManagementTabItem", BuildSiteManagementTab());
        SetTabContent("SiteTemplatesTabItem", BuildSiteTemplatesTab());
        SetTabContent("AiConfigAssistantTabItem", BuildAiConfigAssistantTab());
        SetTabContent("UnifiedDeviceTabItem", BuildUnifiedDeviceTab());
        SetTabContent("DeviceSupportTabItem", BuildDeviceSupportTab());
        SetTabContent("DeviceModelCatalogTabItem", BuildDeviceModelCatalogTab());
        SetTabContent("CertifiedDevicesTabItem", BuildCertifiedDevicesTab());
        SetTabContent("HelpCentreTabItem", BuildHelpCentreTab());
        // These three tabs also go through _tabContentFactories, so each factory must be
        // registered under exactly this key before this method runs.
        SetTabContent("ApiDocsTabItem", _tabContentFactories["ApiDocsTabItem"]());
        SetTabContent("ProductCatalogTabItem", _tabContentFactories["ProductCatalogTabItem"]());
        SetTabContent("VideoCenterTabItem", _tabContentFactories["VideoCenterTabItem"]());

        // Called only after every builder has run, so values registered while the tabs were being
        // constructed are included in the refresh.
        LocKeyExtension.RefreshRegisteredValues();

        // The selected nav item's Name doubles as the key into _tabContent. If nothing is
        // selected, the item has no name, or no content matches, ContentHost is left unchanged.
        if (NavList.SelectedItem is ListBoxItem navItem &&
            navItem.Name is { } navTabItemName &&
            _tabContent.TryGetValue(navTabItemName, out var initialTabContent))
        {
            ContentHost.Content = initialTabContent;
            // Follows the content assignment so the scroll policy is applied with the newly shown
            // content in place.
            ApplyContentHostScrollPolicy();
        }
    }

    /// <summary>
    /// Handles the window's closing event. It never sets e.Cancel, and it saves only when the
    /// Camera Wall entry exists and really is a CameraWallTab.
    /// </summary>
    private void SaveCameraWallArrangementOnClosing(object sender, CancelEventArgs e)
    {
        if (_tabContent.TryGetValue("CameraWallTabItem", out var content) &&
            content is CameraWallTab cameraWall)
        {
            cameraWall.SaveLastArrangement();
        }
    }

    /// <summary>
    /// Runs one detection pass and then schedules the next one. A failure in the pass is swallowed,
    /// so it cannot stop future passes.
    /// </summary>
    private async Task RunDetectionPipelineTickAsync(DetectionPipelineScheduler scheduler)
    {
        try
        {
            // With CancellationToken.None, this pass cannot be cancelled from here, even during
            // shutdown.
            try { await scheduler.RunOnceAsync(CancellationToken.None); }
            catch (Exception) { /* pipeline failures surface as empty snapshot rows; worker continues */ }
        }
        finally
        {
            // Due time is two minutes and the period is infinite, so the timer fires once. Because
            // it is re-armed only here, the next tick comes two minutes after this one ends rather
            // than on a fixed schedule. If _detectionPipelineTimer is null, nothing is scheduled.
            try { _detectionPipelineTimer?.Change(TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { /* shell shut down while tick was in flight */ }
        }
    }

    /// <summary>
    /// Pairs a display label with the ListBoxItem it navigates to.
    /// </summary>
    private sealed record GroupSubNavEntry(string Label, ListBoxItem Target);

    /// <summary>
    /// Groups search results under a single label.
    /// </summary>
    private sealed record SearchResultGroup(string Label, IReadOnlyList<SearchResult> Results);

    /// <summary>
    /// Id is nullable, so one switcher entry can carry a label without a site id.
    /// </summary>
    private sealed record SiteSwitcherItem(int? Id, string Label);
}

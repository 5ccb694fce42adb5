using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Tabs;
using Microsoft.Data.Sqlite;
using Velopack;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Pon;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Sync;
using ZaltaTro.SyncAgent;
using MqttSubscribeOptions = MQTTnet.MqttClientSubscribeOptions;
using MqttMsg = MQTTnet.MqttApplicationMessage;
using MqttUnsubscribeOptions = MQTTnet.MqttClientUnsubscribeOptions;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
    // Every tab key that is
    // a ManagedFeatureRenderer hosting target. Sidebar visibility for
    // admin/operator is keyed on the renderer's FeatureId (kebab-slug
    // per CloudFeatureCatalog) and resolves to the tab key here. Keys not
    // in this set stay always-visible (Inbox / Sync Issues
    // diagnostics / Site Management).
    private static readonly HashSet<string> ManagedFeatureTabKeys = new(StringComparer.Ordinal)
    {
        // Devices & Discovery
        "DeviceListTabItem", "DiscoverTabItem", "UnifiedDeviceTabItem", "ThinApTabItem",
        // Site topology
        "TopologyTabItem", "DeviceMapTabItem", "NmsTabItem", "M2MTabItem",
        // Config & Staging feature tabs
        "BulkDeviceRegistrationTabItem", "BulkOpsTabItem", "BulkConfigPushTabItem",
        "SwitchConfigTabItem", "VlanManagementTabItem", "ApConfigTabItem",
        // Firmware & Maintenance
        "FirmwareTabItem", "ConfigMgmtTabItem",
        "BaselineTabItem", "BaselineReportsTabItem",
        // Network domains
        "FiberHealthTabItem", "OltTabItem", "PonTabItem", "OnuProfilesTabItem", "OnuAssignmentsTabItem",
        "SpeedTestTabItem", "DataMeterTabItem",
        "SelfHealingTabItem", "RoutersTabItem", "WlcTabItem", "SdwanTabItem", "LoadBalancerTabItem", "GatewayTabItem", "VoipTabItem", "PduTabItem", "UpsTabItem", "PowerManagementTabItem", "EnvSensorsTabItem", "BmcTabItem", "ConnectivityTabItem",
        // Cognitive ops + automation MANAGED-flagged tabs
        "RemediationRunbooksTabItem", "AutopilotTabItem", "RulesTabItem", "NasTabItem",
        "CameraWallTabItem", "CameraHealthTabItem", "NvrTabItem", "KvmTabItem", "VideoCenterTabItem", "AiTrackingTabItem",
        // Misc dynamic
        "DashboardTabItem",
    };

    // Section subtitle headers are always visible unless every tab within them is hidden.
    private static readonly (string Id, bool Optional)[] SidebarGroups = new[]
    {
        ("OverviewGroupHeader", false),
        ("SiteTopologyGroupHeader", false),
        ("DevicesGroupHeader", true),
        ("MonitoringAutomationGroupHeader", true),
        ("AdminMaintenanceGroupHeader", true),
    };

    private async void OnConnectivityChanged(object sender, bool isOnline)
    {
        // Only the transition to online triggers work. Going offline is not handled here.
        if (isOnline)
        {
            // Online transition: kick an immediate sync cycle so queued mutations push
            // without waiting for the 60-second timer to tick.
            await _syncEngine.RunSyncCycleAsync(CancellationToken.None);
        }
    }

    private async void OnOfflineBannerRetry(object? sender, EventArgs e)
    {
        // The badge is refreshed only after the sync cycle finishes, so it reflects the issues
        // left by this retry.
        await _syncEngine.RunSyncCycleAsync(CancellationToken.None);
        await RefreshSyncIssuesBadgeAsync();
    }

    void OnEventsClientDisconnectedBackground(int retryCount)
    {
        // Called from MQTTnet's background task; bounce to the WPF dispatcher
        // so the offline banner state and text update on a valid UI thread.
        Dispatcher.InvokeAsync(() => OnEventsClientDisconnected(retryCount));
    }

    // Called on connect (first time and after every reconnect), bounces to the
    // WPF dispatcher to clear the offline banner state on a valid UI thread.
    void OnEventsClientReconnectedBackground(int retryCount)
    {
        // InvokeAsync queues the call rather than blocking, so the MQTT background task does not
        // wait on the UI thread.
        Dispatcher.InvokeAsync(() => OnEventsClientReconnected(retryCount));
    }

    void OnDevicesSynced(int syncedCount)
    {
        // Refresh the device cache from Cloud after any
        // device mutation. Operator changes a device in Cloud's UI → sync
        // engine push settles → cache invalidates → next Monitor poll picks
        // up the new field loadout / capability set / connection protocol
        // automatically. Fire-and-forget on a background task so the
        // operator-visible Refreshed counter doesn't block on a Cloud
        // round-trip.
        _ = Task.Run(async () =>
        {
            // The refresh runs on a thread-pool task with nothing awaiting it, so an exception
            // would go unobserved. It is caught and written to the file log so a failed refresh
            // leaves the previous cache contents in place without faulting the caller.
            try
            {
                // The pattern match copies the field once, so a null cache skips the refresh and
                // the same instance is used for the awaited call.
                if (_deviceCache is { } cache)
                {
                    await cache.RefreshAsync();
                }
            }
            catch (Exception ex)
            {
                AppFileLog.Append("adopt-sync", $"device-cache refresh failed: {ex.Message}");
            }
        });
    }

    void OnLiveViewRequested(FleetDevice device)
    {
        // A new window is created on every request, so repeated requests for the same device open
        // separate live views. Owner = this keeps each one tied to the shell, so it closes and
        // minimises with it.
        Dispatcher.InvokeAsync(() =>
        {
            new LiveViewWindow(_liveViewClient, device, _locale) { Owner = this }.Show();
        });
    }

    void OnAlarmLayoutPresetRequested(FleetDevice device, int presetSplitMode)
    {
        // WPF event handler may fire on a non-UI thread.
        // Marshal all WPF SelectedItem mutations back to the Dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            // Selecting the wall tab first brings it into view before the preset is applied. The
            // preset task is discarded, so a failure inside ApplyAlarmLayoutPresetAsync is not
            // observed here.
            NavList.SelectedItem = CameraWallTabItem;
            // The cast assumes the tab content stored under CameraWallTabItem.Name is a
            // CameraWallTab; any other element under that key throws InvalidCastException inside
            // the dispatcher callback.
            var wallTab = (CameraWallTab)_tabContent[CameraWallTabItem.Name];
            _ = wallTab.ApplyAlarmLayoutPresetAsync(device.Id, presetSplitMode);
        });
    }

    FrameworkElement BuildVideoCenterTab()
    {
        return new VideoCmsView(_nvrClient, _onvifMediaClient, _recordingFfmpegLocator, _locale, _cameraClient, _api, _credentialStore, new SqliteDeviceTreeCache(), cameraIds =>
        {
            // This callback is invoked by VideoCmsView and switches to the camera wall, hands it
            // the chosen camera ids, then activates the shell so the wall comes to the front even
            // when the request came from another window.
            NavList.SelectedItem = CameraWallTabItem;
            ((CameraWallTab)_tabContent[CameraWallTabItem.Name]).ShowCamerasAsync(cameraIds);
            Activate();
        }, _recordingCoordinator);
    }

    // repeated: BuildSwitchConfigTab and BuildPonTab are built from MainShellWindow.BellsAndTabBuilders.cs, which
    // constructs the tabs; these copies asked GetOrBuildTab for their own key, whose factory is
    // this very method, so they are left out.
    //
    // FrameworkElement BuildSwitchConfigTab()
    // {
    //     // This goes through the shared GetOrBuildTab path rather than constructing a view
    //     // directly.
    //     return GetOrBuildTab(SwitchConfigTabItem.Name);
    // }
    //
    // FrameworkElement BuildPonTab()
    // {
    //     // This goes through the shared GetOrBuildTab path rather than constructing a view
    //     // directly.
    //     return GetOrBuildTab(PonTabItem.Name);
    // }

    /// <summary>
    /// Dispatcher.Invoke blocks the continuation's thread until the collapse state is set up, so
    /// later code on that thread sees the sidebar groups already initialised.
    /// </summary>
    void OnLocalizedUiInitialized(Task task)
    {
        // Fires after the sidebar's tier, device-type and vendor gating tasks complete.
        Dispatcher.Invoke(InitializeSidebarGroupCollapseState);
    }
}

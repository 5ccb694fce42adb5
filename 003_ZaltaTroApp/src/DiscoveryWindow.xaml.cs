/*
 * Runs a WPF window that finds devices on the local network, lets the user act on them, and
 * manages an optional remote-access tunnel. A scan starts ping/probe, ONVIF, mDNS/SSDP, raw ARP
 * and SNMP sources in parallel, merges their rows, re-renders the table as each source finishes,
 * and keeps per-source error text in fields that the final status line reads. Adopting a row does
 * not call the server directly: it queues a "adoption_intent" item in the local sync store, and
 * RefreshSyncStateAsync, run by a 45-second timer, by connectivity changes and after scans and
 * adoptions, pushes the queue through the sync engine only while the server accepts the token. The
 * remote-access toggle creates a backend tunnel client, installs a WireGuard tunnel from the
 * returned config, remembers the client id so the next launch can restore it, and watches the
 * hub's DNS name. Window size, the search-on-launch flag and periodic discovery are restored in
 * Window_Loaded and saved as the user changes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.App.Vpn;
using ZaltaTro.Core.Sync;
using ZaltaTro.App.Tabs;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Vpn;
using ZaltaTro.Core.SyncAgentService;
using ZaltaTro.Core;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.App;

public partial class DiscoveryWindow : Window
{
    /// <summary>
    /// Shared by every scan path; its probe chain is built in the constructor and it supplies
    /// per-subnet discovery, raw ARP, generic mDNS/SSDP discovery and IP-to-MAC lookup.
    /// </summary>
    private readonly DiscoveryService _discoveryService;
    private readonly ClaimStatusClient _claimStatusClient;
    private readonly ISitesClient _sitesClient;
    private readonly IVpnTunnelClient _vpnTunnelClient;
    private readonly IWireGuardTunnelManager _wireGuardTunnelManager;
    /// <summary>
    /// Backend id of the tunnel client this window has brought up; null means remote access is off,
    /// and RemoteAccessToggle_Click picks enable or disable from this value alone.
    /// </summary>
    private int? _activeVpnClientId;
    /// <summary>
    /// Name under which the local WireGuard tunnel was installed, taken from the config file name
    /// without its extension; needed to uninstall the same tunnel later.
    /// </summary>
    private string? _activeTunnelName;
    /// <summary>
    /// Path of the config file written to the temp folder for the running tunnel; deleted when
    /// remote access is turned off.
    /// </summary>
    private string? _activeConfPath;

    // Watches the hub WireGuard endpoint while the tunnel is on, re-resolving its DNS name and
    // reapplying the tunnel when a fresh lookup returns a different IP than the installed tunnel
    // is bound to. Null (and never constructed) when the configured endpoint is already an IP
    // literal -- re-resolution has nothing to follow there.
    private HubEndpointFailoverMonitor? _hubEndpointMonitor;

    /// <summary>
    /// Client bound to this window's own HttpClient and bearer token; every backend client built in
    /// the constructor wraps it.
    /// </summary>
    private readonly FenvoRixApiClient _api;
    private readonly AuthClient _authClient;
    private readonly ICredentialStore _credentialStore;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Optional callbacks from the host; when null, the matching button or follow-up does nothing.
    /// </summary>
    private readonly Action? _openBulkDeviceRegistration;
    private readonly Action<IReadOnlyList<int>>? _openCameraWallWithCameras;
    private readonly Action<string, int>? _onDeviceAdopted;
    /// <summary>
    /// Built here, not injected, so every window instance gets its own monitor service over its own
    /// SQLite store.
    /// </summary>
    private readonly ZaltaTro.Core.Fleet.IAutoSnmpMonitorService _autoSnmpMonitor
        = new ZaltaTro.Core.Fleet.AutoSnmpMonitorService(new ZaltaTro.Core.Fleet.SqliteAutoSnmpMonitorStore());
    private readonly IOnvifWsDiscoveryClient _onvifDiscoveryClient = new OnvifWsDiscoveryClient();
    /// <summary>
    /// The ONVIF clients each get their own HttpClient with an 8-second timeout, so a device that
    /// does not answer fails the call instead of hanging the button that started it.
    /// </summary>
    private readonly IOnvifDeviceClient _onvifDeviceClient = new OnvifDeviceClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly ICameraXaiConfigClient _cameraXaiConfigClient = new CameraXaiConfigClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly IOnvifMediaClient _onvifMediaClient = new OnvifMediaClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    private readonly IOnvifPtzClient _onvifPtzClient = new OnvifPtzClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
    /// <summary>
    /// Null when recording is not available; the record and recordings handlers check it and show a
    /// warning instead.
    /// </summary>
    private readonly CameraRecordingCoordinator? _recordingCoordinator;
    private readonly ISyncStore _syncStore;
    private readonly IConnectivityMonitor _connectivityMonitor;
    private readonly SyncEngine _syncEngine;
    private readonly UserPreferenceStore _userPreferences;
    private readonly INetworkChangeWatcher _networkChangeWatcher;
    private readonly PeriodicDiscoveryTimer _periodicDiscoveryTimer;
    /// <summary>
    /// Dispatcher timer, so its ticks run on the UI thread and RefreshSyncStateAsync can touch
    /// controls directly.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Guard so only one sync cycle runs at a time; timer ticks, connectivity events, scans and
    /// adoptions can all reach RefreshSyncStateAsync while an earlier call is still awaiting.
    /// </summary>
    private bool _syncInProgress;
    /// <summary>
    /// Per-source failure text for the current scan: cleared at the start of RunScanAsync, set by
    /// the source that failed, and turned into the status line or tooltip once every source has
    /// finished. Null means that source reported nothing wrong.
    /// </summary>
    private string? _onvifScanError;
    private string? _genericScanError;
    private string? _pingScanError;
    private string? _arpScanError;
    private string? _snmpScanError;
    /// <summary>
    /// Set only by the unrecognized-host count query; RunScanAsync does not add it to the error
    /// list.
    /// </summary>
    private string? _unrecognizedHostCountError;
    /// <summary>
    /// Tooltip note describing how many addresses a manual range expanded to; only set when the
    /// scan-range box is not empty.
    /// </summary>
    private string? _manualScanSummary;
    private readonly IDeviceListClient _deviceListClient;

    // Per-source ceiling for each scan source before its results are given up on.
    private static readonly TimeSpan ScanSourceTimeout = TimeSpan.FromSeconds(45);
    // Upper bound on how many addresses a manually entered scan range may expand to; a larger
    // span (e.g. a fat-fingered "0.0.0.0/0") is rejected outright instead of being swept.
    internal const int ManualScanRangeMaxAddresses = 4096;

    // Tracks the last header clicked and its direction so the next click on the same header can
    // flip the sort order; the column -> property name mapping is done in the click handler.
    private GridViewColumnHeader? _sortedColumnHeader;
    private ListSortDirection _lastSortDirection;

    /// <summary>
    /// Standalone entry that needs only a token: it builds its own credential store, locale
    /// catalog, SQLite sync store, connectivity monitor and sync engine, and passes no recording
    /// coordinator and no host callbacks.
    /// </summary>
    public DiscoveryWindow(
        string apiToken)
        : this(apiToken, new WindowsCredentialStore(), new LocaleCatalog(), null,
            new SqliteSyncStore(), new ConnectivityMonitor(BuildStandaloneApiClient(apiToken)),
            BuildStandaloneSyncEngine(apiToken), null, null, null)
    {
    }

    private static Core.FenvoRixApiClient BuildStandaloneApiClient(string apiToken)
    {
        // The base URL is read through a delegate on each use, so a later change to
        // ServerEndpoint.BaseUrl is picked up without rebuilding the client.
        var api = new Core.FenvoRixApiClient(new HttpClient(), () => ServerEndpoint.BaseUrl);
        api.SetBearerToken(apiToken);
        return api;
    }

    private static SyncEngine BuildStandaloneSyncEngine(string apiToken)
    {
        // Builds a second API client with the same token for the engine's own adoption,
        // claim-status and sync clients.
        var api = BuildStandaloneApiClient(apiToken);
        var store = new SqliteSyncStore();
        var connectivity = new ConnectivityMonitor(api);
        var adoptWizardClient = new AdoptWizardClient(api);
        var claimStatusClient = new ClaimStatusClient(api);
        var syncClient = new CompanionSyncClient(api,
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        return new SyncEngine(store, connectivity, adoptWizardClient, claimStatusClient, syncClient);
    }

    public DiscoveryWindow(
        string apiToken,
        ICredentialStore credentialStore,
        LocaleCatalog locale,
        CameraRecordingCoordinator? recordingCoordinator,
        ISyncStore syncStore,
        IConnectivityMonitor connectivityMonitor,
        SyncEngine syncEngine,
        Action? openBulkDeviceRegistration = null,
        Action<string, int>? onDeviceAdopted = null,
        Action<IReadOnlyList<int>>? openCameraWallWithCameras = null)
    {
        // Must run before anything reads named controls.
        InitializeComponent();
        _openBulkDeviceRegistration = openBulkDeviceRegistration;
        _onDeviceAdopted = onDeviceAdopted;
        _openCameraWallWithCameras = openCameraWallWithCameras;
        // Uses the default HttpClient timeout, unlike the probe client below, which gives up after
        // 8 seconds.
        var http = new HttpClient();
        _api = new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl);
        _api.SetBearerToken(apiToken);
        _deviceListClient = new DeviceListClient(_api);
        var probeHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Every probe in the composite shares one HttpClient.
        _discoveryService = new DiscoveryService(
            new ArpSweeper(),
            new CompositeDeviceCgiProbe(
                new DeviceCgiProbe(probeHttp),
                new FunnameActionDeviceCgiProbe(probeHttp),
                new SirivisionSwitchCgiProbe(probeHttp),
                new HydraHeaderProbe(probeHttp),
                new RouterDiscoveryProbe(probeHttp)));
        _claimStatusClient = new ClaimStatusClient(_api);
        _sitesClient = new SitesClient(_api);
        _vpnTunnelClient = new VpnTunnelClient(_api);
        _wireGuardTunnelManager = new WireGuardTunnelManager();
        _authClient = new AuthClient(_api);
        _credentialStore = credentialStore;
        _locale = locale;
        _recordingCoordinator = recordingCoordinator;
        _userPreferences = new UserPreferenceStore();
        _syncStore = syncStore;
        _connectivityMonitor = connectivityMonitor;
        _syncEngine = syncEngine;
        // Paired with the unsubscribes in the Closed handler below, so the long-lived monitor does
        // not keep calling into a closed window.
        _connectivityMonitor.OnlineStatusChanged += ConnectivityMonitor_OnlineStatusChanged;
        _networkChangeWatcher = new NetworkChangeWatcher();
        _networkChangeWatcher.NetworkChanged += NetworkChangeWatcher_NetworkChanged;
        _periodicDiscoveryTimer = new PeriodicDiscoveryTimer();
        _periodicDiscoveryTimer.Tick += PeriodicDiscoveryTimer_Tick;
        _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
        // Every 45 seconds the sync banners are refreshed and, when online, a sync cycle is run.
        _refreshTimer.Tick += async (_, _) => await RefreshSyncStateAsync();
        _refreshTimer.Start();
        // Tears down what the constructor hooked up: stops the refresh timer, detaches the
        // connectivity, network and periodic-timer events, and disposes the watcher and timer. The
        // remote-access tunnel is not touched here.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            _connectivityMonitor.OnlineStatusChanged -= ConnectivityMonitor_OnlineStatusChanged;
            _networkChangeWatcher.NetworkChanged -= NetworkChangeWatcher_NetworkChanged;
            (_networkChangeWatcher as IDisposable)?.Dispose();
            _periodicDiscoveryTimer.Tick -= PeriodicDiscoveryTimer_Tick;
            _periodicDiscoveryTimer.Dispose();
        };
        // These start without being awaited, so the constructor returns at once; each catches its
        // own failures and writes its result straight into the window's text fields.
        _ = RefreshSyncStateAsync();
        _ = RefreshCurrentSiteDisplayAsync();
        _ = RestoreVpnTunnelOnLaunchAsync();
    }

    private void AddNvrButton_Click(object sender, RoutedEventArgs e)
    {
        // Modal; blocks this window until the NVR dialog closes.
        var window = new AddNvrWindow(new NvrClient(_api), _locale) { Owner = this };
        window.ShowDialog();
    }

    private void ElectronicMapButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new ElectronicMapWindow(_api, _credentialStore, _locale, _openCameraWallWithCameras, _recordingCoordinator) { Owner = this };
        // Modeless, so the map stays open beside the discovery window.
        window.Show();
    }

    private void FenvorixOltEmsAdoptButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new FenvorixOltEmsAdoptWindow(_api, _credentialStore) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// ONVIF source for a scan. Each device's XAddr gives the display host and, when that host is
    /// an IP literal, the IP used to look up a MAC. A lookup that throws a socket or argument error
    /// leaves the MAC null, and the row is then offered for registration instead of adoption. A
    /// socket error or cancellation in the discovery call itself is stored as _onvifScanError, and
    /// the source returns no rows.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverOnvifRowsAsync()
    {
        try
        {
            // Waits 8 seconds for WS-Discovery answers.
            var discovered = await _onvifDiscoveryClient.DiscoverAsync(TimeSpan.FromSeconds(8));
            var rows = new List<UnifiedDeviceRow>();
            foreach (var device in discovered)
            {
                var displayName = ExtractHost(device.XAddr);
                var ip = ExtractIpFromXAddrForTests(device.XAddr);
                string? resolvedMac = null;
                // NVRs are never resolved to a MAC, so they always end up as register-only rows.
                if (!device.IsNvr && ip != null)
                {
                    try { resolvedMac = await _discoveryService.ResolveMacForIpAsync(ip); }
                    catch (Exception ex) when (ex is SocketException or ArgumentException) { }
                }
                rows.Add(BuildOnvifUnifiedRowForTests(ip, displayName, device.XAddr, device.IsNvr, resolvedMac));
            }
            return rows;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            _onvifScanError = ex.Message;
            return Array.Empty<UnifiedDeviceRow>();
        }
    }

    // A non-NVR ONVIF device whose MAC could be resolved becomes adoptable; everything else is
    // offered for registration only.
    internal static UnifiedDeviceRow BuildOnvifUnifiedRowForTests(
        string? ip, string displayName, string xAddr, bool isNvr, string? resolvedMac)
    {
        // Only this branch sets AdoptPayload, with a "Status unknown" claim text, because this
        // source makes no claim-status lookup. RegisterPayload is set in both branches, so the
        // ONVIF buttons work on either kind of row.
        if (!isNvr && resolvedMac != null)
        {
            return new UnifiedDeviceRow
            {
                Ip = ip,
                Mac = resolvedMac,
                Name = displayName,
                Vendor = "AldaTec",
                Sources = DiscoverySourceProtocol.Onvif,
                Status = "",
                Action = DeviceRowAction.Adopt,
                AdoptPayload = new DiscoveredDeviceRow { Ip = ip ?? "", Mac = resolvedMac, Model = "", ClaimStatusText = "Status unknown" },
                RegisterPayload = new OnvifDiscoveredDeviceRow { XAddr = xAddr, DisplayName = displayName }
            };
        }
        return new UnifiedDeviceRow
        {
            Ip = ip,
            Mac = null,
            Name = displayName,
            Vendor = "AldaTec",
            Sources = DiscoverySourceProtocol.Onvif,
            Status = "",
            Action = DeviceRowAction.Register,
            RegisterPayload = new OnvifDiscoveredDeviceRow { XAddr = xAddr, DisplayName = displayName }
        };
    }

    /// <summary>
    /// Falls back to the raw XAddr string when it does not parse as an absolute URI, so a row
    /// always has a name.
    /// </summary>
    private static string ExtractHost(string xAddr) =>
        Uri.TryCreate(xAddr, UriKind.Absolute, out var uri) ? uri.Host : xAddr;

    // Extracts just the IP address from an ONVIF device's XAddr URI (e.g.
    // "http://192.168.1.64:8080/onvif/device_service" -> "192.168.1.64"); null when the host is
    // not an IP literal.
    internal static string? ExtractIpFromXAddrForTests(string xAddr) =>
        Uri.TryCreate(xAddr, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host, out _)
            ? uri.Host
            : null;

    /// <summary>
    /// mDNS/SSDP source for a scan. Rows carry no IP or MAC and no action, so they are listed for
    /// information only and never adopted. Each run is written to the activity log before its rows
    /// are returned. A source value of "mdns" maps to Mdns, and any other value is shown as Ssdp.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverGenericRowsAsync()
    {
        try
        {
            var found = await _discoveryService.DiscoverGenericAsync(TimeSpan.FromSeconds(8));
            await _syncStore.LogActivityAsync(BuildGenericScanActivityEntry(found));
            return found.Select(d => new UnifiedDeviceRow
            {
                Ip = null,
                Mac = null,
                Name = d.Name,
                Vendor = _locale.Get("discovery.vendorUnknown"),
                Sources = d.Source == "mdns" ? DiscoverySourceProtocol.Mdns : DiscoverySourceProtocol.Ssdp,
                Status = DeviceTypeLabel(d.DeviceType),
                Action = DeviceRowAction.None
            }).ToList();
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            _genericScanError = ex.Message;
            return Array.Empty<UnifiedDeviceRow>();
        }
    }

    /// <summary>
    /// Raw ARP source. It only runs while "show all devices" is checked and returns nothing
    /// otherwise. The whole sweep gets ScanSourceTimeout; when the token fires, either the inner
    /// call or WaitAsync raises a cancellation, which is recorded as a timeout in _arpScanError.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverArpRowsAsync()
    {
        if (ShowAllDevicesCheckBox.IsChecked != true)
            return Array.Empty<UnifiedDeviceRow>();
        // WaitAsync on the same token makes the await give up at the deadline even if the inner
        // call does not watch the token.
        using var cts = new CancellationTokenSource(ScanSourceTimeout);
        try
        {
            return await DiscoverArpRowsCoreAsync(cts.Token).WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            _arpScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
        catch (TimeoutException)
        {
            _arpScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
    }

    /// <summary>
    /// Sweeps every detected local subnet at once; each ARP entry becomes a row named by its IP,
    /// with an unknown vendor and an unconfirmed status.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverArpRowsCoreAsync(CancellationToken cancellationToken)
    {
        var subnets = LocalSubnetDetector.DetectLocalSubnetCidrs();
        var discovered = await _discoveryService.DiscoverAllAsync(subnets, cancellationToken);
        return discovered.Select(e => new UnifiedDeviceRow
        {
            Ip = e.Ip,
            Mac = e.Mac,
            Name = e.Ip,
            Vendor = _locale.Get("discovery.vendorUnknown"),
            Sources = DiscoverySourceProtocol.RawArp,
            Status = _locale.Get("discovery.statusUnconfirmed"),
            Action = DeviceRowAction.None
        }).ToList();
    }

    /// <summary>
    /// Raw ARP entries for every detected local subnet, fetched only to count hosts that answered
    /// ARP but weren't recognized by any of the scan's sources -- the "unrecognized devices"
    /// informational line. Deliberately separate from DiscoverArpRowsAsync: that one only runs
    /// when the "show all devices" toggle is on, while this count query always runs and never
    /// touches _arpScanError.
    /// </summary>
    private async Task<IReadOnlyList<ArpEntry>> DiscoverAllArpEntriesForUnrecognizedCountAsync()
    {
        // Same timeout handling as the raw ARP source, but failures go to
        // _unrecognizedHostCountError, so the main error list is not affected.
        using var cts = new CancellationTokenSource(ScanSourceTimeout);
        try
        {
            var subnets = LocalSubnetDetector.DetectLocalSubnetCidrs();
            return await _discoveryService.DiscoverAllAsync(subnets, cts.Token).WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            _unrecognizedHostCountError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<ArpEntry>();
        }
        catch (TimeoutException)
        {
            _unrecognizedHostCountError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<ArpEntry>();
        }
    }

    /// <summary>
    /// SNMP source. One ScanSourceTimeout covers the sweep of all subnets together, not each
    /// subnet.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverSnmpRowsAsync()
    {
        using var cts = new CancellationTokenSource(ScanSourceTimeout);
        try
        {
            return await DiscoverSnmpRowsCoreAsync(cts.Token).WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            _snmpScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
        catch (TimeoutException)
        {
            _snmpScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
    }

    /// <summary>
    /// Sweeps each local subnet in turn with SNMP v2c, community "public" on port 161. The empty Ip
    /// in the connectivity settings is left for the scanner to fill per host. A failed subnet is
    /// skipped, and its message overwrites _snmpScanError, so when two subnets fail only the last
    /// one is reported. Devices with no sysName are named by their IP.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverSnmpRowsCoreAsync(CancellationToken cancellationToken)
    {
        var subnets = LocalSubnetDetector.DetectLocalSubnetCidrs();
        var connectivity = new SnmpConnectivityParams(Ip: string.Empty, Port: 161, Version: "v2c",
            CommunityRo: "public", V3Username: null, V3AuthProtocol: null, V3AuthPassword: null,
            V3PrivProtocol: null, V3PrivPassword: null, V3SecurityLevel: null, V3ContextEngineId: null);
        var rows = new List<UnifiedDeviceRow>();
        foreach (var cidr in subnets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SnmpScanResult result;
            try
            {
                result = await SnmpScanner.ScanAsync(cidr, connectivity, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _snmpScanError = $"{cidr}: {ex.GetType().Name}: {ex.Message}";
                continue;
            }
            if (!result.Success)
            {
                _snmpScanError = cidr + ": " + result.ErrorMessage;
                continue;
            }
            rows.AddRange(result.Devices.Select(device => new UnifiedDeviceRow
            {
                Ip = device.Ip,
                Mac = null,
                Name = string.IsNullOrEmpty(device.SysName) ? device.Ip : device.SysName,
                Vendor = _locale.Get("discovery.vendorUnknown"),
                Sources = DiscoverySourceProtocol.Snmp,
                Status = _locale.Get("discovery.statusUnconfirmed"),
                Action = DeviceRowAction.None
            }));
        }
        return rows;
    }

    /// <summary>
    /// Hands the merged scan rows to the automatic SNMP monitor when the user has enabled it,
    /// together with the tenant's enabled v2c credentials and, if the user allowed it, the
    /// default community=public probe. Runs after the scan has already rendered and never throws:
    /// any failure is logged and dropped.
    /// </summary>
    private async Task AutoMonitorSnmpDevicesAsync(IReadOnlyList<UnifiedDeviceRow> rows)
    {
        try
        {
            if (!_userPreferences.LoadAutoSnmpMonitorEnabled())
                return;
            var lanScopeKey = string.Join(",", LocalSubnetDetector.DetectLocalSubnetCidrs());
            if (string.IsNullOrEmpty(lanScopeKey))
                return;
            var profiles = await BuildAuthorizedSnmpProfilesAsync();
            var batchResult = await _autoSnmpMonitor.ProcessScanResultsAsync(rows, lanScopeKey, profiles);
            if (batchResult.CandidatesConsidered == 0)
                return;
            AppLog.Log.Info("NmsAutoMonitor",
                $"scan={lanScopeKey} candidates={batchResult.CandidatesConsidered} active={batchResult.NewlyActive} " +
                $"verifying={batchResult.StillVerifying} needsCredential={batchResult.NeedsCredential} " +
                $"verificationFailed={batchResult.VerificationFailed} notResponding={batchResult.NotResponding} " +
                $"excluded={batchResult.Excluded} profilesAvailable={profiles.Count}");
        }
        catch (Exception ex)
        {
            AppLog.Log.Warn("NmsAutoMonitor", "scan auto-monitor failed: " + ex.GetType().Name + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Collects the credentials the monitor may use. First come the tenant's enabled v2c
    /// credentials that have a read community, one profile per device id. Last comes the
    /// community=public fallback, added only if the user allowed it. A failed credential fetch is
    /// ignored, so the public fallback can still be offered on its own.
    /// </summary>
    private async Task<IReadOnlyList<AutoSnmpMonitorCredentialProfile>> BuildAuthorizedSnmpProfilesAsync()
    {
        var profiles = new List<AutoSnmpMonitorCredentialProfile>();
        try
        {
            var credsResult = await new NmsClient(_api).GetCredentialsAsync();
            if (credsResult.Success)
            {
                foreach (var cred in credsResult.Credentials)
                {
                    if (cred.Enabled && string.Equals(cred.Version, "v2c", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(cred.CommunityRo))
                    {
                        profiles.Add(new AutoSnmpMonitorCredentialProfile(
                            $"tenant-credential-device-{cred.DeviceId}", "v2c",
                            cred.CommunityRo, null, null, null, null, null, null, null, false));
                    }
                }
            }
        }
        catch (HttpRequestException) { }

        if (_userPreferences.LoadAllowDefaultSnmpCommunityProbe())
        {
            profiles.Add(new AutoSnmpMonitorCredentialProfile(
                "default-community-public", "v2c", "public", null, null, null, null, null, null, null, IsDefaultCommunityFallback: true));
        }
        return profiles;
    }

    /// <summary>
    /// Maps the generic-discovery device type to a localized label; any type outside the three
    /// listed, including an empty one, gets the generic label.
    /// </summary>
    private string DeviceTypeLabel(string deviceType)
    {
        return deviceType switch
        {
            "printer" => _locale.Get("genericDiscovery.typePrinter"),
            "nas" => _locale.Get("genericDiscovery.typeNas"),
            "media_renderer" => _locale.Get("genericDiscovery.typeMediaRenderer"),
            _ => _locale.Get("genericDiscovery.typeGeneric"),
        };
    }

    /// <summary>
    /// Asks for credentials, then tries to read model and serial number over ONVIF. If that read
    /// fails, the values stay null and the add dialog opens without them instead of aborting.
    /// </summary>
    private async void RegisterOnvifDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;

        // Cancelling the prompt ends the flow before any network call is made.
        var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
        if (promptWindow.ShowDialog() != true)
            return;

        string? name = null;
        string? sn = null;
        try
        {
            var info = await _onvifDeviceClient.GetDeviceInformationAsync(row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword);
            name = info.Model;
            sn = info.SerialNumber;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException) { }

        // The ONVIF XAddr already carries the device's LAN IP -- hand it to the add flow so it
        // targets that specific host.
        var deviceIp = ExtractIpFromXAddrForTests(row.XAddr);
        var window = new AddNvrWindow(new NvrClient(_api), _locale, name, sn, deviceIp) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Tries to get the stream URI without credentials first. Only an authentication-required
    /// answer triggers the prompt, and the call is retried with what the user typed. The button is
    /// disabled for the whole exchange and re-enabled in finally, including when the user cancels
    /// the prompt.
    /// </summary>
    private async void RegisterOnvifCameraButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;

        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            OnvifStreamUriResult streamResult;
            try
            {
                streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr);
            }
            catch (OnvifAuthenticationRequiredException)
            {
                var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
                if (promptWindow.ShowDialog() != true)
                    return;
                streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword);
            }

            // Uses the XAddr host as the camera's address; when the XAddr does not parse, the
            // display name is sent instead.
            var hostFromXAddr = Uri.TryCreate(row.XAddr, UriKind.Absolute, out var xAddrUri) ? xAddrUri.Host : row.DisplayName;
            await _deviceListClient.RegisterOnvifCameraAsync(row.DisplayName, hostFromXAddr, streamResult.Uri);
            MessageBox.Show(
                string.Format(_locale.Get("onvifDiscovery.registerCameraSucceeded"), row.DisplayName),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException or UriFormatException)
        {
            MessageBox.Show(
                string.Format(_locale.Get("onvifDiscovery.registerCameraFailed"), ex.Message),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same anonymous-then-prompt stream lookup as registration, then opens the player as a live
    /// stream. The detection list is empty and start index -1, so no recorded detection is
    /// selected. The window is shown before LoadAsync runs, so a load failure leaves it open while
    /// the warning is displayed.
    /// </summary>
    private async void ViewLiveButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;

        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            OnvifStreamUriResult streamResult;
            try
            {
                streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr);
            }
            catch (OnvifAuthenticationRequiredException)
            {
                var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
                if (promptWindow.ShowDialog() != true)
                    return;
                streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword);
            }

            var playerWindow = new RecordingPlayerWindow { Owner = this };
            playerWindow.Show();
            await playerWindow.LoadAsync(new Uri(streamResult.Uri), new List<DetectionRowItem>(), startIndex: -1, startPosition: TimeSpan.Zero, isLiveStream: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException or UriFormatException)
        {
            MessageBox.Show(
                string.Format(_locale.Get("discovery.viewLiveFailed"), ex.Message),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Credentials are asked for up front. LoadAsync runs before the dialog is shown, so a device
    /// that cannot be read produces a warning and the config window is never displayed.
    /// </summary>
    private async void ConfigureButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;

        var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
        if (promptWindow.ShowDialog() != true)
            return;

        var configWindow = new DeviceConfigWindow(_onvifDeviceClient, _cameraXaiConfigClient, _locale, row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword) { Owner = this };
        try
        {
            await configWindow.LoadAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            MessageBox.Show(string.Format(_locale.Get("discovery.configureFailed"), ex.Message), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        configWindow.ShowDialog();
    }

    /// <summary>
    /// Same load-then-show order as ConfigureButton_Click, but the PTZ window is modeless.
    /// </summary>
    private async void PtzButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;

        var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
        if (promptWindow.ShowDialog() != true)
            return;

        var ptzWindow = new PtzControlWindow(_onvifPtzClient, _locale, row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword) { Owner = this };
        try
        {
            await ptzWindow.LoadAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            MessageBox.Show(string.Format(_locale.Get("ptz.failed"), ex.Message), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ptzWindow.Show();
    }

    /// <summary>
    /// Runs as each row's record button is created, so rows of cameras that are already recording
    /// show "stop" instead of "record". Rows without a MAC keep the default label, because
    /// recordings are keyed by MAC.
    /// </summary>
    private void RecordButton_Loaded(object sender, RoutedEventArgs e)
    {
        if (_recordingCoordinator == null || sender is not Button button || button.Tag is not OnvifDiscoveredDeviceRow row || string.IsNullOrEmpty(row.Mac))
            return;
        if (_recordingCoordinator.GetStatus(row.Mac).IsRecording)
            button.Content = _locale.Get("discovery.stopRecordButton");
    }

    /// <summary>
    /// Toggles recording for the row's MAC. A running recording is stopped. Otherwise the stream
    /// URI is fetched, with a credential prompt on an authentication error, and recording starts.
    /// The label is then set from the coordinator's status after the action, not from the branch
    /// taken, so it matches the actual state.
    /// </summary>
    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;
        if (_recordingCoordinator == null)
        {
            MessageBox.Show(_locale.Get("discovery.recordingUnavailable"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrEmpty(row.Mac))
        {
            MessageBox.Show(_locale.Get("discovery.recordingNoMac"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            if (_recordingCoordinator.GetStatus(row.Mac).IsRecording)
            {
                await _recordingCoordinator.StopCameraAsync(row.Mac);
            }
            else
            {
                OnvifStreamUriResult streamResult;
                try
                {
                    streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr);
                }
                catch (OnvifAuthenticationRequiredException)
                {
                    var promptWindow = new DeviceCredentialPromptWindow(_locale, row.DisplayName, defaultUsername: "admin", defaultPassword: "") { Owner = this };
                    if (promptWindow.ShowDialog() != true)
                        return;
                    streamResult = await _onvifMediaClient.GetStreamUriAsync(row.XAddr, promptWindow.ResultUsername, promptWindow.ResultPassword);
                }
                await _recordingCoordinator.StartCameraAsync(row.Mac, streamResult.Uri);
            }
            button.Content = _locale.Get(_recordingCoordinator.GetStatus(row.Mac).IsRecording
                ? "discovery.stopRecordButton"
                : "discovery.recordButton");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException or UriFormatException or FfmpegProvisioningException)
        {
            MessageBox.Show(string.Format(_locale.Get("discovery.recordingFailed"), ex.Message), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the local recordings browser for the row's MAC; it needs both a coordinator and a MAC,
    /// the same as RecordButton_Click.
    /// </summary>
    private void RecordingsButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OnvifDiscoveredDeviceRow row)
            return;
        if (_recordingCoordinator == null)
        {
            MessageBox.Show(_locale.Get("discovery.recordingUnavailable"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrEmpty(row.Mac))
        {
            MessageBox.Show(_locale.Get("discovery.recordingNoMac"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new LocalRecordingsWindow(_recordingCoordinator, _locale, row.Mac, row.DisplayName) { Owner = this }.Show();
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        await RunScanAsync();
    }

    /// <summary>
    /// Single scan routine shared by the scan button, the search-on-launch restore, network changes
    /// and the periodic timer. ScanButton.IsEnabled works as the busy flag, so a trigger that
    /// arrives while a scan is running returns at once instead of starting a second one.
    /// </summary>
    private async Task RunScanAsync()
    {
        if (!ScanButton.IsEnabled)
            return;
        ScanButton.IsEnabled = false;
        // Refresh the OUI prefix list from the server before the scan relies on it.
        await OuiPrefixSync.SyncAsync(new ApiAldaTecOuiSource(_api));
        // Error fields from the previous scan are cleared so they cannot leak into this scan's
        // status line.
        _onvifScanError = null;
        _genericScanError = null;
        _pingScanError = null;
        _arpScanError = null;
        _snmpScanError = null;
        _unrecognizedHostCountError = null;
        _manualScanSummary = null;
        UnifiedScanStatusText.Text = _locale.Get("discovery.scanning");
        UnifiedScanStatusText.ToolTip = null;
        try
        {
            // Every source task is created up front so they all run in parallel; instead of
            // waiting for the slowest one, rows are merged and rendered each time any source
            // completes.
            var pingTask = DiscoverPingRowsAsync();
            var onvifTask = DiscoverOnvifRowsAsync();
            var genericTask = DiscoverGenericRowsAsync();
            var arpTask = DiscoverArpRowsAsync();
            var snmpTask = DiscoverSnmpRowsAsync();
            // The unrecognized-host count is left out of the pending list below: it does not
            // render rows and is only awaited in the final WhenAll.
            var unrecognizedArpTask = DiscoverAllArpEntriesForUnrecognizedCountAsync();

            var pending = new List<Task> { pingTask, onvifTask, genericTask, arpTask, snmpTask };
            while (pending.Count > 0)
            {
                var completed = await Task.WhenAny(pending);
                pending.Remove(completed);

                // A task that is still running or has faulted counts as empty here, so the table
                // grows as sources finish. For example, once ONVIF finishes first, only its rows
                // are merged and shown; when ping finishes next, both sets are merged again.
                var pingPartial = pingTask.IsCompletedSuccessfully ? pingTask.Result : Array.Empty<UnifiedDeviceRow>();
                var onvifPartial = onvifTask.IsCompletedSuccessfully ? onvifTask.Result : Array.Empty<UnifiedDeviceRow>();
                var genericPartial = genericTask.IsCompletedSuccessfully ? genericTask.Result : Array.Empty<UnifiedDeviceRow>();
                var arpPartial = arpTask.IsCompletedSuccessfully ? arpTask.Result : Array.Empty<UnifiedDeviceRow>();
                var snmpPartial = snmpTask.IsCompletedSuccessfully ? snmpTask.Result : Array.Empty<UnifiedDeviceRow>();

                var partial = UnifiedDiscoveryMerger.Merge(pingPartial, onvifPartial, genericPartial, arpPartial, snmpPartial);
                RenderUnifiedRows(partial);
                if (pending.Count > 0)
                    UnifiedScanStatusText.Text = partial.Count > 0
                        ? string.Format(_locale.Get("discovery.scanningFound"), partial.Count)
                        : _locale.Get("discovery.scanning");
            }

            // Each source catches its expected failures and returns empty. An exception outside
            // those filters faults its task, and this WhenAll then throws into the outer catch,
            // which reports the whole scan as failed.
            await Task.WhenAll(pingTask, onvifTask, genericTask, arpTask, snmpTask, unrecognizedArpTask);

            // Merged once more from the final results; the table is identical to the last partial
            // render, and this list is what the count and the auto-monitor see.
            var mergedRows = UnifiedDiscoveryMerger.Merge(
                pingTask.Result, onvifTask.Result, genericTask.Result, arpTask.Result, snmpTask.Result);
            RenderUnifiedRows(mergedRows);
            // Runs after the table is rendered, outside the scan's own timing path.
            _ = AutoMonitorSnmpDevicesAsync(mergedRows);
            // Counts ARP-answering hosts that are not among the merged rows.
            var unrecognizedHostCount = UnifiedDiscoveryMerger.CountUnrecognizedHosts(unrecognizedArpTask.Result, mergedRows);
            var errors = new List<string>();
            if (_onvifScanError != null)
                errors.Add(string.Format(_locale.Get("onvifDiscovery.scanFailed"), _onvifScanError));
            if (_genericScanError != null)
                errors.Add(string.Format(_locale.Get("genericDiscovery.scanFailed"), _genericScanError));
            if (_pingScanError != null)
                errors.Add("Ping/ARP sweep: " + _pingScanError);
            if (_arpScanError != null)
                errors.Add("Raw ARP sweep: " + _arpScanError);
            if (_snmpScanError != null)
                errors.Add("SNMP sweep: " + _snmpScanError);
            // For example, 5 rows and an SNMP error give "found 5" with the error in the tooltip;
            // 0 rows and an SNMP error put the error text into the main line instead.
            var (statusMessage, statusTooltip) = BuildScanStatusMessageForTests(
                mergedRows.Count, errors, _locale.Get("discovery.foundCount"),
                _locale.Get("discovery.foundCountWithErrors"), _locale.Get("discovery.noneFound"));
            var unrecognizedHint = BuildUnrecognizedHostHintForTests(
                unrecognizedHostCount, _locale.Get("discovery.unrecognizedHostsHint"));
            UnifiedScanStatusText.Text = unrecognizedHint == null
                ? statusMessage
                : statusMessage + " " + unrecognizedHint;
            UnifiedScanStatusText.ToolTip = statusTooltip;
            // The manual-range note is appended to whatever tooltip the status builder chose, or
            // becomes the tooltip on its own.
            if (_manualScanSummary != null)
                UnifiedScanStatusText.ToolTip = statusTooltip == null
                    ? _manualScanSummary
                    : statusTooltip + " " + _manualScanSummary;
            // Pushes the discovered_device items just queued by the ping source through sync when
            // online.
            await RefreshSyncStateAsync();
        }
        catch (Exception ex)
        {
            UnifiedScanStatusText.Text = string.Format(_locale.Get("discovery.scanFailed"), ex.Message);
            UnifiedScanStatusText.ToolTip = null;
            MessageBox.Show("Scan failed: " + ex.Message, "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enabling the button also releases the busy guard at the top of this method.
            ScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the scan summary line plus its tooltip (per-source error details) shown next to
    /// "Found N device(s)".
    /// </summary>
    internal static (string Message, string? Tooltip) BuildScanStatusMessageForTests(
        int foundCount, IReadOnlyList<string> errors, string foundCountTemplate,
        string foundCountWithErrorsTemplate, string noneFoundText)
    {
        if (errors.Count > 0 && foundCount > 0)
        {
            return (string.Format(foundCountTemplate, foundCount), string.Join(" ", errors));
        }
        if (errors.Count > 0)
        {
            return (string.Format(foundCountWithErrorsTemplate, foundCount, string.Join(" ", errors)), null);
        }
        return (foundCount == 0 ? noneFoundText : string.Format(foundCountTemplate, foundCount), null);
    }

    /// <summary>
    /// Builds the "Unrecognized hosts" informational line appended to the scan result status
    /// text, or null when there are none.
    /// </summary>
    internal static string? BuildUnrecognizedHostHintForTests(int unrecognizedCount, string hintTemplate)
    {
        // Zero or a negative count gives null, so RunScanAsync shows the status message alone
        // without a trailing space.
        if (unrecognizedCount <= 0)
            return null;
        return string.Format(hintTemplate, unrecognizedCount);
    }

    /// <summary>
    /// Ping/probe source. Timeouts are applied per subnet or per manual range one level down; these
    /// catches turn any cancellation that still escapes into the same timeout message.
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverPingRowsAsync()
    {
        try
        {
            return await DiscoverPingRowsCoreAsync();
        }
        catch (OperationCanceledException)
        {
            _pingScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
        catch (TimeoutException)
        {
            _pingScanError = $"timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<UnifiedDeviceRow>();
        }
    }

    /// <summary>
    /// Text in the scan-range box overrides subnet detection entirely, so only the typed range is
    /// probed.
    /// </summary>
    private async Task<IReadOnlyList<ProbedDevice>> DiscoverAldaTecDevicesPerSubnetAsync()
    {
        var manualRange = ScanRangeBox.Text.Trim();
        if (manualRange.Length > 0)
            return await DiscoverAldaTecDevicesInManualRangeAsync(manualRange);

        // Each detected local subnet is scanned on its own (one subnet timing out never hides
        // another's results), devices are deduped by MAC, and the loop stops at the first subnet
        // that found anything.
        var subnets = LocalSubnetDetector.DetectLocalSubnetCidrs();
        var discovered = new List<ProbedDevice>();
        var seenMac = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cidr in subnets)
        {
            using var cts = new CancellationTokenSource(ScanSourceTimeout);
            IReadOnlyList<ProbedDevice> found;
            try
            {
                found = await _discoveryService.DiscoverAsync(cidr, includeMacOuiFallback: true, cts.Token).WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                _pingScanError = $"subnet {cidr} timed out after {ScanSourceTimeout.TotalSeconds:0}s";
                continue;
            }
            catch (TimeoutException)
            {
                _pingScanError = $"subnet {cidr} timed out after {ScanSourceTimeout.TotalSeconds:0}s";
                continue;
            }
            foreach (var device in found)
            {
                // A device with an empty MAC is always kept, because the short-circuit skips the
                // set; a repeated non-empty MAC is dropped, compared without regard to case.
                if (string.IsNullOrEmpty(device.Mac) || seenMac.Add(device.Mac))
                    discovered.Add(device);
            }
            // A subnet that timed out or found nothing lets the loop go on to the next one; the
            // first subnet with any result ends the search.
            if (found.Count > 0)
                break;
        }
        return discovered;
    }

    private async Task<IReadOnlyList<ProbedDevice>> DiscoverAldaTecDevicesInManualRangeAsync(string manualRange)
    {
        // Two size checks guard the sweep: a cheap check on the CIDR prefix before the range is
        // expanded, and a check on the expanded address list after parsing.
        const int MaxAddresses = ManualScanRangeMaxAddresses;

        // Reject a CIDR whose prefix length alone already exceeds the cap, before it is expanded.
        if (manualRange.Contains('/'))
        {
            var cidrPieces = manualRange.Split('/');
            if (cidrPieces.Length == 2 && int.TryParse(cidrPieces[1], out var prefixLength)
                && prefixLength >= 0 && prefixLength <= 32)
            {
                // The address count is 2^(32 − prefix). For example, /20 gives 1 << 12 = 4096,
                // which equals the cap and passes, while /19 gives 8192 and is rejected. A /32 is
                // one address. The long arithmetic means /0 gives 2^32 without overflowing.
                var unclampedCount = prefixLength >= 32 ? 1L : 1L << (32 - prefixLength);
                if (unclampedCount > MaxAddresses)
                {
                    _pingScanError = string.Format(_locale.Get("discovery.scanRangeTooLarge"), unclampedCount, MaxAddresses);
                    return Array.Empty<ProbedDevice>();
                }
            }
        }

        IReadOnlyList<string> parsed;
        try
        {
            // A parse failure puts the parser's message into the error text and the source returns
            // no devices.
            parsed = IpRangeParser.Parse(manualRange);
        }
        catch (FormatException ex)
        {
            _pingScanError = string.Format(_locale.Get("discovery.scanRangeInvalid"), ex.Message);
            return Array.Empty<ProbedDevice>();
        }

        // Reject the whole range outright rather than silently scanning only part of it.
        if (parsed.Count > ManualScanRangeMaxAddresses)
        {
            _pingScanError = string.Format(_locale.Get("discovery.scanRangeTooLarge"), parsed.Count, ManualScanRangeMaxAddresses);
            return Array.Empty<ProbedDevice>();
        }

        // A CIDR is passed through as typed; any other input is handed over as one /32 per address.
        var manualRangeEntries = manualRange.Contains('/')
            ? (IReadOnlyList<string>)new List<string> { manualRange }
            : parsed.Select(ip => ip + "/32").ToList();
        // Set only after both size checks passed, so a rejected range leaves no summary in the
        // tooltip.
        _manualScanSummary = string.Format(_locale.Get("discovery.scanRangeProbedSummary"), parsed.Count, manualRange);
        using var timeoutCts = new CancellationTokenSource(ScanSourceTimeout);
        try
        {
            return await _discoveryService.DiscoverAsync(manualRangeEntries, timeoutCts.Token).WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            _pingScanError = $"manual range {manualRange} timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<ProbedDevice>();
        }
        catch (TimeoutException)
        {
            _pingScanError = $"manual range {manualRange} timed out after {ScanSourceTimeout.TotalSeconds:0}s";
            return Array.Empty<ProbedDevice>();
        }
    }

    /// <summary>
    /// Turns probed devices into adoptable rows and queues each one for sync. Claim status is
    /// fetched in one call for all MACs. If that call fails with an HTTP error, each row says
    /// "Status unknown" instead of guessing. A device counts as adopted only when it is in the
    /// answer and marked claimed; otherwise it is "Not adopted".
    /// </summary>
    private async Task<IReadOnlyList<UnifiedDeviceRow>> DiscoverPingRowsCoreAsync()
    {
        var discovered = await DiscoverAldaTecDevicesPerSubnetAsync();
        IReadOnlyDictionary<string, ClaimStatusEntry> claimStatus = new Dictionary<string, ClaimStatusEntry>();
        var claimStatusAvailable = true;
        if (discovered.Count > 0)
        {
            try
            {
                claimStatus = await _claimStatusClient.CheckAsync(discovered.Select(d => d.Mac).ToList());
            }
            catch (HttpRequestException)
            {
                // Best-effort hint -- not a reason to block this scan's own result.
                claimStatusAvailable = false;
            }
        }

        var rows = discovered.Select(d =>
        {
            // The "Already adopted (" prefix is what AdoptButton_Click checks for to ask about a
            // forced adoption, so the wording here and the check there have to stay in step.
            var statusText = !claimStatusAvailable
                ? "Status unknown"
                : claimStatus.TryGetValue(d.Mac, out var entry) && entry.Claimed
                    ? "Already adopted (" + entry.Name + ")"
                    : "Not adopted";
            // OUI-only rows fall back from hostname to model to the localized "via MAC" label.
            // Rows confirmed by a probe fall back from hostname to model only, so their name can
            // be empty.
            var ouiOnlyName = string.IsNullOrEmpty(d.Hostname)
                ? (string.IsNullOrEmpty(d.Model) ? _locale.Get("discovery.vendorAldaTecViaMac") : d.Model)
                : d.Hostname;
            return new UnifiedDeviceRow
            {
                Ip = d.Ip,
                Mac = d.Mac,
                Name = d.IdentifiedByOuiOnly
                    ? ouiOnlyName
                    : (string.IsNullOrEmpty(d.Hostname) ? d.Model : d.Hostname),
                Vendor = d.IdentifiedByOuiOnly ? _locale.Get("discovery.vendorAldaTecViaMac") : _locale.Get("discovery.vendorAldaTec"),
                Sources = d.IdentifiedByOuiOnly
                    ? DiscoverySourceProtocol.MacOui
                    : DiscoverySourceProtocol.Ping,
                Status = statusText,
                Action = DeviceRowAction.Adopt,
                AdoptPayload = new DiscoveredDeviceRow { Ip = d.Ip, Mac = d.Mac, Model = d.Model, ClaimStatusText = statusText }
            };
        }).ToList();

        // Every probed device is queued as a discovered_device item. The completion entry is
        // logged even when nothing was found, with a deviceCount of 0.
        foreach (var device in discovered)
            await _syncStore.EnqueueAsync(BuildDiscoveredDeviceItem(device));
        await _syncStore.LogActivityAsync(new ActivityLogEntry
        {
            ClientItemId = Guid.NewGuid(),
            EventType = "scan_completed",
            DetailJson = JsonSerializer.Serialize(new { deviceCount = discovered.Count }),
            OccurredAt = DateTime.UtcNow,
            Synced = false
        });
        return rows;
    }

    /// <summary>
    /// Each call replaces ItemsSource with a new list. WPF keeps one default view per collection
    /// instance, so a sort applied through a header click does not carry over to the next render.
    /// </summary>
    private void RenderUnifiedRows(IReadOnlyList<UnifiedDeviceRow> rows)
    {
        DeviceList.ItemsSource = rows.Select(r =>
        {
            // Keep the ONVIF payload's MAC in step with the merged row's MAC, so the row's
            // recording actions key on the same device.
            if (r.RegisterPayload is OnvifDiscoveredDeviceRow onvifRow && onvifRow.Mac != r.Mac)
            {
                // A new row is built instead of mutating the one passed in.
                r = new UnifiedDeviceRow
                {
                    Ip = r.Ip,
                    Mac = r.Mac,
                    Name = r.Name,
                    Vendor = r.Vendor,
                    Sources = r.Sources,
                    Status = r.Status,
                    Action = r.Action,
                    AdoptPayload = r.AdoptPayload,
                    RegisterPayload = new OnvifDiscoveredDeviceRow { XAddr = onvifRow.XAddr, DisplayName = onvifRow.DisplayName, Mac = r.Mac }
                };
            }
            return new UnifiedDeviceDisplayRow
            {
                Row = r,
                SourceText = string.Join("+", new[]
                {
                    (r.Sources & DiscoverySourceProtocol.Ping) != 0 ? _locale.Get("discovery.sourcePing") : null,
                    (r.Sources & DiscoverySourceProtocol.MacOui) != 0 ? _locale.Get("discovery.sourceMac") : null,
                    (r.Sources & DiscoverySourceProtocol.Onvif) != 0 ? _locale.Get("discovery.sourceOnvif") : null,
                    (r.Sources & DiscoverySourceProtocol.Mdns) != 0 ? _locale.Get("discovery.sourceMdns") : null,
                    (r.Sources & DiscoverySourceProtocol.Ssdp) != 0 ? _locale.Get("discovery.sourceSsdp") : null,
                    (r.Sources & DiscoverySourceProtocol.RawArp) != 0 ? _locale.Get("discovery.sourceArp") : null,
                    (r.Sources & DiscoverySourceProtocol.Snmp) != 0 ? _locale.Get("discovery.sourceSnmp") : null
                }.Where(s => s is not null))
            };
        }).ToList();
    }

    /// <summary>
    /// Padding headers, columns not in the mapping below and an empty table do nothing. Sorting
    /// goes through the default collection view, so the underlying list is not reordered.
    /// </summary>
    private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not GridViewColumnHeader header || header.Role == GridViewColumnHeaderRole.Padding || header.Column == null || DeviceList.ItemsSource == null)
            return;

        string? sortProperty = null;
        if (header.Column == IpColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.Ip);
        else if (header.Column == MacColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.Mac);
        else if (header.Column == NameColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.Name);
        else if (header.Column == VendorColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.Vendor);
        else if (header.Column == SourceColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.SourceText);
        else if (header.Column == StatusColumn) sortProperty = nameof(UnifiedDeviceDisplayRow.Status);
        if (sortProperty == null)
            return;

        // A second click on the same header while it is ascending switches to descending. Any
        // other click, including the first click on a new header, sorts ascending.
        var direction = header == _sortedColumnHeader && _lastSortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        var view = CollectionViewSource.GetDefaultView(DeviceList.ItemsSource);
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(sortProperty, direction));
        view.Refresh();

        _sortedColumnHeader = header;
        _lastSortDirection = direction;
    }

    private async void RemoteAccessToggle_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole enable or disable run so a double click cannot start two runs at
        // once.
        RemoteAccessToggle.IsEnabled = false;
        try
        {
            if (_activeVpnClientId == null)
                await EnableRemoteAccessAsync();
            else
                await DisableRemoteAccessAsync();
        }
        finally
        {
            RemoteAccessToggle.IsEnabled = true;
        }
    }

    private void DownloadWireGuardButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.wireguard.com/install/") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private async void RemoteAccessRetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Hidden before retrying; EnableRemoteAccessAsync shows them again if this attempt fails
        // too.
        RemoteAccessRetryButton.Visibility = Visibility.Collapsed;
        DownloadWireGuardButton.Visibility = Visibility.Collapsed;
        await EnableRemoteAccessAsync();
    }

    private const int RemoteAccessMaxAttempts = 3;

    /// <summary>
    /// Tries up to three times. Each attempt creates a new backend client named after the machine,
    /// fetches its config, writes it to the temp folder and installs and starts the tunnel. A
    /// missing WireGuard install stops at once with a download offer. Other failures wait 2 seconds
    /// after attempt 1 and 4 seconds after attempt 2; if attempt 3 fails too, the error is shown
    /// with a retry button.
    /// </summary>
    private async Task EnableRemoteAccessAsync()
    {
        for (var attempt = 1; attempt <= RemoteAccessMaxAttempts; attempt++)
        {
            RemoteAccessStatusText.Text = attempt == 1 ? "Connecting…" : $"Connecting… (attempt {attempt}/{RemoteAccessMaxAttempts})";
            try
            {
                var deviceName = Environment.MachineName;
                var client = await _vpnTunnelClient.CreateAsync(deviceName);
                var config = await _vpnTunnelClient.GetConfigAsync(client.Id);
                var tempDir = Path.GetTempPath();
                var confPath = Path.Combine(tempDir, config.Filename);
                await File.WriteAllTextAsync(confPath, config.Config);
                var tunnelName = Path.GetFileNameWithoutExtension(config.Filename);
                // If the install fails, the config file just written is removed before the error
                // goes on to the retry logic.
                try
                {
                    await _wireGuardTunnelManager.InstallAndStartAsync(tunnelName, confPath);
                }
                catch
                {
                    File.Delete(confPath);
                    throw;
                }
                // The active fields are set only after the install succeeded, so a failed attempt
                // leaves the toggle in its off state.
                _activeVpnClientId = client.Id;
                _activeTunnelName = tunnelName;
                _activeConfPath = confPath;
                StartHubEndpointMonitor(config.Config, tunnelName, confPath);
                // The tunnel is already running; a failure to persist the id only means it will
                // not be restored on the next launch.
                try
                {
                    _credentialStore.SaveVpnClientId(client.Id);
                }
                catch (InvalidOperationException) { }
                RemoteAccessStatusText.Text = "On";
                RemoteAccessToggle.IsChecked = true;
                RemoteAccessRetryButton.Visibility = Visibility.Collapsed;
                DownloadWireGuardButton.Visibility = Visibility.Collapsed;
                // The VPN subnet scan only makes sense while the tunnel is up, so it is enabled
                // here and disabled again on teardown.
                VpnScanSubnetBox.IsEnabled = VpnScanButton.IsEnabled = true;
                return;
            }
            catch (WireGuardNotFoundException ex)
            {
                RemoteAccessStatusText.Text = ex.Message;
                RemoteAccessToggle.IsChecked = false;
                DownloadWireGuardButton.Visibility = Visibility.Visible;
                RemoteAccessRetryButton.Visibility = Visibility.Visible;
                return;
            }
            catch (Exception ex)
            {
                if (attempt == RemoteAccessMaxAttempts)
                {
                    RemoteAccessStatusText.Text = $"Failed to enable remote access after {RemoteAccessMaxAttempts} attempts: {ex.Message}";
                    RemoteAccessToggle.IsChecked = false;
                    RemoteAccessRetryButton.Visibility = Visibility.Visible;
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
            }
        }
    }

    /// <summary>
    /// Tears down in a fixed order: stop the DNS monitor, uninstall the local tunnel, delete the
    /// backend client, remove the config file, then clear the in-memory and stored state. If any
    /// step throws, the active fields stay set, so the next toggle click runs this method again
    /// instead of trying to enable.
    /// </summary>
    private async Task DisableRemoteAccessAsync()
    {
        if (_activeVpnClientId is not int clientId || _activeTunnelName is not string tunnelName)
            return;

        RemoteAccessStatusText.Text = "Disconnecting…";
        var localTornDown = false;
        var backendTornDown = false;
        try
        {
            // Stopped first so the monitor cannot reinstall the tunnel while it is being removed.
            StopHubEndpointMonitor();
            await _wireGuardTunnelManager.UninstallAsync(tunnelName);
            localTornDown = true;

            await _vpnTunnelClient.DeleteAsync(clientId);
            backendTornDown = true;

            if (_activeConfPath is string confPath && File.Exists(confPath))
                File.Delete(confPath);
            _activeVpnClientId = null;
            _activeTunnelName = null;
            _activeConfPath = null;
            _credentialStore.ClearVpnClientId();
            RemoteAccessStatusText.Text = "Off";
            RemoteAccessToggle.IsChecked = false;
            VpnScanSubnetBox.IsEnabled = VpnScanButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // Track which step failed so the status line can name it precisely.
            RemoteAccessStatusText.Text = localTornDown == backendTornDown
                ? "Failed to disable remote access: " + ex.Message
                : $"Partial failure disabling remote access (local tunnel {(localTornDown ? "removed" : "still present")}, backend client {(backendTornDown ? "removed" : "still present")}): {ex.Message}";
        }
    }

    /// <summary>
    /// Creates and starts a dynamic-hostname failover monitor pointed at the same
    /// tunnel-name/conf-path pair the just-completed install/restore used. No-op (monitor left null)
    /// when the configured endpoint host is already an IP literal -- nothing to re-resolve.
    /// </summary>
    private void StartHubEndpointMonitor(string confText, string tunnelName, string confPath)
    {
        // Any previous monitor is disposed first, so a restore or re-enable never leaves two
        // monitors running.
        _hubEndpointMonitor?.Dispose();
        _hubEndpointMonitor = null;

        var endpointHost = WireGuardConfigParser.TryGetEndpointHost(confText);
        if (string.IsNullOrWhiteSpace(endpointHost) || IPAddress.TryParse(endpointHost, out _))
            return;

        // The reconnector reinstalls through the same tunnel manager, using the name and path
        // captured here for this install.
        var reconnector = new WireGuardHubTunnelReconnector(_wireGuardTunnelManager, () => (tunnelName, confPath));
        _hubEndpointMonitor = new HubEndpointFailoverMonitor(
            endpointHost,
            new SystemDnsResolver(),
            reconnector,
            message => AppFileLog.Append("HubEndpointFailoverMonitor", message)
        );
    }

    private void StopHubEndpointMonitor()
    {
        _hubEndpointMonitor?.Dispose();
        _hubEndpointMonitor = null;
    }

    /// <summary>
    /// Probes a subnet typed by the user while the tunnel is up and replaces the table with the
    /// result. Every row is marked "Not adopted" because no claim-status lookup is made, and
    /// nothing is queued for sync here. The whole probe gets ScanSourceTimeout, and a timeout is
    /// reported as no host in the subnet answering.
    /// </summary>
    private async void VpnScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeVpnClientId is not int clientId)
            return;
        var cidr = VpnScanSubnetBox.Text.Trim();
        if (string.IsNullOrEmpty(cidr))
        {
            MessageBox.Show("Enter a subnet to scan, e.g. 192.168.1.0/24.", "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        VpnScanButton.IsEnabled = false;
        try
        {
            IReadOnlyList<UnifiedDeviceRow> rows;
            using (var cts = new CancellationTokenSource(ScanSourceTimeout))
            {
                var discovered = await _discoveryService.DiscoverAsync(cidr, includeMacOuiFallback: true, cts.Token).WaitAsync(cts.Token);
                rows = discovered.Select(d => new UnifiedDeviceRow
                {
                    Ip = d.Ip,
                    Mac = d.Mac,
                    Name = d.IdentifiedByOuiOnly
                        ? (string.IsNullOrEmpty(d.Hostname) ? (string.IsNullOrEmpty(d.Model) ? _locale.Get("discovery.vendorAldaTecViaMac") : d.Model) : d.Hostname)
                        : (string.IsNullOrEmpty(d.Hostname) ? d.Model : d.Hostname),
                    Vendor = d.IdentifiedByOuiOnly ? _locale.Get("discovery.vendorAldaTecViaMac") : _locale.Get("discovery.vendorAldaTec"),
                    Sources = d.IdentifiedByOuiOnly
                        ? DiscoverySourceProtocol.MacOui
                        : DiscoverySourceProtocol.Ping,
                    Status = "Not adopted",
                    Action = DeviceRowAction.Adopt,
                    AdoptPayload = new DiscoveredDeviceRow { Ip = d.Ip, Mac = d.Mac, Model = d.Model, ClaimStatusText = "Not adopted" }
                }).ToList();
            }
            RenderUnifiedRows(rows);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            MessageBox.Show(
                $"VPN scan timed out after {ScanSourceTimeout.TotalSeconds:0}s -- no host in {cidr} answered.",
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("VPN scan failed: " + ex.Message, "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            VpnScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs once from the constructor. When a client id was saved by an earlier enable, it fetches
    /// that client's config and installs the tunnel again, without creating a new backend client.
    /// Any failure forgets the saved id, so the next launch does not retry a session that could not
    /// be restored.
    /// </summary>
    private async Task RestoreVpnTunnelOnLaunchAsync()
    {
        if (_credentialStore.LoadVpnClientId() is not int clientId)
            return;

        RemoteAccessStatusText.Text = "Reconnecting…";
        try
        {
            var config = await _vpnTunnelClient.GetConfigAsync(clientId);
            var tempDir = Path.GetTempPath();
            var confPath = Path.Combine(tempDir, config.Filename);
            await File.WriteAllTextAsync(confPath, config.Config);
            var tunnelName = Path.GetFileNameWithoutExtension(config.Filename);
            try
            {
                await _wireGuardTunnelManager.InstallAndStartAsync(tunnelName, confPath);
            }
            catch
            {
                File.Delete(confPath);
                throw;
            }
            _activeVpnClientId = clientId;
            _activeTunnelName = tunnelName;
            _activeConfPath = confPath;
            StartHubEndpointMonitor(config.Config, tunnelName, confPath);
            RemoteAccessStatusText.Text = "On";
            RemoteAccessToggle.IsChecked = true;
            VpnScanSubnetBox.IsEnabled = VpnScanButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _credentialStore.ClearVpnClientId();
            RemoteAccessStatusText.Text = "Could not restore previous remote access session: " + ex.Message;
        }
    }

    /// <summary>
    /// Queues adoption of one row. If the row's claim text shows the device is already adopted, the
    /// user must confirm first, and the queued item then carries forceAdopt = true. On success the
    /// sync state is refreshed before the host is notified, so an online sync has had its chance to
    /// run before the claim lookup in NotifyDeviceAdoptedAsync.
    /// </summary>
    private async void AdoptButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not UnifiedDeviceRow row || row.AdoptPayload is not DiscoveredDeviceRow dialRow)
            return;

        var forceAdopt = false;
        if (dialRow.ClaimStatusText.StartsWith("Already adopted", StringComparison.Ordinal))
        {
            // The whole status text, including its "Already adopted (" prefix, is what fills the
            // confirmation message.
            var existingName = dialRow.ClaimStatusText;
            var confirm = MessageBox.Show(
                string.Format(_locale.Get("discovery.forceAdoptConfirmMessage"), dialRow.Mac, existingName),
                _locale.Get("discovery.forceAdoptConfirmTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;
            forceAdopt = true;
        }

        var (succeeded, error) = await AdoptRowCoreAsync(dialRow, row.Sources, forceAdopt);
        if (succeeded)
        {
            await RefreshSyncStateAsync();
            await NotifyDeviceAdoptedAsync(dialRow.Mac);
            MessageBox.Show(forceAdopt
                ? string.Format(_locale.Get("discovery.forceAdoptQueued"), dialRow.Mac)
                : "Queued adoption of " + dialRow.Mac + ". It will sync to the cloud now if online, or when connectivity returns.",
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
            MessageBox.Show("Failed to queue adoption: " + error, "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Resolves a successfully-queued adoption's MAC to its adopted device (one
    /// ClaimStatusClient.CheckAsync lookup) and hands it to _onDeviceAdopted. Silently skips on a
    /// lookup failure or an unclaimed device -- this is a follow-up to an already-succeeded
    /// adoption and never shows its own error.
    /// </summary>
    private async Task NotifyDeviceAdoptedAsync(string mac)
    {
        if (_onDeviceAdopted == null)
            return;
        try
        {
            var status = await _claimStatusClient.CheckAsync(new[] { mac });
            if (ResolveAdoptedDeviceForTests(mac, status) is { } adopted)
                _onDeviceAdopted(adopted.Mac, adopted.DeviceId);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Extracts an adopted device's numeric server-side id from a claim status result, or null if
    /// the MAC isn't in it, isn't claimed yet, or its DeviceId isn't a valid integer.
    /// </summary>
    internal static (string Mac, int DeviceId)? ResolveAdoptedDeviceForTests(
        string mac, IReadOnlyDictionary<string, ClaimStatusEntry> status)
    {
        // For example, DeviceId "42" on a claimed entry gives (mac, 42). An empty, missing or
        // non-numeric DeviceId such as "abc", or an unclaimed entry, gives null.
        if (status.TryGetValue(mac, out var entry) && entry.Claimed
            && entry.DeviceId is { Length: > 0 } deviceIdText
            && int.TryParse(deviceIdText, out var deviceId))
        {
            return (mac, deviceId);
        }
        return null;
    }

    /// <summary>
    /// Queues the adoption intent and logs an "adopt_queued" activity. Any exception is returned as
    /// its message instead of thrown, which is how the missing-site error from
    /// BuildAdoptionIntentItem reaches the user.
    /// </summary>
    private async Task<(bool Succeeded, string? Error)> AdoptRowCoreAsync(DiscoveredDeviceRow row, DiscoverySourceProtocol sources, bool forceAdopt = false)
    {
        try
        {
            var item = BuildAdoptionIntentItem(row, sources, forceAdopt);
            await _syncStore.EnqueueAsync(item);
            await _syncStore.LogActivityAsync(new ActivityLogEntry
            {
                ClientItemId = Guid.NewGuid(),
                EventType = "adopt_queued",
                DetailJson = JsonSerializer.Serialize(new { row.Mac, row.Ip, row.Model }),
                OccurredAt = DateTime.UtcNow,
                Synced = false
            });
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Works on the rows currently shown: only those with the Adopt action and a payload are taken.
    /// They are queued one after another, and a failed row does not stop the rest. Rows already
    /// adopted are queued without the force flag and without the confirmation a single adopt would
    /// ask for.
    /// </summary>
    private async void AdoptAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.ItemsSource is not IEnumerable<UnifiedDeviceDisplayRow> allRows)
            return;
        var adoptableRows = allRows.Where(d => d.Row.Action == Core.Discovery.DeviceRowAction.Adopt && d.Row.AdoptPayload != null).ToList();
        if (adoptableRows.Count == 0)
        {
            MessageBox.Show(_locale.Get("discovery.adoptAllNoneFound"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            string.Format(_locale.Get("discovery.adoptAllConfirm"), adoptableRows.Count),
            "FenvoRix Windows", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        AdoptAllButton.IsEnabled = false;
        try
        {
            var succeeded = new List<string>();
            var failed = new List<(string Mac, string Error)>();
            foreach (var display in adoptableRows)
            {
                var row = (DiscoveredDeviceRow)display.Row.AdoptPayload!;
                var (ok, error) = await AdoptRowCoreAsync(row, display.Row.Sources, forceAdopt: false);
                if (ok) succeeded.Add(row.Mac); else failed.Add((row.Mac, error ?? "unknown error"));
            }
            // Skipped when nothing was queued, since there is then nothing new to sync.
            if (succeeded.Count > 0)
                await RefreshSyncStateAsync();

            // Only ever reports queue success -- same wording as the single-adopt path above.
            MessageBox.Show(failed.Count == 0
                ? string.Format(_locale.Get("discovery.adoptAllSummaryAllOk"), succeeded.Count)
                : string.Format(_locale.Get("discovery.adoptAllSummaryPartial"), succeeded.Count, failed.Count,
                    string.Join("\n", failed.Select(f => f.Mac + ": " + f.Error))),
                "FenvoRix Windows", MessageBoxButton.OK, failed.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            AdoptAllButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sets the UTC clock of every ONVIF device in the table, using one set of credentials for all
    /// of them.
    /// </summary>
    private async void SyncTimeButton_Click(object sender, RoutedEventArgs e)
    {
        var onvifRows = (DeviceList.ItemsSource as IEnumerable<UnifiedDeviceDisplayRow> ?? Array.Empty<UnifiedDeviceDisplayRow>())
            .Select(d => d.Row.RegisterPayload)
            .OfType<OnvifDiscoveredDeviceRow>()
            .ToList();
        if (onvifRows.Count == 0)
        {
            MessageBox.Show(_locale.Get("discovery.syncTimeNoTargets"), "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            string.Format(_locale.Get("discovery.syncTimeConfirm"), onvifRows.Count),
            "FenvoRix Windows", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        var prompt = new DeviceCredentialPromptWindow(_locale, string.Format(_locale.Get("discovery.syncTimeCredsFor"), onvifRows.Count), defaultUsername: "admin", defaultPassword: "") { Owner = this };
        if (prompt.ShowDialog() != true)
            return;

        SyncTimeButton.IsEnabled = false;
        try
        {
            var succeeded = new List<string>();
            var failed = new List<(string Name, string Error)>();
            foreach (var row in onvifRows)
            {
                try
                {
                    OnvifSystemDateTime desired;
                    try
                    {
                        // The current settings are read without credentials so that only the UTC
                        // time changes. If that read fails, a manual, no-daylight-saving setting
                        // with the current UTC time is sent instead.
                        var current = await _onvifDeviceClient.GetSystemDateAndTimeAsync(row.XAddr);
                        desired = current with { UtcDateTime = DateTime.UtcNow };
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
                    {
                        desired = new OnvifSystemDateTime("Manual", false, null, DateTime.UtcNow);
                    }
                    // Only a failure of this write counts the device as failed; the summary lists
                    // each failure by display name.
                    await _onvifDeviceClient.SetSystemDateAndTimeAsync(row.XAddr, prompt.ResultUsername, prompt.ResultPassword, desired);
                    succeeded.Add(row.DisplayName);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
                {
                    failed.Add((row.DisplayName, ex.Message));
                }
            }
            MessageBox.Show(failed.Count == 0
                ? string.Format(_locale.Get("discovery.syncTimeAllOk"), succeeded.Count)
                : string.Format(_locale.Get("discovery.syncTimePartial"), succeeded.Count, failed.Count,
                    string.Join("\n", failed.Select(f => f.Name + ": " + f.Error))),
                "FenvoRix Windows", MessageBoxButton.OK, failed.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            SyncTimeButton.IsEnabled = true;
        }
    }

    private void RegisterBySerialButton_Click(object sender, RoutedEventArgs e)
    {
        _openBulkDeviceRegistration?.Invoke();
    }

    /// <summary>
    /// Shows one of three states: no stored site, the stored site's name from the server, or, when
    /// the server cannot be reached, the raw id. A stored id that the server no longer lists shows
    /// as "No site selected".
    /// </summary>
    private async Task RefreshCurrentSiteDisplayAsync()
    {
        var siteId = _credentialStore.LoadSiteId();
        if (siteId == null)
        {
            CurrentSiteText.Text = "No site selected";
            return;
        }
        try
        {
            var sites = await _sitesClient.GetSitesAsync();
            var current = sites.FirstOrDefault(s => s.Id == siteId);
            CurrentSiteText.Text = current != null
                ? "current site: " + current.Name
                : "No site selected";
        }
        catch (HttpRequestException)
        {
            CurrentSiteText.Text = $"current site: (site #{siteId})";
        }
    }

    private void SwitchSiteButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new SitePickerWindow(_sitesClient);
        // The display is refreshed even if saving the id failed, in which case it still shows the
        // previously stored site.
        picker.SiteSelected += async site =>
        {
            try
            {
                _credentialStore.SaveSiteId(site.Id);
            }
            catch (InvalidOperationException) { }
            await RefreshCurrentSiteDisplayAsync();
        };
        picker.Show();
    }

    /// <summary>
    /// The same timestamp fills the payload's recorded_at, in ISO 8601 round-trip form, and the
    /// queue item's CreatedAt.
    /// </summary>
    private static SyncQueueItem BuildDiscoveredDeviceItem(ProbedDevice device)
    {
        var now = DateTime.UtcNow;
        return new SyncQueueItem
        {
            ClientItemId = Guid.NewGuid(),
            ItemType = "discovered_device",
            PayloadJson = JsonSerializer.Serialize(new
            {
                mac = device.Mac,
                ip = device.Ip,
                model = device.Model,
                hostname = device.Hostname,
                recorded_at = now.ToString("O")
            }),
            Status = "pending",
            CreatedAt = now,
            SyncedAt = null,
            RetryCount = 0,
            LastError = null
        };
    }

    private static ActivityLogEntry BuildGenericScanActivityEntry(
        IReadOnlyList<GenericDiscoveredDevice> found)
    {
        return new ActivityLogEntry
        {
            ClientItemId = Guid.NewGuid(),
            EventType = "generic_scan_completed",
            DetailJson = JsonSerializer.Serialize(new
            {
                deviceCount = found.Count,
                devices = found.Select(d => new
                {
                    d.Source,
                    d.DeviceType,
                    d.Name,
                    d.Detail
                })
            }),
            OccurredAt = DateTime.UtcNow,
            Synced = false
        };
    }

    /// <summary>
    /// Needs a selected site and throws without one. The MAC is sent as the serial number.
    /// </summary>
    private SyncQueueItem BuildAdoptionIntentItem(DiscoveredDeviceRow row, DiscoverySourceProtocol sources, bool forceAdopt = false)
    {
        var siteId = _credentialStore.LoadSiteId();
        if (!siteId.HasValue)
            throw new InvalidOperationException("No site selected -- cannot queue adoption without a site_id.");
        // Device type is derived from the discovery sources that found the row, falling back to
        // the router/AP classification of the model name.
        var deviceType = AdoptionDeviceTypeResolver.Resolve(sources)
            ?? RouterOrApDeviceType.Resolve(row.Model);
        return new SyncQueueItem
        {
            ClientItemId = Guid.NewGuid(),
            ItemType = "adoption_intent",
            PayloadJson = JsonSerializer.Serialize(new
            {
                serialNumber = row.Mac,
                siteId = siteId.Value,
                localIpAddress = row.Ip,
                modelNumber = row.Model,
                deviceType,
                forceAdopt
            }),
            Status = "pending",
            CreatedAt = DateTime.UtcNow,
            SyncedAt = null,
            RetryCount = 0,
            LastError = null
        };
    }

    private async void ConnectivityMonitor_OnlineStatusChanged(object? sender, bool isOnline)
    {
        // Hops to the dispatcher so the banner update runs on the UI thread whichever thread
        // raised the event.
        await Dispatcher.InvokeAsync(async () => await RefreshSyncStateAsync());
    }

    private async void NetworkChangeWatcher_NetworkChanged(object? sender, EventArgs e)
    {
        // Dispatched to the UI thread because RunScanAsync reads and writes controls; the busy
        // check inside it drops the trigger if a scan is already running.
        await Dispatcher.InvokeAsync(async () => await RunScanAsync());
    }

    private async void PeriodicDiscoveryTimer_Tick(object? sender, EventArgs e)
    {
        await Dispatcher.InvokeAsync(async () => await RunScanAsync());
    }

    /// <summary>
    /// Updates the conflict list and the offline or signed-out banner, and runs one sync cycle when
    /// the server answers as online. Any exception is swallowed so a refresh from a timer tick
    /// cannot crash the window.
    /// </summary>
    private async Task RefreshSyncStateAsync()
    {
        try
        {
            var pendingDevices = await _syncStore.GetPendingAsync("discovered_device");
            var pendingAdoptions = await _syncStore.GetPendingAsync("adoption_intent");
            // A conflict is a failed adoption_intent whose LastError starts with "conflict: ".
            var conflicts = pendingAdoptions
                .Where(i => i.Status == "failed" && i.LastError != null && i.LastError.StartsWith("conflict: ", StringComparison.Ordinal))
                .ToList();
            // Adoption items marked as conflicts are left out of the count; they are listed in the
            // conflict banner instead.
            var pendingCount = pendingDevices.Count(i => i.Status != "failed" || !IsConflict(i))
                + pendingAdoptions.Count(i => !IsConflict(i));
            RenderConflictList(conflicts);

            var state = await CheckAuthLivenessAsync();
            // A Cancelled probe carries no verdict: it returns early and leaves every banner
            // exactly as it was. Only a rejected token switches to the signed-out banner.
            if (state == ConnectivityState.Cancelled)
                return;
            if (state == ConnectivityState.Unauthorized)
            {
                OfflineBanner.Visibility = Visibility.Collapsed;
                // For example, 1 gives "1 pending item", while 0 or 3 give the plural form.
                SignedOutBannerText.Text = $"Signed out. Sign in again to sync {pendingCount} pending item{(pendingCount == 1 ? "" : "s")}.";
                SignedOutBanner.Visibility = Visibility.Visible;
                return;
            }
            if (state != ConnectivityState.Online)
            {
                SignedOutBanner.Visibility = Visibility.Collapsed;
                // With nothing queued, the offline banner stays hidden, because there is nothing
                // waiting to sync.
                if (pendingCount > 0)
                {
                    // Labels come from the classifier; when it has no short label, "Offline" is
                    // shown. The next-step hint is appended only when there is one.
                    var shortLabel = ConnectivityClassifier.ShortLabelFallback(state) ?? "Offline";
                    var nextStep = ConnectivityClassifier.NextStepFallback(state);
                    var pendingPart = $"{pendingCount} item{(pendingCount == 1 ? "" : "s")} queued, will sync when the connection is back.";
                    OfflineBannerText.Text = nextStep == null
                        ? $"{shortLabel}. {pendingPart}"
                        : $"{shortLabel}. {pendingPart} {nextStep}";
                    OfflineBanner.Visibility = Visibility.Visible;
                }
                else
                    OfflineBanner.Visibility = Visibility.Collapsed;
                return;
            }

            OfflineBanner.Visibility = Visibility.Collapsed;
            SignedOutBanner.Visibility = Visibility.Collapsed;
            // When another call is already syncing, this call only updates the banners.
            if (!_syncInProgress)
            {
                _syncInProgress = true;
                try { await _syncEngine.RunSyncCycleAsync(CancellationToken.None); }
                finally { _syncInProgress = false; }
                // The conflicts are read again after the cycle, because the sync can have moved
                // items into or out of the conflict state.
                var recheckConflicts = (await _syncStore.GetPendingAsync("adoption_intent"))
                    .Where(i => i.Status == "failed" && i.LastError != null && i.LastError.StartsWith("conflict: ", StringComparison.Ordinal))
                    .ToList();
                RenderConflictList(recheckConflicts);
            }
        }
        catch (Exception)
        {
            // best-effort UI refresh only; never disable scan/adopt buttons based on this.
        }
    }

    private static bool IsConflict(SyncQueueItem item) =>
        item.Status == "failed" && item.LastError != null && item.LastError.StartsWith("conflict: ", StringComparison.Ordinal);

    private void RenderConflictList(IReadOnlyList<SyncQueueItem> conflicts)
    {
        if (conflicts.Count == 0)
        {
            ConflictBanner.Visibility = Visibility.Collapsed;
            ConflictList.ItemsSource = null;
            return;
        }
        ConflictList.ItemsSource = conflicts.Select(c => new ConflictItemRow
        {
            ItemType = c.ItemType,
            CreatedAt = c.CreatedAt.ToLocalTime().ToString("g"),
            Reason = c.LastError![("conflict: ".Length)..]
        }).ToList();
        ConflictBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sends an authenticated GET to the token-usage endpoint and lets the classifier turn the HTTP
    /// status, or any exception, into a connectivity state, so this method never throws.
    /// </summary>
    private async Task<ConnectivityState> CheckAuthLivenessAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/tokens/usage");
            using var response = await _api.SendAsync(request);
            return ConnectivityClassifier.FromStatusCode(response.StatusCode);
        }
        catch (Exception ex)
        {
            return ConnectivityClassifier.FromException(ex);
        }
    }

    private void SignInAgainButton_Click(object sender, RoutedEventArgs e)
    {
        var loginWindow = new LoginWindow(_authClient, _credentialStore, _locale, new GoogleOAuthClient(new HttpClient(), "REPLACE_WITH_REAL_CLIENT_ID"))
        {
            Owner = this
        };
        loginWindow.Show();
    }

    /// <summary>
    /// Restores saved state in a fixed order: the background sync panel, the window bounds, the
    /// search-on-launch flag (with its scan), then periodic discovery. The periodic timer is only
    /// started after the launch scan has been awaited, so the two cannot overlap on open. Each
    /// restore step has its own catch, so one failure does not skip the others.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshBackgroundSyncPanel();

        // Restore this window's last size/position, as long as it is still on screen.
        try
        {
            var saved = _userPreferences.LoadDiscoveryWindowBounds();
            // Saved bounds are applied only if they still overlap the work area; otherwise the
            // window keeps its default placement.
            if (saved is { } bounds && IsWindowBoundsOnScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height))
            {
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;
            }
        }
        catch
        {
            // Geometry persistence is a UX nicety, never a reason to fail to open the window.
        }

        // Restore the persisted toggle states BEFORE auto-starting either background operation --
        // set IsChecked with the handlers temporarily detached so restoring the value doesn't
        // redundantly re-save it, then use the restored value to gate the explicit start below.
        try
        {
            // Handlers are detached during the restore so setting IsChecked does not save the
            // value back; the finally attaches them again even if the load throws.
            SearchOnLaunchCheckBox.Checked -= SearchOnLaunchCheckBox_Changed;
            SearchOnLaunchCheckBox.Unchecked -= SearchOnLaunchCheckBox_Changed;
            try
            {
                SearchOnLaunchCheckBox.IsChecked = _userPreferences.LoadDiscoverySearchOnLaunch();
            }
            finally
            {
                SearchOnLaunchCheckBox.Checked += SearchOnLaunchCheckBox_Changed;
                SearchOnLaunchCheckBox.Unchecked += SearchOnLaunchCheckBox_Changed;
            }
            if (SearchOnLaunchCheckBox.IsChecked == true)
                await RunScanAsync();
        }
        catch
        {
            // Never let a preference-read failure block the window from opening.
        }

        try
        {
            PeriodicDiscoveryCheckBox.Checked -= PeriodicDiscoveryCheckBox_Changed;
            PeriodicDiscoveryCheckBox.Unchecked -= PeriodicDiscoveryCheckBox_Changed;
            try
            {
                PeriodicDiscoveryCheckBox.IsChecked = _userPreferences.LoadPeriodicOnvifDiscoveryEnabled();
            }
            finally
            {
                PeriodicDiscoveryCheckBox.Checked += PeriodicDiscoveryCheckBox_Changed;
                PeriodicDiscoveryCheckBox.Unchecked += PeriodicDiscoveryCheckBox_Changed;
            }
            if (PeriodicDiscoveryCheckBox.IsChecked == true)
            {
                // Uses the persisted interval in minutes; for example, a stored 15 starts the
                // timer at 15 minutes.
                var periodicIntervalMinutes = _userPreferences.LoadPeriodicOnvifDiscoveryIntervalMinutes();
                _periodicDiscoveryTimer.Start(TimeSpan.FromMinutes(periodicIntervalMinutes));
            }
        }
        catch
        {
            // Never let a preference-read failure block the window from opening.
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            // Only bounds in the normal state are saved, so the restored size on the next open is
            // the normal size, not a maximized or minimized one.
            if (WindowState == WindowState.Normal)
            {
                _userPreferences.SaveDiscoveryWindowBounds(Left, Top, Width, Height);
            }
        }
        catch
        {
            // Geometry persistence is a UX nicety, never a reason to fail to close the window.
        }
        // Stops the hub-endpoint monitor so it no longer re-resolves DNS or reapplies the tunnel;
        // the tunnel itself is deliberately left up when this window closes.
        StopHubEndpointMonitor();
    }

    private void RefreshBackgroundSyncPanel()
    {
        try
        {
            // Shown only while the setup component offers a retry entry; a blank last message
            // leaves the current status text as it is.
            BackgroundSyncPanel.Visibility = BackgroundSyncSetup.ShouldOfferRetryEntry
                ? Visibility.Visible
                : Visibility.Collapsed;
            var lastMessage = BackgroundSyncSetup.LastMessage;
            if (!string.IsNullOrWhiteSpace(lastMessage))
                BackgroundSyncStatusText.Text = lastMessage;
        }
        catch
        {
            // Best-effort only -- never block the discovery window on its own UI state.
        }
    }

    private async void EnableBackgroundSyncButton_Click(object sender, RoutedEventArgs e)
    {
        EnableBackgroundSyncButton.IsEnabled = false;
        try
        {
            var result = await BackgroundSyncSetup.RunUserRequestedAsync();
            // A null result message keeps the status text already shown.
            BackgroundSyncStatusText.Text = result.Message ?? BackgroundSyncStatusText.Text;
            BackgroundSyncPanel.Visibility = result.OfferRetryEntry
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            BackgroundSyncStatusText.Text = ex.Message;
        }
        finally
        {
            EnableBackgroundSyncButton.IsEnabled = true;
        }
    }

    private void SearchOnLaunchCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saves the new state; it only takes effect on the next open of this window.
            var isChecked = SearchOnLaunchCheckBox.IsChecked == true;
            _userPreferences.SaveDiscoverySearchOnLaunch(isChecked);
        }
        catch
        {
            // Never let a transient preference-write failure crash the toggle itself.
        }
    }

    /// <summary>
    /// Persists the user's choice and starts or stops the periodic discovery timer to match,
    /// using whatever interval is already persisted.
    /// </summary>
    private void PeriodicDiscoveryCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saved before the timer is started or stopped; if the save throws, the timer is left
            // as it was.
            var isChecked = PeriodicDiscoveryCheckBox.IsChecked == true;
            _userPreferences.SavePeriodicOnvifDiscoveryEnabled(isChecked);

            if (isChecked)
            {
                var intervalMinutes = _userPreferences.LoadPeriodicOnvifDiscoveryIntervalMinutes();
                _periodicDiscoveryTimer.Start(TimeSpan.FromMinutes(intervalMinutes));
            }
            else
            {
                _periodicDiscoveryTimer.Stop();
            }
        }
        catch
        {
            // Never let a transient preference-write failure crash the toggle itself.
        }
    }

    /// <summary>
    /// True when the saved rectangle still overlaps the current work area, so a window saved on
    /// a since-removed monitor isn't restored off screen.
    /// </summary>
    private static bool IsWindowBoundsOnScreen(double left, double top, double width, double height)
    {
        // The rectangles must overlap on both axes. For example, with a work area from 0 to 1920
        // wide, a window saved at left 2000 is off screen because 2000 is not less than 1920,
        // while one at left 1800 with width 800 still overlaps and is restored.
        var workArea = SystemParameters.WorkArea;
        var right = left + width;
        var bottom = top + height;
        return right > workArea.Left && left < workArea.Right
            && bottom > workArea.Top && top < workArea.Bottom;
    }
}

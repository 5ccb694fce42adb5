/*
 * Code-behind for a WPF tab that monitors managed network devices through an injected NMS client.
 * It covers live SNMP polling of one device, alarms, traps, syslog, SNMP credentials and range
 * scans, a local auto-monitor store, subnet discovery with adoption, performance history, reports,
 * self-healing rules and alarm templates. The device list comes from the device cache filtered to
 * the current site; it is reloaded on Loaded and whenever the site changes, and the chosen device
 * id keys most per-device calls. Most server actions run inside RunBusyAsync, which disables the
 * action buttons until the call ends, and turn HttpRequestException into an offline message.
 * Changes ask for confirmation first and then reload the list they touched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.Sites;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs;

public partial class NmsTab : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Server client for the tab's SNMP, fault, credential, report and healing-rule calls. Most
    /// calls return a result whose Success flag decides between showing data and showing
    /// ErrorMessage; ports and traffic come back as plain lists.
    /// </summary>
    private readonly INmsClient _nmsClient;
    /// <summary>
    /// Used only when onboarding scan results, to match scanned IPs against every device rather
    /// than the site-filtered cache.
    /// </summary>
    private readonly IDeviceListClient _deviceListClient;
    /// <summary>
    /// Runs both the local subnet sweep and the ONVIF probe in the discovery section.
    /// </summary>
    private readonly DiscoveryService _discoveryService;
    /// <summary>
    /// Looks up claim status by MAC so discovered hosts can be split into claimed and unclaimed.
    /// </summary>
    private readonly IClaimStatusClient _claimStatusClient;
    private readonly ISiteManagementClient _siteManagementClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Device picked in DeviceCombo. It stays null until the user chooses one, and
    /// TryGetSelectedDeviceId then shows a prompt instead of returning an id.
    /// </summary>
    private FleetDevice? _selectedDevice;
    /// <summary>
    /// Upper bound for SnmpScanner over a whole IP range; when it expires, ScanButton_Click reports
    /// a timeout.
    /// </summary>
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Bounds the local subnet sweep and also the outer wait around the ONVIF probe.
    /// </summary>
    private static readonly TimeSpan NetworkScanTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Passed to the ONVIF probe as its own duration, which is shorter than the outer
    /// NetworkScanTimeout wait around it.
    /// </summary>
    private static readonly TimeSpan OnvifScanTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Mirrors the credentials grid selection. Delete reads it, and a successful or failed delete
    /// resets it to null.
    /// </summary>
    private SnmpCredential? _selectedCredential;
    /// <summary>
    /// Mirrors the saved-reports grid selection; download and delete read the filename from it.
    /// </summary>
    private SavedReport? _selectedReport;
    /// <summary>
    /// Mirrors the healing-rules grid selection; update, toggle and delete act on its Id.
    /// </summary>
    private HealingRule? _selectedHealingRule;
    /// <summary>
    /// Built here over a SQLite store instead of being injected. The auto-monitor section reads
    /// snapshots from it and sends retries and exclusions to it.
    /// </summary>
    private readonly IAutoSnmpMonitorService _autoSnmpMonitor = new AutoSnmpMonitorService(new SqliteAutoSnmpMonitorStore());
    /// <summary>
    /// Full site-filtered device list. The offline-only filter is applied over it, so ticking the
    /// box needs no reload.
    /// </summary>
    private IReadOnlyList<FleetDevice> _allLoadedDevices = Array.Empty<FleetDevice>();
    /// <summary>
    /// Last alarm list from the server with the severity filter already applied; hide-acknowledged
    /// is applied over it on the client.
    /// </summary>
    private IReadOnlyList<AlarmEntry> _allLoadedAlarms = Array.Empty<AlarmEntry>();
    /// <summary>
    /// Last trap list from the server; the source-IP text filter is applied over it on the client.
    /// </summary>
    private IReadOnlyList<TrapEntry> _allLoadedTraps = Array.Empty<TrapEntry>();
    /// <summary>
    /// Raw traffic counters and their UTC time from the previous poll. LiveTrafficRow.Build uses
    /// them with the elapsed seconds to derive rates. DeviceCombo_SelectionChanged clears both, so
    /// counters from one device are never compared with another's.
    /// </summary>
    private IReadOnlyList<SnmpPortTraffic>? _previousTraffic;
    private DateTime? _previousTrafficAt;
    /// <summary>
    /// Severity tag sent to the server with alarm requests; null means no severity filter.
    /// </summary>
    private string? _alarmSeverityFilter;
    private bool _hideAcknowledgedAlarms;
    private string? _trapSeverityFilter;
    private NetworkDiscoveryResult? _latestDiscoveryResult;
    /// <summary>
    /// MACs whose adopt request is still in flight, compared case-insensitively.
    /// ApplyDiscoveredHostsState sets CanClaim to false for them so the same host can't be claimed
    /// twice at once.
    /// </summary>
    private readonly HashSet<string> _claimingDiscoveryMacs = new(StringComparer.OrdinalIgnoreCase);
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Supplies the cancellation token for each device-list load; LoadDevicesAsync checks that
    /// token after its await.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    private readonly IDeviceCache _deviceCache;
    private readonly SiteContext? _siteContext;
    /// <summary>
    /// Holds the exact delegate added to SiteChanged so Dispose can remove the same instance.
    /// </summary>
    private Action? _onSiteChangedRefresh;
    private bool _disposed;

    public NmsTab(
        INmsClient nmsClient,
        IDeviceListClient deviceListClient,
        DiscoveryService discoveryService,
        IClaimStatusClient claimStatusClient,
        ISiteManagementClient siteManagementClient,
        LocaleCatalog locale,
        UiPreferencesStore uiPreferencesStore,
        IDeviceCache deviceCache,
        SiteContext siteContext)
    {
        // InitializeComponent must run before anything below touches named controls.
        InitializeComponent();
        _nmsClient = nmsClient;
        _deviceListClient = deviceListClient;
        _discoveryService = discoveryService;
        _claimStatusClient = claimStatusClient;
        _siteManagementClient = siteManagementClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        _deviceCache = deviceCache;
        _siteContext = siteContext;
        // Two separate async Loaded handlers: one loads the device list with a fresh guard token,
        // the other fills the auto-monitor grid. WPF can raise Loaded again when the control is
        // re-added to a visual tree, and each time both run again.
        Loaded += async (_, _) => await LoadDevicesAsync(_loadGuard.BeginLoad());
        Loaded += async (_, _) => await RefreshAutoMonitorListAsync();
        if (_siteContext is not null)
        {
            // Dispatcher.InvokeAsync queues the reload on the control's dispatcher, so the reload
            // can update controls whichever thread raises SiteChanged.
            _onSiteChangedRefresh = () =>
                Dispatcher.InvokeAsync(() => LoadDevicesAsync(_loadGuard.BeginLoad()));
            _siteContext.SiteChanged += _onSiteChangedRefresh;
        }
        // Discarded task: the constructor doesn't wait for the stored mode, and ApplyMode runs
        // once the preference read completes.
        _ = InitializeModeAsync();
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless; only the first one unsubscribes.
        if (_disposed) return;
        _disposed = true;
        // The handler is only set when a site context was given, so a non-null handler also means
        // _siteContext is non-null here.
        if (_onSiteChangedRefresh is not null)
            _siteContext!.SiteChanged -= _onSiteChangedRefresh;
    }

    // Basic-by-default / advanced-toggle mode.
    private async Task InitializeModeAsync()
    {
        // Only the stored value "advanced" turns on advanced mode; a missing or any other value
        // gives basic mode.
        string? value = await _uiPreferencesStore.GetAsync("tab.NmsTab.mode");
        ModeToggle.IsChecked = value == "advanced";
        // ApplyMode is called directly with the toggle's state, so the tabs match the stored
        // preference even if no change event fires.
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        bool advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The preference save is not awaited; the UI switches at once whether or not the write
        // finishes.
        _ = _uiPreferencesStore.SetAsync("tab.NmsTab.mode", advanced ? "advanced" : "basic");
    }

    private void ApplyMode(bool advanced)
    {
        // Only these tab items switch between Visible and Collapsed; every other tab stays visible
        // in both modes.
        TabItem[] advancedTabs =
        {
            AlarmsTabItem, TrapsTabItem, SyslogTabItem, TrafficHistoryTabItem, PortStatusHistoryTabItem,
            PerformanceDashboardTabItem, TrafficAnalysisTabItem, ReportsTabItem, SelfHealingRulesTabItem,
        };
        foreach (TabItem tab in advancedTabs)
            tab.Visibility = advanced ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Loads cached devices, keeps only those for the current site, then fills the picker, the
    /// totals and the monitored grid. Any failure only changes StatusText.
    /// </summary>
    private async Task LoadDevicesAsync(CancellationToken token)
    {
        try
        {
            // ApplySiteFilter receives a null site id when there is no site context.
            IReadOnlyList<FleetDevice> devices = DeviceListTab.ApplySiteFilter(await _deviceCache.GetDevicesAsync(), _siteContext?.CurrentSiteId);
            // If the guard token was cancelled while the cache call was pending, these results are
            // dropped and the UI is left as it is.
            if (token.IsCancellationRequested) return;
            DeviceCombo.ItemsSource = devices;
            TotalMonitoredDevicesText.Text = devices.Count.ToString();
            // The online count uses the default online window at the current UTC time. That is the
            // same test ApplyOfflineOnlyFilter uses, so the two figures agree.
            OnlineMonitoredDevicesText.Text = devices.Count(d => DeviceOnline.IsOnline(d, OnlineWindow.AssumedDefault(), DateTime.UtcNow)).ToString();
            _allLoadedDevices = devices;
            ApplyMonitoredDevicesFilter();
            // The select-a-device prompt appears only while nothing is selected, so a reload
            // doesn't overwrite the status of a device already being viewed.
            if (_selectedDevice is null)
                StatusText.Text = _locale.Get("nmsTab.selectDeviceAndLoad");
        }
        catch (HttpRequestException)
        {
            // Errors from a cancelled load are also ignored, so a stale failure can't overwrite
            // the status of a newer load.
            if (token.IsCancellationRequested) return;
            StatusText.Text = _locale.Get("nmsTab.offlineDeviceList");
        }
        catch (Exception ex)
        {
            if (token.IsCancellationRequested) return;
            // Anything other than an HTTP failure is caught here too, and its raw message is
            // shown.
            StatusText.Text = $"Could not load device list: {ex.Message}";
        }
    }

    private void ApplyMonitoredDevicesFilter()
    {
        MonitoredDevicesGrid.ItemsSource = ApplyOfflineOnlyFilter(_allLoadedDevices, OfflineOnlyCheck.IsChecked == true);
    }

    internal static IReadOnlyList<FleetDevice> ApplyOfflineOnlyFilter(IReadOnlyList<FleetDevice> devices, bool offlineOnly)
    {
        // With the filter off, the same list instance is returned. With it on, a new list of
        // devices failing the online test at this moment is built, so re-applying later can give
        // different rows as time passes.
        if (!offlineOnly) return devices;
        return devices.Where(d => !DeviceOnline.IsOnline(d, OnlineWindow.AssumedDefault(), DateTime.UtcNow)).ToList();
    }

    private void OfflineOnlyCheck_Changed(object sender, System.Windows.RoutedEventArgs e) => ApplyMonitoredDevicesFilter();

    private async void MonitoredDevicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Setting SelectedItem raises DeviceCombo_SelectionChanged when the selection changes.
        // That updates _selectedDevice and resets the traffic baseline before the refresh polls.
        if (MonitoredDevicesGrid.SelectedItem is not FleetDevice selected) return;
        DeviceCombo.SelectedItem = selected;
        await RefreshAsync(selected.Id);
    }

    private void DeviceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A selection that isn't a FleetDevice, or no selection, leaves _selectedDevice null.
        _selectedDevice = DeviceCombo.SelectedItem as FleetDevice;
        _previousTraffic = null;
        _previousTrafficAt = null;
    }

    /// <summary>
    /// Try-pattern helper: on failure it writes the select-a-device prompt to StatusText and sets
    /// deviceId to 0, so callers just return.
    /// </summary>
    private bool TryGetSelectedDeviceId(out int deviceId)
    {
        deviceId = 0;
        if (_selectedDevice is null)
        {
            StatusText.Text = _locale.Get("nmsTab.selectDeviceFirst");
            return false;
        }
        deviceId = _selectedDevice.Id;
        return true;
    }

    private async void LoadButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        await RefreshAsync(deviceId);
    }

    /// <summary>
    /// Polls system info, ports, traffic and PoE one after another for one device, outside
    /// RunBusyAsync. Only HttpRequestException is caught, and sections filled before a failing call
    /// keep their new values.
    /// </summary>
    private async Task RefreshAsync(int deviceId)
    {
        try
        {
            SnmpSystemInfo system = await _nmsClient.GetSystemAsync(deviceId);
            // On failure the first line carries the error and the other five are blanked, so
            // nothing from an earlier device stays on screen.
            if (system.Success)
            {
                SystemNameText.Text = $"Name: {system.Name}";
                SystemModelText.Text = $"Model: {system.Model}";
                SystemUptimeText.Text = $"Uptime: {system.Uptime}";
                SystemDescrText.Text = $"Description: {system.Description}";
                SystemContactText.Text = $"Contact: {system.Contact}";
                SystemLocationText.Text = $"Location: {system.Location}";
            }
            else
            {
                SystemNameText.Text = $"System: {system.ErrorMessage}";
                SystemModelText.Text = string.Empty;
                SystemUptimeText.Text = string.Empty;
                SystemDescrText.Text = string.Empty;
                SystemContactText.Text = string.Empty;
                SystemLocationText.Text = string.Empty;
            }

            IReadOnlyList<SnmpPort> ports = await _nmsClient.GetPortsAsync(deviceId);
            PortsGrid.ItemsSource = ports;

            IReadOnlyList<SnmpPortTraffic> rawTraffic = await _nmsClient.GetTrafficAsync(deviceId);
            DateTime now = DateTime.UtcNow;
            // Seconds since the last poll of this device. For example, a previous poll at 12:00:00
            // and one now at 12:00:30 gives 30. On the first poll after a selection change the
            // baseline is null and 0 is passed.
            double elapsedSeconds = _previousTrafficAt is { } prev ? (now - prev).TotalSeconds : 0;
            IReadOnlyList<LiveTrafficRow> computedRows = LiveTrafficRow.Build(rawTraffic, _previousTraffic, elapsedSeconds);
            // Each computed row is wrapped for display; the raw rows are not kept.
            TrafficGrid.ItemsSource = computedRows.Select(r => new LiveTrafficRowDisplay(r)).ToList();
            // The baseline only moves forward after a traffic read returns, so the next poll
            // measures against this one.
            _previousTraffic = rawTraffic;
            _previousTrafficAt = now;

            SnmpPoeStatus poe = await _nmsClient.GetPoeAsync(deviceId);
            // A failed PoE read shows its error in place of the total power.
            PoeTotalPowerText.Text = poe.Success ? $"Total power: {poe.TotalPowerMw} mW" : $"PoE: {poe.ErrorMessage}";

            // The status line reflects only the system-info call; port and PoE outcomes appear in
            // their own controls.
            StatusText.Text = system.Success
                ? $"Last updated: {DateTime.Now:t}"
                : $"SNMP poll failed for this device: {system.ErrorMessage} ({DateTime.Now:t})";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = $"Could not reach the FenvoRix server to refresh this device ({DateTime.Now:t}). The device's online/offline status above is unaffected.";
        }
    }

    // -- Alarms ------------------------------------------------------------------------------

    private async void LoadAlarmsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads alarms for the selected device with the server-side severity filter, then applies
        // hide-acknowledged locally.
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                AlarmsResult result = await _nmsClient.GetAlarmsAsync(deviceId, _alarmSeverityFilter);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load alarms: {result.ErrorMessage}";
                    return;
                }
                _allLoadedAlarms = result.Alarms;
                ApplyAlarmFilters();
                // The count is the server's Total, which can be larger than the visible rows when
                // acknowledged alarms are hidden.
                StatusText.Text = $"Loaded {result.Total} alarm(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void AlarmSeverityFilterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The filter comes from the ComboBoxItem Tag. No selection or an empty tag becomes null,
        // meaning no severity filter.
        _alarmSeverityFilter = (AlarmSeverityFilterCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        if (string.IsNullOrEmpty(_alarmSeverityFilter)) _alarmSeverityFilter = null;
        // The reload is silent; without a selected device only the filter value is stored for the
        // next load.
        if (_selectedDevice is not null)
            await ReloadAlarmsAsync(_selectedDevice.Id);
    }


    private void HideAcknowledgedCheck_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only re-filters the loaded alarms; it makes no server call.
        _hideAcknowledgedAlarms = HideAcknowledgedCheck.IsChecked == true;
        ApplyAlarmFilters();
    }

    private void ApplyAlarmFilters()
    {
        // Keeps the server order; when hiding, a new list is built, otherwise the loaded list is
        // bound as is.
        IReadOnlyList<AlarmEntry> filtered = _hideAcknowledgedAlarms
            ? _allLoadedAlarms.Where(a => !a.Acknowledged).ToList()
            : _allLoadedAlarms;
        AlarmsGrid.ItemsSource = filtered;
    }

    private void AlarmsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        AlarmEntry? alarm = AlarmsGrid.SelectedItem as AlarmEntry;
        // Each button is enabled only when its action still applies to the selected alarm.
        // RunBusyAsync calls this handler to restore these states instead of enabling them
        // blindly.
        AcknowledgeAlarmButton.IsEnabled = alarm is not null && !alarm.Acknowledged;
        ClearAlarmButton.IsEnabled = alarm is not null && !alarm.Cleared;
    }

    private async void AcknowledgeAlarmButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AlarmsGrid.SelectedItem is not AlarmEntry alarm)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // Checked on the client copy, which can be older than the server's state.
        if (alarm.Acknowledged)
        {
            StatusText.Text = $"Alarm #{alarm.Id} is already acknowledged.";
            return;
        }
        // The prompt names the device, falling back to "device <id>" when DeviceName is null.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm alarm acknowledge", $"Acknowledge alarm #{alarm.Id} (\"{alarm.Message}\") on {alarm.DeviceName ?? $"device {alarm.DeviceId}"}?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.AcknowledgeAlarmAsync(alarm.Id);
                StatusText.Text = result.Success ? $"Alarm #{alarm.Id} acknowledged at {DateTime.Now:t}." : $"Failed to acknowledge alarm: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The reload runs after the busy section ends, whatever the outcome, and targets the
        // currently selected device, which can differ from the alarm's own DeviceId.
        if (TryGetSelectedDeviceId(out int deviceId)) await ReloadAlarmsAsync(deviceId);
    }

    private async void ClearAlarmButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AlarmsGrid.SelectedItem is not AlarmEntry alarm)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        if (alarm.Cleared)
        {
            StatusText.Text = $"Alarm #{alarm.Id} is already cleared.";
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm alarm clear", $"Clear alarm #{alarm.Id} (\"{alarm.Message}\") on {alarm.DeviceName ?? $"device {alarm.DeviceId}"}?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.ClearAlarmAsync(alarm.Id);
                StatusText.Text = result.Success ? $"Alarm #{alarm.Id} cleared at {DateTime.Now:t}." : $"Failed to clear alarm: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        if (TryGetSelectedDeviceId(out int deviceId)) await ReloadAlarmsAsync(deviceId);
    }

    /// <summary>
    /// Quiet reload used after actions and filter changes: an unsuccessful result or an HTTP
    /// failure leaves the grid showing the last loaded alarms.
    /// </summary>
    private async Task ReloadAlarmsAsync(int deviceId)
    {
        try
        {
            AlarmsResult result = await _nmsClient.GetAlarmsAsync(deviceId, _alarmSeverityFilter);
            if (!result.Success) return;
            _allLoadedAlarms = result.Alarms;
            ApplyAlarmFilters();
        }
        catch (HttpRequestException) { }
    }

    // -- Traps -------------------------------------------------------------------------------

    private async void LoadTrapsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads traps for the selected device with the server-side severity filter, then refreshes
        // the global trap statistics.
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                TrapsResult result = await _nmsClient.GetTrapsAsync(deviceId, _trapSeverityFilter);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load traps: {result.ErrorMessage}";
                    return;
                }
                _allLoadedTraps = result.Traps;
                // Re-applies the source-IP text filter over the new list.
                ApplyTrapFilters();
                StatusText.Text = $"Loaded {result.Total} trap(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
            // Reached after a successful load or after an offline error. An unsuccessful result
            // has already left the lambda through its return, so the stats are not refreshed then.
            await LoadTrapStatsAsync();
        });
    }

    /// <summary>
    /// Trap statistics are fetched without a device id. An unsuccessful result shows dashes in all
    /// four counters; an HTTP failure leaves the previous values.
    /// </summary>
    private async Task LoadTrapStatsAsync()
    {
        try
        {
            TrapStats stats = await _nmsClient.GetTrapStatsAsync();
            if (!stats.Success)
            {
                TrapStatTotalText.Text = "-";
                TrapStatUnackText.Text = "-";
                TrapStatCriticalText.Text = "-";
                TrapStatLast24hText.Text = "-";
                return;
            }
            TrapStatTotalText.Text = stats.Total.ToString();
            TrapStatUnackText.Text = stats.Unacknowledged.ToString();
            TrapStatCriticalText.Text = stats.Critical.ToString();
            TrapStatLast24hText.Text = stats.Last24h.ToString();
        }
        catch (HttpRequestException) { }
    }

    private async void TrapSeverityFilterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Same Tag rule as the alarm filter: a missing or empty tag means null, no severity
        // filter.
        _trapSeverityFilter = (TrapSeverityFilterCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        if (string.IsNullOrEmpty(_trapSeverityFilter)) _trapSeverityFilter = null;
        if (_selectedDevice is not null)
            await ReloadTrapsAsync(_selectedDevice.Id);
    }

    private void TrapSourceIpFilterBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The source-IP filter is applied only on Enter, not on every key.
        if (e.Key == System.Windows.Input.Key.Enter) ApplyTrapFilters();
    }

    private void ApplyTrapFilters()
    {
        string sourceIpFilter = TrapSourceIpFilterBox.Text.Trim();
        IEnumerable<TrapEntry> filtered = _allLoadedTraps;
        if (!string.IsNullOrEmpty(sourceIpFilter))
            filtered = filtered.Where(t => t.SourceIp is not null && t.SourceIp.Contains(sourceIpFilter, StringComparison.OrdinalIgnoreCase));
        // Rows are wrapped in TrapRowDisplay, so selection code reads the trap through .Entry.
        TrapsGrid.ItemsSource = filtered.Select(t => new TrapRowDisplay(t)).ToList();
    }

    private void TrapsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        TrapEntry? trap = (TrapsGrid.SelectedItem as TrapRowDisplay)?.Entry;
        AcknowledgeTrapButton.IsEnabled = trap is not null && !trap.Acknowledged;
        // Delete stays available for acknowledged traps; only acknowledge depends on state.
        DeleteTrapButton.IsEnabled = trap is not null;
    }

    private async void AcknowledgeTrapButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The selected item is a display wrapper, so the trap is unwrapped before any check.
        if ((TrapsGrid.SelectedItem as TrapRowDisplay)?.Entry is not { } trap)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        if (trap.Acknowledged)
        {
            StatusText.Text = $"Trap #{trap.Id} is already acknowledged.";
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm trap acknowledge", $"Acknowledge trap #{trap.Id} ({trap.TrapOid}) from device {trap.DeviceId}?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.AcknowledgeTrapAsync(trap.Id);
                StatusText.Text = result.Success ? $"Trap #{trap.Id} acknowledged at {DateTime.Now:t}." : $"Failed to acknowledge trap: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // Reloads the traps of the currently selected device after the busy section, whatever the
        // outcome.
        if (TryGetSelectedDeviceId(out int deviceId)) await ReloadTrapsAsync(deviceId);
    }

    private async void DeleteTrapButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((TrapsGrid.SelectedItem as TrapRowDisplay)?.Entry is not { } trap)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm trap delete", $"This permanently deletes trap #{trap.Id} ({trap.TrapOid}) from device {trap.DeviceId}. Continue?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.DeleteTrapAsync(trap.Id);
                StatusText.Text = result.Success ? $"Trap #{trap.Id} deleted at {DateTime.Now:t}." : $"Failed to delete trap: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The trap list and stats are reloaded even if the delete failed, so the grid shows the
        // server's current state.
        if (TryGetSelectedDeviceId(out int deviceId)) await ReloadTrapsAsync(deviceId);
    }

    /// <summary>
    /// Quiet reload: the list is replaced only on success, but the stats are refreshed in every
    /// case.
    /// </summary>
    private async Task ReloadTrapsAsync(int deviceId)
    {
        try
        {
            TrapsResult result = await _nmsClient.GetTrapsAsync(deviceId, _trapSeverityFilter);
            if (result.Success)
            {
                _allLoadedTraps = result.Traps;
                ApplyTrapFilters();
            }
        }
        catch (HttpRequestException) { }
        await LoadTrapStatsAsync();
    }

    // -- Syslog ------------------------------------------------------------------------------

    private async void LoadSyslogButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Builds the syslog query from the severity combo and the search box before entering the
        // busy section.
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        // The severity comes from the selected item's Tag parsed as an integer; no selection or a
        // non-numeric tag leaves null, meaning no filter.
        int? severity = null;
        if (SyslogSeverityFilterCombo.SelectedItem is System.Windows.Controls.ComboBoxItem severityItem
            && severityItem.Tag is string tag && int.TryParse(tag, out int parsed))
            severity = parsed;
        string search = SyslogSearchBox.Text.Trim();
        await RunBusyAsync(async () =>
        {
            try
            {
                // A blank search is sent as null, not as an empty string.
                SyslogResult result = await _nmsClient.GetSyslogAsync(deviceId, severity, string.IsNullOrEmpty(search) ? null : search);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load syslog: {result.ErrorMessage}";
                    return;
                }
                SyslogGrid.ItemsSource = result.Entries;
                // Chooses the word for the count: a Total of 1 reads "entry", and 0 or more than 1
                // reads "entries".
                StatusText.Text = $"Loaded {result.Total} syslog entr{(result.Total == 1 ? "y" : "ies")} at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void SyslogSearchBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the same path as the Load button, including the device check and busy state.
        if (e.Key == System.Windows.Input.Key.Enter) LoadSyslogButton_Click(sender, e);
    }

    // -- SNMP credentials & discovery --------------------------------------------------------

    private async void LoadCredentialsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads every stored SNMP credential; no device selection is needed.
        await RunBusyAsync(async () =>
        {
            try
            {
                SnmpCredentialsResult result = await _nmsClient.GetCredentialsAsync();
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load SNMP credentials: {result.ErrorMessage}";
                    return;
                }
                CredentialsGrid.ItemsSource = result.Credentials;
                StatusText.Text = $"Loaded {result.Total} SNMP credential(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void CredentialsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Copies the selected credential into the form. The RW community, both v3 passwords and
        // the priv protocol are blanked, so saving without retyping them sends "private" for RW
        // and null for those v3 fields.
        _selectedCredential = CredentialsGrid.SelectedItem as SnmpCredential;
        if (_selectedCredential is null) return;
        CredDeviceIdBox.Text = _selectedCredential.DeviceId.ToString();
        // Index 1 is picked for "v3" and index 0 for any other version string.
        CredVersionCombo.SelectedIndex = _selectedCredential.Version == "v3" ? 1 : 0;
        CredPortBox.Text = _selectedCredential.Port.ToString();
        // A null read-only community is shown as "public", the same default the save path sends
        // for a blank box.
        CredCommunityRoBox.Text = _selectedCredential.CommunityRo ?? "public";
        CredCommunityRwBox.Password = string.Empty;
        CredV3UsernameBox.Text = _selectedCredential.V3Username ?? string.Empty;
        CredV3AuthProtocolBox.Text = _selectedCredential.V3AuthProtocol ?? string.Empty;
        CredV3AuthPasswordBox.Password = string.Empty;
        CredV3PrivProtocolBox.Text = string.Empty;
        CredV3PrivPasswordBox.Password = string.Empty;
        CredEnabledCheck.IsChecked = _selectedCredential.Enabled;
    }

    /// <summary>
    /// Builds the payload for a credential save from the form. Device id and port must parse as
    /// integers, with no range check. The version is the combo Content, "v2c" when nothing is
    /// selected. Blank communities fall back to "public" and "private", and blank v3 fields become
    /// null.
    /// </summary>
    private bool TryBuildCredentialWrite(out SnmpCredentialWrite? credential)
    {
        credential = null;
        if (!int.TryParse(CredDeviceIdBox.Text, out int deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return false;
        }
        if (!int.TryParse(CredPortBox.Text, out int port))
        {
            StatusText.Text = _locale.Get("nmsTab.enterNumericSnmpPort");
            return false;
        }
        // The version string is the ComboBoxItem Content, so the item text is what gets sent.
        string version = (CredVersionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "v2c";
        // Poll interval is fixed at 300 and the security level and context engine id are always
        // null. Enabled is true when the checkbox has no value.
        credential = new SnmpCredentialWrite(
            DeviceId: deviceId,
            Version: version,
            CommunityRo: string.IsNullOrEmpty(CredCommunityRoBox.Text) ? "public" : CredCommunityRoBox.Text,
            CommunityRw: string.IsNullOrEmpty(CredCommunityRwBox.Password) ? "private" : CredCommunityRwBox.Password,
            V3Username: string.IsNullOrEmpty(CredV3UsernameBox.Text) ? null : CredV3UsernameBox.Text,
            V3AuthProtocol: string.IsNullOrEmpty(CredV3AuthProtocolBox.Text) ? null : CredV3AuthProtocolBox.Text,
            V3AuthPassword: string.IsNullOrEmpty(CredV3AuthPasswordBox.Password) ? null : CredV3AuthPasswordBox.Password,
            V3PrivProtocol: string.IsNullOrEmpty(CredV3PrivProtocolBox.Text) ? null : CredV3PrivProtocolBox.Text,
            V3PrivPassword: string.IsNullOrEmpty(CredV3PrivPasswordBox.Password) ? null : CredV3PrivPasswordBox.Password,
            V3SecurityLevel: null,
            V3ContextEngineId: null,
            Port: port,
            PollInterval: 300,
            Enabled: CredEnabledCheck.IsChecked ?? true
        );
        return true;
    }

    private async void SaveCredentialButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!TryBuildCredentialWrite(out SnmpCredentialWrite? credential)) return;
        // The builder returned true, so the payload is non-null from here on.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm SNMP credential save", $"Save SNMP credential(s) for device {credential!.DeviceId} ({credential.Version})?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.SaveCredentialAsync(credential);
                StatusText.Text = result.Success ? $"SNMP credential for device {credential.DeviceId} saved at {DateTime.Now:t}." : $"Failed to save SNMP credential: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The grid reloads after the busy section whether the save succeeded or not.
        await ReloadCredentialsAsync();
    }

    private async void DeleteCredentialButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Acts on the stored selection, not on the form fields.
        if (_selectedCredential is not SnmpCredential target)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // The label falls back to "device <id>" when the credential has no DeviceName.
        string deviceLabel = target.DeviceName ?? $"device {target.DeviceId}";
        // The label is passed to AskTyped as the text the user must type to confirm.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm SNMP credential delete", $"This permanently deletes the SNMP credential for {deviceLabel} (device {target.DeviceId}). Continue?", deviceLabel)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                // The delete request is keyed by device id; the credential has no id of its own
                // here.
                FaultActionResult result = await _nmsClient.DeleteCredentialAsync(target.DeviceId);
                StatusText.Text = result.Success ? $"SNMP credential for {deviceLabel} deleted at {DateTime.Now:t}." : $"Failed to delete SNMP credential: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The selection is cleared before reloading so a later delete can't target the removed
        // row.
        _selectedCredential = null;
        await ReloadCredentialsAsync();
    }

    /// <summary>
    /// Quiet reload: the grid is replaced only on success; an HTTP failure leaves it as it was.
    /// </summary>
    private async Task ReloadCredentialsAsync()
    {
        try
        {
            SnmpCredentialsResult result = await _nmsClient.GetCredentialsAsync();
            if (result.Success) CredentialsGrid.ItemsSource = result.Credentials;
        }
        catch (HttpRequestException) { }
    }

    /// <summary>
    /// Builds connection settings from the same credential form but for an IP. It ignores the
    /// device id box and the RW community. Callers without a single target, such as the range scan,
    /// onboarding and auto-monitor retry, pass an empty IP.
    /// </summary>
    private bool TryBuildConnectivityParams(string ip, out SnmpConnectivityParams? connectivity)
    {
        connectivity = null;
        if (!int.TryParse(CredPortBox.Text, out int port))
        {
            StatusText.Text = _locale.Get("nmsTab.enterNumericSnmpPort");
            return false;
        }
        // Same version rule as the credential save: the combo Content, or "v2c".
        string version = (CredVersionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "v2c";
        connectivity = new SnmpConnectivityParams(
            Ip: ip,
            Port: port,
            Version: version,
            CommunityRo: string.IsNullOrEmpty(CredCommunityRoBox.Text) ? "public" : CredCommunityRoBox.Text,
            V3Username: string.IsNullOrEmpty(CredV3UsernameBox.Text) ? null : CredV3UsernameBox.Text,
            V3AuthProtocol: string.IsNullOrEmpty(CredV3AuthProtocolBox.Text) ? null : CredV3AuthProtocolBox.Text,
            V3AuthPassword: string.IsNullOrEmpty(CredV3AuthPasswordBox.Password) ? null : CredV3AuthPasswordBox.Password,
            V3PrivProtocol: string.IsNullOrEmpty(CredV3PrivProtocolBox.Text) ? null : CredV3PrivProtocolBox.Text,
            V3PrivPassword: string.IsNullOrEmpty(CredV3PrivPasswordBox.Password) ? null : CredV3PrivPasswordBox.Password,
            V3SecurityLevel: null,
            V3ContextEngineId: null
        );
        return true;
    }

    private async void TestConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Test and Discover both read their target from DiscoverIpBox; the scan uses its own range
        // box.
        string ip = DiscoverIpBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            StatusText.Text = _locale.Get("nmsTab.enterIpInDiscoverToTest");
            return;
        }
        if (!TryBuildConnectivityParams(ip, out SnmpConnectivityParams? connectivity)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                // The builder succeeded, so connectivity is non-null.
                SnmpTestConnectionResult result = await _nmsClient.TestConnectionAsync(connectivity!);
                StatusText.Text = result.Success
                    ? $"SNMP connection to {ip} OK (sysName: {result.SysName}) at {DateTime.Now:t}."
                    : $"SNMP connection to {ip} failed: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DiscoverButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string ip = DiscoverIpBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            StatusText.Text = _locale.Get("nmsTab.enterIpToDiscover");
            return;
        }
        if (!TryBuildConnectivityParams(ip, out SnmpConnectivityParams? connectivity)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                SnmpDiscoverResult result = await _nmsClient.DiscoverAsync(connectivity!);
                if (!result.Success)
                {
                    DiscoverResultText.Text = $"Discover failed: {result.ErrorMessage}";
                    return;
                }
                // Joins the versions found; for example ["v2c", "v3"] gives "v2c, v3", and an
                // empty list gives "none found".
                string versions = result.SnmpVersions.Count > 0 ? string.Join(", ", result.SnmpVersions) : "none found";
                // The raw v2c and v3 details are appended only when the server returned them.
                DiscoverResultText.Text = $"{result.Ip}:{result.Port} -- SNMP versions: {versions}. Recommended: {result.Recommended ?? "n/a"}." +
                    (result.V2cRaw is not null ? $" v2c: {result.V2cRaw}" : string.Empty) +
                    (result.V3Raw is not null ? $" v3: {result.V3Raw}" : string.Empty);
                StatusText.Text = $"Discovered {ip} at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Scans a range or CIDR locally through SnmpScanner with the form's settings, bounded by
    /// ScanTimeout, and lists responders as selectable rows.
    /// </summary>
    private async void ScanButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var ipRange = ScanIpRangeBox.Text.Trim();
        if (string.IsNullOrEmpty(ipRange))
        {
            StatusText.Text = _locale.Get("nmsTab.enterIpRangeOrCidr");
            return;
        }
        // The IP stays empty because the range is passed to the scanner separately.
        if (!TryBuildConnectivityParams(string.Empty, out SnmpConnectivityParams? connectivity)) return;

        await RunBusyAsync(async () =>
        {
            StatusText.Text = $"Scanning {ipRange} -- this can take up to a couple of minutes for large ranges...";
            AppLog.Log.Info("NmsScan", $"scan started: range={ipRange}");
            // The token source lives for the lambda only and cancels itself after ScanTimeout;
            // that cancellation surfaces below as OperationCanceledException.
            using var cts = new CancellationTokenSource(ScanTimeout);
            try
            {
                SnmpScanResult result = await Core.Discovery.SnmpScanner.ScanAsync(ipRange, connectivity!, cts.Token);
                if (!result.Success)
                {
                    StatusText.Text = $"Scan failed: {result.ErrorMessage}";
                    AppLog.Log.Warn("NmsScan", $"scan failed: range={ipRange} error={result.ErrorMessage}");
                    return;
                }
                // Each responder is wrapped in SelectableScanDevice so rows carry a Selected flag
                // for bulk onboarding.
                ScanResultsGrid.ItemsSource = result.Devices.Select(device => new SelectableScanDevice(device)).ToList();
                StatusText.Text = $"Scan complete: {result.Found} of {result.Scanned} IP(s) responded, at {DateTime.Now:t}.";
                AppLog.Log.Info("NmsScan", $"scan complete: range={ipRange} found={result.Found} scanned={result.Scanned}");
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException is reported as the timeout, since this token
                // source is the one cancellation source passed in.
                StatusText.Text = $"Scan of {ipRange} timed out after {ScanTimeout.TotalMinutes:0} minute(s).";
                AppLog.Log.Warn("NmsScan", $"scan timed out: range={ipRange} timeout={ScanTimeout.TotalMinutes:0}m");
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Scan of {ipRange} failed: {ex.GetType().Name}: {ex.Message}";
                AppLog.Log.Warn("NmsScan", $"scan threw: range={ipRange} {ex.GetType().Name}: {ex.Message}", ex);
            }
        });
    }

    private void AddScanResultAsCredentialButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button Tag may hold a SelectableScanDevice wrapper or a bare SnmpScanDevice; both
        // give the same device.
        var device = (sender as System.Windows.Controls.Button)?.Tag is SelectableScanDevice selectable
            ? selectable.Device
            : (sender as System.Windows.Controls.Button)?.Tag as SnmpScanDevice;
        if (device is null) return;
        // The device id box is cleared so the user must enter the managed device id before saving.
        // The IP goes to DiscoverIpBox, which Test and Discover use.
        CredDeviceIdBox.Text = string.Empty;
        CredVersionCombo.SelectedIndex = device.Version == "v3" ? 1 : 0;
        DiscoverIpBox.Text = device.Ip;
        StatusText.Text = $"Copied {device.Ip} ({device.Version}) into the credential form -- enter the target device id and Save.";
    }

    private async void AddSelectedScanResultsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Before any scan the grid has no rows of this type, so the user is asked to scan first.
        if (ScanResultsGrid.ItemsSource is not IEnumerable<SelectableScanDevice> rows)
        {
            StatusText.Text = _locale.Get("nmsTab.runScanFirst");
            return;
        }
        // Built once from the form; NmsScanOnboarding.BuildPlan applies it to each selected scan
        // result.
        if (!TryBuildConnectivityParams(string.Empty, out SnmpConnectivityParams? connectivity)) return;
        var selected = rows.Where(row => row.Selected).Select(row => row.Device).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = _locale.Get("nmsTab.selectAtLeastOneScanned");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Fetches all devices from the device list client, not the site-filtered cache, to
                // match scanned IPs against.
                IReadOnlyList<FleetDevice> devices = await _deviceListClient.GetAllDevicesAsync();
                NmsScanOnboardingPlan plan = NmsScanOnboarding.BuildPlan(selected, devices, connectivity!);
                // Credentials are saved one at a time. The status reports the plan's match count,
                // not the result of each save. An HTTP failure partway stops the remaining saves
                // and skips the reload.
                foreach (NmsCredentialSeed seed in plan.Matches)
                    await _nmsClient.SaveCredentialAsync(seed.Credential);
                await ReloadCredentialsAsync();
                StatusText.Text = plan.Unmatched.Count == 0
                    ? $"Saved {plan.Matches.Count} scanned device credential(s)."
                    : $"Saved {plan.Matches.Count} credential(s); {plan.Unmatched.Count} scan result(s) did not match a managed device IP.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // Reads the local auto-monitor store (AutoSnmpMonitorService) and renders a per-device status
    // grid (SNMP active / verification failed / needs a credential / not responding) so a
    // tech can tell "ping says online but SNMP is not polling" apart from genuine end-to-end
    // monitoring.
    private async Task RefreshAutoMonitorListAsync()
    {
        // Any exception reading the store leaves the grid and summary as they were.
        IReadOnlyList<AutoMonitoredSnmpDevice> monitored;
        try
        {
            monitored = await _autoSnmpMonitor.GetSnapshotAsync();
        }
        catch (Exception)
        {
            return;
        }
        // Rows marked Excluded are hidden, so devices stopped through
        // StopMonitoringSelectedButton_Click drop out here. The localizer is passed as a delegate
        // for the row text.
        List<AutoMonitorRow> rows = monitored.Where(d => !d.Excluded)
            .Select(d => new AutoMonitorRow(d, _locale.Get)).ToList();
        AutoMonitorGrid.ItemsSource = rows;
        // An empty list hides the grid and shows the none-yet text instead.
        AutoMonitorGrid.Visibility = rows.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (rows.Count == 0)
        {
            AutoMonitorSummaryText.Text = _locale.Get("nmsTab.autoMonitorNoneYet");
            return;
        }
        // Counts per status feed the summary template in a fixed order: total, active, retrying,
        // needs credential, not responding. For example, 5 rows with 2 Active, 1
        // VerificationFailed, 1 NeedsCredential and none NotResponding give 5, 2, 1, 1, 0.
        int monitoring = rows.Count(r => r.Device.Status == SnmpMonitoringStatus.Active);
        int retrying = rows.Count(r => r.Device.Status == SnmpMonitoringStatus.VerificationFailed);
        int maintenance = rows.Count(r => r.Device.Status == SnmpMonitoringStatus.NeedsCredential);
        // Devices still verifying are in the total only.
        int noSnmp = rows.Count(r => r.Device.Status == SnmpMonitoringStatus.NotResponding);
        AutoMonitorSummaryText.Text = string.Format(_locale.Get("nmsTab.autoMonitorSummary"),
            rows.Count, monitoring, retrying, maintenance, noSnmp);
    }

    private async void RefreshAutoMonitorButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RefreshAutoMonitorListAsync();
    }

    private async void RetrySelectedAutoMonitorButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only rows with their Selected flag set are retried.
        if (AutoMonitorGrid.ItemsSource is not IEnumerable<AutoMonitorRow> rows) return;
        List<AutoMonitorRow> selected = rows.Where(r => r.Selected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // The credential form becomes the single profile tried for every selected device.
        if (!TryBuildConnectivityParams(string.Empty, out SnmpConnectivityParams? connectivity)) return;
        // The profile is marked as a manual retry with a fixed label and is not a
        // default-community fallback.
        var profile = new AutoSnmpMonitorCredentialProfile(
            Label: "manual-retry-credential-form",
            Version: connectivity!.Version,
            CommunityRo: connectivity.CommunityRo,
            V3Username: connectivity.V3Username,
            V3AuthProtocol: connectivity.V3AuthProtocol,
            V3AuthPassword: connectivity.V3AuthPassword,
            V3PrivProtocol: connectivity.V3PrivProtocol,
            V3PrivPassword: connectivity.V3PrivPassword,
            V3ContextEngineId: null,
            IsDefaultCommunityFallback: false);

        await RunBusyAsync(async () =>
        {
            // Devices are retried one at a time. Only a returned Active status counts as success,
            // and an exception counts as failure without stopping the rest. For example, 3
            // selected with 2 ending Active gives the arguments 2 and 3.
            int succeeded = 0;
            foreach (AutoMonitorRow row in selected)
            {
                try
                {
                    AutoMonitoredSnmpDevice result = await _autoSnmpMonitor.RetryAsync(row.DedupeKey, new[] { profile });
                    if (result?.Status == SnmpMonitoringStatus.Active) succeeded++;
                }
                catch (Exception)
                {
                }
            }
            StatusText.Text = string.Format(_locale.Get("nmsTab.autoMonitorRetryResult"), succeeded, selected.Count);
            await RefreshAutoMonitorListAsync();
        });
    }

    private async void StopMonitoringSelectedButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AutoMonitorGrid.ItemsSource is not IEnumerable<AutoMonitorRow> rows) return;
        List<AutoMonitorRow> selected = rows.Where(r => r.Selected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // Exclusions run one by one, without confirmation or the busy state; an exception stops
        // the loop before the refresh.
        foreach (AutoMonitorRow row in selected)
            await _autoSnmpMonitor.ExcludeAsync(row.DedupeKey);
        StatusText.Text = string.Format(_locale.Get("nmsTab.autoMonitorStoppedResult"), selected.Count);
        await RefreshAutoMonitorListAsync();
    }

    // Sweeps the local subnet(s) with DiscoveryService, adds ONVIF-probed devices and builds a
    // per-host reachability + adoption-status list.
    private async Task RefreshDiscoveredHostsAsync()
    {
        // The ONVIF probe starts before the sweep so the two run at the same time; its task is
        // awaited further down.
        IReadOnlyList<string> cidrs = LocalSubnetDetector.DetectLocalSubnetCidrs();
        Task<IReadOnlyList<OnvifProbedDevice>> onvifTask = DiscoverOnvifDevicesAsync();
        using var scanCts = new CancellationTokenSource(NetworkScanTimeout);
        var scanNotes = new List<string>();
        IReadOnlyList<ProbedDevice> discovered;
        try
        {
            // WaitAsync with the same token makes this await end at the timeout even if the sweep
            // itself doesn't stop. A timeout yields no devices plus a note.
            discovered = await _discoveryService.DiscoverAsync(cidrs, scanCts.Token).WaitAsync(scanCts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            discovered = Array.Empty<ProbedDevice>();
            scanNotes.Add($"AldaTec sweep timed out after {NetworkScanTimeout.TotalSeconds:0}s");
        }

        // Starts empty, so hosts count as unclaimed when nothing was swept or the lookup fails.
        IReadOnlyDictionary<string, ClaimStatusEntry> claimStatus = new Dictionary<string, ClaimStatusEntry>();
        if (discovered.Count > 0)
        {
            try
            {
                claimStatus = await _claimStatusClient.CheckAsync(discovered.Select(d => d.Mac).ToList());
            }
            catch (HttpRequestException)
            {
                // Best-effort only: reachability still renders even if the claim-status round
                // trip fails.
            }
        }

        var devices = discovered.Select(d =>
        {
            // A MAC missing from the claim results leaves status null, giving Claimed false and no
            // device id.
            claimStatus.TryGetValue(d.Mac, out ClaimStatusEntry? status);
            return new NetworkDiscoveryDevice(
                d.Mac,
                d.Ip,
                null,
                d.Model,
                status?.Claimed ?? false,
                status?.DeviceId is { } idText && int.TryParse(idText, out int id) ? id : null,
                !string.IsNullOrEmpty(d.Hostname) ? d.Hostname : status?.Name,
                null,
                d.Model,
                null,
                null,
                null,
                "local-scan",
                true);
        }).ToList();

        // Sweep results are built first; ONVIF devices are appended after them.
        IReadOnlyList<OnvifProbedDevice> onvifDevices = await onvifTask;
        if (onvifDevices.Count > 0)
        {
            // ONVIF devices are always added as unclaimed. A missing MAC or IP becomes an empty
            // string, the name falls back to the IP and then XAddr, and the type says nvr or
            // camera.
            devices.AddRange(onvifDevices.Select(d => new NetworkDiscoveryDevice(
                d.Mac ?? string.Empty,
                d.Ip ?? string.Empty,
                null,
                null,
                false,
                null,
                d.Ip ?? d.XAddr,
                d.IsNvr ? "nvr (ONVIF)" : "camera (ONVIF)",
                null,
                null,
                null,
                null,
                "onvif-scan",
                true)));
        }

        // Unclaimed counts both swept and ONVIF devices; the cloud-only count is always 0 here.
        _latestDiscoveryResult = new NetworkDiscoveryResult(
            Total: devices.Count,
            Unclaimed: devices.Count(d => !d.Claimed),
            CloudOnlyCount: 0,
            Devices: devices);
        // This rewrites the summary text, so the scan notes are appended after it rather than
        // before.
        ApplyDiscoveredHostsState();
        if (scanNotes.Count > 0)
        {
            // A note is joined to an existing summary with " · "; with no summary the notes stand
            // alone.
            DiscoveredHostsSummaryText.Text = DiscoveredHostsSummaryText.Text.Length > 0
                ? DiscoveredHostsSummaryText.Text + " · " + string.Join(" · ", scanNotes)
                : string.Join(" · ", scanNotes);
        }
    }

    private async Task<IReadOnlyList<OnvifProbedDevice>> DiscoverOnvifDevicesAsync()
    {
        try
        {
            // The outer token source bounds the wait at NetworkScanTimeout, while the probe itself
            // is given OnvifScanTimeout.
            using var onvifCts = new CancellationTokenSource(NetworkScanTimeout);
            return await _discoveryService.DiscoverOnvifAsync(OnvifScanTimeout, onvifCts.Token)
                .WaitAsync(onvifCts.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or TimeoutException)
        {
            return Array.Empty<OnvifProbedDevice>();
        }
    }

    private void ApplyDiscoveredHostsState()
    {
        // Only unclaimed hosts become rows. The title falls back from Name to Model to a localized
        // unknown label, and the subtitle adds the friendly type only when DeviceType is set.
        List<NmsDiscoveredHostItem> unclaimed = (_latestDiscoveryResult?.Devices ?? Array.Empty<NetworkDiscoveryDevice>())
            .Where(d => !d.Claimed)
            .Select(d => new NmsDiscoveredHostItem(
                Title: !string.IsNullOrWhiteSpace(d.Name) ? d.Name!
                    : !string.IsNullOrWhiteSpace(d.Model) ? d.Model!
                    : _locale.Get("dashboardTab.unknownDevice"),
                Subtitle: string.IsNullOrWhiteSpace(d.DeviceType) ? $"{d.Ip} · {d.Mac}" : $"{d.Ip} · {d.Mac} · {d.FriendlyType}",
                Mac: d.Mac,
                Ip: d.Ip,
                Name: d.Name,
                ClaimLabel: _locale.Get("dashboardTab.claim"),
                CanClaim: !string.IsNullOrWhiteSpace(d.Mac) && !_claimingDiscoveryMacs.Contains(d.Mac)))
            .ToList();
        DiscoveredHostsList.ItemsSource = unclaimed;
        DiscoveredHostsList.Visibility = unclaimed.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The found count includes claimed hosts. With none found the hint shows; with hosts found
        // but none unclaimed the all-claimed text shows.
        int found = _latestDiscoveryResult?.Devices.Count ?? 0;
        DiscoveredHostsSummaryText.Text = found > 0
            ? $"{FormatCountTemplate(_locale.Get("dashboardTab.foundDevices"), found)} — {FormatCountTemplate(_locale.Get("dashboardTab.unclaimedDevices"), unclaimed.Count)}"
            : string.Empty;
        DiscoveredHostsSummaryText.Visibility = found > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        DiscoveredHostsHintText.Visibility = found == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        DiscoveredHostsAllClaimedText.Visibility = found > 0 && unclaimed.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces "{count}" with the number in invariant culture; for example, "Found {count}
    /// devices" with 4 gives "Found 4 devices". A template without the placeholder comes back
    /// unchanged.
    /// </summary>
    private static string FormatCountTemplate(string template, int count)
        => template.Replace("{count}", count.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// Null or whitespace hides the discovery status line; any other text shows it.
    /// </summary>
    private void SetDiscoveredHostsStatus(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            DiscoveredHostsStatusText.Text = string.Empty;
            DiscoveredHostsStatusText.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        DiscoveredHostsStatusText.Text = text;
        DiscoveredHostsStatusText.Visibility = System.Windows.Visibility.Visible;
    }

    private async void ScanAdoptButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // The button text says scanning during the sweep; the finally block restores it
                // even when the sweep throws.
                ScanAdoptButton.Content = _locale.Get("dashboardTab.scanningNetwork");
                // Clears any earlier claim or offline message before the new sweep.
                SetDiscoveredHostsStatus(null);
                await RefreshDiscoveredHostsAsync();
                StatusText.Text = $"Scan complete: {_latestDiscoveryResult?.Devices.Count ?? 0} device(s) found, at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                SetDiscoveredHostsStatus(_locale.Get("macLookupTab.offline"));
            }
            finally
            {
                ScanAdoptButton.Content = _locale.Get("dashboardTab.scanNetwork");
            }
        });
    }

    private async void ClaimDiscoveredHostButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The discovered host is read from the button Tag; any other sender is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: NmsDiscoveredHostItem item })
            return;
        try
        {
            // The MAC is marked in flight and the list redrawn at once, so this row's claim is
            // disabled while the request runs.
            _claimingDiscoveryMacs.Add(item.Mac!);
            ApplyDiscoveredHostsState();
            SetDiscoveredHostsStatus(null);
            AdoptDiscoveredHostResult result = await _siteManagementClient.AdoptDiscoveredHostAsync(item.Mac!, item.Ip, item.Name);
            // The first skip reason is shown only when nothing was adopted.
            if (result.AdoptedCount == 0 && result.SkipReasons.Count > 0)
                SetDiscoveredHostsStatus(result.SkipReasons[0]);
            // A full re-sweep, up to the network timeout, follows the adopt call, so an adopted
            // host leaves the unclaimed list. This runs outside RunBusyAsync.
            await RefreshDiscoveredHostsAsync();
        }
        catch (SiteManagementException manageEx)
        {
            SetDiscoveredHostsStatus(manageEx.Message);
        }
        catch (HttpRequestException)
        {
            SetDiscoveredHostsStatus(_locale.Get("macLookupTab.offline"));
        }
        finally
        {
            // The MAC is released whatever the outcome, and the list redraw re-enables claiming
            // for it.
            _claimingDiscoveryMacs.Remove(item.Mac!);
            ApplyDiscoveredHostsState();
        }
    }

    // -- Performance dashboard ---------------------------------------------------------------

    private async void LoadTrafficHistoryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads per-device traffic history for a requested number of hours.
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        // Hours must parse and fall within 1 to 168 inclusive, so for example "0", "200" or "abc"
        // are rejected before any call.
        if (!int.TryParse(TrafficHistoryHoursBox.Text, out int hours) || hours < 1 || hours > 168)
        {
            StatusText.Text = _locale.Get("nmsTab.enterHours1To168");
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                TrafficHistoryResult result = await _nmsClient.GetTrafficHistoryAsync(deviceId, hours);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load traffic history: {result.ErrorMessage}";
                    return;
                }
                TrafficHistoryGrid.ItemsSource = result.History;
                StatusText.Text = $"Loaded {result.History.Count} traffic-history point(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPortStatusHistoryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!TryGetSelectedDeviceId(out int deviceId)) return;
        // Same 1 to 168 hour bound as the traffic history above.
        if (!int.TryParse(PortStatusHistoryHoursBox.Text, out int hours) || hours < 1 || hours > 168)
        {
            StatusText.Text = _locale.Get("nmsTab.enterHours1To168");
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                PortStatusHistoryResult result = await _nmsClient.GetPortStatusHistoryAsync(deviceId, hours);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load port status history: {result.ErrorMessage}";
                    return;
                }
                PortStatusHistoryGrid.ItemsSource = result.History;
                StatusText.Text = $"Loaded {result.History.Count} port-status-history point(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fills the fleet-wide dashboard; no device selection is needed.
    /// </summary>
    private async void RefreshDashboardButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                DashboardStatsResult result = await _nmsClient.GetDashboardStatsAsync();
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load dashboard: {result.ErrorMessage}";
                    return;
                }
                TotalDevicesText.Text = result.TotalDevices.ToString();
                OnlineDevicesText.Text = result.OnlineDevices.ToString();
                TotalInMbpsText.Text = $"{result.TotalInMbps} Mbps";
                TotalOutMbpsText.Text = $"{result.TotalOutMbps} Mbps";
                // Averages the server omits are shown as "n/a".
                AvgCpuPctText.Text = result.AvgCpuPct is { } cpu ? $"{cpu}%" : "n/a";
                AvgMemoryPctText.Text = result.AvgMemoryPct is { } mem ? $"{mem}%" : "n/a";
                TopPortsGrid.ItemsSource = result.TopPorts;
                DeviceSummaryGrid.ItemsSource = result.DeviceSummary;
                StatusText.Text = $"Dashboard loaded at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // -- Traffic analysis --------------------------------------------------------------------

    private async void LoadTopTalkersButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The limit must parse and fall within 1 to 100 inclusive.
        if (!int.TryParse(TopTalkersLimitBox.Text, out int limit) || limit < 1 || limit > 100)
        {
            StatusText.Text = _locale.Get("nmsTab.enterLimit1To100");
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                TopTalkersResult result = await _nmsClient.GetTopTalkersAsync(limit);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load top talkers: {result.ErrorMessage}";
                    return;
                }
                TopTalkersGrid.ItemsSource = result.Talkers;
                StatusText.Text = $"Loaded {result.Talkers.Count} top talker(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadHistoryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Analysis accepts 1 to 720 hours, a wider range than the per-device histories.
        if (!int.TryParse(AnalysisHoursBox.Text, out int hours) || hours < 1 || hours > 720)
        {
            StatusText.Text = _locale.Get("nmsTab.enterHours1To720");
            return;
        }
        // The resolution is the combo item text, "auto" when nothing is selected.
        string resolution = (AnalysisResolutionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "auto";
        // The device is optional here: with no selection, null is sent instead of prompting for
        // one.
        int? deviceId = _selectedDevice?.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                TrafficAnalysisHistoryResult result = await _nmsClient.GetTrafficAnalysisHistoryAsync(deviceId, hours, resolution);
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load traffic history: {result.ErrorMessage}";
                    return;
                }
                AnalysisHistoryGrid.ItemsSource = result.History;
                StatusText.Text = $"Loaded {result.History.Count} history point(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // -- Performance reports -----------------------------------------------------------------

    private async void GenerateReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The report type is the combo item text, "daily" by default. A blank device id box means
        // all devices; non-numeric text is rejected.
        string reportType = (ReportTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "daily";
        int? deviceId = null;
        if (!string.IsNullOrWhiteSpace(ReportDeviceIdBox.Text))
        {
            if (!int.TryParse(ReportDeviceIdBox.Text, out int parsed))
            {
                StatusText.Text = _locale.Get("nmsTab.enterDeviceIdOrBlank");
                return;
            }
            deviceId = parsed;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm report generation", $"Generate a {reportType} performance report{(deviceId is null ? " for all devices" : $" for device {deviceId}")}?")) return;

        await RunBusyAsync(async () =>
        {
            // The last two report parameters are always sent as null.
            var parameters = new PerformanceReportParams(reportType, deviceId, null, null);
            PerformanceReportBlob result;
            // Only the generate call sits in this try; the save below has its own error handling.
            try
            {
                result = await _nmsClient.GenerateReportAsync(parameters);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }
            if (!result.Success)
            {
                StatusText.Text = $"Failed to generate report: {result.ErrorMessage}";
                return;
            }

            // A generated report also exists in the server's saved reports (SavedReportsGrid),
            // so cancelling this save dialog loses nothing.
            string proposedName = result.Filename ?? $"performance_{reportType}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                FileName = proposedName,
            };
            bool? dialogResult = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; cancelling or closing the dialog counts as not
            // saving.
            if (dialogResult != true)
            {
                StatusText.Text = $"Report generated ({proposedName}) but not saved -- also available under Saved Reports.";
                await ReloadSavedReportsAsync();
                return;
            }
            try
            {
                // Only IO and access-denied errors are caught while writing the file.
                await File.WriteAllBytesAsync(dialog.FileName, result.Bytes);
                StatusText.Text = $"Report saved to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = $"Failed to save report: {ex.Message}";
            }
            // Reloads saved reports after a save attempt so the grid includes the new report.
            await ReloadSavedReportsAsync();
        });
    }

    private async void LoadReportsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                SavedReportsResult result = await _nmsClient.GetSavedReportsAsync();
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load saved reports: {result.ErrorMessage}";
                    return;
                }
                SavedReportsGrid.ItemsSource = result.Reports;
                StatusText.Text = $"Loaded {result.Reports.Count} saved report(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void SavedReportsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _selectedReport = SavedReportsGrid.SelectedItem as SavedReport;
    }

    private async void DownloadReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedReport is not SavedReport selected)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // The filename is captured before the busy section, so a selection change during the
        // download can't change the target.
        string filename = selected.Filename;
        await RunBusyAsync(async () =>
        {
            PerformanceReportBlob result;
            try
            {
                result = await _nmsClient.DownloadReportAsync(filename);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }
            if (!result.Success)
            {
                StatusText.Text = $"Failed to download {filename}: {result.ErrorMessage}";
                return;
            }

            // Let the user pick the location and name for the file. Cancelling this save
            // dialog is a no-op: the report still exists in the server's saved reports.
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                FileName = filename,
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                await File.WriteAllBytesAsync(dialog.FileName, result.Bytes);
                StatusText.Text = $"{filename} saved to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = $"Failed to save {filename}: {ex.Message}";
            }
        });
    }

    private async void DeleteReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedReport is not SavedReport selected)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        string filename = selected.Filename;
        // The filename is passed to AskTyped as the text the user must type to confirm the delete.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm report delete", $"This permanently deletes the saved report \"{filename}\". Continue?", filename)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                FaultActionResult result = await _nmsClient.DeleteReportAsync(filename);
                StatusText.Text = result.Success ? $"{filename} deleted at {DateTime.Now:t}." : $"Failed to delete {filename}: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // The selection is cleared before reloading, whatever the delete result.
        _selectedReport = null;
        await ReloadSavedReportsAsync();
    }

    /// <summary>
    /// Quiet reload: the grid is replaced only on success.
    /// </summary>
    private async Task ReloadSavedReportsAsync()
    {
        try
        {
            SavedReportsResult result = await _nmsClient.GetSavedReportsAsync();
            if (result.Success) SavedReportsGrid.ItemsSource = result.Reports;
        }
        catch (HttpRequestException) { }
    }

    // -- Self-healing rules ------------------------------------------------------------------

    private async void LoadHealingRulesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads every self-healing rule into the grid; selecting a row copies it into the editor
        // form.
        await RunBusyAsync(async () =>
        {
            try
            {
                HealingRulesResult result = await _nmsClient.GetHealingRulesAsync();
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load self-healing rules: {result.ErrorMessage}";
                    return;
                }
                HealingRulesGrid.ItemsSource = result.Rules;
                StatusText.Text = $"Loaded {result.Rules.Count} self-healing rule(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void HealingRulesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _selectedHealingRule = HealingRulesGrid.SelectedItem as HealingRule;
        if (_selectedHealingRule is null) return;
        // Fills the editor from the selected rule. Null parameter JSON shows as empty, and the
        // combos are matched by their item text.
        RuleNameBox.Text = _selectedHealingRule.Name;
        RuleEnabledCheck.IsChecked = _selectedHealingRule.Enabled;
        RuleCooldownBox.Text = _selectedHealingRule.CooldownSeconds.ToString();
        SelectComboItem(RuleTriggerTypeCombo, _selectedHealingRule.TriggerType);
        SelectComboItem(RuleActionTypeCombo, _selectedHealingRule.ActionType);
        RuleTriggerParamsBox.Text = _selectedHealingRule.TriggerParamsJson ?? string.Empty;
        RuleActionParamsBox.Text = _selectedHealingRule.ActionParamsJson ?? string.Empty;
    }

    private static void SelectComboItem(System.Windows.Controls.ComboBox combo, string value)
    {
        // Exact, case-sensitive match on item Content. When nothing matches, the combo keeps its
        // previous selection, possibly a value from another rule.
        foreach (System.Windows.Controls.ComboBoxItem cbi in combo.Items)
        {
            if (cbi.Content as string == value)
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
    }

    /// <summary>
    /// Validates the editor in a fixed order: name, cooldown, then both JSON boxes. The first
    /// failure writes StatusText and returns false.
    /// </summary>
    private bool TryBuildHealingRuleWrite(out HealingRuleWrite? rule)
    {
        rule = null;
        string name = RuleNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = _locale.Get("nmsTab.enterRuleName");
            return false;
        }
        // The cooldown must be a whole number of seconds and may be 0; negative values are
        // rejected.
        if (!int.TryParse(RuleCooldownBox.Text, out int cooldown) || cooldown < 0)
        {
            StatusText.Text = _locale.Get("nmsTab.enterCooldownSeconds");
            return false;
        }
        if (!TryValidateParamsJson(RuleTriggerParamsBox.Text, "trigger params")
            || !TryValidateParamsJson(RuleActionParamsBox.Text, "action params"))
        {
            return false;
        }
        // With no combo selection, the trigger defaults to "vpn_disconnect" and the action to
        // "vpn_reconnect".
        string triggerType = (RuleTriggerTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "vpn_disconnect";
        string actionType = (RuleActionTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "vpn_reconnect";
        // Blank parameter boxes are sent as null; other text is trimmed and sent as typed once it
        // has parsed.
        rule = new HealingRuleWrite(
            Name: name,
            Enabled: RuleEnabledCheck.IsChecked ?? true,
            TriggerType: triggerType,
            TriggerParamsJson: string.IsNullOrWhiteSpace(RuleTriggerParamsBox.Text) ? null : RuleTriggerParamsBox.Text.Trim(),
            ActionType: actionType,
            ActionParamsJson: string.IsNullOrWhiteSpace(RuleActionParamsBox.Text) ? null : RuleActionParamsBox.Text.Trim(),
            CooldownSeconds: cooldown
        );
        return true;
    }

    private bool TryValidateParamsJson(string text, string fieldLabel)
    {
        // Blank text counts as valid because it is sent as null.
        if (string.IsNullOrWhiteSpace(text)) return true;
        try
        {
            using JsonDocument _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            StatusText.Text = $"Enter valid JSON for {fieldLabel} (or leave it blank).";
            return false;
        }
    }

    private async void CreateHealingRuleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!TryBuildHealingRuleWrite(out HealingRuleWrite? rule)) return;
        // Create uses the enabled checkbox as the enabling flag, so only enabled disruptive rules
        // need the typed name.
        if (!ConfirmHealingRuleWrite("create", rule!.Name, rule.ActionType, rule.Enabled)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                HealingRuleActionResult result = await _nmsClient.CreateHealingRuleAsync(rule);
                StatusText.Text = result.Success ? $"Rule \"{rule.Name}\" created (id={result.RuleId}) at {DateTime.Now:t}." : $"Failed to create rule: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        await ReloadHealingRulesAsync();
    }

    private async void UpdateHealingRuleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedHealingRule is not HealingRule selected)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        if (!TryBuildHealingRuleWrite(out HealingRuleWrite? rule)) return;
        // The id comes from the grid selection while the content comes from the form, so the form
        // overwrites that rule.
        int ruleId = selected.Id;
        if (!ConfirmHealingRuleWrite("update", rule!.Name, rule.ActionType, rule.Enabled)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                HealingRuleActionResult result = await _nmsClient.UpdateHealingRuleAsync(ruleId, rule);
                StatusText.Text = result.Success ? $"Rule \"{rule.Name}\" (id={ruleId}) updated at {DateTime.Now:t}." : $"Failed to update rule: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        await ReloadHealingRulesAsync();
    }

    // Writing an enabled rule with a disruptive action type needs a typed confirmation;
    // everything else stays a plain single-step confirmation.
    private bool ConfirmHealingRuleWrite(string verb, string ruleName, string actionType, bool isEnabling)
    {
        // Rules being written as disabled, and non-disruptive action types, go to the plain dialog
        // below.
        if (isEnabling && HealingRuleTypes.IsDisruptive(actionType))
        {
            return ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                $"Confirm self-healing rule {verb} -- disruptive action",
                $"This rule (\"{ruleName}\") will automatically {DescribeAction(actionType)} whenever its trigger fires -- unattended, with NO further confirmation, from now until it is disabled or deleted. Type the rule name to confirm you understand this will run automatically in the future.",
                ruleName);
        }
        // The verb's first letter is uppercased for the question; for example "update" gives
        // "Update self-healing rule "<name>" (<action>)?". The verb must not be empty.
        return ConfirmationDialog.Ask(Window.GetWindow(this), $"Confirm self-healing rule {verb}", $"{char.ToUpperInvariant(verb[0])}{verb.Substring(1)} self-healing rule \"{ruleName}\" ({actionType})?");
    }

    /// <summary>
    /// Three known action types get a plain-language description for the warning; any other type is
    /// quoted as given.
    /// </summary>
    private static string DescribeAction(string actionType) => actionType switch
    {
        "device_reboot" => "reboot the affected device",
        "poe_restart" => "cut and restore PoE power on the affected port",
        "change_channel" => "change the AP's wifi channel (may drop connected clients)",
        _ => $"perform \"{actionType}\"",
    };

    private async void DeleteHealingRuleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedHealingRule is not HealingRule selected)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm self-healing rule delete", $"This permanently deletes self-healing rule \"{selected.Name}\" (id={selected.Id}). Continue?")) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                HealingRuleActionResult result = await _nmsClient.DeleteHealingRuleAsync(selected.Id);
                StatusText.Text = result.Success ? $"Rule \"{selected.Name}\" deleted at {DateTime.Now:t}." : $"Failed to delete rule: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        _selectedHealingRule = null;
        await ReloadHealingRulesAsync();
    }

    private async void ToggleHealingRuleButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedHealingRule is not HealingRule selected)
        {
            StatusText.Text = _locale.Get("nmsTab.selectRowFirst");
            return;
        }
        // The new state is taken from the local copy of the rule, which can be older than the
        // server's.
        bool enabling = !selected.Enabled;
        bool confirmed;
        // Same rule as ConfirmHealingRuleWrite: only turning on a disruptive rule requires typing
        // its name.
        if (enabling && HealingRuleTypes.IsDisruptive(selected.ActionType))
        {
            confirmed = ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm self-healing rule enable -- disruptive action",
                $"Enabling \"{selected.Name}\" means it will automatically {DescribeAction(selected.ActionType)} whenever its trigger fires -- unattended, with NO further confirmation, from now until it is disabled or deleted. Type the rule name to confirm you understand this will run automatically in the future.",
                selected.Name);
        }
        else
        {
            confirmed = ConfirmationDialog.Ask(Window.GetWindow(this), $"Confirm self-healing rule {(enabling ? "enable" : "disable")}", $"{(enabling ? "Enable" : "Disable")} self-healing rule \"{selected.Name}\"?");
        }
        if (!confirmed) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                HealingRuleActionResult result = await _nmsClient.ToggleHealingRuleAsync(selected.Id);
                // The status uses the Enabled value the server returns; null reads as disabled.
                StatusText.Text = result.Success ? $"Rule \"{selected.Name}\" {(result.Enabled == true ? "enabled" : "disabled")} at {DateTime.Now:t}." : $"Failed to toggle rule: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        await ReloadHealingRulesAsync();
    }

    /// <summary>
    /// Quiet reload: the grid is replaced only on success.
    /// </summary>
    private async Task ReloadHealingRulesAsync()
    {
        try
        {
            HealingRulesResult result = await _nmsClient.GetHealingRulesAsync();
            if (result.Success) HealingRulesGrid.ItemsSource = result.Rules;
        }
        catch (HttpRequestException) { }
    }

    // -- Alarm templates ---------------------------------------------------------------------

    private async void LoadTemplatesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loads alarm templates; each row's apply button carries its template in Tag.
        await RunBusyAsync(async () =>
        {
            try
            {
                AlarmTemplatesResult result = await _nmsClient.GetAlarmTemplatesAsync();
                if (!result.Success)
                {
                    StatusText.Text = $"Failed to load templates: {result.ErrorMessage}";
                    return;
                }
                TemplatesGrid.ItemsSource = result.Templates;
                StatusText.Text = $"Loaded {result.Templates.Count} template(s) at {DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void ApplyTemplateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: AlarmTemplate template }) return;
        // The server identifies templates by position, so the template's index in the grid's items
        // is sent; -1 means it is no longer there.
        int index = TemplatesGrid.Items.IndexOf(template);
        if (index < 0)
        {
            StatusText.Text = _locale.Get("nmsTab.templateIndexUnknown");
            return;
        }
        // Applying a template counts as enabling, so templates with a disruptive action need the
        // typed name.
        if (!ConfirmHealingRuleWrite("apply template as", template.Name, template.ActionType, isEnabling: true)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                ApplyTemplateResult result = await _nmsClient.ApplyAlarmTemplateAsync(index);
                StatusText.Text = result.Success
                    ? $"Template \"{template.Name}\" applied as rule \"{result.Name}\" (id={result.RuleId}) at {DateTime.Now:t}."
                    : $"Failed to apply template: {result.ErrorMessage}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
        // Applying creates a rule, so the rules grid is refreshed afterwards.
        await ReloadHealingRulesAsync();
    }

    // -- Helpers -----------------------------------------------------------------------------

    private async Task RunBusyAsync(Func<Task> action)
    {
        // Shows the busy bar and disables the listed buttons for the whole action. The finally
        // block restores them even if the action throws, and the exception still reaches the
        // caller.
        BusyBar.Visibility = System.Windows.Visibility.Visible;
        LoadButton.IsEnabled = false;
        LoadAlarmsButton.IsEnabled = false;
        AcknowledgeAlarmButton.IsEnabled = false;
        ClearAlarmButton.IsEnabled = false;
        LoadTrapsButton.IsEnabled = false;
        AcknowledgeTrapButton.IsEnabled = false;
        DeleteTrapButton.IsEnabled = false;
        LoadSyslogButton.IsEnabled = false;
        LoadCredentialsButton.IsEnabled = false;
        DeleteCredentialButton.IsEnabled = false;
        SaveCredentialButton.IsEnabled = false;
        TestConnectionButton.IsEnabled = false;
        DiscoverButton.IsEnabled = false;
        ScanButton.IsEnabled = false;
        ScanAdoptButton.IsEnabled = false;
        LoadTrafficHistoryButton.IsEnabled = false;
        LoadPortStatusHistoryButton.IsEnabled = false;
        RefreshDashboardButton.IsEnabled = false;
        LoadTopTalkersButton.IsEnabled = false;
        LoadHistoryButton.IsEnabled = false;
        GenerateReportButton.IsEnabled = false;
        LoadReportsButton.IsEnabled = false;
        DownloadReportButton.IsEnabled = false;
        DeleteReportButton.IsEnabled = false;
        LoadHealingRulesButton.IsEnabled = false;
        ToggleHealingRuleButton.IsEnabled = false;
        DeleteHealingRuleButton.IsEnabled = false;
        CreateHealingRuleButton.IsEnabled = false;
        UpdateHealingRuleButton.IsEnabled = false;
        LoadTemplatesButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = System.Windows.Visibility.Collapsed;
            LoadButton.IsEnabled = true;
            LoadAlarmsButton.IsEnabled = true;
            // Acknowledge and clear are restored from the current alarm selection through the
            // selection handler instead of being set to true; the handler ignores its arguments,
            // so null is passed.
            AlarmsGrid_SelectionChanged(AlarmsGrid, null);
            LoadTrapsButton.IsEnabled = true;
            // The trap buttons are restored from the current trap selection the same way.
            TrapsGrid_SelectionChanged(TrapsGrid, null);
            LoadSyslogButton.IsEnabled = true;
            LoadCredentialsButton.IsEnabled = true;
            DeleteCredentialButton.IsEnabled = true;
            SaveCredentialButton.IsEnabled = true;
            TestConnectionButton.IsEnabled = true;
            DiscoverButton.IsEnabled = true;
            ScanButton.IsEnabled = true;
            ScanAdoptButton.IsEnabled = true;
            LoadTrafficHistoryButton.IsEnabled = true;
            LoadPortStatusHistoryButton.IsEnabled = true;
            RefreshDashboardButton.IsEnabled = true;
            LoadTopTalkersButton.IsEnabled = true;
            LoadHistoryButton.IsEnabled = true;
            GenerateReportButton.IsEnabled = true;
            LoadReportsButton.IsEnabled = true;
            DownloadReportButton.IsEnabled = true;
            DeleteReportButton.IsEnabled = true;
            LoadHealingRulesButton.IsEnabled = true;
            ToggleHealingRuleButton.IsEnabled = true;
            DeleteHealingRuleButton.IsEnabled = true;
            CreateHealingRuleButton.IsEnabled = true;
            UpdateHealingRuleButton.IsEnabled = true;
            LoadTemplatesButton.IsEnabled = true;
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.App.Windows;
using ZaltaTro.App.Windows.WizardSteps;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Realtime;
using ZaltaTro.Core.SelfHealing;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.Sync;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Fleet command-center dashboard: pulls "what needs attention right now"
/// from several existing endpoints in parallel and surfaces them together,
/// rather than dumping a big live device grid nobody has cycles to read.
/// Degrades gracefully -- a fetch that fails (or simply isn't exercisable in
/// a given environment) leaves its own section in a safe empty state rather
/// than blanking the whole dashboard.
/// </summary>
public partial class DashboardTab : UserControl, IDisposable
{
    /// <summary>
    /// Clients injected through the constructor and read by the refresh passes and button handlers
    /// below; the fields are never reassigned after construction.
    /// </summary>
    private readonly IDashboardClient _dashboardClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly ISitesClient _sitesClient;
    private readonly IBaselineClient _baselineClient;
    private readonly IFiberHealthClient _fiberHealthClient;
    private readonly IAiAssistantClient _aiAssistantClient;
    private readonly IMacLookupClient _macLookupClient;
    private readonly ISiteManagementClient _siteManagementClient;
    private readonly IAssetInventoryClient _assetInventoryClient;
    private readonly ISelfHealingClient _selfHealingClient;
    private readonly INmsClient _nmsClient;
    private readonly LocaleCatalog _locale;
    private readonly DiscoveryService _discoveryService;
    private readonly IClaimStatusClient _claimStatusClient;
    private readonly SiteContext _siteContext;
    /// <summary>
    /// MACs of the adoption batch currently in flight. AdoptSelectedButton_Click adds them before
    /// the request and removes them in its finally block, and the section builder turns CanClaim
    /// off for any MAC found here, so those rows can't be claimed twice while the request runs.
    /// </summary>
    private readonly HashSet<string> _claimingDiscoveryMacs = new();
    /// <summary>
    /// Live event feed, newest entry first, trimmed to MaxFeedItems by AppendFeedItem and bound
    /// directly as the feed list's ItemsSource.
    /// </summary>
    private readonly List<DashboardFeedItem> _recentEvents = new();
    /// <summary>
    /// Supplies the token shared by RefreshAsync and the map preview; every main refresh, whether
    /// from Loaded, a cache change or a site change, starts by calling BeginLoad on this guard.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// A separate guard for RefreshExtraSectionsAsync, so beginning an extra-sections load never
    /// touches the token held by a main refresh, and the reverse.
    /// </summary>
    private readonly TabLoadGuard _extraSectionsLoadGuard = new();
    /// <summary>
    /// True only while a batch adoption request is running; UpdateAdoptSelectedButtonState keeps
    /// the adopt button disabled for as long as it is set.
    /// </summary>
    private bool _isAdoptingSelectedBatch;
    /// <summary>
    /// Site and snapshot ids of the newest baseline found by RefreshAsync. Both are cleared when
    /// the site has no snapshots, and the PDF download button is enabled only when both hold a
    /// value.
    /// </summary>
    private int? _latestBaselineSiteId;
    private int? _latestBaselineSnapshotId;
    /// <summary>
    /// The last merged discovery result. It is kept so the section can be rebuilt when only the
    /// claiming set changes, without running the scan again.
    /// </summary>
    private NetworkDiscoveryResult? _latestDiscoveryResult;
    /// <summary>
    /// Optional navigation callback taking a tab key or tab item name; when it is null, every
    /// shortcut, KPI card and diagnostic-card click becomes a no-op through the null-conditional
    /// invoke.
    /// </summary>
    private readonly Action<string>? _navigateToShortcut;
    private readonly Action _openDiscoveryWindow;

    /// <summary>
    /// Cap on the live feed: once a 21st event arrives, the oldest entry is dropped from the end of
    /// the list.
    /// </summary>
    private const int MaxFeedItems = 20;
    /// <summary>
    /// Number of camera recovery rows shown inline; any rows beyond this go into the "show more"
    /// expander.
    /// </summary>
    internal const int CameraRecoveryVisibleCount = 5;
    /// <summary>
    /// Palette for segments that are not marked IsOther. The index is clamped to the last entry, so
    /// the seventh curated segment and every later one reuse the final color instead of wrapping
    /// around.
    /// </summary>
    private static readonly Color[] CuratedSegmentColors =
    {
        (Color)ColorConverter.ConvertFromString("#2dd4bf")!,
        (Color)ColorConverter.ConvertFromString("#60a5fa")!,
        (Color)ColorConverter.ConvertFromString("#c084fc")!,
        (Color)ColorConverter.ConvertFromString("#facc15")!,
        (Color)ColorConverter.ConvertFromString("#22d3ee")!,
        (Color)ColorConverter.ConvertFromString("#818cf8")!,
    };

    /// <summary>
    /// Palette for segments marked IsOther, taken in turn with a modulo, so the seventh such
    /// segment wraps back to the first color.
    /// </summary>
    private static readonly Color[] OtherSegmentColors =
    {
        (Color)ColorConverter.ConvertFromString("#f472b6")!,
        (Color)ColorConverter.ConvertFromString("#34d399")!,
        (Color)ColorConverter.ConvertFromString("#fb923c")!,
        (Color)ColorConverter.ConvertFromString("#a78bfa")!,
        (Color)ColorConverter.ConvertFromString("#f87171")!,
        (Color)ColorConverter.ConvertFromString("#38bdf8")!,
    };
    /// <summary>
    /// One budget shared by the local sweep and the ARP sweep in RefreshNetworkDiscoveryAsync, and
    /// also the outer cap on the ONVIF probe.
    /// </summary>
    private static readonly TimeSpan NetworkScanTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Probe window passed to the ONVIF discovery call itself. It is shorter than
    /// NetworkScanTimeout, which only acts as a backstop if the probe overruns.
    /// </summary>
    private static readonly TimeSpan OnvifScanTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Device types offered for a PoE reboot. Matching uses Enumerable.Contains with the default
    /// string equality, so it is exact and case-sensitive.
    /// </summary>
    private static readonly string[] PoeRebootEligibleDeviceTypes =
        { "camera", "ipcam", "camera_xai", "camera_older" };

    private readonly IDeviceCache _deviceCache;
    /// <summary>
    /// Shared by all five AP onboarding wizard steps that GuidedSetupApButton_Click creates.
    /// </summary>
    private readonly IApConfigMacClient _apConfigMacClient;
    /// <summary>
    /// Persists the basic/advanced toggle under the key "tab.DashboardTab.mode".
    /// </summary>
    private readonly UiPreferencesStore _uiPreferencesStore;

    public DashboardTab(
        IDashboardClient dashboardClient,
        IEventsWebSocketClient eventsClient,
        IDeviceListClient deviceListClient,
        ISitesClient sitesClient,
        IBaselineClient baselineClient,
        IFiberHealthClient fiberHealthClient,
        IAiAssistantClient aiAssistantClient,
        IMacLookupClient macLookupClient,
        ISiteManagementClient siteManagementClient,
        IAssetInventoryClient assetInventoryClient,
        ISelfHealingClient selfHealingClient,
        INmsClient nmsClient,
        LocaleCatalog locale,
        DiscoveryService discoveryService,
        IClaimStatusClient claimStatusClient,
        IDeviceCache deviceCache,
        SiteContext siteContext,
        IApConfigMacClient apConfigMacClient,
        UiPreferencesStore uiPreferencesStore,
        Action openDiscoveryWindow,
        Action<string>? navigateToShortcut = null)
    {
        // InitializeComponent has to run first, because the named XAML elements used below, such
        // as MapPreviewBrowser, are null until it has run.
        InitializeComponent();
        _dashboardClient = dashboardClient;
        _deviceListClient = deviceListClient;
        _sitesClient = sitesClient;
        _baselineClient = baselineClient;
        _fiberHealthClient = fiberHealthClient;
        _aiAssistantClient = aiAssistantClient;
        _macLookupClient = macLookupClient;
        _siteManagementClient = siteManagementClient;
        _assetInventoryClient = assetInventoryClient;
        _selfHealingClient = selfHealingClient;
        _nmsClient = nmsClient;
        _locale = locale;
        _discoveryService = discoveryService;
        _claimStatusClient = claimStatusClient;
        _deviceCache = deviceCache;
        _siteContext = siteContext;
        _apConfigMacClient = apConfigMacClient;
        _uiPreferencesStore = uiPreferencesStore;
        _openDiscoveryWindow = openDiscoveryWindow;
        _navigateToShortcut = navigateToShortcut;

        // WebView2 inside an HwndHost doesn't reliably bubble mouse-wheel
        // events up to the WPF ScrollViewer hosting this tab.
        MapPreviewBrowser.MessageHook += MapPreviewBrowser_WheelMessageHook;
        // Fire-and-forget: the toggle keeps its XAML default until the saved preference arrives,
        // and then ApplyMode runs once with the stored value.
        _ = InitializeModeAsync();

        _eventsClient = eventsClient;
        // Each handler is stored in a field so Dispose can remove the exact same delegate
        // instance; a fresh lambda would never match and would leave the subscription in place.
        _onDevicesChangedRefresh = _ => Dispatcher.InvokeAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
        _deviceCache.DevicesChanged += _onDevicesChangedRefresh;
        // Live events are marshalled onto the dispatcher because AppendFeedItem mutates a bound
        // list and UI elements.
        _onEventReceivedFeed = evt => Dispatcher.InvokeAsync(() => AppendFeedItem(evt));
        _eventsClient.EventReceived += _onEventReceivedFeed;
        // Each DevicesChanged notification starts both passes, each with a new token taken from
        // its own guard.
        _onDevicesChangedRefreshExtra = _ => Dispatcher.InvokeAsync(() => RefreshExtraSectionsAsync(_extraSectionsLoadGuard.BeginLoad()));
        _deviceCache.DevicesChanged += _onDevicesChangedRefreshExtra;
        // A site change re-runs only the main refresh, since the extra sections are not scoped to
        // a site.
        _onSiteChangedRefresh = () => Dispatcher.InvokeAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
        _siteContext.SiteChanged += _onSiteChangedRefresh;

        // The map preview reuses the main refresh's token and is skipped when that refresh was
        // cancelled, so a superseded load never starts the WebView2 navigation.
        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshAsync(token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await RefreshMapPreviewAsync(token);
        };
        // Runs independently of the handler above; the Task returned by the lambda is discarded,
        // so this pass overlaps the main refresh rather than waiting for it.
        Loaded += (_, _) => RefreshExtraSectionsAsync(_extraSectionsLoadGuard.BeginLoad());
    }

    /// <summary>
    /// Makes Dispose idempotent, so a second call does not unsubscribe again or dispose the browser
    /// twice.
    /// </summary>
    private bool _disposed;

    // Raw Win32 message handled by MapPreviewBrowser_WheelMessageHook.
    private const int WM_MOUSEWHEEL = 0x020A;

    // Handlers are unsubscribed here -- otherwise a dead tab's handler would
    // keep firing on the shared singletons and touch a disposed tab.
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _deviceCache.DevicesChanged -= _onDevicesChangedRefresh;
        _eventsClient.EventReceived -= _onEventReceivedFeed;
        _deviceCache.DevicesChanged -= _onDevicesChangedRefreshExtra;
        _siteContext.SiteChanged -= _onSiteChangedRefresh;
        // The browser is disposed only after the event handlers are gone, so no late refresh can
        // reach it through them.
        MapPreviewBrowser.Dispose();
    }

    private async Task InitializeModeAsync()
    {
        // Only the exact value "advanced" selects advanced mode; null, a missing key or any other
        // string falls back to basic.
        string? saved = await _uiPreferencesStore.GetAsync("tab.DashboardTab.mode");
        ModeToggle.IsChecked = saved == "advanced";
        // ApplyMode runs explicitly here instead of relying on ModeToggle_Changed, so the stored
        // value doesn't get written straight back to the store.
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        bool advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // Persisted without awaiting; the UI has already changed, whether or not the save
        // succeeds.
        _ = _uiPreferencesStore.SetAsync("tab.DashboardTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Toggles only the listed cards between Visible and Collapsed; all other sections are always
    /// shown. Hidden cards still receive data from the refresh passes, which never look at the
    /// mode.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        // Most sections are broken out into their own cards (named *CardBorder).
        UIElement[] advancedOnly = new UIElement[]
        {
            AiDiagnosticsCardBorder,
            FiberDiagnosticsCardBorder,
            NetworkDiscoveryCardBorder,
            CameraRecoveryCardBorder,
            TopBandwidthCardBorder,
            InventorySummaryCardBorder,
            UptimeBoardCardBorder,
            ChartsRowGrid,
            MapPreviewCardBorder,
            HealthRingByTypeGrid,
        };
        foreach (UIElement element in advancedOnly)
        {
            element.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Draws a single clockwise arc that starts at 12 o'clock. With percent 75, size 120 and stroke
    /// 14, the radius is 53 and the center is (60,60); the sweep is 270 degrees, so the arc runs
    /// from (60,7) to (7,60) as a large arc. Values below zero clamp to 0 and give an empty
    /// geometry; values above 100 clamp to 100.
    /// </summary>
    internal static PathGeometry BuildRingArcGeometry(double percent, double size, double strokeWidth)
    {
        double clamped = Math.Clamp(percent, 0, 100);
        var geometry = new PathGeometry();
        if (clamped <= 0)
        {
            return geometry;
        }

        // The stroke's width is taken off the radius so the outer edge of the stroke, at radius
        // plus half the stroke, lands exactly on the size box.
        double radius = (size - strokeWidth) / 2;
        var center = new Point(size / 2, size / 2);

        Point PointOnCircle(double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180;
            return new Point(
                center.X + (radius * Math.Cos(rad)),
                center.Y + (radius * Math.Sin(rad)));
        }

        // 100 percent is capped just short of a full turn. With equal start and end points an
        // ArcSegment draws nothing, which would leave a full ring blank.
        double sweepDeg = Math.Min(clamped, 99.999) * 360.0 / 100;
        Point start = PointOnCircle(-90);
        Point end = PointOnCircle(-90 + sweepDeg);
        // The large-arc flag picks which of the two possible arcs between the endpoints is drawn;
        // without it, any sweep over 180 degrees would render as its short complement.
        bool isLargeArc = sweepDeg > 180;

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
        };
        figure.Segments.Add(new ArcSegment(
            end,
            new Size(radius, radius),
            0,
            isLargeArc,
            SweepDirection.Clockwise,
            isStroked: true));
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Splits one ring among the segments in proportion to their Total. Each drawn arc is 1.5
    /// degrees shorter than its share, while the cursor advances by the full share, which leaves
    /// gaps between arcs. For totals 3 and 1, the first arc draws 268.5 degrees from -90, the
    /// cursor moves to 180, and the second arc draws 88.5 degrees. A zero grand total returns an
    /// empty list.
    /// </summary>
    internal static IReadOnlyList<(PathGeometry Geometry, Brush Brush)> BuildHealthRingSegmentGeometries(
        IReadOnlyList<DashboardHealthSegment> segments,
        double size,
        double strokeWidth)
    {
        int total = segments.Sum(s => s.Total);
        var result = new List<(PathGeometry, Brush)>();
        if (total <= 0)
        {
            return result;
        }

        double radius = (size - strokeWidth) / 2;
        var center = new Point(size / 2.0, size / 2.0);

        Point PointOnCircle(double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180;
            return new Point(center.X + (radius * Math.Cos(rad)), center.Y + (radius * Math.Sin(rad)));
        }

        int curatedIndex = 0;
        int otherIndex = 0;
        double cursorDeg = -90;
        foreach (DashboardHealthSegment segment in segments)
        {
            // The color is chosen before the Total check, so a zero-total segment still uses up a
            // palette slot and later segments keep colors tied to their position in the list.
            Color color = segment.IsOther
                ? OtherSegmentColors[otherIndex++ % OtherSegmentColors.Length]
                : CuratedSegmentColors[Math.Min(curatedIndex++, CuratedSegmentColors.Length - 1)];

            if (segment.Total > 0)
            {
                // Only segments with a positive Total produce geometry, and they do so in input
                // order. RefreshAsync relies on this when it zips the geometries against the
                // filtered legend.
                double segSweep = segment.Total * 360.0 / total;
                // A full round collapses StartPoint==EndPoint into a zero-length
                // arc: when a single segment is the whole ring, sweeping an
                // epsilon short still reads as a full circle.
                double drawSweep = segSweep < 360 ? Math.Max(segSweep - 1.5, 0.1) : Math.Min(segSweep, 359.99);
                Point start = PointOnCircle(cursorDeg);
                Point end = PointOnCircle(cursorDeg + drawSweep);
                bool isLargeArc = drawSweep > 180;

                var geometry = new PathGeometry();
                var figure = new PathFigure
                {
                    StartPoint = start,
                    IsClosed = false,
                };
                figure.Segments.Add(new ArcSegment(
                    end,
                    new Size(radius, radius),
                    0,
                    isLargeArc,
                    SweepDirection.Clockwise,
                    isStroked: true));
                geometry.Figures.Add(figure);
                result.Add((geometry, new SolidColorBrush(color)));

                cursorDeg += segSweep;
            }
        }

        return result;
    }

    /// <summary>
    /// Rounds half away from zero, so 1 of 8 (12.5) gives 13 and 2 of 3 gives 67. A total of zero
    /// or less returns 0 instead of dividing by zero.
    /// </summary>
    internal static int ComputeOnlinePercent(int online, int total)
    {
        if (total <= 0)
        {
            return 0;
        }

        return (int)Math.Round(online * 100.0 / total, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the current site when it is in the list. When there is no current site, or its id is
    /// not in the list, it falls back to firstSite, which is null for an empty list.
    /// </summary>
    internal static Site? ResolveBaselineSite(IReadOnlyList<Site> sites, Site? firstSite, int? currentSiteId)
    {
        if (currentSiteId is not { } currentId)
        {
            return firstSite;
        }

        return sites.FirstOrDefault(s => s.Id == currentId) ?? firstSite;
    }

    private void QuickShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        // Only Buttons whose Tag is a string navigate; the Tag value is passed through unchanged
        // as the target name.
        if (sender is Button { Tag: string targetTabItemName })
        {
            _navigateToShortcut?.Invoke(targetTabItemName);
        }
    }

    private void DeviceKpiCard_Click(object sender, MouseButtonEventArgs e) =>
        _navigateToShortcut?.Invoke("devices");

    private void AlarmKpiCard_Click(object sender, MouseButtonEventArgs e) =>
        _navigateToShortcut?.Invoke("alerts");

    private void AiDiagnosticCardButton_Click(object sender, RoutedEventArgs e)
    {
        // The card itself sits in the button's Tag, so the click handler reads its destination
        // from the card data instead of needing one handler per card.
        if (sender is Button { Tag: AiDiagnosticCard card })
        {
            _navigateToShortcut?.Invoke(card.ActionTabItemName);
        }
    }

    private readonly IEventsWebSocketClient _eventsClient;
    /// <summary>
    /// Delegates subscribed in the constructor and removed in Dispose; see the subscriptions there.
    /// </summary>
    private readonly Action<DeviceCacheChangedEventArgs> _onDevicesChangedRefresh;
    private readonly Action<DeviceEvent> _onEventReceivedFeed;
    private readonly Action<DeviceCacheChangedEventArgs> _onDevicesChangedRefreshExtra;
    private readonly Action _onSiteChangedRefresh;

    /// <summary>
    /// One AI diagnostics card; Severity holds one of the two strings produced by
    /// BuildAiDiagnosticCards, and ActionTabItemName is handed to the navigation callback.
    /// </summary>
    internal sealed record AiDiagnosticCard(
        string Severity,
        string Title,
        string Analysis,
        string ActionLabel,
        string ActionTabItemName);

    /// <summary>
    /// Builds at most two cards, with the offline card first. A null deviationCount gives no drift
    /// card, because the lifted comparison null &gt; 0 is false. For example, 3 offline devices and
    /// a null deviation count produce one "danger" card only.
    /// </summary>
    internal static IReadOnlyList<AiDiagnosticCard> BuildAiDiagnosticCards(
        int offlineCount,
        int? deviationCount,
        string offlineTitle,
        string offlineAnalysis,
        string driftTitle,
        string driftAnalysis,
        string viewSelfHealingLabel,
        string viewApConfigLabel)
    {
        var cards = new List<AiDiagnosticCard>();
        if (offlineCount > 0)
        {
            cards.Add(new AiDiagnosticCard(
                Severity: "danger",
                Title: offlineTitle,
                Analysis: offlineAnalysis,
                ActionLabel: viewSelfHealingLabel,
                ActionTabItemName: "SelfHealingTabItem"));
        }

        if (deviationCount > 0)
        {
            cards.Add(new AiDiagnosticCard(
                Severity: "warning",
                Title: driftTitle,
                Analysis: driftAnalysis,
                ActionLabel: viewApConfigLabel,
                ActionTabItemName: "ApConfigTabItem"));
        }

        return cards;
    }

    private void AppendFeedItem(DeviceEvent evt)
    {
        // Inserting at index 0 keeps the newest entry on top; the timestamp is local time in the
        // current culture's short time format.
        _recentEvents.Insert(0, new DashboardFeedItem(
            evt.EventType,
            $"{DeviceEventSubject.Describe(evt, _locale)} · {DateTime.Now:t}"));
        // Trimming from the end removes the oldest entries first, so the list never holds more
        // than MaxFeedItems.
        while (_recentEvents.Count > MaxFeedItems)
        {
            _recentEvents.RemoveAt(_recentEvents.Count - 1);
        }

        // ItemsSource is cleared first because the same List instance is reassigned: setting an
        // identical reference raises no change, and a plain List raises no collection
        // notifications, so the view would not refresh otherwise.
        LiveEventFeedList.ItemsSource = null;
        LiveEventFeedList.ItemsSource = _recentEvents;
        // The count is at least one right after an insert, so this line always collapses the
        // waiting text.
        WaitingForEventsText.Visibility = _recentEvents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            // The dashboard summary is loaded first and on its own -- if that
            // single call fails, we assume the overall backend is unreachable
            // and skip every other call entirely, rather than relying on each
            // one failing slowly and independently.
            DashboardSummary dashboardResult = await _dashboardClient.GetSummaryAsync();
            // The token is checked after each await and before touching the UI, so a refresh that
            // a newer BeginLoad has superseded stops without overwriting the newer refresh's
            // results.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (!dashboardResult.Success)
            {
                // Returns before any other section is updated, so every card keeps whatever it
                // showed after the last successful refresh.
                LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
                return;
            }

            // The device counts from the summary are replaced by counts computed locally from the
            // cache, scoped to the current site and judged online with the default window at the
            // current UTC time.
            IReadOnlyList<FleetDevice> devices = await _deviceCache.GetDevicesAsync();
            IReadOnlyList<FleetDevice> scopedDevices = DeviceSiteScope.ForStats(
                devices,
                _siteContext?.CurrentSiteId);
            dashboardResult = dashboardResult with
            {
                Devices = DeviceStats.FromDevices(
                    scopedDevices,
                    OnlineWindow.AssumedDefault(),
                    DateTime.UtcNow)
            };

            // Runs before the next cancellation check and catches its own HTTP failure, so a cache
            // error only leaves the PoE combo unchanged.
            await RefreshPoeRebootCandidatesAsync();

            IReadOnlyList<Site> siteList = await _sitesClient.GetSitesAsync();
            var previousBaselineSiteId = (NetworkDiscoverySiteCombo.SelectedItem as Site)?.Id;
            // Binding a new list and then restoring the selection by Id keeps the user's site
            // choice across refreshes. If that site is gone, or nothing was selected, the
            // selection becomes null and the selection handler disables the adopt button.
            NetworkDiscoverySiteCombo.ItemsSource = siteList;
            NetworkDiscoverySiteCombo.SelectedItem = siteList.FirstOrDefault(s => s.Id == previousBaselineSiteId);
            Site? firstSite = siteList.FirstOrDefault();
            // The baseline card follows the site selected in the app, not the discovery combo's
            // selection.
            Site? baselineSite = ResolveBaselineSite(
                siteList,
                firstSite,
                _siteContext?.CurrentSiteId);
            BaselineReport? baseline = null;
            BaselineDeviation? deviation = null;

            if (baselineSite is not null)
            {
                // limit: 1 asks for the newest snapshot only; the report and deviation are both
                // fetched for that single snapshot.
                IReadOnlyList<BaselineListItem> baselines = await _baselineClient.ListAsync(baselineSite.Id, limit: 1);
                BaselineListItem? latest = baselines.FirstOrDefault();
                if (latest is not null)
                {
                    _latestBaselineSiteId = baselineSite.Id;
                    _latestBaselineSnapshotId = latest.Id;
                    // The report and the deviation are fetched one after the other for the same
                    // snapshot; a BaselineException from either one ends the whole refresh through
                    // the outer catch.
                    baseline = await _baselineClient.GetReportAsync(baselineSite.Id, latest.Id);
                    deviation = await _baselineClient.GetDeviationAsync(baselineSite.Id, latest.Id);
                }
                else
                {
                    // Cleared so the download button below is disabled, rather than pointing at a
                    // snapshot from a previous site.
                    _latestBaselineSiteId = null;
                    _latestBaselineSnapshotId = null;
                }
            }

            IReadOnlyList<FiberHealthEntry> fiberHealth;
            try
            {
                fiberHealth = await _fiberHealthClient.GetHealthAsync();
            }
            catch (FiberHealthException)
            {
                // Only a FiberHealthException is absorbed here. The empty list makes the fiber
                // section show its healthy placeholder, and other exceptions go on to the outer
                // catches.
                fiberHealth = Array.Empty<FiberHealthEntry>();
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Insights come from the summary whose device stats were replaced above, so the health
            // score and online percentage reflect the site-scoped cache counts.
            DashboardInsights insights = DashboardInsightsBuilder.Build(dashboardResult, baseline, deviation, fiberHealth);

            DeviceCountHeadlineText.Text = dashboardResult.Devices.Total.ToString(CultureInfo.InvariantCulture);
            // When the alarms include collapsed groups, the headline shows the collapsed active
            // count, otherwise the raw active count.
            AlarmCountHeadlineText.Text =
                (dashboardResult.Alarms.HasCollapsed
                    ? dashboardResult.Alarms.CollapsedActive
                    : dashboardResult.Alarms.Active).ToString(CultureInfo.InvariantCulture);
            // The badge turns danger-colored when any alarm is critical and warning-colored
            // otherwise, including when there are no alarms at all.
            Brush alarmBadgeBg = dashboardResult.Alarms.Critical > 0
                ? (Brush)FindResource("DangerBgBrush")
                : (Brush)FindResource("WarningBgBrush");
            Brush alarmBadgeFill = dashboardResult.Alarms.Critical > 0
                ? (Brush)FindResource("DangerBrush")
                : (Brush)FindResource("WarningBrush");
            AlarmBadgeBorder.Background = alarmBadgeBg;
            AlarmBadgeIcon.Fill = alarmBadgeFill;
            // The locale templates are composite format strings that take online as {0} and total
            // as {1}.
            DeviceStatsText.Text = string.Format(_locale.Get("dashboardTab.devicesOnlineOfTotal"), dashboardResult.Devices.Online, dashboardResult.Devices.Total);
            DeviceUnassignedText.Text =
                string.Format(_locale.Get("dashboardTab.devicesUnassigned"), DeviceSiteScope.CountUnassigned(devices));
            AlertCountSummary alertCounts = AlertCountSummary.From(dashboardResult.Alarms);
            // A null deviation count, meaning no baseline or no deviation data, is shown as "-" in
            // both the alarm line and the baseline card.
            string deviationText = insights.BaselineDeviationCount?.ToString(CultureInfo.InvariantCulture) ?? "-";
            AlarmStatsText.Text = dashboardResult.Alarms.HasCollapsed
                ? $"{alertCounts.Total} issues ({dashboardResult.Alarms.Active} events), {alertCounts.Critical} critical, {alertCounts.Unacknowledged} unacknowledged, {deviationText} drifted"
                : $"{dashboardResult.Alarms.Critical} critical, {dashboardResult.Alarms.Active} active, {dashboardResult.Alarms.Unacknowledged} unacknowledged, {deviationText} drifted";

            HealthScoreText.Text = $"{insights.HealthScore}/100";
            // Scores below 30 are danger, scores above 70 are success, and 30 through 70 inclusive
            // are warning; for example, 30 shows as warning and 71 as success.
            HealthScoreText.Foreground = insights.HealthScore < 30
                ? (Brush)FindResource("DangerBrush")
                : insights.HealthScore > 70
                    ? (Brush)FindResource("SuccessBrush")
                    : (Brush)FindResource("WarningBrush");
            HealthDetailText.Text = $"{insights.OnlinePercent}% online coverage, {insights.AlarmPressure}% alarm pressure";
            OnlineRateBar.Value = insights.OnlinePercent;
            AlarmPressureBar.Value = insights.AlarmPressure;
            OnlineRatePercentText.Text = $"{insights.OnlinePercent}%";
            AlarmPressurePercentText.Text = $"{insights.AlarmPressure}%";

            // The null-forgiving operator assumes HasBaseline is only true when a baseline report
            // was passed to the insights builder.
            BaselineSummaryText.Text = insights.HasBaseline
                ? $"{baseline!.TotalDevices} devices captured, {baseline.Online} online, {baseline.Offline} offline"
                : _locale.Get("dashboardTab.noBaselineCaptured");
            BaselineStatusText.Text = _locale.Get("dashboardTab.baselineHealthStatus") + ": " + insights.BaselineHealthStatus;
            BaselineDeviationText.Text = _locale.Get("dashboardTab.baselineDeviations") + ": " + deviationText;
            // Recomputed on every successful refresh, so the button reflects whether the current
            // site actually has a snapshot.
            DownloadBaselineButton.IsEnabled = _latestBaselineSiteId is not null && _latestBaselineSnapshotId is not null;

            // The small donut is hidden when there is no baseline or when it captured zero
            // devices. For example, 45 online of 60 gives a 75 percent arc.
            if (insights.HasBaseline && baseline!.TotalDevices > 0)
            {
                int baselineOnlinePercent = ComputeOnlinePercent(baseline.Online, baseline.TotalDevices);
                BaselineOnlineRingPath.Data = BuildRingArcGeometry(baselineOnlinePercent, size: 60, strokeWidth: 8);
                BaselineOnlineRingCenterText.Text = $"{baselineOnlinePercent}%";
                BaselineDonutGrid.Visibility = Visibility.Visible;
            }
            else
            {
                BaselineDonutGrid.Visibility = Visibility.Collapsed;
            }

            // AI Diagnostics cards are a data-driven presentation of values already
            // loaded above; the section shows its empty state when there's nothing to flag.
            IReadOnlyList<AiDiagnosticCard> diagnosticCards = BuildAiDiagnosticCards(
                dashboardResult.Devices.Offline,
                insights.BaselineDeviationCount,
                _locale.Get("dashboardTab.aiDiag.offlineTitle"),
                string.Format(_locale.Get("dashboardTab.aiDiag.offlineAnalysis"), dashboardResult.Devices.Offline),
                _locale.Get("dashboardTab.aiDiag.driftTitle"),
                string.Format(_locale.Get("dashboardTab.aiDiag.driftAnalysis"), insights.BaselineDeviationCount ?? 0),
                _locale.Get("dashboardTab.aiDiag.viewSelfHealing"),
                _locale.Get("dashboardTab.aiDiag.viewApConfig"));
            AiDiagnosticsList.ItemsSource = diagnosticCards;
            AiDiagnosticsEmptyText.Visibility = diagnosticCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            FiberStatusText.Text = $"{insights.FiberCriticalCount} critical, {insights.FiberWarningCount} warning";
            // With no fiber alerts a single healthy placeholder row is shown. Otherwise each alert
            // shows its label, its severity uppercased invariantly, and its RxPower to one decimal
            // with "dBm", or "n/a" when there is no reading.
            FiberAlertsList.ItemsSource = insights.FiberAlerts.Count == 0
                ? new[] { new FiberAlertDisplay(_locale.Get("dashboardTab.fiberHealthy"), _locale.Get("dashboardTab.noFiberAlerts")) }
                : insights.FiberAlerts.Select(alert => new FiberAlertDisplay(
                    $"{alert.Label} - {alert.Severity.ToUpperInvariant()} ({(alert.RxPower is not null ? $"{alert.RxPower:0.0} dBm" : "n/a")})",
                    alert.Diagnosis ?? _locale.Get("dashboardTab.noFiberDiagnosis"))).ToList();

            OnlineRateRingPath.Data = BuildRingArcGeometry(insights.OnlinePercent, size: 120, strokeWidth: 14);
            OnlineRateRingCenterText.Text = $"{insights.OnlinePercent}%";

            // Segments are grouped by DeviceType over the site-scoped devices and use the same
            // online rule as the device stats above.
            IReadOnlyList<DashboardHealthSegment> healthSegments =
                DashboardHealthSegments.Build(scopedDevices, d => d.DeviceType, d => DeviceOnline.IsOnline(d, OnlineWindow.AssumedDefault(), DateTime.UtcNow));
            IReadOnlyList<(PathGeometry Geometry, Brush Brush)> ringGeometries =
                BuildHealthRingSegmentGeometries(healthSegments, size: 120, strokeWidth: 14);
            // The canvas is cleared first so repeated refreshes replace the ring's arcs instead of
            // stacking new Path elements on top of the old ones.
            HealthRingSegmentsCanvas.Children.Clear();
            foreach ((PathGeometry geometry, Brush brush) in ringGeometries)
            {
                HealthRingSegmentsCanvas.Children.Add(new Path
                {
                    Data = geometry,
                    Stroke = brush,
                    StrokeThickness = 14,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                });
            }

            // Filtering to Total > 0 lines the legend up one-to-one with the geometries, which are
            // only produced for those segments in the same order, so each legend swatch is the
            // brush of its own arc.
            HealthRingLegendList.ItemsSource = healthSegments
                .Where(s => s.Total > 0)
                .Zip(ringGeometries, (segment, geo) => new DashboardHealthRingLegendItem(
                    segment.Label,
                    $"{segment.Online}/{segment.Total}",
                    geo.Brush,
                    segment.IsOther))
                .ToList();

            // Only the daily-summary and device-status fetches below set this; it switches the
            // status-bar text to its partial-data form.
            bool secondaryFetchFailed = false;

            if (!token.IsCancellationRequested)
            {
                try
                {
                    IReadOnlyList<AiDailySummaryDay> daily = await _dashboardClient.GetDailySummaryAsync(days: 7);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // The peak is at least 1, so the division below can't be by zero. Heights run
                    // from 4 to 100: with a busiest day of 50, a day with 25 detections gets 4 +
                    // 48 = 52, and a day with none gets 4.
                    int maxDetections = Math.Max(1, daily.Count == 0 ? 1 : daily.Max(d => d.Detections));
                    AiTrendBarsPanel.ItemsSource = daily.Select(d => new DashboardBarChartDay(
                        d.Date.Length >= 10 ? d.Date[5..10] : d.Date,
                        d.Detections,
                        HeightRatio: 4 + (96.0 * d.Detections / maxDetections))).ToList();
                }
                catch (HttpRequestException)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    secondaryFetchFailed = true;
                }
            }

            if (!token.IsCancellationRequested)
            {
                try
                {
                    // The status grid and uptime board use the whole cache, not the site-scoped
                    // list used for the KPIs.
                    IReadOnlyList<FleetDevice> devicesForStatus = await _deviceCache.GetDevicesAsync();
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    DeviceStatusGrid.ItemsSource = devicesForStatus.Select(d => new DashboardDeviceStatusRow(
                        d.Name,
                        d.FriendlyType,
                        d.Ip is null ? "-" : d.Ip,
                        d.Status)).ToList();
                    DeviceStatusEmptyText.Visibility = devicesForStatus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                    IReadOnlyList<DashboardUptimeItem> uptimeItems = BuildUptimeBoardItems(devicesForStatus, DateTime.UtcNow);
                    UptimeBoardList.ItemsSource = uptimeItems;
                    UptimeBoardEmptyText.Visibility = uptimeItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (HttpRequestException)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    secondaryFetchFailed = true;
                }
            }

            LastUpdatedText.Text = BuildLastUpdatedText(DateTime.Now, secondaryFetchFailed);

            // First-run empty states: the welcome/getting-started guide stays collapsed
            // by default (it reads as a flat wall of text next to real fleet data); a
            // genuinely empty fleet is the one case worth drawing attention to by
            // opening it automatically.
            if (dashboardResult.Devices.Total == 0)
            {
                GuideExpander.IsExpanded = true;
            }
        }
        catch (BaselineException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    private async Task RefreshMapPreviewAsync(CancellationToken token)
    {
        try
        {
            // Only the first 100 assets are searched for coordinates, so a located asset further
            // down the inventory is never picked.
            AssetInventoryPage page = await _assetInventoryClient.GetAssetsAsync(limit: 100);
            if (token.IsCancellationRequested)
            {
                return;
            }

            IReadOnlyList<AssetInventoryItem> located = DeviceMap.FilterAssetsWithCoordinates(page.Assets);
            AssetInventoryItem? first = located.FirstOrDefault();
            // The property pattern requires both Latitude and Longitude to be non-null and binds
            // them to locals in the same step.
            if (first is not { Latitude: { } latitude, Longitude: { } longitude })
            {
                MapPreviewPlaceholderText.Visibility = Visibility.Visible;
                MapPreviewBrowser.Visibility = Visibility.Collapsed;
                return;
            }

            MapPreviewPlaceholderText.Visibility = Visibility.Collapsed;
            MapPreviewBrowser.Visibility = Visibility.Visible;
            MapPreviewLabelText.Text = first.Name ?? _locale.Get("dashboardTab.mapPreviewUnnamedAsset");

            // The shared environment is awaited first and then passed to EnsureCoreWebView2Async;
            // the browser can't navigate until CoreWebView2 exists.
            await MapPreviewBrowser.EnsureCoreWebView2Async(await SharedWebView2Environment.GetAsync());
            if (token.IsCancellationRequested)
            {
                return;
            }

            string embedUrl = DeviceMap.BuildMapEmbedUrl(latitude, longitude, first.Name);
            // The embed URL is wrapped in HTML that is loaded with NavigateToString, rather than
            // navigating the browser to the URL directly.
            MapPreviewBrowser.CoreWebView2.NavigateToString(DeviceMap.BuildIframeHtml(embedUrl));
        }
        catch (AssetInventoryException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            MapPreviewPlaceholderText.Text = _locale.Get("dashboardTab.mapPreviewFailed");
            MapPreviewPlaceholderText.Visibility = Visibility.Visible;
            MapPreviewBrowser.Visibility = Visibility.Collapsed;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            MapPreviewPlaceholderText.Text = _locale.Get("dashboardTab.mapPreviewOffline");
            MapPreviewPlaceholderText.Visibility = Visibility.Visible;
            MapPreviewBrowser.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            MapPreviewPlaceholderText.Text = _locale.Get("dashboardTab.mapPreviewInitFailed");
            MapPreviewPlaceholderText.Visibility = Visibility.Visible;
            MapPreviewBrowser.Visibility = Visibility.Collapsed;
        }
    }

    // WebView2 (an HwndHost) doesn't reliably forward mouse-wheel events up to
    // the enclosing WPF ScrollViewer on its own -- re-wrap any incoming wheel
    // message as a proper WPF event and re-raise it on the ScrollViewer so
    // scrolling over the map still scrolls the page.
    private IntPtr MapPreviewBrowser_WheelMessageHook(
        IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Every other message is left for normal processing, because handled stays false.
        if (msg != WM_MOUSEWHEEL)
        {
            return IntPtr.Zero;
        }

        // Shift binds tighter than &, so this takes the high word of wParam as a signed delta:
        // 0x00780000 gives 120, and 0xFF880000 gives -120.
        short delta = unchecked((short)(wParam.ToInt64() >> 16 & 0xFFFF));
        // The wheel event is raised directly on the scroll viewer, with the browser as its Source,
        // so the page scrolls as if the wheel had been turned over ordinary WPF content.
        DashboardScrollViewer.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = MapPreviewBrowser,
        });
        // Marking the message handled stops the native browser from also acting on the same wheel
        // notch.
        handled = true;
        return IntPtr.Zero;
    }

    internal sealed record DashboardCameraRecoveryItem(
        string DeviceLabel,
        string ActionLabel,
        string Time);

    internal sealed record DashboardTopTalkerItem(
        string Rank,
        string DeviceName,
        string DeviceMeta,
        string BandwidthLabel);

    internal sealed record DashboardUptimeItem(
        string Medal,
        string Name,
        string DeviceType,
        string UptimeDisplay);

    /// <summary>
    /// Swatch is the same brush instance used to stroke the matching ring arc.
    /// </summary>
    internal sealed record DashboardHealthRingLegendItem(
        string Label,
        string CountDisplay,
        Brush Swatch,
        bool IsOther);

    /// <summary>
    /// The three sections load one after another, each inside its own try. A cancelled token
    /// returns from the whole method, so the sections after that point are skipped as well.
    /// </summary>
    private async Task RefreshExtraSectionsAsync(CancellationToken token)
    {
        // Camera recovery, top bandwidth, and inventory summary are each a
        // secondary convenience fetch -- a failure (or a backend too old to
        // expose the endpoint yet) just leaves that one section on its
        // existing empty state, rather than blanking the whole dashboard.
        try
        {
            HealingLogsResult logs = await _selfHealingClient.GetLogsAsync(limit: 50);
            if (token.IsCancellationRequested)
            {
                return;
            }

            // BuildCameraRecoveryItems keeps at most 20 of the 50 fetched events. With 12 events,
            // 5 rows are shown inline and the other 7 go into the expander, whose header shows 7.
            IReadOnlyList<DashboardCameraRecoveryItem> all = BuildCameraRecoveryItems(logs.Events, _locale.Get("dashboardTab.unknownDevice"));
            CameraRecoveryList.ItemsSource = all.Take(CameraRecoveryVisibleCount).ToList();
            CameraRecoveryEmptyText.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            List<DashboardCameraRecoveryItem> more = all.Skip(CameraRecoveryVisibleCount).ToList();
            CameraRecoveryMoreList.ItemsSource = more;
            CameraRecoveryMoreExpander.Visibility = more.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CameraRecoveryMoreExpander.Header = FormatCountTemplate(
                _locale.Get("dashboardTab.cameraRecoveryShowMore"),
                more.Count);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // On HTTP failure only the empty text and the expander are changed.
            CameraRecoveryEmptyText.Visibility = Visibility.Visible;
            CameraRecoveryMoreExpander.Visibility = Visibility.Collapsed;
        }

        try
        {
            // At most five talkers are requested, and the builder keeps the server's order for
            // ranking.
            TopTalkersResult talkers = await _nmsClient.GetTopTalkersAsync(limit: 5);
            if (token.IsCancellationRequested)
            {
                return;
            }

            IReadOnlyList<DashboardTopTalkerItem> items = BuildTopTalkerItems(talkers.Talkers);
            TopBandwidthList.ItemsSource = items;
            TopBandwidthEmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            TopBandwidthEmptyText.Visibility = Visibility.Visible;
        }

        try
        {
            AssetInventorySummary summary = await _assetInventoryClient.GetSummaryAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            InventoryTotalText.Text = summary.TotalDevices.ToString(CultureInfo.InvariantCulture);
            InventoryOnlineText.Text = summary.OnlineDevices.ToString(CultureInfo.InvariantCulture);
            InventoryWarrantyExpiringText.Text = summary.WarrantyExpiring30d.ToString(CultureInfo.InvariantCulture);
            InventoryWarrantyExpiredText.Text = summary.WarrantyExpired.ToString(CultureInfo.InvariantCulture);
        }
        catch (AssetInventoryException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // All four inventory values fall back to a dash, so a failed summary never reads as
            // zero devices.
            InventoryTotalText.Text = "—";
            InventoryOnlineText.Text = "—";
            InventoryWarrantyExpiringText.Text = "—";
            InventoryWarrantyExpiredText.Text = "—";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            InventoryTotalText.Text = "—";
            InventoryOnlineText.Text = "—";
            InventoryWarrantyExpiringText.Text = "—";
            InventoryWarrantyExpiredText.Text = "—";
        }
    }

    /// <summary>
    /// Takes the first maxItems events in the order given. A blank DeviceName uses the unknown
    /// label even when a port is set; otherwise a port adds " · Port n", so "Cam1" on port 3
    /// becomes "Cam1 · Port 3". A missing timestamp shows as a dash.
    /// </summary>
    internal static IReadOnlyList<DashboardCameraRecoveryItem> BuildCameraRecoveryItems(
        IReadOnlyList<HealingEvent> events,
        string unknownDeviceLabel,
        int maxItems = 20)
    {
        return events.Take(maxItems).Select(evt => new DashboardCameraRecoveryItem(
            DeviceLabel: string.IsNullOrWhiteSpace(evt.DeviceName)
                ? unknownDeviceLabel
                : evt.Port is { } p ? $"{evt.DeviceName} · Port {p}" : evt.DeviceName,
            ActionLabel: evt.Action,
            Time: evt.Ts ?? "—")).ToList();
    }

    /// <summary>
    /// Ranks are 1-based and follow input order. A blank device name falls back to the IP, which is
    /// always shown as the meta line too.
    /// </summary>
    internal static IReadOnlyList<DashboardTopTalkerItem> BuildTopTalkerItems(IReadOnlyList<TopTalker> talkers)
    {
        return talkers.Select((tk, i) => new DashboardTopTalkerItem(
            Rank: $"#{i + 1}",
            DeviceName: string.IsNullOrWhiteSpace(tk.DeviceName) ? tk.DeviceIp : tk.DeviceName,
            DeviceMeta: tk.DeviceIp,
            BandwidthLabel: "↑ " + FormatBandwidth(tk.OutMbps) + "  ↓ " + FormatBandwidth(tk.InMbps))).ToList();
    }

    // Surfaces the secondary-fetch outcome that RefreshAsync tracks via
    // secondaryFetchFailed -- the status-bar timestamp is the entire visual
    // surface for that, so this makes partial data no longer look like
    // complete data.
    internal static string BuildLastUpdatedText(DateTime now, bool secondaryFetchFailed)
    {
        // Only the daily-summary and device-status fetches feed this flag; failures in the extra
        // sections or the map preview don't change the status-bar text.
        return secondaryFetchFailed
            ? $"Last updated: {now:t} -- some data may be unavailable"
            : $"Last updated: {now:t}";
    }

    /// <summary>
    /// Uses the current culture's number format: 1500 gives "1.5 Gbps", 12.34 gives "12.3 Mbps",
    /// 0.25 gives "250 Kbps" and 0 gives "0 Kbps".
    /// </summary>
    internal static string FormatBandwidth(double mbps)
    {
        if (mbps >= 1000)
        {
            return $"{mbps / 1000.0:0.0} Gbps";
        }

        if (mbps >= 1)
        {
            return $"{mbps:0.0} Mbps";
        }

        return $"{mbps * 1000.0:0} Kbps";
    }

    // Ranks currently-online devices only, longest continuous uptime first --
    // "uptime" is derived from the one signal the device list already exposes:
    // an older UpdatedAt on a still-online device = stayed up longer without
    // flapping.
    internal static IReadOnlyList<DashboardUptimeItem> BuildUptimeBoardItems(
        IReadOnlyList<FleetDevice> devices,
        DateTime now)
    {
        // Devices without UpdatedAt are excluded, because elapsed time can't be computed for them.
        // The longest elapsed time ranks first and only five are kept; the first three get fixed
        // medal glyphs and the rest show "#4" and "#5".
        return devices
            .Where(d => DeviceOnline.IsOnline(d, OnlineWindow.AssumedDefault(), now) && d.UpdatedAt is not null)
            .OrderByDescending(d => now - d.UpdatedAt!.Value)
            .Take(5)
            .Select((d, i) => new DashboardUptimeItem(
                Medal: (i + 1) switch { 1 => "\U0001F947", 2 => "\U0001F948", 3 => "\U0001F949", _ => $"#{i + 1}" },
                Name: d.Name,
                DeviceType: d.FriendlyType,
                UptimeDisplay: FormatUptime(now - d.UpdatedAt!.Value)))
            .ToList();
    }

    /// <summary>
    /// Days are truncated and hours show only the leftover hours of that day: 2.5 days gives "2d
    /// 12h" and 90 minutes gives "1h 30m".
    /// </summary>
    internal static string FormatUptime(TimeSpan uptime)
    {
        int days = (int)uptime.TotalDays;
        int hours = uptime.Hours;
        if (days > 0)
        {
            return $"{days}d {hours}h";
        }

        return $"{hours}h {uptime.Minutes}m";
    }

    /// <summary>
    /// One discovery row. CanClaim gates the claim action, and OwnedByOther marks a device
    /// registered elsewhere that is listed but blocked.
    /// </summary>
    internal sealed record DashboardNetworkDiscoveryItem(
        string Summary,
        string Detail,
        string Mac,
        string Ip,
        string? Name,
        string ActionLabel,
        bool CanClaim,
        bool OwnedByOther = false);

    /// <summary>
    /// Plain data built from a scan result and applied by ApplyNetworkDiscoverySectionState.
    /// Neither return in the builder sets ShowProtocolNote, so it keeps its default of true.
    /// </summary>
    internal sealed record DashboardNetworkDiscoverySectionState(
        string SummaryText,
        bool ShowSummary,
        bool ShowHint,
        bool ShowAllClaimed,
        string MoreText,
        bool ShowMore,
        IReadOnlyList<DashboardNetworkDiscoveryItem> Items,
        bool ShowProtocolNote = true);

    internal static DashboardNetworkDiscoverySectionState BuildNetworkDiscoverySectionState(
        NetworkDiscoveryResult? result,
        string foundDevicesTemplate,
        string unclaimedDevicesTemplate,
        string unknownDeviceLabel,
        string claimLabel,
        string viewAllUnclaimedTemplate,
        IReadOnlySet<string>? claimingMacs = null,
        string? claimedByOtherLabel = null,
        string? otherHostsOnLanTemplate = null,
        string? otherHostsUnknownLabel = null,
        string? noOtherHostsLabel = null)
    {
        // With no result, or an empty one, only the hint is shown, with no summary, no list and no
        // "view all" text.
        if (result is null || result.Devices.Count == 0)
        {
            return new DashboardNetworkDiscoverySectionState(
                SummaryText: string.Empty,
                ShowSummary: false,
                ShowHint: true,
                ShowAllClaimed: false,
                MoreText: string.Empty,
                ShowMore: false,
                Items: Array.Empty<DashboardNetworkDiscoveryItem>());
        }

        // The fallback set compares MACs case-insensitively; the fallback label is a fixed English
        // string used when no localized label is passed.
        claimingMacs ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        claimedByOtherLabel ??= "Already registered to another organization";

        // Unclaimed devices are listed, including ones that belong to this
        // organization but aren't assigned to any site yet. Devices claimed by
        // another organization stay included too, just clearly marked rather
        // than hidden -- claiming them is still blocked by CanClaim.
        List<NetworkDiscoveryDevice> candidateDevices = result.Devices
            .Where(device => !device.Claimed || !device.OwnedByYou)
            .OrderByDescending(device => device.Claimed && !device.OwnedByYou)
            .ToList();
        // Counted over all devices, not just the candidates, and only devices with Claimed false
        // count; a device owned by another organization is listed but not counted as unclaimed.
        int unclaimed = result.Devices.Count(device => !device.Claimed);

        // Only the first five candidates become rows. For example, 8 devices with 2 owned by you,
        // 1 by another organization and 5 unclaimed give 6 candidates; the 5 rows are the other
        // organization's device plus 4 unclaimed ones, and ShowMore stays false because it needs
        // more than five unclaimed devices.
        List<DashboardNetworkDiscoveryItem> items = candidateDevices
            .Take(5)
            .Select(device =>
            {
                bool ownedByOther = device.Claimed && !device.OwnedByYou;
                return new DashboardNetworkDiscoveryItem(
                    Summary: !string.IsNullOrWhiteSpace(device.Name)
                        ? device.Name!
                        : !string.IsNullOrWhiteSpace(device.Model)
                            ? device.Model!
                            : unknownDeviceLabel,
                    Detail: $"{device.Ip} · {device.Mac} · {(string.IsNullOrWhiteSpace(device.DeviceType) ? "?" : device.FriendlyType)}",
                    Mac: device.Mac,
                    Ip: device.Ip,
                    Name: device.Name,
                    ActionLabel: ownedByOther ? claimedByOtherLabel! : claimLabel,
                    CanClaim: !ownedByOther && !string.IsNullOrWhiteSpace(device.Mac) && !claimingMacs!.Contains(device.Mac),
                    OwnedByOther: ownedByOther);
            })
            .ToList();

        return new DashboardNetworkDiscoverySectionState(
            SummaryText: BuildDiscoverySummaryText(
                result, foundDevicesTemplate, unclaimedDevicesTemplate, unclaimed,
                otherHostsOnLanTemplate, otherHostsUnknownLabel, noOtherHostsLabel),
            ShowSummary: true,
            ShowHint: false,
            ShowAllClaimed: unclaimed == 0,
            MoreText: unclaimed > 5
                ? FormatCountTemplate(viewAllUnclaimedTemplate, unclaimed)
                : string.Empty,
            ShowMore: unclaimed > 5,
            Items: items);
    }

    /// <summary>
    /// Replaces the literal "{count}" using ordinal matching and invariant digits, so "{count}
    /// found" with 3 becomes "3 found"; a template without the placeholder is returned unchanged.
    /// </summary>
    private static string FormatCountTemplate(string template, int count)
        => template.Replace("{count}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// Builds the "what the discovery scan sees" summary line. When the
    /// whole-subnet ARP sweep succeeded it feeds TotalHostsOnLan, which is used
    /// to report the OTHER LAN hosts that AldaTec discovery couldn't identify
    /// or claim (e.g. a camera with its API disabled). When the sweep failed it
    /// says the count is unknown rather than asserting nothing else is there.
    /// </summary>
    internal static string BuildDiscoverySummaryText(
        NetworkDiscoveryResult result,
        string foundDevicesTemplate,
        string unclaimedDevicesTemplate,
        int unclaimed,
        string? otherHostsOnLanTemplate,
        string? otherHostsUnknownLabel,
        string? noOtherHostsLabel)
    {
        string summary = FormatCountTemplate(foundDevicesTemplate, result.Devices.Count) + " — " +
            FormatCountTemplate(unclaimedDevicesTemplate, unclaimed);

        // No whole-LAN span configured (no template) -> legacy "found / unclaimed" only.
        if (string.IsNullOrEmpty(otherHostsOnLanTemplate))
        {
            return summary;
        }

        // Sweep failed or wasn't performed -> can't assert "nothing else on the LAN"
        // honestly, so say that the count is unknown.
        if (result.TotalHostsOnLan is not int totalHostsOnLan)
        {
            return string.IsNullOrEmpty(otherHostsUnknownLabel)
                ? summary
                : $"{summary} · {otherHostsUnknownLabel}";
        }

        // The identified devices are subtracted from the sweep count, and the result is clamped at
        // zero. With 10 hosts and 4 devices the line reports 6 others; with 3 hosts and 4 devices
        // it reports 0 and falls through to the no-other-hosts label.
        int otherHosts = Math.Max(0, totalHostsOnLan - result.Devices.Count);
        return otherHosts > 0
            ? $"{summary} · {FormatCountTemplate(otherHostsOnLanTemplate, otherHosts)}"
            : string.IsNullOrEmpty(noOtherHostsLabel) ? summary : $"{summary} · {noOtherHostsLabel}";
    }

    private DashboardNetworkDiscoverySectionState BuildNetworkDiscoverySectionState(NetworkDiscoveryResult? result)
    {
        // Supplies the localized strings and the live claiming set to the static builder, so the
        // static builder itself stays free of UI and instance state.
        return BuildNetworkDiscoverySectionState(
            result,
            _locale.Get("dashboardTab.foundDevices"),
            _locale.Get("dashboardTab.unclaimedDevices"),
            _locale.Get("dashboardTab.unknownDevice"),
            _locale.Get("dashboardTab.claim"),
            _locale.Get("dashboardTab.viewAllUnclaimed"),
            _claimingDiscoveryMacs,
            _locale.Get("dashboardTab.claimedByOtherOrg"),
            otherHostsOnLanTemplate: _locale.Get("dashboardTab.otherHostsOnNetwork"),
            otherHostsUnknownLabel: _locale.Get("dashboardTab.otherHostsUnknown"),
            noOtherHostsLabel: _locale.Get("dashboardTab.noOtherHosts"));
    }

    private void ApplyNetworkDiscoverySectionState(DashboardNetworkDiscoverySectionState state)
    {
        NetworkDiscoverySummaryText.Text = state.SummaryText;
        NetworkDiscoverySummaryText.Visibility = state.ShowSummary ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryProtocolNoteText.Visibility = state.ShowProtocolNote ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryHintText.Visibility = state.ShowHint ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryAllClaimedText.Visibility = state.ShowAllClaimed ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryList.ItemsSource = state.Items;
        // The list and the batch panel are shown only when there are rows; the button state is
        // recomputed last, because changing the items can change the selection.
        NetworkDiscoveryList.Visibility = state.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryMoreText.Text = state.MoreText;
        NetworkDiscoveryMoreText.Visibility = state.ShowMore ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiscoveryBatchPanel.Visibility = state.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAdoptSelectedButtonState();
    }

    private void UpdateAdoptSelectedButtonState()
    {
        bool hasSelection = NetworkDiscoveryList.SelectedItems.Count > 0;
        bool hasTargetSite = NetworkDiscoverySiteCombo.SelectedItem is Site;
        // All three conditions are required: no batch running, at least one row selected and a
        // Site chosen in the combo.
        NetworkDiscoveryAdoptButton.IsEnabled = !_isAdoptingSelectedBatch && hasSelection && hasTargetSite;
    }

    private void NetworkDiscoveryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAdoptSelectedButtonState();
    }

    private void NetworkDiscoverySiteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAdoptSelectedButtonState();
    }

    private void SetNetworkDiscoveryStatus(string? text)
    {
        // Null or whitespace both hide the status line instead of showing an empty bar.
        if (string.IsNullOrWhiteSpace(text))
        {
            NetworkDiscoveryStatusText.Text = string.Empty;
            NetworkDiscoveryStatusText.Visibility = Visibility.Collapsed;
            return;
        }

        NetworkDiscoveryStatusText.Text = text;
        NetworkDiscoveryStatusText.Visibility = Visibility.Visible;
    }

    private async Task<IReadOnlyList<OnvifProbedDevice>> DiscoverOnvifDevicesAsync()
    {
        try
        {
            // The outer token backs up the probe's own timeout through WaitAsync, so the await
            // ends within NetworkScanTimeout even if the probe ignores its token.
            using var cts = new CancellationTokenSource(NetworkScanTimeout);
            return await _discoveryService
                .DiscoverOnvifAsync(OnvifScanTimeout, cts.Token)
                .WaitAsync(cts.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or TimeoutException)
        {
            // Socket errors, cancellation and timeouts all become an empty list; any other
            // exception reaches the caller when it awaits this task.
            return Array.Empty<OnvifProbedDevice>();
        }
    }

    private async Task RefreshNetworkDiscoveryAsync()
    {
        IReadOnlyList<string> cidrs = LocalSubnetDetector.DetectLocalSubnetCidrs();
        // The ONVIF probe starts before the sweeps and is awaited only after the local results are
        // mapped, so it runs alongside them.
        Task<IReadOnlyList<OnvifProbedDevice>> onvifTask = DiscoverOnvifDevicesAsync();
        // One token covers both the local sweep and the ARP sweep, so the ARP sweep only gets
        // whatever remains of the 45-second budget.
        using var cts = new CancellationTokenSource(NetworkScanTimeout);
        var scanNotes = new List<string>();
        IReadOnlyList<ProbedDevice> discovered;
        try
        {
            discovered = await _discoveryService.DiscoverAsync(cidrs, cts.Token).WaitAsync(cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            discovered = Array.Empty<ProbedDevice>();
            // A timed-out sweep is reported in the status line through scanNotes rather than
            // treated as a scan that found nothing.
            scanNotes.Add($"AldaTec sweep timed out after {NetworkScanTimeout.TotalSeconds:0}s");
        }

        // Whole-subnet ARP sweep: the authoritative "who is on this LAN" list.
        // Feeds the "N other hosts on your network" count. A sweep failure leaves
        // this null -> the count is reported as unknown rather than silently
        // equal to just the AldaTec-discovered devices.
        int? totalHostsOnLan = null;
        try
        {
            IReadOnlyList<ArpEntry> subnetHosts = await _discoveryService
                .DiscoverAllAsync(cidrs, cts.Token).WaitAsync(cts.Token);
            totalHostsOnLan = subnetHosts.Count;
        }
        catch (Exception)
        {
            // Swallowed: totalHostsOnLan stays null and the count degrades gracefully.
        }

        IReadOnlyDictionary<string, ClaimStatusEntry> claimStatus = new Dictionary<string, ClaimStatusEntry>();
        if (discovered.Count > 0)
        {
            // The claim lookup is skipped when the sweep found nothing. If the lookup fails, the
            // empty dictionary makes every device unclaimed and OwnedByYou true, through the
            // fallbacks below.
            try
            {
                claimStatus = await _claimStatusClient
                    .CheckAsync(discovered.Select(d => d.Mac).ToList());
            }
            catch (HttpRequestException)
            {
                // Status check unavailable -- fall through with everything
                // treated as unclaimed.
            }
        }

        // A hostname from the sweep wins over the name from claim status; a non-numeric or missing
        // DeviceId becomes null.
        List<NetworkDiscoveryDevice> devices = discovered.Select(d =>
        {
            claimStatus.TryGetValue(d.Mac, out ClaimStatusEntry? claim);
            return new NetworkDiscoveryDevice(
                d.Mac,
                d.Ip,
                null,
                d.Model,
                claim?.Claimed ?? false,
                claim?.DeviceId is { } idString && int.TryParse(idString, out int parsedId) ? parsedId : null,
                !string.IsNullOrEmpty(d.Hostname) ? d.Hostname : claim?.Name,
                null,
                d.Model,
                null,
                null,
                null,
                "local-scan",
                // Claimed-but-owned-by-another-org devices carry Claimed:true +
                // OwnedByYou:false, which is what marks them unclaimable.
                claim?.OwnedByYou ?? true);
        }).ToList();

        // ONVIF results are appended after the local ones, always unclaimed and owned by you. A
        // missing MAC or IP becomes an empty string, and the name falls back from IP to XAddr.
        IReadOnlyList<OnvifProbedDevice> onvifDevices = await onvifTask;
        if (onvifDevices.Count > 0)
        {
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

        // A local scan sees no cloud-only devices, so that count is 0 here, and Total counts the
        // merged local and ONVIF devices.
        _latestDiscoveryResult = new NetworkDiscoveryResult(
            Total: devices.Count,
            Unclaimed: devices.Count(d => !d.Claimed),
            CloudOnlyCount: 0,
            Devices: devices,
            TotalHostsOnLan: totalHostsOnLan);

        // The section is rendered before any network push, so the user sees the scan results even
        // if the push is slow or fails.
        ApplyNetworkDiscoverySectionState(BuildNetworkDiscoverySectionState(_latestDiscoveryResult));

        // The status line is written only when there are notes, so a message set just before this
        // method runs, such as the adoption summary, stays visible after a clean scan.
        if (scanNotes.Count > 0)
        {
            SetNetworkDiscoveryStatus(string.Join(" · ", scanNotes));
        }

        if (_siteContext?.CurrentSiteId is { } targetSiteId)
        {
            try
            {
                IReadOnlyList<DiscoveryReportDeviceToPush> reportDevices = BuildDiscoveryReportDevices(devices);
                DiscoveryReportPushResult pushResult = await _siteManagementClient.PushDiscoveryReportAsync(
                    targetSiteId,
                    "FenvoRix Companion for Windows (" + Environment.MachineName + ")",
                    reportDevices);
                // The backend's stored count is clamped to the number of devices sent, and that
                // many entries from the front of the report are recorded as synced: with 7 sent
                // and 9 reported, all 7; with 4 reported, the first 4.
                int pushedCount = Math.Min(pushResult.DeviceCount, reportDevices.Count);
                SaveDiscoverySyncSnapshot(
                    targetSiteId,
                    devices,
                    reportDevices.Take(pushedCount),
                    pushResult.Ok ? DiscoverySyncOutcome.Synced : DiscoverySyncOutcome.PushFailed,
                    pushResult.Ok ? null : "backend rejected the discovery report");
                AppLog.Log.Info("Discovery", $"scan pushed to site {targetSiteId}: scanned={devices.Count} stored={pushResult.DeviceCount} ok={pushResult.Ok}");
            }
            catch (Exception ex) when (ex is HttpRequestException or SiteManagementException or TaskCanceledException)
            {
                // Transport, site-management and timeout failures all record a PushFailed snapshot
                // carrying the exception message instead of letting the exception escape the scan.
                SaveDiscoverySyncSnapshot(
                    targetSiteId,
                    devices,
                    Array.Empty<DiscoveryReportDeviceToPush>(),
                    DiscoverySyncOutcome.PushFailed,
                    ex.Message);
                AppLog.ApiFailure($"POST /api/sites/{targetSiteId}/discovery-report", $"{devices.Count} device(s) not synced to cloud", ex);
            }
        }
        else if (devices.Count > 0)
        {
            SaveDiscoverySyncSnapshot(null, devices, Array.Empty<DiscoveryReportDeviceToPush>(), DiscoverySyncOutcome.SkippedNoSite, "no site selected");
            AppLog.Log.Info("Discovery", $"scan found {devices.Count} device(s) but no site is selected -- not synced");
        }
    }

    private static void SaveDiscoverySyncSnapshot(
        int? siteId,
        IReadOnlyList<NetworkDiscoveryDevice> scanned,
        IEnumerable<DiscoveryReportDeviceToPush> synced,
        DiscoverySyncOutcome outcome,
        string? failureReason)
    {
        try
        {
            // A device's label falls back from Name to Model to ModelHint, so the snapshot keeps
            // whatever identifier the scan produced.
            var scannedRefs = scanned
                .Select(d => new ScannedDeviceRef(d.Mac, d.Ip, d.Name ?? d.Model ?? d.ModelHint))
                .ToList();
            var syncedRefs = synced
                .Select(d => new ScannedDeviceRef(d.Mac, d.Ip, d.Hostname))
                .ToList();

            var snapshot = new DiscoveryScanSnapshot(
                ScannedAt: DateTimeOffset.Now,
                SiteId: siteId,
                Scanned: scannedRefs,
                Synced: syncedRefs,
                Outcome: outcome,
                FailureReason: failureReason);
            // The snapshot is written through a default store on each call; any exception here is
            // swallowed by the catch below.
            DiscoverySyncStateStore.CreateDefault().Save(snapshot);
        }
        catch
        {
            // Persisting the advisory snapshot must never affect the scan result itself.
        }
    }

    private void ScanNetworkButton_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the devices tab first and then opens the discovery window; the inline scan
        // in RefreshNetworkDiscoveryAsync is not started by this button.
        _navigateToShortcut?.Invoke("devices");
        _openDiscoveryWindow();
    }

    private async void AdoptSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        List<DashboardNetworkDiscoveryItem> selectedItems = NetworkDiscoveryList.SelectedItems
            .Cast<DashboardNetworkDiscoveryItem>()
            .ToList();
        if (selectedItems.Count == 0)
        {
            SetNetworkDiscoveryStatus("Select at least one discovered device.");
            return;
        }

        if (NetworkDiscoverySiteCombo.SelectedItem is not Site targetSite)
        {
            SetNetworkDiscoveryStatus("Select a target site.");
            return;
        }

        // The case-insensitive set holds each selected MAC once for marking and unmarking; the
        // request itself is built from every selected item.
        HashSet<string> batchMacs = selectedItems
            .Select(item => item.Mac)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Setting the flag and the claiming MACs, then rebuilding the section, disables the
            // selected rows' claim actions and the adopt button before the network call begins.
            _isAdoptingSelectedBatch = true;
            foreach (string mac in batchMacs)
            {
                _claimingDiscoveryMacs.Add(mac);
            }

            ApplyNetworkDiscoverySectionState(BuildNetworkDiscoverySectionState(_latestDiscoveryResult));
            SetNetworkDiscoveryStatus(null);
            NetworkDiscoveryBatchResultsList.ItemsSource = null;

            List<DiscoveredHostToAdopt> devices = selectedItems
                .Select(item => new DiscoveredHostToAdopt(item.Mac, item.Ip, item.Name))
                .ToList();

            AdoptDiscoveredHostBatchResult result = await _siteManagementClient.AdoptDiscoveredHostAsync(
                devices,
                siteId: targetSite.Id);

            NetworkDiscoveryBatchResultsList.ItemsSource = BuildBatchResultLines(result, targetSite.Name);
            // Reports the adopted count against the number of devices submitted, in local short
            // time.
            SetNetworkDiscoveryStatus($"Adopted {result.AdoptedCount} of {devices.Count} device(s) to \"{targetSite.Name}\" at {DateTime.Now:t}.");
            // The rescan runs inside the try, so its HTTP or site-management failures are reported
            // through the same status line.
            await RefreshNetworkDiscoveryAsync();
        }
        catch (SiteManagementException ex)
        {
            SetNetworkDiscoveryStatus("Failed to adopt selected devices: " + ex.Message);
        }
        catch (HttpRequestException)
        {
            SetNetworkDiscoveryStatus(_locale.Get("macLookupTab.offline"));
        }
        finally
        {
            // The finally block always clears the flag and the batch MACs and rebuilds the
            // section, whether adoption succeeded, failed or the rescan threw.
            _isAdoptingSelectedBatch = false;
            foreach (string mac in batchMacs)
            {
                _claimingDiscoveryMacs.Remove(mac);
            }

            ApplyNetworkDiscoverySectionState(BuildNetworkDiscoverySectionState(_latestDiscoveryResult));
        }
    }

    /// <summary>
    /// Adopted lines come first, then skipped ones. An adopted device whose SiteId differs from the
    /// requested site gets a line saying it was created without that site.
    /// </summary>
    internal static IReadOnlyList<string> BuildBatchResultLines(
        AdoptDiscoveredHostBatchResult result,
        string targetSiteName)
    {
        var lines = new List<string>();
        foreach (AdoptedDeviceItem adopted in result.Adopted)
        {
            string label = string.IsNullOrWhiteSpace(adopted.Name) ? adopted.Mac : $"{adopted.Name} ({adopted.Mac})";
            lines.Add(adopted.SiteId == result.RequestedSiteId
                ? $"✓ {label} adopted to \"{targetSiteName}\"."
                : $"✓ {label} adopted, but NOT assigned to \"{targetSiteName}\" (site not available to you -- device created siteless).");
        }

        foreach (SkippedDeviceItem skipped in result.Skipped)
        {
            lines.Add($"✗ {skipped.Mac} skipped: {skipped.Reason}");
        }

        return lines;
    }

    internal static IReadOnlyList<DiscoveryReportDeviceToPush> BuildDiscoveryReportDevices(
        IReadOnlyList<NetworkDiscoveryDevice> devices)
        => devices
            .Select(d => new DiscoveryReportDeviceToPush(d.Mac, d.Ip, d.Model, d.Name))
            .ToList();

    /// <summary>
    /// Starts the AP onboarding wizard for the selected discovered device; with
    /// no device selected it shows the step-by-step AP setup guide instead.
    /// </summary>
    private void GuidedSetupApButton_Click(object sender, RoutedEventArgs e)
    {
        string? selectedMac = GetSelectedDiscoveryMac();
        if (selectedMac is null)
        {
            SetNetworkDiscoveryStatus(
                "Run a network scan and select a device below before starting Guided Setup, " +
                "or select a device to onboard.");

            // The guide is modal, so this handler does not return until it is closed.
            new ApSetupGuideWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }

        // All five steps share the same client and target MAC; each step's CanAdvance is passed to
        // its WizardStep to decide when Next is allowed.
        var ssidStep = new ApOnboardSsidStep(_apConfigMacClient, selectedMac);
        var securityStep = new ApOnboardSecurityStep(_apConfigMacClient, selectedMac);
        var radioStep = new ApOnboardRadioStep(_apConfigMacClient, selectedMac);
        var networkStep = new ApOnboardNetworkStep(_apConfigMacClient, selectedMac);
        var meshStep = new ApOnboardMeshStep(_apConfigMacClient, selectedMac);
        var steps = new[]
        {
            new WizardStep("SSID", ssidStep, ssidStep.CanAdvance),
            new WizardStep("Security", securityStep, securityStep.CanAdvance),
            new WizardStep("Radio", radioStep, radioStep.CanAdvance),
            new WizardStep("Network", networkStep, networkStep.CanAdvance),
            new WizardStep("Mesh", meshStep, meshStep.CanAdvance),
        };

        new WizardWindow("Onboard a new AP", steps) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Pre-selects the Guided Setup target from the last network scan's
    /// results (the currently-selected discovery result row, else the first
    /// one) rather than requiring a separate device-selection UI.
    /// </summary>
    private string? GetSelectedDiscoveryMac()
    {
        // A selected row wins; otherwise the first bound row is used. With no rows, or no
        // ItemsSource yet because no scan has run, null is returned.
        if (NetworkDiscoveryList.SelectedItem is DashboardNetworkDiscoveryItem selected)
        {
            return selected.Mac;
        }

        if (NetworkDiscoveryList.ItemsSource is IEnumerable<DashboardNetworkDiscoveryItem> items)
        {
            return items.FirstOrDefault()?.Mac;
        }

        return null;
    }

    private sealed record FiberAlertDisplay(string Summary, string Detail);

    internal sealed record DashboardFeedItem(string Message, string Meta);

    internal sealed record DashboardDeviceStatusRow(string Name, string Type, string Ip, string Status)
    {
        /// <summary>
        /// Computed from Status each time it is read, so the grid's label always matches the raw
        /// status.
        /// </summary>
        public string StatusDisplay => Core.Fleet.DisplayFormat.StatusLabel(Status);
    }

    // One bar per day of the AI detections trend chart; HeightRatio is the
    // bar height scaled against the busiest day.
    internal sealed record DashboardBarChartDay(string Label, int Value, double HeightRatio);

    private async void DownloadBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        // The ids are copied into locals here, so a refresh that changes the fields during the
        // download can't swap the snapshot halfway through.
        if (_latestBaselineSiteId is not { } siteId || _latestBaselineSnapshotId is not { } snapshotId)
        {
            AiBarResultText.Text = _locale.Get("dashboardTab.noBaselineCaptured");
            return;
        }

        try
        {
            DownloadBaselineButton.IsEnabled = false;
            // The PDF is downloaded before the save dialog opens, so cancelling the dialog
            // discards bytes that were already fetched.
            byte[] pdf = await _baselineClient.DownloadReportPdfAsync(siteId, snapshotId);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"baseline-{snapshotId}.pdf",
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                await System.IO.File.WriteAllBytesAsync(dialog.FileName, pdf);
                AiBarResultText.Text = "Baseline report saved to " + dialog.FileName + ".";
            }
        }
        catch (BaselineException ex)
        {
            AiBarResultText.Text = "Failed to export baseline report: " + ex.Message;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            AiBarResultText.Text = "Failed to save baseline report: " + ex.Message;
        }
        finally
        {
            // Re-enabled from the current fields rather than the values copied above, so a refresh
            // during the download that cleared the snapshot leaves the button off.
            DownloadBaselineButton.IsEnabled = _latestBaselineSiteId is not null && _latestBaselineSnapshotId is not null;
        }
    }

    internal static FleetDevice? PickAiDiagnoseCandidate(
        IReadOnlyList<FleetDevice> devices, OnlineWindow window, DateTime nowUtc)
    {
        // Prefers the first offline device in list order and otherwise takes the first device; an
        // empty list returns null.
        return devices.FirstOrDefault(d => !DeviceOnline.IsOnline(d, window, nowUtc))
            ?? devices.FirstOrDefault();
    }

    // One-click "AI Diagnose" entry -- diagnoses the first device the dashboard
    // already knows about (preferring an offline one), rather than prompting
    // the user to pick a device or site.
    private async void DiagnoseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DiagnoseButton.IsEnabled = false;
            AiBarResultText.Text = _locale.Get("dashboardTab.diagnosing");

            IReadOnlyList<FleetDevice> devices = await _deviceCache.GetDevicesAsync();
            FleetDevice? device = PickAiDiagnoseCandidate(
                devices, OnlineWindow.AssumedDefault(), DateTime.UtcNow);
            if (device is null)
            {
                AiBarResultText.Text = "No devices found.";
                return;
            }

            AiBarResultText.Text = $"Diagnosing {device.Name}...";
            AiCommandResult result = await _aiAssistantClient.DiagnoseDeviceAsync(device.Id, device.Name);
            AiBarResultText.Text = string.IsNullOrEmpty(result.DisplayText)
                ? "Diagnosis returned no details."
                : result.DisplayText;
        }
        catch (AiAssistantException ex)
        {
            AiBarResultText.Text = "Diagnosis failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            AiBarResultText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            // The finally block re-enables the button on every path, including the early "No
            // devices found" return.
            DiagnoseButton.IsEnabled = true;
        }
    }

    // One-click "Snapshot" quick action -- defaults to the signed-in account's
    // first site rather than prompting for one, since this is the fastest
    // possible ad-hoc config snapshot.
    private async void SnapshotButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SnapshotButton.IsEnabled = false;
            AiBarResultText.Text = "Loading sites...";

            // Sites are fetched fresh and the first one is used, regardless of the site currently
            // selected in the app.
            IReadOnlyList<Site> sites = await _sitesClient.GetSitesAsync();
            Site? site = sites.FirstOrDefault();
            if (site is null)
            {
                AiBarResultText.Text = "No sites available.";
                return;
            }

            // The wait shown to the user is the client's capture timeout, in whole seconds.
            AiBarResultText.Text = $"Capturing baseline for \"{site.Name}\" (may take up to {BaselineClient.CaptureTimeout.TotalSeconds:F0}s)...";
            int snapshotId = await _baselineClient.CaptureAsync(site.Id);
            AiBarResultText.Text = $"Baseline captured for \"{site.Name}\" (snapshot #{snapshotId}) at {DateTime.Now:t}.";
        }
        catch (BaselineException ex)
        {
            AiBarResultText.Text = "Snapshot failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            AiBarResultText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            SnapshotButton.IsEnabled = true;
        }
    }

    internal static FleetDevice[] BuildPoeRebootEligibleDevices(
        IReadOnlyList<FleetDevice> devices,
        OnlineWindow window,
        DateTime nowUtc) =>
        devices
            .Where(d => !DeviceOnline.IsOnline(d, window, nowUtc)
                        && d.DeviceType is not null
                        && PoeRebootEligibleDeviceTypes.Contains(d.DeviceType))
            .OrderBy(d => d.Name)
            .ToArray();

    private async Task RefreshPoeRebootCandidatesAsync()
    {
        IReadOnlyList<FleetDevice> devices;
        try
        {
            devices = await _deviceCache.GetDevicesAsync();
        }
        catch (HttpRequestException)
        {
            // On HTTP failure the combo keeps its current list and selection.
            return;
        }

        int? previousId = (PoeRebootDeviceCombo.SelectedItem as FleetDevice)?.Id;
        FleetDevice[] eligible = BuildPoeRebootEligibleDevices(devices, OnlineWindow.AssumedDefault(), DateTime.UtcNow);
        PoeRebootDeviceCombo.ItemsSource = eligible;
        // The previous choice is restored by Id only if that device is still eligible; a camera
        // that came back online drops out and the selection clears, which disables the button.
        PoeRebootDeviceCombo.SelectedItem = previousId is { } id
            ? Array.Find(eligible, d => d.Id == id)
            : null;
        PoeRebootButton.IsEnabled = PoeRebootDeviceCombo.SelectedItem is FleetDevice;
    }

    private void PoeRebootDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PoeRebootButton.IsEnabled = PoeRebootDeviceCombo.SelectedItem is FleetDevice;
    }

    private async void PoeRebootButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PoeRebootButton.IsEnabled = false;
            AiBarResultText.Text = _locale.Get("dashboardTab.poeRebootLookingForOfflineCamera");

            // Never guesses or silently picks a device -- this button physically
            // power-cycles (reboots) a camera via its attached PoE switch port, so
            // the operator must actively choose which offline camera to reboot.
            // Eligibility (offline + video-capable type) is derived only from real
            // cloud device data (RefreshPoeRebootCandidatesAsync), so an offline
            // *non*-camera (router, AP) is never offered at all.
            if (PoeRebootDeviceCombo.SelectedItem is not FleetDevice device)
            {
                // Two messages tell an empty eligible list apart from a list where nothing is
                // selected.
                AiBarResultText.Text = PoeRebootDeviceCombo.Items.Count == 0
                    ? "⚠\uFE0F No offline camera is available to reboot. Pick a device once one appears."
                    : "Select which camera to reboot first -- a PoE reboot power-cycles real hardware, so it is never chosen for you.";
                return;
            }

            string confirmMessage = string.Format(
                _locale.Get("dashboardTab.poeRebootConfirmMessage"),
                device.Name);

            // The device name goes to the typed confirmation dialog along with the localized title
            // and message; anything other than a true return cancels the reboot.
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this),
                _locale.Get("dashboardTab.poeRebootConfirmTitle"),
                confirmMessage,
                device.Name))
            {
                AiBarResultText.Text = "PoE reboot cancelled.";
                return;
            }

            AiBarResultText.Text = "Triggering AI Guided Recovery for " + device.Name + "...";

            GuidedRecoveryResult result = await _aiAssistantClient.GuidedRecoveryPoeRebootAsync(device.Id);
            // The root-cause text is appended when present, and Trim removes the trailing space
            // left when it is null.
            AiBarResultText.Text = result.PoeCycleTriggered
                ? $"PoE cycle triggered for {device.Name} at {DateTime.Now:t}. {result.RootCauseGuess ?? ""}".Trim()
                : $"Recovery initiated for {device.Name}, but no PoE cycle was triggered (no linked switch topology). {result.RootCauseGuess ?? ""}".Trim();
        }
        catch (AiAssistantException ex)
        {
            AiBarResultText.Text = "PoE reboot failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            AiBarResultText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            // Recomputed from the combo rather than set to true, so an empty or cleared selection
            // keeps the button disabled after the attempt.
            PoeRebootButton.IsEnabled = PoeRebootDeviceCombo.SelectedItem is FleetDevice;
        }
    }
}

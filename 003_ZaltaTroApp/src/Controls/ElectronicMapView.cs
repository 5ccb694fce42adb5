/*
 * Shows floor-plan images with device pins placed at normalized coordinates. Users can switch site
 * and floor, create, re-file and delete maps, add, drag and remove pins, and open a live view,
 * door control or info box by clicking a pin. ReloadMapsAsync loads and groups the maps,
 * ApplySwitcherSelectionAsync fills the two combo boxes, and SelectMapAsync loads the image, pins,
 * devices, alerts and thumbnails before one call to RedrawPins. RedrawPins rebuilds every canvas
 * shape from the shared fields _pins, _devices, _alertStates, _thumbnails and
 * _viewedAlertDeviceIds. Three timers started on Loaded keep alerts, thumbnails and the recording
 * blink current. A hover-intent timer plus a cancellable thumbnail cache drives the popup preview.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZaltaTro.App.Imaging;
using ZaltaTro.App.Windows;
using ZaltaTro.Core;
using ZaltaTro.Core.Access;
using ZaltaTro.Core.Alerts;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.ElectronicMap;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Controls;

/// <summary>
/// Electronic map embedded view: site/floor switcher, new map (image upload), add/delete pins,
/// drag pins, click a pin to open a preview (live view / door control).
/// </summary>
public partial class ElectronicMapView : UserControl
{
    /// <summary>
    /// Pin coordinates mark the centre of a 14 px circle, so every placement subtracts this radius
    /// to get the ellipse's top-left corner.
    /// </summary>
    private const double PinRadius = 7;
    /// <summary>
    /// Length in pixels of both the field-of-view cone sides and the direction arrow drawn from a
    /// camera pin's centre.
    /// </summary>
    private const double FovConeRadius = 42;
    /// <summary>
    /// The floor-plan thumbnail box is 72x54 px. It sits centred above its pin with a 4 px gap
    /// between the pin's top edge and the box's bottom edge.
    /// </summary>
    private const double ThumbnailWidth = 72;
    private const double ThumbnailHeight = 54;
    private const double ThumbnailGap = 4;
    /// <summary>
    /// Each snapshot fetch in RefreshThumbnailsAsync gets its own 10 second cancellation; a timeout
    /// keeps the pin's previous thumbnail.
    /// </summary>
    private const int ThumbnailFetchTimeoutMs = 10000;

    /// <summary>
    /// Persists maps and pins; every create, update and delete in this view goes through it before
    /// local lists are changed.
    /// </summary>
    private readonly ElectronicMapStore _store = new();
    private readonly IDeviceListClient _deviceListClient;
    private readonly ILiveViewClient _liveViewClient;
    private readonly IAlertInboxClient _alertInboxClient;
    private readonly ICameraClient _cameraClient;
    private readonly IAccessControlClient _accessControlClient;
    private readonly ICredentialStore _credentialStore;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Optional; when null, the blink tick only advances its counter and no cone ever blinks.
    /// </summary>
    private readonly CameraRecordingCoordinator? _recordingCoordinator;

    /// <summary>
    /// Advanced every 800 ms blink tick and handed to RecordingBlinkState.OpacityAtTick, so all
    /// recording cones blink in step.
    /// </summary>
    private long _blinkTickCount;

    /// <summary>
    /// Optional host callback that receives camera device ids; when null the "open in camera wall"
    /// button does nothing.
    /// </summary>
    private readonly Action<IReadOnlyList<int>>? _openCameraWallWithCameras;

    /// <summary>
    /// Floor plan thumbnails get refreshed at this interval while the view is loaded.
    /// </summary>
    private static readonly TimeSpan ThumbnailRefreshInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Alerts are re-fetched and pins redrawn every 60 seconds while the view is loaded.
    /// </summary>
    private readonly DispatcherTimer _alertTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer _thumbnailTimer = new() { Interval = ThumbnailRefreshInterval };
    /// <summary>
    /// Per-device alert summary keyed by device id (looked up with pin.DeviceId), rebuilt on every
    /// alert refresh.
    /// </summary>
    private IReadOnlyDictionary<int, PinAlertState> _alertStates = new Dictionary<int, PinAlertState>();
    /// <summary>
    /// Raw alert items from the last refresh, kept so acknowledging a pin can find that device's
    /// open alerts.
    /// </summary>
    private IReadOnlyList<AlertInboxItem> _alerts = Array.Empty<AlertInboxItem>();
    /// <summary>
    /// Device ids whose alert pin the user has opened; their pins stop blinking until
    /// MapAlertBlink.ViewedIdsToClear returns them after a later refresh.
    /// </summary>
    private readonly HashSet<int> _viewedAlertDeviceIds = new();

    /// <summary>
    /// Feeds only the hover popup; the always-visible floor thumbnails come from _thumbnails
    /// instead.
    /// </summary>
    private readonly PinThumbnailCache _thumbnailCache;
    private const double HoverThumbnailWidth = 120;
    private const double HoverThumbnailHeight = 90;
    /// <summary>
    /// The pin under the mouse; checked after the async fetch so a popup is shown only if the mouse
    /// is still on that same pin.
    /// </summary>
    private ElectronicMapPin? _hoverPin;
    /// <summary>
    /// Cancels the in-flight hover fetch; replaced on each hover and cancelled on leave, redraw and
    /// unload.
    /// </summary>
    private CancellationTokenSource? _hoverCts;
    private Popup? _hoverPopup;

    /// <summary>decoded camera thumbnails keyed by pin id, for the floor plan display.</summary>
    private readonly Dictionary<int, BitmapSource?> _thumbnails = new();

    /// <summary>
    /// Recording cones change opacity every 800 ms.
    /// </summary>
    private readonly DispatcherTimer _recordingBlinkTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    /// <summary>
    /// Cone and arrow shapes per pin id, filled by RedrawPins and read by the blink tick; cleared
    /// on each redraw because the shapes are recreated.
    /// </summary>
    private readonly Dictionary<int, List<Shape>> _fovShapesByPinId = new();

    private IReadOnlyList<ElectronicMap> _maps = Array.Empty<ElectronicMap>();
    private IReadOnlyList<ElectronicMapPin> _pins = Array.Empty<ElectronicMapPin>();
    private IReadOnlyList<FleetDevice> _devices = Array.Empty<FleetDevice>();
    private IReadOnlyList<ElectronicMapSiteGroup> _siteGroups = Array.Empty<ElectronicMapSiteGroup>();
    private ElectronicMap? _selectedMap;
    /// <summary>
    /// Set while code fills the site and floor combo boxes so their SelectionChanged handlers
    /// ignore the programmatic changes and the map loads once.
    /// </summary>
    private bool _suppressSwitcherEvents;

    private ElectronicMapPin? _draggingPin;
    private Ellipse? _draggingEllipse;
    /// <summary>
    /// Stays false for a press-and-release with no MouseMove, which turns the release into a click
    /// that opens the pin preview.
    /// </summary>
    private bool _dragMoved;

    /// <summary>
    /// Delay before a hovered pin fetches its preview, so quickly passing over pins starts no
    /// fetches.
    /// </summary>
    private readonly DispatcherTimer _hoverIntentTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public ElectronicMapView(FenvoRixApiClient api, ICredentialStore credentialStore, LocaleCatalog locale, CameraRecordingCoordinator? recordingCoordinator = null, Action<IReadOnlyList<int>>? openCameraWallWithCameras = null)
    {
        InitializeComponent();

        // All clients share the single API client passed in.
        _deviceListClient = new DeviceListClient(api);
        _liveViewClient = new LiveViewClient(api);
        _alertInboxClient = new AlertInboxClient(api);
        _cameraClient = new CameraClient(api);
        _accessControlClient = new AccessControlClient(api);
        // The timer lambdas are async void; RefreshAlertsAsync catches its own errors and always
        // redraws afterwards.
        _alertTimer.Tick += async (_, _) => await RefreshAlertsAsync(redraw: true);
        _thumbnailTimer.Tick += async (_, _) => await RefreshThumbnailsAsync(redraw: true);
        _credentialStore = credentialStore;
        _locale = locale;
        _recordingCoordinator = recordingCoordinator;
        _recordingBlinkTimer.Tick += (_, _) => OnRecordingBlinkTick();
        _openCameraWallWithCameras = openCameraWallWithCameras;
        // The hover cache uses the same snapshot call as the floor thumbnails.
        Func<int, CancellationToken, Task<byte[]>> fetch = (deviceId, ct) => _cameraClient.CaptureSnapshotAsync(deviceId, ct);
        Func<byte[], DecodedFrame?> decode = WpfFrameDecoder.DecodeFrame;
        VideoCmsFrameService frameService = new VideoCmsFrameService(fetch, decode, null);
        // isCamera reads _devices when the cache calls it, not when constructed, so it always sees
        // the latest device list; at most 4 fetches run at once.
        _thumbnailCache = new PinThumbnailCache(
            frameService,
            isCamera: id => IsCamera(_devices.FirstOrDefault(d => d.Id == id)),
            successTtl: null,
            failureTtl: null,
            maxConcurrency: 4,
            now: null);

        _hoverIntentTimer.Tick += async (_, _) => await OnHoverIntentElapsedAsync();
    }

    /// <summary>
    /// Timers start before the first load; their ticks return early while _selectedMap is still
    /// null.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _alertTimer.Start();
        _recordingBlinkTimer.Start();
        _thumbnailTimer.Start();
        await ReloadMapsAsync();
    }

    /// <summary>
    /// Only timers and the hover preview are stopped; loaded data stays and a new Loaded reloads
    /// the maps.
    /// </summary>
    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {
        _alertTimer.Stop();
        _recordingBlinkTimer.Stop();
        _thumbnailTimer.Stop();
        _hoverIntentTimer.Stop();
        _hoverCts?.Cancel();
        HideHoverPreview();
    }

    /// <summary>
    /// Runs on each blink tick. Every pin with a cone has its device looked up and its recording
    /// status read by MAC. Recording cones take the tick's opacity and the rest are reset to fully
    /// opaque, so a cone stops blinking as soon as recording ends.
    /// </summary>
    private void OnRecordingBlinkTick()
    {
        _blinkTickCount++;
        if (_recordingCoordinator == null || _fovShapesByPinId.Count == 0) return;

        foreach (var (pinId, shapes) in _fovShapesByPinId)
        {
            var pin = _pins.FirstOrDefault(p => p.Id == pinId);
            FleetDevice? device = pin == null ? null : _devices.FirstOrDefault(d => d.Id == pin.DeviceId);
            var recording = device != null && _recordingCoordinator.GetStatus(device.Mac).IsRecording;
            var opacity = recording ? RecordingBlinkState.OpacityAtTick(_blinkTickCount) : 1.0;
            foreach (var shape in shapes) shape.Opacity = opacity;
        }
    }

    /// <summary>
    /// Does nothing without a selected map. Reads one page of up to 200 alerts, rebuilds the
    /// per-device summary, drops viewed ids that the summary change releases, and reports how many
    /// pins are alerting. Redraw runs even when the fetch failed, using the previous states.
    /// </summary>
    private async Task RefreshAlertsAsync(bool redraw)
    {
        if (_selectedMap == null) return;
        try
        {
            var result = await _alertInboxClient.GetAlertsAsync(pageSize: 200);
            _alerts = result.Alerts;
            var previousStates = _alertStates;
            _alertStates = MapAlertOverlay.Summarize(result.Alerts);
            // Compares the old and new summaries so ids whose alerts changed or cleared can blink
            // again on their next alert.
            _viewedAlertDeviceIds.ExceptWith(MapAlertBlink.ViewedIdsToClear(previousStates, _alertStates, _viewedAlertDeviceIds));
            // Counts pins, not devices: two pins bound to one alerting device count as 2. With
            // none alerting, the status text is left as it was.
            var alertingCount = _pins.Count(p => _alertStates.ContainsKey(p.DeviceId));
            if (alertingCount > 0)
                StatusText.Text = string.Format(_locale.Get("electronicMap.alertSummary"), alertingCount);
        }
        catch (Exception ex)
        {
            // A failed alert refresh never blocks the map itself.
            StatusText.Text = string.Format(_locale.Get("electronicMap.alertsLoadFailed"), ex.Message);
        }
        if (redraw) RedrawPins();
    }

    /// <summary>
    /// Fetches a snapshot for every camera pin on the selected map at once and stores the decoded
    /// image by pin id. Continuations resume on the WPF dispatcher, so the dictionary writes do not
    /// overlap. Only camera, HTTP and cancellation exceptions are swallowed per pin; other
    /// exception types surface through Task.WhenAll.
    /// </summary>
    private async Task RefreshThumbnailsAsync(bool redraw)
    {
        if (_selectedMap == null)
        {
            if (redraw) RedrawPins();
            return;
        }

        // Pins whose device is not in _devices count as non-cameras and are skipped.
        var cameraPins = _pins
            .Select(pin => (pin, device: _devices.FirstOrDefault(d => d.Id == pin.DeviceId)))
            .Where(x => IsCamera(x.device))
            .ToList();

        await Task.WhenAll(cameraPins.Select(async x =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(ThumbnailFetchTimeoutMs));
                var bytes = await _cameraClient.CaptureSnapshotAsync(x.pin.DeviceId, cts.Token);
                // RedrawPins skips entries whose image is null, so a failed decode shows no
                // thumbnail for that pin.
                _thumbnails[x.pin.Id] = WpfFrameDecoder.TryCreateDisplayImage(bytes);
            }
            catch (Exception ex) when (ex is CameraException or HttpRequestException or OperationCanceledException)
            {
                // keep whatever thumbnail the pin already had (if any).
            }
        }));

        if (redraw) RedrawPins();
    }

    /// <summary>
    /// Localized severity name for tooltips; any severity other than the three listed reads as
    /// info.
    /// </summary>
    private string SeverityLabel(MapAlertSeverity severity) => severity switch
    {
        MapAlertSeverity.Critical => _locale.Get("electronicMap.alertSeverity.critical"),
        MapAlertSeverity.High => _locale.Get("electronicMap.alertSeverity.high"),
        MapAlertSeverity.Warning => _locale.Get("electronicMap.alertSeverity.warning"),
        _ => _locale.Get("electronicMap.alertSeverity.info"),
    };

    /// <summary>
    /// Alerting pins and their count badges use these colours; pins without alerts are drawn
    /// OrangeRed in RedrawPins.
    /// </summary>
    private static Brush SeverityBrush(MapAlertSeverity severity) => severity switch
    {
        MapAlertSeverity.Critical => Brushes.Red,
        MapAlertSeverity.High => Brushes.DarkOrange,
        MapAlertSeverity.Warning => Brushes.Gold,
        _ => Brushes.DodgerBlue,
    };

    /// <summary>
    /// On a load failure the current selection and canvas stay as they were. Otherwise the
    /// requested map id is selected, or the last map in store order when no id is given. An id that
    /// is no longer present yields null, which selects the first site's last floor.
    /// </summary>
    private async Task ReloadMapsAsync(int? selectMapId = null)
    {
        try
        {
            _maps = await _store.GetMapsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.loadMapsFailed"), ex.Message);
            return;
        }

        _siteGroups = ElectronicMapFloorNavigation.GroupAndSort(_maps);
        var toSelect = selectMapId.HasValue
            ? _maps.FirstOrDefault(m => m.Id == selectMapId.Value)
            : _maps.LastOrDefault();
        await ApplySwitcherSelectionAsync(toSelect);
    }

    /// <summary>
    /// Rebuilds both combo boxes around one target map. For a map on site "A", site "A" is selected
    /// and its floor list shown with that floor chosen. With no target, the first site and its last
    /// floor are chosen. The real map load happens once, after the suppression flag is cleared.
    /// </summary>
    private async Task ApplySwitcherSelectionAsync(ElectronicMap? toSelect)
    {
        _suppressSwitcherEvents = true;
        try
        {
            var siteItems = _siteGroups.Select(g => new SiteGroupItem(
                g.SiteId,
                FormatSiteLabel(g.SiteId),
                g.Floors)).ToList();

            SiteComboBox.ItemsSource = siteItems;
            // Finds the site whose floor list contains the target map, else falls back to the
            // first site.
            var selectedSite = toSelect != null
                ? siteItems.FirstOrDefault(s => s.Floors.Any(m => m.Id == toSelect.Id))
                : siteItems.FirstOrDefault();
            SiteComboBox.SelectedItem = selectedSite;

            var floorItems = selectedSite != null
                ? selectedSite.Floors.Select(m => new FloorItem(m, FormatFloorLabel(m))).ToList()
                : new List<FloorItem>();
            MapComboBox.ItemsSource = floorItems;
            // A target map not found in the site's floors leaves no floor selected, which clears
            // the map below.
            var selectedFloor = toSelect != null
                ? floorItems.FirstOrDefault(f => f.Map.Id == toSelect.Id)
                : floorItems.LastOrDefault();
            MapComboBox.SelectedItem = selectedFloor;
        }
        finally
        {
            _suppressSwitcherEvents = false;
        }

        // With no floor selected, for example when no maps exist, the view is reset instead of
        // loading a map.
        if (MapComboBox.SelectedItem is FloorItem floor)
            await SelectMapAsync(floor.Map);
        else
            ClearMapSelection();
    }

    /// <summary>
    /// Disables the map-specific buttons and empties the canvas. _pins and the other data fields
    /// are not cleared.
    /// </summary>
    private void ClearMapSelection()
    {
        _selectedMap = null;
        DeleteMapButton.IsEnabled = false;
        AddDeviceButton.IsEnabled = false;
        EditSiteFloorButton.IsEnabled = false;
        OpenInCameraWallButton.IsEnabled = false;
        NoMapText.Visibility = Visibility.Visible;
        MapImage.Source = null;
        MapCanvas.Children.Clear();
        // MapImage is kept as the first child so every pin shape added later is drawn on top of
        // it.
        MapCanvas.Children.Add(MapImage);
    }

    /// <summary>
    /// A user-chosen site shows its floors and loads the last one, matching the default in
    /// ApplySwitcherSelectionAsync. Changes made by code are ignored through the flag.
    /// </summary>
    private async void SiteComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSwitcherEvents) return;

        IReadOnlyList<FloorItem> floorItems = Array.Empty<FloorItem>();
        FloorItem? defaultFloor = null;
        // The flag is set here too, so filling the floor combo does not trigger
        // MapComboBox_SelectionChanged and load the map a second time.
        _suppressSwitcherEvents = true;
        try
        {
            if (SiteComboBox.SelectedItem is SiteGroupItem site)
            {
                floorItems = site.Floors.Select(m => new FloorItem(m, FormatFloorLabel(m))).ToList();
                defaultFloor = floorItems.LastOrDefault();
            }

            MapComboBox.ItemsSource = floorItems;
            MapComboBox.SelectedItem = defaultFloor;
        }
        finally
        {
            _suppressSwitcherEvents = false;
        }

        if (defaultFloor != null)
            await SelectMapAsync(defaultFloor.Map);
        else
            ClearMapSelection();
    }

    private async void MapComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSwitcherEvents) return;
        if (MapComboBox.SelectedItem is FloorItem floor)
            await SelectMapAsync(floor.Map);
        else
            ClearMapSelection();
    }

    /// <summary>
    /// A null or empty site id shows the localized ungrouped label.
    /// </summary>
    private string FormatSiteLabel(string? siteId)
    {
        if (!string.IsNullOrEmpty(siteId)) return siteId;
        return _locale.Get("electronicMap.ungroupedSite");
    }

    /// <summary>
    /// Prefix from FloorIndex, then two spaces, then the map name: 3 gives "3F  Lobby", 0 gives "G
    /// Lobby", and -2 gives "B2  Lobby".
    /// </summary>
    public static string FormatFloorLabel(ElectronicMap map)
    {
        var floorPart = map.FloorIndex switch
        {
            > 0 => $"{map.FloorIndex}F",
            0 => "G",
            _ => $"B{-map.FloorIndex}",
        };
        return $"{floorPart}  {map.Name}";
    }

    /// <summary>
    /// Marks the map selected, then loads, in order, the image, the pins, the device list, the
    /// alerts and the floor thumbnails. It redraws only once at the end. Each step has its own
    /// failure handling, so a missing image or failed pin load still leaves a usable, possibly
    /// empty, map.
    /// </summary>
    private async Task SelectMapAsync(ElectronicMap map)
    {
        _selectedMap = map;
        DeleteMapButton.IsEnabled = true;
        AddDeviceButton.IsEnabled = true;
        OpenInCameraWallButton.IsEnabled = true;
        EditSiteFloorButton.IsEnabled = true;
        NoMapText.Visibility = Visibility.Collapsed;
        // Leaves add-pin mode, so a device picked for the previous map cannot be placed on this
        // one.
        CancelAddDeviceButton_Click(this, new RoutedEventArgs());

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // A relative or malformed ImagePath throws here and is reported through the
            // load-image-failed status.
            bitmap.UriSource = new Uri(map.ImagePath, UriKind.Absolute);
            bitmap.EndInit();
            MapImage.Source = bitmap;
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.loadImageFailed"), ex.Message);
            MapImage.Source = null;
        }

        try
        {
            _pins = await _store.GetPinsAsync(map.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.loadPinsFailed"), ex.Message);
            _pins = Array.Empty<ElectronicMapPin>();
        }

        try
        {
            var siteId = _credentialStore.LoadSiteId();
            // All devices, online or not, from the first page of 100. On failure the list is
            // empty, so pins still draw but none count as cameras (no cones, no thumbnails).
            _devices = await _deviceListClient.GetDevicesAsync(page: 1, pageSize: 100, siteId: siteId, onlyOnline: false);
        }
        catch
        {
            _devices = Array.Empty<FleetDevice>();
        }

        // Both refreshes skip their own redraw because RedrawPins runs once after both.
        await RefreshAlertsAsync(redraw: false);
        await RefreshThumbnailsAsync(redraw: false);
        RedrawPins();
    }

    private void MapCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawPins();

    private void PinSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RedrawPins();

    /// <summary>
    /// Throws away and recreates every shape on the canvas from the current fields. The hover
    /// preview is closed first because its anchor ellipse is about to be replaced. Children are
    /// added per pin in this order: cone and arrow, pin, alert badge, thumbnail, so later ones draw
    /// on top.
    /// </summary>
    private void RedrawPins()
    {
        _hoverIntentTimer.Stop();
        _hoverCts?.Cancel();
        HideHoverPreview();

        MapCanvas.Children.Clear();
        MapCanvas.Children.Add(MapImage);
        _fovShapesByPinId.Clear();

        var width = MapCanvas.ActualWidth;
        var height = MapCanvas.ActualHeight;
        // Before layout the canvas has no size; SizeChanged calls this again once it does.
        if (width <= 0 || height <= 0) return;

        var query = PinSearchBox.Text;
        var searchActive = !string.IsNullOrWhiteSpace(query);
        // Returns the ids of pins matching the search text, which may also match device or alert
        // data, since devices and alert states are passed in.
        var matches = MapPinSearch.Matches(_pins, _devices, _alertStates, query);

        foreach (var pin in _pins)
        {
            var device = _devices.FirstOrDefault(d => d.Id == pin.DeviceId);

            // A cone needs both a stored direction and a camera device; the field of view defaults
            // to 60 degrees when unset.
            if (pin.DirectionDegrees is { } direction && IsCamera(device))
            {
                var left = pin.NormalizedX * width;
                var top = pin.NormalizedY * height;
                var fov = pin.FovDegrees ?? 60;
                var coneTriangle = FovOverlayGeometry.ComputeConeTrianglePoints(left, top, direction, fov, FovConeRadius);
                var cone = new Polygon
                {
                    Points = new PointCollection(coneTriangle.Select(p => new Point(p.x, p.y))),
                    Fill = new SolidColorBrush(Color.FromArgb(70, 30, 144, 255)),
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                };
                var arrowTip = FovOverlayGeometry.ComputeDirectionArrowTip(left, top, direction, FovConeRadius);
                var arrow = new Line
                {
                    X1 = left,
                    Y1 = top,
                    X2 = arrowTip.x,
                    Y2 = arrowTip.y,
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                };
                MapCanvas.Children.Add(cone);
                MapCanvas.Children.Add(arrow);
                _fovShapesByPinId[pin.Id] = new List<Shape> { cone, arrow };
            }

            var alert = MapAlertOverlay.For(_alertStates, pin.DeviceId);
            // With a search active, non-matching pins stay on the map but are dimmed, not hidden.
            var matchesFilter = !searchActive || matches.Contains(pin.Id);
            var ellipse = new Ellipse
            {
                Width = PinRadius * 2,
                Height = PinRadius * 2,
                Fill = alert == null ? Brushes.OrangeRed : SeverityBrush(alert.Highest),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                Cursor = Cursors.Hand,
                Tag = pin,
            };

            if (alert != null)
            {
                var name = _devices.FirstOrDefault(d => d.Id == pin.DeviceId)?.Name ?? pin.DeviceId.ToString();
                ellipse.ToolTip = string.Format(_locale.Get("electronicMap.alertPinTooltip"), name, alert.OpenCount, SeverityLabel(alert.Highest));
            }

            // Turns the stored centre into a top-left corner: X 0.5 on an 800 px canvas gives
            // centre 400 and left 393.
            var pinLeft = DenormalizedTopLeft(pin.NormalizedX, width, PinRadius);
            var pinTop = DenormalizedTopLeft(pin.NormalizedY, height, PinRadius);
            Canvas.SetLeft(ellipse, pinLeft);
            Canvas.SetTop(ellipse, pinTop);
            ellipse.MouseLeftButtonDown += PinEllipse_MouseLeftButtonDown;
            ellipse.MouseMove += PinEllipse_MouseMove;
            ellipse.MouseLeftButtonUp += PinEllipse_MouseLeftButtonUp;
            // The context menu is built per redraw, so its items reflect the alert and device
            // state at this moment.
            ellipse.ContextMenu = BuildPinContextMenu(pin, alert);
            ellipse.MouseEnter += PinEllipse_MouseEnter;
            ellipse.MouseLeave += PinEllipse_MouseLeave;
            // Dimmed pins never blink; a visible pin blinks only for severities
            // MapAlertBlink.ShouldBlink accepts and only until the user opens that device's pin.
            if (!matchesFilter)
            {
                ellipse.Opacity = 0.2;
            }
            else if (alert != null && MapAlertBlink.ShouldBlink(alert.Highest) && !_viewedAlertDeviceIds.Contains(pin.DeviceId))
            {
                var profile = MapAlertBlink.ProfileFor(alert.Highest);
                // Each leg lasts half the profile period and AutoReverse adds the return leg, so
                // one full fade cycle equals PeriodSeconds; for example 1.2 s gives 0.6 s down and
                // 0.6 s up. The 0.01 s floor keeps a zero or negative period from producing a zero
                // duration.
                var animation = new DoubleAnimation(profile.MaxOpacity, profile.MinOpacity, TimeSpan.FromSeconds(Math.Max(profile.PeriodSeconds / 2, 0.01)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                ellipse.BeginAnimation(UIElement.OpacityProperty, animation);
            }
            MapCanvas.Children.Add(ellipse);

            // Open-alert count badge, not hit-testable so clicks and hover still reach the pin
            // under it.
            if (alert != null && matchesFilter)
            {
                var box = new Border
                {
                    Background = SeverityBrush(alert.Highest),
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(PinRadius),
                    MinWidth = PinRadius * 2,
                    Padding = new Thickness(3, 0, 3, 0),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = alert.OpenCount.ToString(),
                        Foreground = Brushes.White,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    },
                };
                // Places the badge above and to the right of the pin: centre 400,300 gives left
                // 403 and top 283.
                Canvas.SetLeft(box, pin.NormalizedX * width + PinRadius - 4);
                Canvas.SetTop(box, pin.NormalizedY * height - PinRadius - 10);
                MapCanvas.Children.Add(box);
            }

            var boundDevice = _devices.FirstOrDefault(d => d.Id == pin.DeviceId);
            // Requires a camera device and a decoded image; pins still waiting on their first
            // snapshot show none.
            if (matchesFilter && IsCamera(boundDevice) && _thumbnails.TryGetValue(pin.Id, out var thumb) && thumb is not null)
            {
                var thumbnailFrame = new Border
                {
                    Width = ThumbnailWidth,
                    Height = ThumbnailHeight,
                    Background = Brushes.Black,
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(3),
                    IsHitTestVisible = false,
                    Child = new Image
                    {
                        Source = thumb,
                        Stretch = Stretch.UniformToFill,
                    },
                };
                // For a pin centre of 400,300 the box starts at left 364 and top 235 (300 - 7 - 4
                // - 54), so its bottom edge ends 4 px above the pin.
                Canvas.SetLeft(thumbnailFrame, ThumbnailLeft(pin.NormalizedX, width, ThumbnailWidth));
                Canvas.SetTop(thumbnailFrame, ThumbnailTop(pin.NormalizedY, height, ThumbnailHeight, PinRadius, ThumbnailGap));
                MapCanvas.Children.Add(thumbnailFrame);
            }
        }
    }

    /// <summary>
    /// Acknowledge appears only for alerting pins and Set direction only for camera pins; Remove is
    /// always present. Each item's Tag carries the pin for its handler.
    /// </summary>
    private ContextMenu BuildPinContextMenu(ElectronicMapPin pin, PinAlertState? alert)
    {
        var menu = new ContextMenu();
        if (alert != null)
        {
            var acknowledgeItem = new MenuItem { Header = _locale.Get("electronicMap.ackAlertMenuItem"), Tag = pin };
            acknowledgeItem.Click += AckAlertMenuItem_Click;
            menu.Items.Add(acknowledgeItem);
        }

        var boundDevice = _devices.FirstOrDefault(d => d.Id == pin.DeviceId);
        if (IsCamera(boundDevice))
        {
            var setDirectionItem = new MenuItem { Header = _locale.Get("electronicMap.pinMenu.setDirection"), Tag = pin };
            // Captures the pin record as it was at this redraw; the dialog starts from that
            // record's direction and field of view.
            setDirectionItem.Click += async (_, _) => await ShowSetPinDirectionDialogAsync(pin);
            menu.Items.Add(setDirectionItem);
        }

        var removeItem = new MenuItem { Header = _locale.Get("electronicMap.removePinMenuItem"), Tag = pin };
        removeItem.Click += RemovePinMenuItem_Click;
        menu.Items.Add(removeItem);
        return menu;
    }

    /// <summary>
    /// Picks an image file, asks for a name prefilled with the file name without extension, creates
    /// the map in the store, and reloads with the new map selected. Cancelling either dialog or
    /// giving a blank name creates nothing.
    /// </summary>
    private async void NewMapButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        var promptWindow = new MapNamePromptWindow(_locale, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName))
        {
            Owner = Window.GetWindow(this),
        };
        if (promptWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(promptWindow.ResultName)) return;

        try
        {
            var created = await _store.CreateMapAsync(promptWindow.ResultName, dialog.FileName);
            StatusText.Text = "";
            await ReloadMapsAsync(selectMapId: created.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.createMapFailed"), ex.Message);
        }
    }

    /// <summary>
    /// After a confirmed delete the reload has no id, so the last map in store order becomes
    /// selected.
    /// </summary>
    private async void DeleteMapButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMap == null) return;
        if (MessageBox.Show(
                string.Format(_locale.Get("electronicMap.confirmDeleteMap"), _selectedMap.Name),
                _locale.Get("electronicMap.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            await _store.DeleteMapAsync(_selectedMap.Id);
            StatusText.Text = "";
            await ReloadMapsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.deleteMapFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Changes the selected map's site and floor index, then reloads so the map moves to its new
    /// place in the site and floor grouping.
    /// </summary>
    private async void EditSiteFloorButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMap == null) return;

        var promptWindow = new MapSiteFloorPromptWindow(_locale, _selectedMap.SiteId, _selectedMap.FloorIndex)
        {
            Owner = Window.GetWindow(this),
        };
        if (promptWindow.ShowDialog() != true) return;

        // Captured before the store call because the reload replaces _selectedMap; the reload
        // reselects this map by id.
        var mapId = _selectedMap.Id;
        try
        {
            await _store.UpdateMapSiteAndFloorAsync(mapId, promptWindow.ResultSiteId, promptWindow.ResultFloorIndex);
            StatusText.Text = "";
            await ReloadMapsAsync(selectMapId: mapId);
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.updateSiteFloorFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Enters add-pin mode by showing the device picker. Fetches only online devices and replaces
    /// _devices, which every later lookup in this view uses until the next map selection. A failed
    /// fetch shows an error and stays out of add mode.
    /// </summary>
    private async void AddDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMap == null) return;
        try
        {
            var siteId = _credentialStore.LoadSiteId();
            _devices = await _deviceListClient.GetDevicesAsync(page: 1, pageSize: 100, siteId: siteId, onlyOnline: true);
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.loadDevicesFailed"), ex.Message);
            return;
        }

        DevicePickerComboBox.ItemsSource = _devices;
        if (_devices.Count > 0)
            DevicePickerComboBox.SelectedIndex = 0;
        // The picker panel's visibility is the add-mode flag read by the canvas and pin mouse
        // handlers.
        DevicePickerPanel.Visibility = Visibility.Visible;
        StatusText.Text = "";
    }

    private void CancelAddDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        DevicePickerPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sends the distinct camera device ids of this floor's pins, in pin order, to the host; with
    /// no cameras it only shows a status message.
    /// </summary>
    private void OpenInCameraWallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMap == null || _openCameraWallWithCameras == null) return;
        var cameraIds = FloorCameraIds();
        if (cameraIds.Count == 0)
        {
            StatusText.Text = _locale.Get("electronicMap.noCamerasOnThisFloor");
            return;
        }

        _openCameraWallWithCameras(cameraIds);
    }

    /// <summary>pin camera ids on the selected floor, in pin order.</summary>
    private List<int> FloorCameraIds() => _pins
        .Select(pin => _devices.FirstOrDefault(d => d.Id == pin.DeviceId))
        .Where(IsCamera)
        .Select(device => device!.Id)
        .Distinct()
        .ToList();

    /// <summary>
    /// Places a pin only in add-pin mode. Pin ellipses mark their mouse-down as handled outside add
    /// mode, so a click on a pin reaches here only while adding. In that case a new pin is placed
    /// at the click point.
    /// </summary>
    private async void MapCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_selectedMap == null || DevicePickerPanel.Visibility != Visibility.Visible) return;
        if (DevicePickerComboBox.SelectedItem is not FleetDevice device)
        {
            StatusText.Text = _locale.Get("electronicMap.pickDeviceFirst");
            return;
        }

        var width = MapCanvas.ActualWidth;
        var height = MapCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        var position = e.GetPosition(MapCanvas);
        // Stored as canvas fractions so pins keep their place when the canvas is resized; a click
        // at x 200 on an 800 px canvas stores 0.25.
        var normalizedX = NormalizePosition(position.X, width);
        var normalizedY = NormalizePosition(position.Y, height);

        try
        {
            var created = await _store.AddPinAsync(_selectedMap.Id, device.Id, normalizedX, normalizedY);
            // Appends the created pin locally instead of reloading all pins from the store.
            _pins = _pins.Concat(new[] { created }).ToList();
            RedrawPins();
            StatusText.Text = string.Format(_locale.Get("electronicMap.pinAdded"), device.Name);

            if (IsCamera(device))
            {
                // Not awaited, so the status text appears at once; it refreshes every camera pin's
                // snapshot and redraws when done.
                _ = RefreshThumbnailsAsync(redraw: true);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.addPinFailed"), ex.Message);
        }
        finally
        {
            // The picker closes after every attempt, successful or not, so each Add Device places
            // one pin.
            DevicePickerPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Starts a possible drag or click. The mouse capture keeps MouseMove and MouseLeftButtonUp
    /// coming to this small ellipse even when the cursor leaves it. Marking the event handled stops
    /// the canvas handler. In add-pin mode the pin ignores the press.
    /// </summary>
    private void PinEllipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Ellipse ellipse || ellipse.Tag is not ElectronicMapPin pin) return;
        if (DevicePickerPanel.Visibility == Visibility.Visible) return;

        _draggingPin = pin;
        _draggingEllipse = ellipse;
        _dragMoved = false;
        ellipse.CaptureMouse();
        e.Handled = true;
    }

    private void PinEllipse_MouseMove(object sender, MouseEventArgs e)
    {
        // Only the ellipse that started the drag reacts; moves over other pins are ignored.
        if (_draggingPin == null || _draggingEllipse == null || sender != _draggingEllipse) return;

        var width = MapCanvas.ActualWidth;
        var height = MapCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        var position = e.GetPosition(MapCanvas);
        // Clamping the raw cursor to the canvas keeps the pin centre on the map: x -30 gives
        // centre 0 and left -7.
        var newLeft = ClampedDragTopLeft(position.X, width, PinRadius);
        var newTop = ClampedDragTopLeft(position.Y, height, PinRadius);
        Canvas.SetLeft(_draggingEllipse, newLeft);
        Canvas.SetTop(_draggingEllipse, newTop);
        // Any mouse move, even one pixel, turns the gesture into a drag and suppresses the
        // preview.
        _dragMoved = true;
    }

    /// <summary>
    /// Ends the drag. Shared drag state is cleared before any await so a new press starts clean. A
    /// release without movement opens the pin preview; otherwise the new centre is saved.
    /// </summary>
    private async void PinEllipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggingPin == null || _draggingEllipse == null || sender != _draggingEllipse) return;

        var pin = _draggingPin;
        var ellipse = _draggingEllipse;
        var moved = _dragMoved;
        ellipse.ReleaseMouseCapture();
        _draggingPin = null;
        _draggingEllipse = null;
        _dragMoved = false;

        if (!moved)
        {
            await ShowPinPreviewAsync(pin);
            return;
        }

        var width = MapCanvas.ActualWidth;
        var height = MapCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        // Adds the radius back to the ellipse's left and top to recover its centre before
        // normalizing.
        var normalizedX = NormalizePosition(Canvas.GetLeft(ellipse) + PinRadius, width);
        var normalizedY = NormalizePosition(Canvas.GetTop(ellipse) + PinRadius, height);
        try
        {
            await _store.UpdatePinPositionAsync(pin.Id, normalizedX, normalizedY);
            // The local pin is updated with no redraw; the ellipse is already in place, while the
            // cone, badge and thumbnail stay where they were until the next RedrawPins.
            _pins = _pins.Select(p => p.Id == pin.Id ? p with { NormalizedX = normalizedX, NormalizedY = normalizedY } : p).ToList();
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.movePinFailed"), ex.Message);
            // Redrawing from the unchanged _pins moves the ellipse back to its saved position.
            RedrawPins();
        }
    }

    /// <summary>
    /// Starts the 400 ms hover-intent wait unless in add mode or mid-drag. The timer is restarted
    /// so the wait begins fresh, and its Tag carries the anchor ellipse for the popup.
    /// </summary>
    private void PinEllipse_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Ellipse ellipse || ellipse.Tag is not ElectronicMapPin pin) return;
        if (DevicePickerPanel.Visibility == Visibility.Visible || _draggingPin != null) return;

        _hoverPin = pin;
        _hoverIntentTimer.Stop();
        _hoverIntentTimer.Tag = ellipse;
        _hoverIntentTimer.Start();
    }

    /// <summary>
    /// Leaving the pin cancels the pending wait, any in-flight fetch and any open popup.
    /// </summary>
    private void PinEllipse_MouseLeave(object sender, MouseEventArgs e)
    {
        _hoverIntentTimer.Stop();
        _hoverPin = null;
        _hoverCts?.Cancel();
        HideHoverPreview();
    }

    /// <summary>
    /// Runs once per hover because the timer stops itself first. A new token cancels any earlier
    /// fetch. A cancelled fetch shows nothing. Any other failure becomes a NotACamera result, which
    /// shows the unavailable placeholder. Unavailable results show no popup at all.
    /// </summary>
    private async Task OnHoverIntentElapsedAsync()
    {
        _hoverIntentTimer.Stop();
        var pin = _hoverPin;
        if (pin == null || _hoverIntentTimer.Tag is not Ellipse anchor) return;

        _hoverCts?.Cancel();
        var cts = new CancellationTokenSource();
        _hoverCts = cts;

        PinThumbnailResult result;
        try
        {
            result = await _thumbnailCache.GetAsync(pin.DeviceId, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            result = new PinThumbnailResult(PinThumbnailStatus.NotACamera, null, string.Empty);
        }

        // Drops a result that arrives after the mouse left, after a redraw cancelled the token, or
        // after another pin became the hover target.
        if (cts.IsCancellationRequested || !ReferenceEquals(_hoverPin, pin)) return;

        if (result.Status == PinThumbnailStatus.Unavailable) return;

        ShowHoverPreview(anchor, result);
    }

    /// <summary>
    /// Shows Ok results with image data as a 120x90 image and any other status as the placeholder.
    /// The popup sits 4 px above the anchor pin. StaysOpen keeps outside clicks from closing it, so
    /// only HideHoverPreview closes it.
    /// </summary>
    private void ShowHoverPreview(Ellipse anchor, PinThumbnailResult result)
    {
        HideHoverPreview();

        FrameworkElement content = result.Status == PinThumbnailStatus.Ok && result.Jpeg is not null
            ? BuildHoverThumbnailContent(result.Jpeg)
            : BuildHoverUnavailableContent();

        _hoverPopup = new Popup
        {
            Placement = PlacementMode.Top,
            PlacementTarget = anchor,
            VerticalOffset = -4,
            StaysOpen = true,
            AllowsTransparency = true,
            IsHitTestVisible = false,
            Child = new Border
            {
                Background = Brushes.Black,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(3),
                Child = content,
            },
        };
        _hoverPopup.IsOpen = true;
    }

    /// <summary>
    /// Bytes that fail to decode fall back to the unavailable placeholder.
    /// </summary>
    private FrameworkElement BuildHoverThumbnailContent(byte[] jpeg)
    {
        var bitmap = WpfFrameDecoder.TryCreateDisplayImage(jpeg);
        if (bitmap is not null)
            return new Image { Source = bitmap, Width = HoverThumbnailWidth, Height = HoverThumbnailHeight, Stretch = Stretch.UniformToFill };

        return BuildHoverUnavailableContent();
    }

    private FrameworkElement BuildHoverUnavailableContent() => new Border
    {
        Width = HoverThumbnailWidth,
        Height = HoverThumbnailHeight,
        Background = Brushes.DimGray,
        Child = new TextBlock
        {
            Text = _locale.Get("electronicMap.thumbnailUnavailable"),
            Foreground = Brushes.White,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4),
        },
    };

    /// <summary>
    /// Safe to call repeatedly; it closes and forgets the current popup only when one exists.
    /// </summary>
    private void HideHoverPreview()
    {
        if (_hoverPopup is not null)
        {
            _hoverPopup.IsOpen = false;
            _hoverPopup = null;
        }
    }

    /// <summary>
    /// Removes a pin after confirmation. When the device is missing from _devices, the online list
    /// is fetched only to name the pin in the prompt. _devices is replaced only when that list
    /// contains the device, and a failed fetch just falls back to the numeric id.
    /// </summary>
    private async void RemovePinMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not ElectronicMapPin pin) return;

        var device = _devices.FirstOrDefault(d => d.Id == pin.DeviceId);
        if (device == null)
        {
            try
            {
                var siteId = _credentialStore.LoadSiteId();
                var devices = await _deviceListClient.GetDevicesAsync(page: 1, pageSize: 100, siteId: siteId, onlyOnline: true);
                device = devices.FirstOrDefault(d => d.Id == pin.DeviceId);
                if (device != null)
                    _devices = devices;
            }
            catch { }
        }

        var confirmMessage = string.Format(_locale.Get("electronicMap.confirmDeletePin"), device?.Name ?? pin.DeviceId.ToString());
        if (MessageBox.Show(
                confirmMessage,
                _locale.Get("electronicMap.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            await _store.RemovePinAsync(pin.Id);
            _pins = _pins.Where(p => p.Id != pin.Id).ToList();
            // The pin's floor thumbnail is dropped along with the pin.
            _thumbnails.Remove(pin.Id);
            RedrawPins();
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.removePinFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Edits a camera pin's direction and field of view. It saves to the store and then replaces
    /// the local record through a with-copy so the next redraw draws the new cone.
    /// </summary>
    private async Task ShowSetPinDirectionDialogAsync(ElectronicMapPin pin)
    {
        var propertyWindow = new PinDirectionPromptWindow(_locale, pin.DirectionDegrees, pin.FovDegrees)
        {
            Owner = Window.GetWindow(this),
        };
        if (propertyWindow.ShowDialog() != true) return;

        try
        {
            await _store.UpdatePinDirectionAsync(pin.Id, propertyWindow.ResultDirectionDegrees, propertyWindow.ResultFovDegrees);
            _pins = _pins.Select(p => p.Id == pin.Id
                ? p with
                {
                    DirectionDegrees = propertyWindow.ResultDirectionDegrees,
                    FovDegrees = propertyWindow.ResultFovDegrees,
                }
                : p).ToList();
            RedrawPins();
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("electronicMap.updateDirectionFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Acknowledges every open alert of the pin's device, one call per item. Items from the "fault"
    /// source use the alert endpoint and all others use the history endpoint. A failed item is
    /// skipped. The success message appears only when every item succeeded and there was at least
    /// one; zero items give the partial message "0 of 0". The final refresh reloads alert states
    /// from the server.
    /// </summary>
    private async void AckAlertMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not ElectronicMapPin pin) return;
        var deviceName = _devices.FirstOrDefault(d => d.Id == pin.DeviceId)?.Name ?? pin.DeviceId.ToString();

        var toAck = MapAlertOverlay.OpenAlertsFor(_alerts, pin.DeviceId);
        var ackedCount = 0;
        foreach (var item in toAck)
        {
            try
            {
                if (item.Source == "fault")
                    await _alertInboxClient.AcknowledgeAlertAsync(item.Id);
                else
                    await _alertInboxClient.AcknowledgeHistoryAlertAsync(item.Id);
                ackedCount++;
            }
            catch
            {
                // One item failing (e.g. lost permission mid-session) doesn't block acking the rest.
            }
        }

        StatusText.Text = ackedCount == toAck.Count && ackedCount > 0
            ? string.Format(_locale.Get("electronicMap.ackAlertSuccess"), ackedCount, deviceName)
            : string.Format(_locale.Get("electronicMap.ackAlertPartial"), ackedCount, toAck.Count, deviceName);
        await RefreshAlertsAsync(redraw: true);
    }

    /// <summary>
    /// Opens the right view for a clicked pin. An alerting pin is first marked viewed; HashSet.Add
    /// is true only the first time, so it redraws once to stop the blink. The device is then
    /// resolved, fetching online devices if needed. Cameras get a live view window. A device linked
    /// to an access door gets door control with its camera, and anything else gets an info box.
    /// </summary>
    private async Task ShowPinPreviewAsync(ElectronicMapPin pin)
    {
        if (MapAlertOverlay.For(_alertStates, pin.DeviceId) is { } alertedPin && _viewedAlertDeviceIds.Add(pin.DeviceId))
            RedrawPins();

        var device = _devices.FirstOrDefault(d => d.Id == pin.DeviceId);
        if (device == null)
        {
            try
            {
                var siteId = _credentialStore.LoadSiteId();
                var devices = await _deviceListClient.GetDevicesAsync(page: 1, pageSize: 100, siteId: siteId, onlyOnline: true);
                device = devices.FirstOrDefault(d => d.Id == pin.DeviceId);
                if (device != null)
                    _devices = devices;
            }
            catch
            {
                // fall through to not-found message
            }
        }

        if (device == null)
        {
            MessageBox.Show(_locale.Get("electronicMap.deviceNotFound"), _locale.Get("electronicMap.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (IsCamera(device))
        {
            var livePreviewWindow = new LiveViewWindow(
                _liveViewClient,
                device,
                _locale)
            {
                Owner = Window.GetWindow(this),
            };
            // Shown modeless with this window as owner, so the map stays usable while the preview
            // is open.
            livePreviewWindow.Show();
            return;
        }

        AccessDoor? door = null;
        try
        {
            // A failed door list is treated as "no door", which leads to the generic info box.
            var doors = await _accessControlClient.GetDoorsAsync();
            door = doors.FirstOrDefault(d => d.DeviceId == device.Id);
        }
        catch
        {
            // not a door, or door list unavailable - fall through to generic info
        }

        if (door != null)
        {
            FleetDevice? linkedCamera = null;
            // The door's linked camera is taken from _devices when present, else fetched by id; if
            // that fails the door window opens without a camera.
            if (door.CameraDeviceId is { } camId)
            {
                linkedCamera = _devices.FirstOrDefault(d => d.Id == camId);
                if (linkedCamera == null)
                {
                    try
                    {
                        linkedCamera = await _deviceListClient.GetDeviceByIdAsync(camId);
                    }
                    catch
                    {
                    }
                }
            }

            var doorControlWindow = new DoorControlWindow(
                _accessControlClient,
                door,
                _liveViewClient,
                linkedCamera,
                _locale)
            {
                Owner = Window.GetWindow(this),
            };
            doorControlWindow.Show();
            return;
        }

        MessageBox.Show(
            $"{_locale.Get("electronicMap.infoName")}: {device.Name}\n{_locale.Get("electronicMap.infoMac")}: {device.Mac}\n{_locale.Get("electronicMap.infoIp")}: {device.Ip ?? "-"}\n{_locale.Get("electronicMap.infoStatus")}: {device.StatusDisplay}\n{_locale.Get("electronicMap.infoDeviceType")}: {device.FriendlyType}",
            device.Name,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// True when DeviceType contains "camera" or "ipcam" in any letter case, so "IPCam-Dome"
    /// counts; a null device or null type is false.
    /// </summary>
    internal static bool IsCamera(FleetDevice? device) =>
        device?.DeviceType is { } type &&
        (type.Contains("camera", StringComparison.OrdinalIgnoreCase) ||
         type.Contains("ipcam", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pixel to canvas fraction clamped to 0..1: 900 on an 800 px canvas gives 1, and a zero or
    /// negative extent gives 0.
    /// </summary>
    internal static double NormalizePosition(double pixelPosition, double extent)
        => extent <= 0 ? 0 : Math.Clamp(pixelPosition / extent, 0, 1);

    /// <summary>
    /// Canvas fraction to a shape's top-left: 0.25 on 800 px with radius 7 gives 193.
    /// </summary>
    internal static double DenormalizedTopLeft(double normalizedPosition, double extent, double radius)
        => normalizedPosition * extent - radius;

    /// <summary>
    /// Clamps the cursor to 0..extent before subtracting the radius, so the pin centre, not its
    /// edge, stays on the canvas.
    /// </summary>
    internal static double ClampedDragTopLeft(double rawPixelPosition, double extent, double radius)
        => Math.Clamp(rawPixelPosition, 0, extent) - radius;

    /// <summary>
    /// Centres the thumbnail on the pin horizontally: 0.5 on 800 px with width 72 gives 364.
    /// </summary>
    internal static double ThumbnailLeft(double normalizedX, double canvasWidth, double thumbnailWidth)
        => normalizedX * canvasWidth - thumbnailWidth / 2;

    /// <summary>
    /// Bottom of the thumbnail lands gap pixels above the pin's top edge.
    /// </summary>
    internal static double ThumbnailTop(double normalizedY, double canvasHeight, double thumbnailHeight, double pinRadius, double gap)
        => normalizedY * canvasHeight - pinRadius - gap - thumbnailHeight;

    /// <summary>
    /// Site combo item carrying its floor list, which is used to rebuild the floor combo when the
    /// site changes.
    /// </summary>
    private sealed record SiteGroupItem(
        string? SiteId,
        string DisplayName,
        IReadOnlyList<ElectronicMap> Floors);

    /// <summary>
    /// Floor combo item pairing a map with its formatted floor label from FormatFloorLabel.
    /// </summary>
    private sealed record FloorItem(ElectronicMap Map, string DisplayLabel);
}

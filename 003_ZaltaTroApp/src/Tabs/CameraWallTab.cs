/*
 * Runs a WPF camera tab that lists cameras and filters them by parent NVR, shows sticky-note
 * badges per camera, captures snapshots for the selected camera and drives a live wall. The
 * constructor wires the clients and three dispatcher timers. Loaded runs InitializeAsync, which
 * refreshes the camera list, starts a badge refresh, loads the event sidebar, picks a split layout
 * and then starts the wall. Unloaded stops the wall and all instant replays. The methods share the
 * _cameras snapshot, _activeViewOrder and the suppress flags, which let code-driven combo changes
 * skip their usual side effects.
 */
namespace ZaltaTro.App.Tabs;

using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.App.Imaging;
using ZaltaTro.App.WindowLayout;
using ZaltaTro.App.Windows;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Threading;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Threading;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfWindow = System.Windows.Window;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

public partial class CameraWallTab : System.Windows.Controls.UserControl, IDisposable
{
    internal const int MaxWallCameras = 128;

    private readonly ICameraClient _cameraClient;
    private readonly ILiveViewClient _liveViewClient;
    private readonly INvrClient _nvrClient;
    private readonly IAiEventsClient _aiEventsClient;
    private readonly IRecordingClient _recordingClient;
    private readonly ZaltaTro.Core.Surveillance.IStickyNotesClient _stickyNotesClient;
    private readonly ILocalDeviceCredentialStore _deviceCredentialStore = new SqliteLocalDeviceCredentialStore();
    private readonly Dictionary<int, LiveViewStartResult> _liveSessions = new();
    private readonly TabLoadGuard _loadGuard = new();
    private readonly Action _openDiscoveryWindow;
    private readonly DispatcherTimer _holdTimer;
    private IReadOnlyList<Camera> _cameras = Array.Empty<Camera>();
    private Camera? _selectedCamera;
    private string? _pendingPtzAction;
    private bool _moving;
    private readonly LocaleCatalog _locale;
    private bool _liveWallActive;
    private bool _browserInitialized;
    /// <summary>
    /// Camera ID order for the wall. It is set from the restored last state and cleared when the
    /// operator changes the NVR filter.
    /// </summary>
    private IReadOnlyList<int>? _activeViewOrder;
    private readonly SavedCameraViewStore _viewStore = new();
    private readonly LastCameraWallStateStore _lastStateStore = new();
    /// <summary>
    /// Makes only the first load restore the saved arrangement; every later load sizes the split
    /// from the online count instead.
    /// </summary>
    private bool _restoredLastStateOnce;
    private bool _suppressNvrFilterReset;
    private bool _suppressSplitRestart;
    private readonly VideoWallController _videoWallController;
    private System.Windows.Point? _cameraDragStart;
    private int _cameraDragId;
    internal const string CameraDragPayloadPrefix = "fenvorixwin-camera:";
    private readonly InstantReplayCoordinator _instantReplayCoordinator;
    private readonly IOnvifMediaClient _onvifMediaClient;
    /// <summary>
    /// Maps device ID to its note count and highest-severity category. It is rebuilt in full on
    /// each summary refresh, so a device with no notes has no entry.
    /// </summary>
    private readonly Dictionary<int, (int Count, string TopSeverity)> _stickyNoteSummaryByDeviceId = new();
    private readonly DispatcherTimer _spotlightTimer;
    private readonly DispatcherTimer _stickyNoteSummaryTimer;
    /// <summary>
    /// Lets only one summary refresh run at a time, whether it was started by the timer or by
    /// InitializeAsync.
    /// </summary>
    private bool _stickyNoteSummaryBusy;
    private readonly UserPreferenceStore _preferenceStore = new();
    private bool _suppressSpotlightSave;
    private bool _spotlightPollBusy;
    private const int LiveWallStartConcurrency = 8;
    private const int StickyNoteSummaryConcurrency = 6;
    private int _spotlightHighWaterMark = -1;
    private bool _disposed;
    private readonly TabLoadGuard _initGuard = new();
    /// <summary>
    /// Counter that identifies the newest snapshot request, so replies to older requests can be
    /// dropped.
    /// </summary>
    private int _snapshotRequestId;

    public CameraWallTab(
        ICameraClient cameraClient,
        ILiveViewClient liveViewClient,
        INvrClient nvrClient,
        IAiEventsClient aiEventsClient,
        IRecordingClient recordingClient,
        ZaltaTro.Core.Surveillance.IStickyNotesClient stickyNotesClient,
        LocaleCatalog locale,
        Action openDiscoveryWindow,
        InstantReplayCoordinator instantReplayCoordinator,
        IOnvifMediaClient? onvifMediaClient = null,
        VideoWallController? videoWallController = null)
    {
        InitializeComponent();

        _cameraClient = cameraClient;
        _liveViewClient = liveViewClient;
        _nvrClient = nvrClient;
        _aiEventsClient = aiEventsClient;
        _recordingClient = recordingClient;
        _stickyNotesClient = stickyNotesClient;
        _locale = locale;
        _openDiscoveryWindow = openDiscoveryWindow;
        _instantReplayCoordinator = instantReplayCoordinator;
        // When no client is injected, a default ONVIF client is built over an HttpClient with an
        // 8-second timeout.
        _onvifMediaClient = onvifMediaClient ?? new OnvifMediaClient(new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8),
        });
        // The default controller creates one VideoWallPaneWindow for each placement it is given.
        _videoWallController = videoWallController ?? new VideoWallController(
            placement => new VideoWallPaneWindow(placement));
        _holdTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = HoldThreshold,
        };
        _holdTimer.Tick += HoldTimer_Tick;

        // Refresh aggregated sticky-note counts every 25 s so the per-camera
        // badges in the camera list don't go stale.
        _stickyNoteSummaryTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(25),
        };
        // Ticks that arrive while a refresh is still running return at once because of the busy
        // flag.
        _stickyNoteSummaryTimer.Tick += async (_, _) => await RefreshStickyNoteSummariesAsync();

        // Seed the spotlight controls from the persisted preferences without
        // saving them straight back.
        _suppressSpotlightSave = true;
        AutoSpotlightCheckBox.IsChecked = _preferenceStore.LoadWallSpotlightOnAiEvent();
        AutoSpotlightSecondsBox.Text = _preferenceStore.LoadWallSpotlightSeconds().ToString(CultureInfo.InvariantCulture);
        _suppressSpotlightSave = false;

        _spotlightTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = SpotlightPollInterval,
        };
        _spotlightTimer.Tick += async (_, _) => await RunSpotlightPollAsync();
        // The spotlight poll starts at construction, before the tab has loaded.
        _spotlightTimer.Start();
        _stickyNoteSummaryTimer.Start();

        // Chooses the second split option as the default. _liveWallActive is still false here, so
        // the selection handler does not start the wall.
        SplitModeCombo.SelectedIndex = 1;
        RefreshViewsCombo();
        RefreshVideoWallScreenCombo();

        // Each Loaded event gets a fresh token from _initGuard. Unloaded stops the wall before the
        // instant replays.
        Loaded += async (_, _) => await InitializeAsync(_initGuard.BeginLoad());
        Unloaded += async (_, _) =>
        {
            await StopLiveWallAsync();
            await _instantReplayCoordinator.StopAllAsync();
        };
    }

    // Redundant Dispose calls are ignored.
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _holdTimer.Stop();
        _spotlightTimer.Stop();
        _stickyNoteSummaryTimer.Stop();
        // Reading CoreWebView2 can throw InvalidOperationException. The exception is swallowed so
        // that the browser control is still disposed below.
        try
        {
            if (LiveWallBrowser.CoreWebView2 != null)
            {
                LiveWallBrowser.CoreWebView2.WebMessageReceived -= OnLiveWallWebMessage;
            }
        }
        catch (InvalidOperationException)
        {
        }

        LiveWallBrowser.Dispose();
    }

    private async Task InitializeAsync(CancellationToken token)
    {
        UpdateLiveWallButton();
        StatusText.Text = "Loading...";
        // Links the init token with a load-guard token, so the refresh stops if either one is
        // cancelled.
        using var loadSource = CancellationTokenSource.CreateLinkedTokenSource(token, _loadGuard.BeginLoad());
        await RefreshAsync(loadSource.Token);
        // Only the init token is checked here. A cancelled init skips the sidebar, the split
        // choice and the wall start.
        if (token.IsCancellationRequested) return;
        // Fire-and-forget so the note badges fill in without holding up
        // the live-wall start.
        _ = RefreshStickyNoteSummariesAsync();
        // Load the event sidebar before the live wall starts.
        await LoadEventSidebarAsync(token);
        if (token.IsCancellationRequested) return;

        // On first show, the saved arrangement wins when one exists. Otherwise the split is sized
        // from the number of online cameras.
        if (!_restoredLastStateOnce)
        {
            _restoredLastStateOnce = true;
            if (!RestoreLastArrangementIfAny())
            {
                SelectSplitModeForOnlineCount();
            }
        }
        else
        {
            // Tab shown again: size the split to the current online count.
            SelectSplitModeForOnlineCount();
        }

        // The wall starts only after the split mode and view order are settled, so it starts once
        // with the final layout.
        await StartLiveWallAsync();
    }

    private bool RestoreLastArrangementIfAny()
    {
        // Returns false when there is no saved state or it has no camera IDs, and the caller then
        // falls back to the online-count split.
        var last = _lastStateStore.Load();
        if (last is null || last.CameraIds.Count == 0)
        {
            return false;
        }

        _suppressNvrFilterReset = true;
        try
        {
            // A saved NvrFilterId of null matches the "all cameras" option, whose NvrId is also
            // null. If the saved NVR is not among the current options, the current filter stays as
            // it is.
            if (NvrFilterCombo.ItemsSource is IEnumerable<NvrFilterOption> options
                && options.FirstOrDefault(option => option.NvrId == last.NvrFilterId) is { } matchingFilter)
            {
                NvrFilterCombo.SelectedItem = matchingFilter;
            }
        }
        finally
        {
            _suppressNvrFilterReset = false;
        }

        // Treat the persisted IDs like a saved view so the wall renders in
        // the last-seen order.
        _activeViewOrder = last.CameraIds;

        // Suppress the split combo's restart; the wall is started once
        // InitializeAsync finishes.
        _suppressSplitRestart = true;
        try
        {
            // While _suppressSplitRestart is set, SplitModeCombo_SelectionChanged returns early,
            // so changing the mode here does not restart the wall.
            SelectSplitMode(last.SplitMode);
        }
        finally
        {
            _suppressSplitRestart = false;
        }

        return true;
    }

    /// <summary>
    /// Persists the current combo-driven arrangement so the next launch of
    /// this tab (or the app) restores the operator's last grid.
    /// </summary>
    public void SaveLastArrangement()
    {
        var cameraIds = CurrentArrangementIds();
        // An empty arrangement is not saved, so the previously stored state is kept.
        if (cameraIds.Count == 0)
        {
            return;
        }

        var state = new LastCameraWallState(
            cameraIds,
            GetSelectedSplitMode(),
            (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId);
        _lastStateStore.Save(state);
    }

    private async void RefreshButton_Click(object sender, WpfRoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private void AddCameraButton_Click(object sender, WpfRoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            // The selected ID is remembered before the grid rows are rebuilt, then selected again
            // by ID.
            var previousSelection = _selectedCamera?.Id;
            _cameras = await _cameraClient.GetCamerasAsync();
            if (token.IsCancellationRequested) return;

            // The NVR options are bound before the camera filter runs, because the filter reads
            // the selected NVR option.
            BindNvrFilterOptions();
            ApplyCameraFilter();
            RestoreSelection(previousSelection);
            TotalCamerasText.Text = _cameras.Count.ToString();
            // Status is compared with "online" ignoring case. A null status does not count as
            // online.
            OnlineCamerasText.Text = _cameras.Count(c => string.Equals(c.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString();
            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (CameraException ex)
        {
            // A cancelled load leaves the status text alone, so a newer load can report instead.
            if (token.IsCancellationRequested) return;
            // Keep the prior _cameras snapshot on screen so the UI still
            // renders something meaningful for the operator instead of
            // an empty grid.
            StatusText.Text = _cameras.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                : "Failed to load cameras: " + ex.Message;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = _cameras.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t})."
                : _locale.Get("common.offlineError");
        }
    }

    public async Task SelectDeviceAsync(int deviceId)
    {
        // Public entry point: refreshes the list first, then selects the device, and skips the
        // selection if this load was cancelled.
        var token = _loadGuard.BeginLoad();
        await RefreshAsync(token);
        if (token.IsCancellationRequested) return;

        SelectCamera(deviceId);
    }

    private void BindNvrFilterOptions()
    {
        // The selected NVR ID is remembered so the same option can be selected again after the
        // list is rebuilt.
        var current = (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId;
        // The first option always has a null ID and stands for all cameras. After it comes one
        // option for each distinct ParentNvrId, named from the first camera of that NVR or "NVR
        // {id}", sorted by name ignoring case. For example, NVR 7 named "Lobby" and an unnamed NVR
        // 3 give [All, Lobby, NVR 3].
        var options = new List<NvrFilterOption> { new(null, _locale.Get("cameraWallTab.allCameras")) };
        options.AddRange(_cameras
            .Where(camera => camera.NvrChannel is not null)
            .GroupBy(camera => camera.NvrChannel!.ParentNvrId)
            .Select(group => new NvrFilterOption(group.Key, group.First().NvrChannel!.ParentNvrName ?? $"NVR {group.Key}"))
            .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase));

        NvrFilterCombo.ItemsSource = options;
        // If the previous NVR is no longer present, the selection falls back to the all-cameras
        // option.
        NvrFilterCombo.SelectedItem = options.FirstOrDefault(option => option.NvrId == current) ?? options[0];
    }

    private void ApplyCameraFilter(bool restartLiveWall = true)
    {
        var selectedNvr = (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId;
        var visible = BuildVisibleLiveWallCameras(_cameras, int.MaxValue, selectedNvr);

        CamerasGrid.ItemsSource = visible.Select(camera =>
        {
            // Rows use "unknown" for a null status and "—" for a camera with no NVR channel.
            var row = new CameraListRow(
                camera.Id,
                camera.Name,
                camera.Status ?? "unknown",
                camera.NvrChannel?.ParentNvrName ?? "—");
            // A badge is shown only when the count is positive. The urgent and warning flags come
            // from exact string matches on the top severity.
            if (_stickyNoteSummaryByDeviceId.TryGetValue(camera.Id, out var summary) && summary.Count > 0)
            {
                row = row with
                {
                    NoteBadgeText = string.Format(_locale.Get("stickyNotes.countBadge"), summary.Count),
                    HasUrgentNote = summary.TopSeverity == "urgent",
                    HasWarningNote = summary.TopSeverity == "warning",
                };
            }

            return row;
        }).ToList();

        // A live wall restarts here whenever the camera list is rebuilt, which happens on refresh
        // and on a filter change, but not on a badge update.
        if (_liveWallActive && restartLiveWall)
        {
            // Restart the wall so it reflects the new camera pool.
            _ = StartLiveWallAsync();
        }
    }

    /// <summary>
    /// Pulls the sticky-note count and top-severity tier for every camera
    /// and overlays small badges on the matching rows in the camera-list
    /// grid. Queries each device once with capped parallelism (6 in flight
    /// at a time). Failures on a single device are swallowed so the rest of
    /// the refresh continues.
    /// </summary>
    private async Task RefreshStickyNoteSummariesAsync()
    {
        if (_stickyNoteSummaryBusy || _cameras.Count == 0)
        {
            return;
        }

        _stickyNoteSummaryBusy = true;
        try
        {
            using var gate = new SemaphoreSlim(StickyNoteSummaryConcurrency);
            // Duplicate camera IDs are removed, so each device is queried once.
            var deviceIds = _cameras.Select(c => c.Id).Distinct().ToList();
            var results = new List<(int DeviceId, int Count, string TopSeverity)>();
            var resultsLock = new object();
            // The tasks are created lazily and start when Task.WhenAll enumerates them. The
            // semaphore lets up to six requests run at once.
            var tasks = deviceIds.Select(async deviceId =>
            {
                await gate.WaitAsync();
                try
                {
                    var notes = await _stickyNotesClient.GetNotesAsync(deviceId);
                    if (notes.Count == 0)
                    {
                        return;
                    }

                    // Notes are sorted by descending SeverityRank, so the first category is the
                    // most severe. The list is known to be non-empty at this point.
                    var topSeverity = notes
                        .Select(n => n.Category)
                        .OrderByDescending(StickyNoteCategory.SeverityRank)
                        .FirstOrDefault();
                    // The lock keeps the adds to the shared list in sequence, whichever thread a
                    // continuation resumes on.
                    lock (resultsLock)
                    {
                        results.Add((deviceId, notes.Count, topSeverity));
                    }
                }
                catch (StickyNoteException)
                {
                    // Treat as no notes and keep going.
                }
                catch (Exception)
                {
                    // Per-device failures stay silent — one unreachable
                    // camera shouldn't blank every badge.
                }
                finally
                {
                    gate.Release();
                }
            });

            await Task.WhenAll(tasks);

            // The map is replaced only after every device has finished. A device that now has no
            // notes, or whose request failed, loses its badge.
            _stickyNoteSummaryByDeviceId.Clear();
            foreach (var (deviceId, count, severity) in results)
            {
                _stickyNoteSummaryByDeviceId[deviceId] = (count, severity);
            }

            // Force a rerender of the camera list grid so the badges show
            // up without waiting for the next full RefreshAsync.
            ApplyCameraFilter(restartLiveWall: false);
        }
        finally
        {
            _stickyNoteSummaryBusy = false;
        }
    }

    private void RestoreSelection(int? previousSelection)
    {
        if (previousSelection is null) return;
        SelectCamera(previousSelection.Value);
    }

    private void SelectCamera(int deviceId)
    {
        // ItemsSource is the list built in ApplyCameraFilter, which implements IReadOnlyList. If
        // the ID is not among the rows that pass the filter, the selection is left unchanged.
        if (CamerasGrid.ItemsSource is not IReadOnlyList<CameraListRow> rows)
        {
            return;
        }

        var match = rows.FirstOrDefault(item => item.Id == deviceId);
        if (match is not null)
        {
            CamerasGrid.SelectedItem = match;
        }
    }

    private void NvrFilterCombo_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the tab has loaded.
        if (!IsLoaded)
        {
            return;
        }

        // _suppressNvrFilterReset is set while RestoreLastArrangementIfAny
        // pre-selects the persisted NVR filter; clearing _activeViewOrder here
        // would discard the restored arrangement order.
        if (!_suppressNvrFilterReset)
        {
            _activeViewOrder = null;
        }
        ApplyCameraFilter();
    }

    private void SplitModeCombo_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        // Set while RestoreLastArrangementIfAny applies the saved split, because InitializeAsync
        // starts the wall afterwards.
        if (_suppressSplitRestart)
        {
            return;
        }

        // Restart the live wall so it picks up the new split.
        if (_liveWallActive)
        {
            _ = StartLiveWallAsync();
        }
    }

    private async void CamerasGrid_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        var row = CamerasGrid.SelectedItem as CameraListRow;
        // With no row selected, the details pane is reset and both PTZ buttons are disabled.
        if (row is null)
        {
            _selectedCamera = null;
            SnapshotImage.Source = null;
            SelectedCameraText.Text = _locale.Get("cameraWallTab.noCameraSelected");
            SelectedCameraChannelText.Text = _locale.Get("cameraWallTab.ptzUnavailable");
            PtzPresetsButton.IsEnabled = false;
            PtzPatrolButton.IsEnabled = false;
            return;
        }

        // The full Camera is looked up again by ID in the current _cameras snapshot. It stays null
        // if the camera has disappeared.
        _selectedCamera = _cameras.FirstOrDefault(camera => camera.Id == row.Id);
        UpdateSelectedCameraDetails();

        if (_selectedCamera is not null)
        {
            await LoadSnapshotAsync(_selectedCamera.Id);
        }
    }

    private void UpdateSelectedCameraDetails()
    {
        // Both PTZ buttons follow CanUsePtz, which is also evaluated for a null selection.
        PtzPresetsButton.IsEnabled = CanUsePtz(_selectedCamera);
        PtzPatrolButton.IsEnabled = CanUsePtz(_selectedCamera);

        if (_selectedCamera is null)
        {
            return;
        }

        SelectedCameraText.Text = $"{_selectedCamera.Name} (id {_selectedCamera.Id})";
        // The channel line uses the NVR name when one is set and the numeric NVR ID otherwise.
        SelectedCameraChannelText.Text = _selectedCamera.NvrChannel is not null
            ? string.Format(_locale.Get("cameraWallTab.nvrChannel"),
                _selectedCamera.NvrChannel.ParentNvrName ?? _selectedCamera.NvrChannel.ParentNvrId.ToString(),
                _selectedCamera.NvrChannel.ChannelId)
            : _locale.Get("cameraWallTab.ptzUnavailable");
    }

    private async void CaptureButton_Click(object sender, WpfRoutedEventArgs e)
    {
        if (_selectedCamera is null)
        {
            StatusText.Text = _locale.Get("cameraWallTab.selectCameraFirst");
            return;
        }

        await LoadSnapshotAsync(_selectedCamera.Id);
    }

    private void ViewClipsButton_Click(object sender, WpfRoutedEventArgs e)
    {
        if (_selectedCamera is null)
        {
            StatusText.Text = _locale.Get("cameraWallTab.selectCameraFirst");
            return;
        }

        // The clips window is owned by the window that hosts this tab and opens modeless.
        var clipsWindow = new CameraClipsWindow(_recordingClient, _locale, _selectedCamera.Id, _selectedCamera.Name)
        {
            Owner = WpfWindow.GetWindow(this),
        };
        clipsWindow.Show();
    }

    /// <summary>
    /// In the worst case a snapshot surfaces an error after about 10 s, plus a 0.4 s delay, plus
    /// another 10 s, which is roughly 20.4 s.
    /// </summary>
    private const int SnapshotTimeoutMs = 10_000;
    private const int SnapshotMaxAttempts = 2;
    private const int SnapshotRetryDelayMs = 400;

    private async Task LoadSnapshotAsync(int cameraId)
    {
        // Each call takes a new request ID. If the operator selects camera 5 and then camera 6,
        // camera 5's reply finds 1 ≠ 2 and is dropped.
        var requestId = ++_snapshotRequestId;
        try
        {
            CaptureButton.IsEnabled = false;
            SnapshotImage.Source = null;

            var bytes = await CaptureSnapshotWithRetryAsync(cameraId);
            if (requestId != _snapshotRequestId) return;
            // The decoded image is shown only when the content gate allows it. The status shows
            // the capture time if the content is verified, and the gate's message otherwise.
            var decoded = WpfFrameDecoder.TryCreateDisplayImage(bytes);
            var gate = SnapshotContentGate.Inspect(
                bytes,
                WpfFrameDecoder.PixelsOf(decoded),
                ContentThreshold.VideoCmsSpec,
                $"Camera {cameraId} snapshot");
            SnapshotImage.Source = gate.ShouldDisplayImage ? decoded : null;
            StatusText.Text = gate.ContentVerified
                ? $"Snapshot captured at {DateTime.Now:t}."
                : gate.Message;
        }
        catch (CameraException ex)
        {
            StatusText.Text = "Failed to capture snapshot: " + ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Reached when the timeout fires on the last attempt, because the retry filter no
            // longer matches there.
            StatusText.Text = $"Snapshot timed out for camera {cameraId}.";
        }
        catch (System.Net.Http.HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
        catch (Exception ex)
        {
            // Catch-all so an unexpected decode failure is reported to the
            // operator instead of escaping the handler.
            StatusText.Text = $"Could not load snapshot for camera {cameraId}: {ex.Message}";
        }
        finally
        {
            // Only the newest request turns the button back on, so an older one cannot enable it
            // while a newer capture is still running.
            if (requestId == _snapshotRequestId)
            {
                CaptureButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Up to <see cref="SnapshotMaxAttempts"/> attempts with a fixed 10-second timeout per attempt.
    /// Transient failures (<c>System.Net.Http.HttpRequestException</c> or the local timeout) retry;
    /// any other error bubbles up on the first attempt.
    /// </summary>
    private async Task<byte[]> CaptureSnapshotWithRetryAsync(int cameraId)
    {
        // On attempt 1, an HttpRequestException or this attempt's own timeout is retried once. On
        // attempt 2 the filter fails and the exception propagates to the caller.
        var attempt = 1;
        while (true)
        {
            // A new token source is created for each attempt and disposed at the end of that loop
            // pass. The filter checks it so that only this attempt's own timeout counts as
            // transient.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(SnapshotTimeoutMs));
            try
            {
                return await _cameraClient.CaptureSnapshotAsync(cameraId, cts.Token);
            }
            catch (Exception ex) when (attempt < SnapshotMaxAttempts && (ex is System.Net.Http.HttpRequestException || (ex is OperationCanceledException && cts.IsCancellationRequested)))
            {
                // Transient — network glitch, or our local timeout fired before the agent answered. Retry
                // after a short fixed delay.
                await Task.Delay(SnapshotRetryDelayMs);
                attempt++;
            }
        }
    }
}

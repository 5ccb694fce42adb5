/*
 * Drives an NVR management tab: it lists NVRs and their channels, sends PTZ, preset, patrol,
 * reboot and channel-sync commands, toggles local recording per camera, and browses recorded clips
 * with their detections. On Loaded the NVR list is fetched once and the same list feeds the NVR
 * combos, the overview ("hero") grid and the clip camera filter, after which the first clip page
 * loads. List loads take a token from _loadGuard and check it after each await, dropping their
 * results once it is cancelled. PTZ and per-channel windows all read the selected NVR plus the
 * typed channel number through TryGetSelection. The hero grids use request counters and id checks,
 * rather than tokens, to ignore replies for an earlier selection.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Imaging;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Tabs;

public partial class NvrTab : UserControl
{
    // A press held at least this long starts a continuous move; a shorter press sends nothing.
    private static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(400);

    private readonly INvrClient _nvrClient;
    private readonly ICameraClient _cameraClient;
    private readonly CameraRecordingCoordinator _recordingCoordinator;
    private readonly IRecordingClient _recordingClient;
    /// <summary>
    /// Created here rather than injected; credentials are looked up and saved by device Id in
    /// RecordingToggleButton_Click.
    /// </summary>
    private readonly ILocalDeviceCredentialStore _deviceCredentialStore = new SqliteLocalDeviceCredentialStore();
    private readonly LocaleCatalog _locale;
    private readonly Action _openDiscoveryWindow;
    /// <summary>
    /// Holds the delete-after-backup flag and the event retention settings that the constructor
    /// loads and the checkbox and buffer handlers save.
    /// </summary>
    private readonly UserPreferenceStore _preferenceStore = new();
    /// <summary>
    /// Every list load asks it for a fresh token, and the loading code checks that token after each
    /// await before touching the controls.
    /// </summary>
    private readonly ZaltaTro.Core.Async.TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Fires once per press: HoldTimer_Tick stops it before acting, and a release stops it before
    /// it can fire.
    /// </summary>
    private readonly DispatcherTimer _holdTimer;
    // Invoked by the recording toggle after new device credentials are saved, so the sync agent can be re-provisioned.
    private readonly Func<Task>? _reprovisionSyncAgent;
    /// <summary>
    /// Only handed through to the channel recordings window; nothing in this tab uses it directly.
    /// </summary>
    private readonly IFfmpegLocator? _ffmpegLocator;
    /// <summary>
    /// Needed by the recording toggle to resolve a stream URL when the backend gives none.
    /// </summary>
    private readonly IOnvifMediaClient _onvifMediaClient;

    // Suppresses preference saves while the constructor assigns the stored values to the controls.
    private bool _suppressDeleteLocalAfterNasBackupSave;
    /// <summary>
    /// Stores the decode overlay flag as the text "true" or "false" under
    /// DecodeOverlayPreferenceKey.
    /// </summary>
    private readonly UiPreferencesStore _uiPreferences = new();
    private const string DecodeOverlayPreferenceKey = "diagnostics.decodeOverlay.enabled";
    // Released on sampler replacement, tab unload, media failure and pop-out.
    private Diagnostics.DecodeCapacitySampler? _clipPlayerSampler;
    /// <summary>
    /// Detections of the clip open in the inline player, in timestamp order; the prev/next buttons
    /// and the pop-out window both walk this list.
    /// </summary>
    private List<DetectionRowItem> _currentDetections = [];
    /// <summary>
    /// -1 means no detection is chosen yet, so the first Next or Prev lands on index 0.
    /// </summary>
    private int _currentDetectionIndex = -1;
    /// <summary>
    /// Offset of the next clip page: it grows by ClipsPageSize for each Load more click and goes
    /// back to 0 when a filter changes.
    /// </summary>
    private int _clipsOffset;
    private const int ClipsPageSize = 50;
    /// <summary>
    /// Set as soon as a clip card is clicked, so the pop-out button opens that clip even if its
    /// detections failed to load.
    /// </summary>
    private RecordingClip? _selectedClip;
    private NvrDevice? _selectedNvr;
    /// <summary>
    /// Cleared on every NVR change; it only supplies the channel label shown in confirmations and
    /// windows, since the channel number itself is read from ChannelNumberBox.
    /// </summary>
    private FleetDevice? _selectedChannel;
    /// <summary>
    /// Set when a pop-out opens; cleared when the window pops back in or when the screen menu is
    /// dismissed.
    /// </summary>
    private RecordingPlayerWindow? _popOutWindow;
    /// <summary>
    /// Direction tag of the button being held, kept from the press until the hold timer fires or
    /// the press ends.
    /// </summary>
    private string? _pendingAction;
    /// <summary>
    /// True only after a move was actually sent, so that releasing the button sends "stop" only
    /// when the camera was told to move.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Selection in the hero NVR grid, kept apart from _selectedNvr, which follows NvrCombo.
    /// </summary>
    private NvrDevice? _heroSelectedNvr;
    /// <summary>
    /// Raised on each hero camera selection; a snapshot reply is applied only if this still equals
    /// the value taken when it was requested.
    /// </summary>
    private int _heroSnapshotRequest;
    /// <summary>
    /// Raised on each hero NVR selection; error messages are shown only for the latest request.
    /// </summary>
    private int _heroNvrRequest;

    /// <summary>
    /// Dependencies are stored before any handler can run; the preference controls are filled with
    /// saves suppressed, and all network loading is deferred to the Loaded event.
    /// </summary>
    public NvrTab(
        INvrClient nvrClient,
        ICameraClient cameraClient,
        CameraRecordingCoordinator recordingCoordinator,
        IRecordingClient recordingClient,
        LocaleCatalog locale,
        Action openDiscoveryWindow,
        Func<Task>? reprovisionSyncAgent = null,
        IFfmpegLocator? ffmpegLocator = null,
        IOnvifMediaClient? onvifMediaClient = null)
    {
        InitializeComponent();
        _reprovisionSyncAgent = reprovisionSyncAgent;
        _ffmpegLocator = ffmpegLocator;
        // Without an injected client, a default ONVIF client is built on its own HttpClient with
        // an 8-second timeout.
        _onvifMediaClient = onvifMediaClient ?? new OnvifMediaClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
        _nvrClient = nvrClient;
        _cameraClient = cameraClient;
        _recordingCoordinator = recordingCoordinator;
        _recordingClient = recordingClient;
        _locale = locale;
        _openDiscoveryWindow = openDiscoveryWindow;
        ClipsSinceCombo.SelectedIndex = 0;
        // Buffer values are formatted with CultureInfo.InvariantCulture so they read the same on every locale.
        _suppressDeleteLocalAfterNasBackupSave = true;
        DeleteLocalAfterNasBackupCheckBox.IsChecked = _preferenceStore.LoadDeleteLocalAfterNasBackup();
        EventTriggeredRetentionCheckBox.IsChecked = _preferenceStore.LoadEventTriggeredRetentionEnabled();
        EventRetentionPreBufferBox.Text = _preferenceStore.LoadEventRetentionPreBufferSeconds()
            .ToString(CultureInfo.InvariantCulture);
        EventRetentionPostBufferBox.Text = _preferenceStore.LoadEventRetentionPostBufferSeconds()
            .ToString(CultureInfo.InvariantCulture);
        // Cleared only after all four controls hold their stored values; from here on, user
        // changes to them are saved.
        _suppressDeleteLocalAfterNasBackupSave = false;
        // Using HoldThreshold as the interval makes the first tick mark the moment a press counts
        // as a hold.
        _holdTimer = new DispatcherTimer { Interval = HoldThreshold };
        _holdTimer.Tick += HoldTimer_Tick;
        // Each step runs in order and the token is checked between them, so a newer load abandons
        // the rest of the chain. The NVR list returned by RefreshAsync is passed on so it is
        // fetched only once; if RefreshAsync failed and returned null, the hero and filter loaders
        // fetch the list themselves.
        Loaded += async (_, _) =>
        {
            // The overlay shows only when the stored value is exactly "true" under ordinal
            // comparison; a missing value or any other text leaves it hidden.
            var decodeOverlayEnabled = string.Equals(
                await _uiPreferences.GetAsync(DecodeOverlayPreferenceKey),
                "true",
                StringComparison.Ordinal);
            ClipPlayerDiagnostics.IsOverlayVisible = decodeOverlayEnabled;
            var token = _loadGuard.BeginLoad();
            // Replaced by RefreshAsync with a timestamp or an error message.
            StatusText.Text = "Loading...";
            var nvrs = await RefreshAsync(token);
            if (token.IsCancellationRequested) return;
            await RefreshHeroNvrsAsync(token, nvrs);
            if (token.IsCancellationRequested) return;
            await LoadClipsCameraFilterAsync(token, nvrs);
            if (token.IsCancellationRequested) return;
            await LoadClipsAsync(append: false, token);
        };
        // Unloading the tab releases the decode sampler so it stops reading from the player.
        Unloaded += (_, _) => StopClipPlayerSampler();
    }

    private void DiscoverDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    private void SetupGuideButton_Click(object sender, RoutedEventArgs e)
    {
        var guide = new NvrSetupGuideWindow(_locale) { Owner = Window.GetWindow(this) };
        guide.ShowDialog();
    }

    /// <summary>
    /// Reloads only the two NVR combos; the hero grid and the clip camera filter keep their earlier
    /// data.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Returns the fetched list, or null on cancellation or on an NVR or HTTP failure; other
    /// exception types propagate to the caller. Both combos are bound to the same list instance.
    /// </summary>
    private async Task<IReadOnlyList<NvrDevice>?> RefreshAsync(CancellationToken token)
    {
        try
        {
            var nvrs = await _nvrClient.GetNvrListAsync();
            // Checked after the await so that a slow reply cannot overwrite the result of a newer
            // load.
            if (token.IsCancellationRequested) return null;
            NvrCombo.ItemsSource = nvrs;
            RecordingNvrCombo.ItemsSource = nvrs;
            StatusText.Text = $"Last updated: {DateTime.Now:t}";
            return nvrs;
        }
        catch (NvrException ex)
        {
            if (token.IsCancellationRequested) return null;
            StatusText.Text = $"Failed to load NVR list: {ex.Message}";
            return null;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return null;
            // An HTTP failure leaves the combos bound to whatever list they already had, which
            // this message reports as the last known data.
            StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            return null;
        }
    }

    // Refreshes the NVR list and selects the NVR with the given id.
    public async Task SelectDeviceAsync(int deviceId)
    {
        var token = _loadGuard.BeginLoad();
        await RefreshAsync(token);
        if (token.IsCancellationRequested) return;
        // If no NVR has this id, the selection becomes null and the channel list is cleared by
        // NvrCombo_SelectionChanged.
        NvrCombo.SelectedItem = (NvrCombo.ItemsSource as IEnumerable<NvrDevice>)?.FirstOrDefault(nvr => nvr.Id == deviceId);
    }

    /// <summary>
    /// The channel selection and list are reset before the await, so TryGetSelection never pairs
    /// the new NVR with a channel label from the old one.
    /// </summary>
    private async void NvrCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedNvr = NvrCombo.SelectedItem as NvrDevice;
        _selectedChannel = null;
        ChannelCombo.ItemsSource = null;
        // A null selection (combo cleared or list replaced) leaves the channel list empty.
        if (_selectedNvr is null) return;

        try
        {
            ChannelCombo.ItemsSource = await _nvrClient.GetChildCamerasAsync(_selectedNvr.Id);
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"Failed to load channels for NVR {_selectedNvr.Id}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private void ChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedChannel = ChannelCombo.SelectedItem as FleetDevice;
    }

    // Switching NVR for recording control loads its channel list; each row's IsRecording comes from the coordinator's current status.
    private async void RecordingNvrCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting nothing empties the camera list rather than keeping the previous NVR's rows.
        if (RecordingNvrCombo.SelectedItem is not NvrDevice nvr)
        {
            RecordingCamerasList.ItemsSource = null;
            return;
        }

        try
        {
            var cameras = (await _nvrClient.GetChildCamerasAsync(nvr.Id))
                .Select(c =>
                {
                    // The recording state is read once, when the row is built; the toggle handler
                    // re-reads it after each start or stop.
                    var isRecording = _recordingCoordinator.GetStatus(c.Mac).IsRecording;
                    return new RecordingCameraRow
                    {
                        Device = c,
                        IsRecording = isRecording,
                        ToggleLabel = _locale.Get(isRecording ? "nvrTab.recordingStopButton" : "nvrTab.recordingStartButton"),
                    };
                })
                .ToList();
            RecordingCamerasList.ItemsSource = cameras;
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"Failed to load cameras for recording control: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    // Drives StartCameraAsync / StopCameraAsync with the unmasked URL and the camera Mac.
    private async void RecordingToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Each toggle button carries its row in Tag; a click from any other source is ignored.
        if (sender is not Button button || button.Tag is not RecordingCameraRow row)
        {
            return;
        }

        try
        {
            if (row.IsRecording)
            {
                await _recordingCoordinator.StopCameraAsync(row.Device.Mac);
            }
            else
            {
                // The lookup uses the camera's device Id; only when nothing is stored is the user
                // prompted.
                var credential = _deviceCredentialStore.LoadCredential(row.Device.Id);
                if (credential is null)
                {
                    // The prompt is prefilled with a username/password pair chosen by the
                    // lower-cased device type; a null or unknown type falls through to the default
                    // arm.
                    var (prefillUsername, prefillPassword) = row.Device.DeviceType?.ToLowerInvariant() switch
                    {
                        "camera_xai" => ("admin", "123456"),
                        "camera_older" => ("admin", "aldatec"),
                        "nvr" => ("admin", "AldaTec@88"),
                        "switch" or "cgi_switch" => ("admin", "admin"),
                        "router" => ("admin", "admin"),
                        _ => ("admin", ""),
                    };
                    var promptWindow = new DeviceCredentialPromptWindow(_locale, row.Name, prefillUsername, prefillPassword) { Owner = Window.GetWindow(this) };
                    // Cancelling the prompt returns before the row refresh at the end, leaving the
                    // row unchanged.
                    if (promptWindow.ShowDialog() != true) return;
                    credential = new DeviceCredential(promptWindow.ResultUsername, promptWindow.ResultPassword);
                    // Saved before the stream is resolved, so the credentials are kept even if
                    // resolution or start then fails.
                    _deviceCredentialStore.SaveCredential(row.Device.Id, credential.Username, credential.Password);
                    // Not awaited; the toggle carries on while the sync agent is re-provisioned,
                    // and any failure of that task goes unobserved here.
                    _ = _reprovisionSyncAgent?.Invoke();
                }
                // The resolver returns the unmasked Url for the coordinator and a MaskedUrl used
                // only in the status text, together with the tier that produced it.
                var resolved = await NvrRecordingRtspResolver.ResolveAsync(_onvifMediaClient, row.Device.RtspUrl, row.Device.Ip, credential.Username, credential.Password);
                StatusText.Text = resolved.Tier switch
                {
                    NvrRecordingUrlTier.Backend => $"Local recording: using backend rtsp_url {resolved.MaskedUrl}",
                    NvrRecordingUrlTier.Onvif => $"Local recording: backend rtsp_url is empty -- using ONVIF-resolved stream {resolved.MaskedUrl}",
                    _ => $"Local recording: backend rtsp_url is empty and ONVIF resolution failed -- falling back to legacy {resolved.MaskedUrl} (may not work on NVR channels)",
                };
                await _recordingCoordinator.StartCameraAsync(row.Device.Mac, resolved.Url);
            }
        }
        catch (FfmpegProvisioningException ex)
        {
            StatusText.Text = $"Local recording could not start: {ex.Message}";
        }

        // The coordinator's state is read back after both paths, including a failed start, so the
        // label shows what is actually running rather than what was asked for.
        row.IsRecording = _recordingCoordinator.GetStatus(row.Device.Mac).IsRecording;
        row.ToggleLabel = _locale.Get(row.IsRecording ? "nvrTab.recordingStopButton" : "nvrTab.recordingStartButton");
        // Forces the list to re-read the row objects, whose properties were changed in place.
        RecordingCamerasList.Items.Refresh();
    }

    // Fires on Checked and Unchecked.
    private void DeleteLocalAfterNasBackupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDeleteLocalAfterNasBackupSave) return;
        // IsChecked is a nullable bool; comparing with true maps an indeterminate state to false.
        _preferenceStore.SaveDeleteLocalAfterNasBackup(DeleteLocalAfterNasBackupCheckBox.IsChecked == true);
    }

    private void EventTriggeredRetentionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDeleteLocalAfterNasBackupSave) return;
        _preferenceStore.SaveEventTriggeredRetentionEnabled(EventTriggeredRetentionCheckBox.IsChecked == true);
    }

    // Parses with CultureInfo.InvariantCulture; unparsable input falls back to the stored value, and the result is clamped to 1–3600s before saving.
    private void EventRetentionBufferBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressDeleteLocalAfterNasBackupSave) return;
        if (sender is not TextBox tb) return;
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no thousands
        // separator, so "1,000" falls back to the stored value.
        if (!int.TryParse(tb.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
        {
            // The box is identified by reference, so the same handler serves both the pre-buffer
            // and the post-buffer box.
            v = ReferenceEquals(tb, EventRetentionPreBufferBox)
                ? _preferenceStore.LoadEventRetentionPreBufferSeconds()
                : _preferenceStore.LoadEventRetentionPostBufferSeconds();
        }
        // Worked values: 0 becomes 1, 5000 becomes 3600, and 30 stays 30.
        v = Math.Clamp(v, 1, 3600);
        // The box is rewritten so it shows the value that was actually saved.
        tb.Text = v.ToString(CultureInfo.InvariantCulture);
        if (ReferenceEquals(tb, EventRetentionPreBufferBox))
        {
            _preferenceStore.SaveEventRetentionPreBufferSeconds(v);
        }
        else
        {
            _preferenceStore.SaveEventRetentionPostBufferSeconds(v);
        }
    }

    // Swallows per-NVR failures so one failing NVR doesn't break the whole filter.
    private async Task LoadClipsCameraFilterAsync(
        CancellationToken token,
        IReadOnlyList<NvrDevice>? nvrs = null)
    {
        try
        {
            // Reuses the list passed in from the Loaded handler; it is fetched here only when none
            // was given.
            nvrs ??= await _nvrClient.GetNvrListAsync();
            // Per-NVR requests run in parallel; an NvrException in one becomes an empty list, but
            // an HttpRequestException fails the whole Task.WhenAll and reaches the outer handler.
            var cameraLists = await Task.WhenAll(
                nvrs.Select(async n =>
                {
                    try { return await _nvrClient.GetChildCamerasAsync(n.Id); }
                    catch (NvrException) { return Array.Empty<FleetDevice>(); }
                }));
            // Cameras are flattened in NVR list order, matching the order of the NVR list.
            var cameras = new List<FleetDevice>();
            foreach (var list in cameraLists)
            {
                cameras.AddRange(list);
            }
            // Checked only after all per-NVR requests finish, so a stale result never replaces a
            // newer filter list.
            if (token.IsCancellationRequested) return;
            // The leading null entry stands for all cameras; LoadClipsAsync reads it as no Mac
            // filter.
            var cameraItems = new List<FleetDevice?> { null };
            cameraItems.AddRange(cameras);
            ClipsCameraCombo.ItemsSource = cameraItems;
            ClipsCameraCombo.SelectedIndex = 0;
            // The empty-state text depends on the real camera count, because the null entry is
            // always present.
            ClipsCameraEmptyText.Visibility = cameras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (NvrException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Failed to load cameras for clip browser: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private async void ClipsFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A filter change starts again from the first page and replaces the list, since append is
        // false.
        _clipsOffset = 0;
        await LoadClipsAsync(append: false, _loadGuard.BeginLoad());
    }

    // Translates the 'Since' combo selection into a cutoff (today / hours back / null for 'All').
    private DateTime? ResolveSinceFilter()
    {
        if (ClipsSinceCombo.SelectedItem is not ComboBoxItem item)
            return null;
        // A numeric tag counts hours back, e.g. "24" gives DateTime.UtcNow minus 24 hours; "today"
        // gives DateTime.Today, and "all", an unknown tag or no selection gives no cutoff.
        return (item.Tag as string) switch
        {
            "today" => DateTime.Today,
            "all" => null,
            var tag when int.TryParse(tag, out var hours) => DateTime.UtcNow.AddHours(-hours),
            _ => null,
        };
    }

    /// <summary>
    /// Fetches one clip page and one batch of detections with the same camera and cutoff filters,
    /// then builds card rows with a detection count for each clip. The counts come only from that
    /// batch of at most 200 detections.
    /// </summary>
    private async Task LoadClipsAsync(bool append, CancellationToken token)
    {
        var selected = ClipsCameraCombo.SelectedItem as FleetDevice;
        var since = ResolveSinceFilter();
        try
        {
            // A null Mac (the "all cameras" entry) asks for clips from every camera.
            var clips = await _recordingClient.GetClipsAsync(selected?.Mac, deviceId: null, since: since, limit: ClipsPageSize, offset: _clipsOffset);
            var detections = await _recordingClient.GetDetectionsAsync(selected?.Mac, deviceId: null, since: since, className: null, limit: 200, offset: 0);
            if (token.IsCancellationRequested) return;
            // Detections without a ClipId are skipped; the rest are counted per clip id.
            var countByClipId = detections
                .Where(d => d.ClipId is not null)
                .GroupBy(d => d.ClipId!)
                .ToDictionary(g => g.Key, g => g.Count());
            var rows = new List<ClipCardRow>();
            // When appending, the rows already shown are copied into the new list first, so
            // assigning ItemsSource keeps earlier pages on screen.
            if (append && ClipsList.ItemsSource is IEnumerable<ClipCardRow> existing)
            {
                rows.AddRange(existing);
            }
            foreach (var clip in clips)
            {
                // A clip with no detections in the batch gets a count of 0.
                var count = countByClipId.GetValueOrDefault(clip.Id);
                rows.Add(new ClipCardRow
                {
                    Clip = clip,
                    CameraLabel = selected?.Name ?? clip.CameraMac ?? "",
                    DetectionCount = count,
                    DetectionCountLabel = string.Format(_locale.Get("nvrTab.clipsDetectionCount"), count),
                });
            }
            ClipsList.ItemsSource = rows;
            ClipsEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The button shows only after a full page: 50 clips returned shows it, 37 hides it; if
            // exactly 50 clips exist, the next click returns none and hides it.
            ClipsLoadMoreButton.Visibility = clips.Count == ClipsPageSize ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (RecordingException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Failed to load clips: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private async void ClipsLoadMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Page n starts at n × ClipsPageSize; the second click, for example, asks for offset 100.
        _clipsOffset += ClipsPageSize;
        await LoadClipsAsync(append: true, _loadGuard.BeginLoad());
    }

    private async void ClipCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Each card Border carries its row in Tag.
        if (sender is not Border { Tag: ClipCardRow row } border) return;
        _selectedClip = row.Clip;
        try
        {
            // Detections are fetched for the clip's camera and narrowed to this clip client-side.
            var all = await _recordingClient.GetDetectionsAsync(row.Clip.CameraMac, null, null, className: null, limit: 200, offset: 0);
            // Sorting by offset lets prev/next and the pop-out step through detections in playback
            // order.
            _currentDetections = all
                .Where(d => d.ClipId == row.Clip.Id)
                .OrderBy(d => d.TimestampOffsetSeconds)
                .Select(d => new DetectionRowItem { Detection = d })
                .ToList();
            // Reset so the next Next lands on the first detection of this clip.
            _currentDetectionIndex = -1;
            DetectionsList.ItemsSource = _currentDetections;
            // SegmentPath must be an absolute URI; anything else throws UriFormatException and the
            // card reports the clip as unavailable.
            var uri = new Uri(row.Clip.SegmentPath, UriKind.Absolute);
            await ClipPlayer.Open(uri);
            await ClipPlayer.Play();
            // Restarted only after playback begins, so the sampler measures the clip that was just
            // opened.
            RestartClipPlayerSampler();
        }
        catch (RecordingException ex)
        {
            StatusText.Text = $"Failed to load detections for this clip: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
        catch (UriFormatException)
        {
            StatusText.Text = "This clip is no longer available (it may have been auto-deleted by the storage cap).";
        }
    }

    private void DetectionRow_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBlock { Tag: DetectionRowItem item }) return;
        // Keeps the index in step with the clicked row, so Next and Prev continue from it.
        _currentDetectionIndex = _currentDetections.IndexOf(item);
        ClipPlayer.Position = TimeSpan.FromSeconds(item.Detection.TimestampOffsetSeconds);
    }

    private void NextDetectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDetections.Count == 0) return;
        // With 3 detections, an index of -1 moves to 0, and an index of 2 stays at 2 instead of
        // wrapping.
        _currentDetectionIndex = Math.Min(_currentDetectionIndex + 1, _currentDetections.Count - 1);
        ClipPlayer.Position = TimeSpan.FromSeconds(_currentDetections[_currentDetectionIndex].Detection.TimestampOffsetSeconds);
    }

    private void PrevDetectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDetections.Count == 0) return;
        // Clamped at 0, so Prev from -1 or 0 stays on the first detection.
        _currentDetectionIndex = Math.Max(_currentDetectionIndex - 1, 0);
        ClipPlayer.Position = TimeSpan.FromSeconds(_currentDetections[_currentDetectionIndex].Detection.TimestampOffsetSeconds);
    }

    // Forwards the whole _currentDetections list rather than only the selected entry, so the popout's prev/next walks the full clip.
    private async void PopOutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedClip is null) return;
        Uri uri;
        try
        {
            // The URI is checked before any window is created, so an unusable path opens nothing.
            uri = new Uri(_selectedClip.SegmentPath, UriKind.Absolute);
        }
        catch (UriFormatException)
        {
            StatusText.Text = "This clip is no longer available (it may have been auto-deleted by the storage cap).";
            return;
        }

        var window = new RecordingPlayerWindow();
        if (Window.GetWindow(this) is { } owner)
        {
            window.Owner = owner;
        }
        // Popping back in clears the reference, so a later pop-out starts fresh.
        window.PoppedBackIn += (_, _) => _popOutWindow = null;
        _popOutWindow = window;

        // Per-screen 'pop out to specific monitor' menu only when the user has >1 screen — on a single-monitor desktop the menu would only add a click.
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length > 1)
        {
            // Each entry shows the window first, then moves it to the chosen screen.
            var menu = new ContextMenu();
            // Completes with true when a screen entry is picked, or with false once the menu
            // closes without one; TrySetResult lets only the first outcome count.
            var chosen = new TaskCompletionSource<bool>();
            // Click is raised after the menu closes, so the dismissal check runs at a lower priority.
            menu.Closed += (_, _) => Dispatcher.InvokeAsync(() => chosen.TrySetResult(false), DispatcherPriority.Background);
            for (var i = 0; i < screens.Length; i++)
            {
                // Copied per iteration because the for-loop variable is shared by all handlers;
                // without the copy every entry would move to the screen count.
                var index = i;
                // Labels are 1-based for the user, while MoveToScreen receives the 0-based index.
                var item = new MenuItem { Header = string.Format(_locale.Get("nvrTab.clipsScreenLabel"), i + 1) };
                item.Click += (_, _) =>
                {
                    chosen.TrySetResult(true);
                    window.Show();
                    window.MoveToScreen(index);
                };
                menu.Items.Add(item);
            }
            // A new menu is built on every click, so its entries always match the current screen
            // count.
            PopOutButton.ContextMenu = menu;
            // The menu is opened straight away. The window is shown only when an entry is chosen,
            // and loading below starts only after that.
            PopOutButton.ContextMenu.IsOpen = true;
            // On dismissal the unshown window is closed and forgotten, and inline playback
            // continues untouched.
            if (!await chosen.Task)
            {
                window.Close();
                _popOutWindow = null;
                return;
            }
        }
        else
        {
            window.Show();
        }

        // The pop-out receives the detection list, the current index and the inline player's
        // position, so it resumes where the inline player was.
        await window.LoadAsync(uri, _currentDetections, _currentDetectionIndex, ClipPlayer.Position);
        // Stop the inline player so only the pop-out decodes the clip.
        ClipPlayer.Stop();
        StopClipPlayerSampler();
    }

    /// <summary>
    /// Reports the failure with the same message as an unusable clip path and stops sampling the
    /// failed player.
    /// </summary>
    private void ClipPlayer_MediaFailed(object? sender, Unosquare.FFME.Common.MediaFailedEventArgs e)
    {
        StatusText.Text = "This clip is no longer available (it may have been auto-deleted by the storage cap).";
        StopClipPlayerSampler();
    }

    // Stops any previous sampler before starting a new one for the clip player.
    private void RestartClipPlayerSampler()
    {
        StopClipPlayerSampler();
        // The overlay shows its waiting state until the new sampler produces its first sample.
        ClipPlayerDiagnostics.ShowAwaitingFirstSample();
        var sampler = new Diagnostics.DecodeCapacitySampler(ClipPlayer, "NvrTab.ClipPlayer");
        sampler.SampleProduced += (_, sample) => ClipPlayerDiagnostics.UpdateSample(sample);
        sampler.Start();
        // Kept so StopClipPlayerSampler can dispose it later.
        _clipPlayerSampler = sampler;
    }

    private void StopClipPlayerSampler()
    {
        // Does nothing beyond clearing the field when no sampler is running.
        _clipPlayerSampler?.Dispose();
        _clipPlayerSampler = null;
    }

    private async void DiagButton_Click(object sender, RoutedEventArgs e)
    {
        ClipPlayerDiagnostics.ToggleVisibility();
        // Writes "true" or "false", the same text the Loaded handler compares against.
        await _uiPreferences.SetAsync(DecodeOverlayPreferenceKey, ClipPlayerDiagnostics.IsOverlayVisible ? "true" : "false");
    }

    private void SystemInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNvr is null)
        {
            StatusText.Text = "Select an NVR first.";
            return;
        }

        var window = new NvrSystemInfoWindow(_nvrClient, _selectedNvr, _locale) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    /// <summary>
    /// Asks for confirmation, then sends the reboot with the button disabled; the finally block
    /// re-enables it after success or a handled failure.
    /// </summary>
    private async void RebootNvrButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNvr is null)
        {
            StatusText.Text = _locale.Get("nvrSystemInfo.selectNvr");
            return;
        }

        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                _locale.Get("nvrSystemInfo.rebootConfirmTitle"),
                string.Format(_locale.Get("nvrSystemInfo.rebootConfirmMessage"), _selectedNvr.Name, _selectedNvr.Id)))
        {
            return;
        }

        try
        {
            RebootNvrButton.IsEnabled = false;
            StatusText.Text = _locale.Get("nvrSystemInfo.rebooting");
            await _nvrClient.RebootAsync(_selectedNvr.Id);
            StatusText.Text = _locale.Get("nvrSystemInfo.rebootSent");
        }
        catch (NvrException ex)
        {
            StatusText.Text = string.Format(_locale.Get("nvrSystemInfo.rebootFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("nvrSystemInfo.offline");
        }
        finally
        {
            RebootNvrButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs a channel sync, reloads the NVR list and reselects the same NVR, then reports the
    /// counts of channels found, created and updated.
    /// </summary>
    private async void SyncChannelsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNvr is null)
        {
            StatusText.Text = _locale.Get("nvrSystemInfo.selectNvr");
            return;
        }

        try
        {
            SyncChannelsButton.IsEnabled = false;
            StatusText.Text = _locale.Get("nvrTab.syncingChannels");
            // The id is captured before any await, because the refresh replaces the list items and
            // can clear the selection.
            var syncedNvrId = _selectedNvr.Id;
            var result = await _nvrClient.SyncChannelsAsync(syncedNvrId);

            // Pick the NVR back up from the refreshed list by id, so the channel sync is visible and the combo still maps to this NVR afterwards.
            await RefreshAsync(_loadGuard.BeginLoad());
            // Reselecting raises NvrCombo_SelectionChanged, which reloads the channel combo for
            // the synced NVR.
            NvrCombo.SelectedItem = (NvrCombo.ItemsSource as IEnumerable<NvrDevice>)?.FirstOrDefault(nvr => nvr.Id == syncedNvrId);
            StatusText.Text = string.Format(_locale.Get("nvrTab.syncChannelsResult"), result.ChannelsFound, result.Created, result.Updated);
        }
        catch (NvrException ex)
        {
            StatusText.Text = string.Format(_locale.Get("nvrTab.syncChannelsFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("nvrSystemInfo.offline");
        }
        finally
        {
            SyncChannelsButton.IsEnabled = true;
        }
    }

    // Arms the hold timer; the move only starts once the press outlasts HoldThreshold.
    private void DirectionButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Checked when the button is pressed, so the user sees the message at once instead of the
        // move silently not being sent later.
        if (_selectedNvr is null || !int.TryParse(ChannelNumberBox.Text, out _))
        {
            StatusText.Text = "Select an NVR and enter a channel number before using PTZ controls.";
            return;
        }

        if (sender is not Button { Tag: string action })
        {
            return;
        }

        _pendingAction = action;
        // Stopping before starting restarts the interval from this press.
        _holdTimer.Stop();
        _holdTimer.Start();
    }

    // Releasing the button or leaving it both cancel the hold and stop an active move.
    private void DirectionButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        StopHoldAndSendStopIfMoving();
    }

    private void DirectionButton_MouseLeave(object sender, MouseEventArgs e)
    {
        StopHoldAndSendStopIfMoving();
    }

    /// <summary>
    /// Clearing _pendingAction makes an already-queued tick do nothing; a short tap never set
    /// _moving, so it sends no stop.
    /// </summary>
    private void StopHoldAndSendStopIfMoving()
    {
        _holdTimer.Stop();
        _pendingAction = null;

        if (_moving)
        {
            _moving = false;
            // Not awaited; failures are reported inside SendPtzMoveAsync.
            _ = SendPtzMoveAsync("stop");
        }
    }

    private void HoldTimer_Tick(object? sender, EventArgs e)
    {
        _holdTimer.Stop();
        // A null action means the press already ended, so no move is sent.
        if (_pendingAction is null)
        {
            return;
        }

        // Set before the request is sent, so a release while it is in flight still sends "stop".
        _moving = true;
        _ = SendPtzMoveAsync(_pendingAction);
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Sends "stop" whether or not a move was active, and cancels any pending hold.
        _moving = false;
        _holdTimer.Stop();
        _pendingAction = null;
        _ = SendPtzMoveAsync("stop");
    }

    // Re-reads the NVR and channel number at send time; transport failures surface on StatusText.
    private async Task SendPtzMoveAsync(string action)
    {
        // If the selection or channel number is no longer valid, nothing is sent and no message is
        // shown.
        if (_selectedNvr is null || !int.TryParse(ChannelNumberBox.Text, out var channelId))
        {
            return;
        }
        // Captured before the await, so the status text names the NVR that was actually commanded.
        var nvrId = _selectedNvr.Id;

        try
        {
            await _nvrClient.PtzMoveAsync(nvrId, channelId, action, 5);
            StatusText.Text = $"PTZ {action} sent to NVR {nvrId} channel {channelId} at {DateTime.Now:t}.";
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"PTZ command failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    // Preset and patrol actions confirm with the channel label before sending; invalid input is reported on StatusText.
    private async void GotoPresetButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }
        // The preset id is parsed only after the NVR and channel pass validation.
        if (!int.TryParse(PresetIdBox.Text, out var presetId))
        {
            StatusText.Text = "Enter a numeric preset id.";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm PTZ preset goto",
                $"Move camera \"{channelLabel}\" (NVR {_selectedNvr!.Name}, id {nvrId}, channel {channelId}) to preset {presetId} now? This physically repositions the camera."))
        {
            return;
        }

        try
        {
            // Disabled while the request runs so the same goto is not sent twice.
            GotoPresetButton.IsEnabled = false;
            await _nvrClient.PtzGotoPresetAsync(nvrId, channelId, presetId);
            StatusText.Text = $"Preset {presetId} goto sent to NVR {nvrId} channel {channelId} at {DateTime.Now:t}.";
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"Failed to goto preset: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            GotoPresetButton.IsEnabled = true;
        }
    }

    private async void StartPatrolButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }
        // Patrol start and stop share PatrolIdBox and follow the same validate, confirm, send
        // order as the preset goto.
        if (!int.TryParse(PatrolIdBox.Text, out var patrolId))
        {
            StatusText.Text = "Enter a numeric patrol id.";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm PTZ patrol start",
                $"Start patrol {patrolId} on camera \"{channelLabel}\" (NVR {_selectedNvr!.Name}, id {nvrId}, channel {channelId}) now? The camera will move continuously through the patrol's preset sequence until stopped."))
        {
            return;
        }

        try
        {
            // Disabled while the request runs; re-enabled in finally.
            StartPatrolButton.IsEnabled = false;
            await _nvrClient.StartPatrolAsync(nvrId, channelId, patrolId);
            StatusText.Text = $"Patrol {patrolId} started on NVR {nvrId} channel {channelId} at {DateTime.Now:t}.";
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"Failed to start patrol: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            StartPatrolButton.IsEnabled = true;
        }
    }

    private async void StopPatrolButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }
        if (!int.TryParse(PatrolIdBox.Text, out var patrolId))
        {
            StatusText.Text = "Enter a numeric patrol id.";
            return;
        }
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm PTZ patrol stop",
                $"Stop patrol {patrolId} on camera \"{channelLabel}\" (NVR {_selectedNvr!.Name}, id {nvrId}, channel {channelId}) now?"))
        {
            return;
        }

        try
        {
            // Disabled while the request runs; re-enabled in finally.
            StopPatrolButton.IsEnabled = false;
            await _nvrClient.StopPatrolAsync(nvrId, channelId, patrolId);
            StatusText.Text = $"Patrol {patrolId} stopped on NVR {nvrId} channel {channelId} at {DateTime.Now:t}.";
        }
        catch (NvrException ex)
        {
            StatusText.Text = $"Failed to stop patrol: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
        finally
        {
            StopPatrolButton.IsEnabled = true;
        }
    }

    // Validates the NVR selection and the channel number; the label is the selected channel's name, or "camera" when none is selected.
    private bool TryGetSelection(out int nvrId, out int channelId, out string channelLabel)
    {
        nvrId = 0;
        channelId = 0;
        channelLabel = string.Empty;

        if (_selectedNvr is null)
        {
            StatusText.Text = "Select an NVR first.";
            // Hidden here so the channel error does not stay visible when the missing NVR is the
            // actual problem.
            ChannelNumberErrorText.Visibility = Visibility.Collapsed;
            return false;
        }

        // TryParse leaves channelId at 0 when it fails, keeping the out values consistent.
        if (!int.TryParse(ChannelNumberBox.Text, out channelId))
        {
            StatusText.Text = "Enter a numeric PTZ channel number.";
            ChannelNumberErrorText.Visibility = Visibility.Visible;
            return false;
        }

        ChannelNumberErrorText.Visibility = Visibility.Collapsed;
        nvrId = _selectedNvr.Id;
        // The label comes from the channel combo, while the number comes from the typed box; the
        // two are not checked against each other.
        channelLabel = _selectedChannel?.Name ?? "camera";
        return true;
    }

    private void ImageSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        // Each per-channel window gets the same NVR id, channel number and label from
        // TryGetSelection, and is modal.
        var window = new NvrImageSettingsWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void OsdButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrOsdWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void RecordScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrRecordScheduleWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void MotionDetectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrMotionDetectionWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void SmartRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrSmartRuleWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void ChannelInfoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrChannelInfoWindow(_nvrClient, _locale, nvrId, channelId, channelLabel) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void RecordingsSearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        // Non-modal playback window; the FFmpeg locator is passed through.
        var window = new NvrChannelRecordingsWindow(_nvrClient, _locale, nvrId, channelId, channelLabel, _ffmpegLocator, null) { Owner = Window.GetWindow(this) };
        window.Show();
    }

    private void PtzPresetsListButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        // The same window lists presets or patrols depending on isPatrols.
        var window = new NvrPtzListWindow(_nvrClient, _locale, nvrId, channelId, channelLabel, isPatrols: false) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void PtzPatrolsListButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelection(out var nvrId, out var channelId, out var channelLabel))
        {
            return;
        }

        var window = new NvrPtzListWindow(_nvrClient, _locale, nvrId, channelId, channelLabel, isPatrols: true) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    /// <summary>
    /// Fills the hero NVR grid and its totals. The online count ignores case, so statuses "Online",
    /// "offline" and "ONLINE" give a total of 3 with 2 online.
    /// </summary>
    private async Task RefreshHeroNvrsAsync(
        CancellationToken token,
        IReadOnlyList<NvrDevice>? nvrs = null)
    {
        try
        {
            nvrs ??= await _nvrClient.GetNvrListAsync();
            // Checked before binding so that a stale list never replaces the grid contents of a
            // newer load.
            if (token.IsCancellationRequested) return;
            HeroNvrsGrid.ItemsSource = nvrs;
            TotalNvrsText.Text = nvrs.Count.ToString();
            OnlineNvrsText.Text = nvrs.Count(n => string.Equals(n.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString();
            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (NvrException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Failed to load NVR list: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    // Fires on hero grid selection: fetches uplink health + child cameras in parallel.
    private async void HeroNvrsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Error messages compare this counter, while the success path compares the selected NVR id
        // after each await.
        var nvrRequest = ++_heroNvrRequest;
        _heroSelectedNvr = HeroNvrsGrid.SelectedItem as NvrDevice;
        // Cleared before any await so the previous NVR's cameras, snapshot and cards are never
        // shown beside the new selection.
        HeroCamerasGrid.ItemsSource = null;
        HeroSnapshotImage.Source = null;
        ClearHeroUplinkCard();
        ClearHeroSwitchPoeCard();
        if (_heroSelectedNvr is null) return;
        var nvrId = _heroSelectedNvr.Id;
        try
        {
            var uplinkTask = _cameraClient.GetUplinkHealthAsync(nvrId);
            var camerasTask = _nvrClient.GetChildCamerasAsync(nvrId);
            // Both requests run together; if either fails, the exception reaches the catch blocks
            // below, and neither result is shown.
            await Task.WhenAll(uplinkTask, camerasTask);
            // Drops the replies when the user picked another NVR while they were loading.
            if (_heroSelectedNvr?.Id != nvrId) return;
            ShowHeroUplinkHealth(uplinkTask.Result);
            HeroCamerasGrid.ItemsSource = camerasTask.Result;

            // The PoE fetch chains on the uplink result: it is only made when health reports a switch id and a numeric switch port.
            var health = uplinkTask.Result;
            // The PoE lookup needs a switch id and a port that parses as an integer; otherwise the
            // PoE card stays in its no-data state.
            if (health.SwitchId is { } switchId && int.TryParse(health.SwitchPort, out var switchPort))
            {
                try
                {
                    var poe = await _cameraClient.GetSwitchPortPoeAsync(switchId, switchPort);
                    // Checked again after this second await, since the selection may have changed
                    // while PoE was loading.
                    if (_heroSelectedNvr?.Id == nvrId) ShowHeroSwitchPoe(poe);
                }
                catch (CameraException ex)
                {
                    if (_heroSelectedNvr?.Id == nvrId)
                    {
                        StatusText.Text = $"Failed to load switch PoE status: {ex.Message}";
                    }
                }
            }
        }
        catch (CameraException ex)
        {
            if (nvrRequest != _heroNvrRequest) return;
            StatusText.Text = $"Failed to load uplink health: {ex.Message}";
        }
        catch (NvrException ex)
        {
            if (nvrRequest != _heroNvrRequest) return;
            StatusText.Text = $"Failed to load cameras: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (nvrRequest != _heroNvrRequest) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    // Fires on camera grid selection: captures a snapshot; responses for an earlier selection are dropped.
    private async void HeroCamerasGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The counter is raised even for a non-camera row, so a reply for the earlier camera is
        // still dropped.
        var request = ++_heroSnapshotRequest;
        var row = HeroCamerasGrid.SelectedItem;
        // A non-camera row returns before clearing, so the previous image stays.
        if (row is not FleetDevice camera) return;
        HeroSnapshotImage.Source = null;
        try
        {
            // The request is not cancelled on reselection; a stale reply is instead dropped by the
            // counter check below.
            var jpeg = await _cameraClient.CaptureSnapshotAsync(camera.Id, CancellationToken.None);
            var image = WpfFrameDecoder.TryCreateDisplayImage(jpeg);
            // The gate inspects both the JPEG bytes and the decoded pixels, and decides whether
            // the image is displayed and whether its content counts as verified.
            var gate = SnapshotContentGate.Inspect(jpeg, WpfFrameDecoder.PixelsOf(image), ContentThreshold.VideoCmsSpec, $"Camera {camera.Id} snapshot");
            if (request != _heroSnapshotRequest) return;
            // An image the gate rejects is not shown, and the status then carries the gate's
            // message instead of the capture time.
            HeroSnapshotImage.Source = gate.ShouldDisplayImage ? image : null;
            StatusText.Text = gate.ContentVerified
                ? $"Snapshot captured at {DateTime.Now:t}."
                : gate.Message;
        }
        catch (CameraException ex)
        {
            if (request != _heroSnapshotRequest) return;
            StatusText.Text = $"Failed to capture snapshot: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (request != _heroSnapshotRequest) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

#region Hero NVRs grid uplink/switch-PoE helpers

    // Uses Brushes static fields directly.
    private void ClearHeroUplinkCard()
    {
        // Restores the no-data state with a gray badge and no status text.
        HeroNoUplinkDataText.Visibility = Visibility.Visible;
        HeroUplinkDetailsPanel.Visibility = Visibility.Collapsed;
        HeroUplinkStatusBadge.Background = Brushes.Gray;
        HeroUplinkStatusText.Text = string.Empty;
    }

    private void ShowHeroUplinkHealth(CameraUplinkHealth health)
    {
        // Without a switch id the health reply is treated as having no uplink data.
        if (health.SwitchId is null)
        {
            ClearHeroUplinkCard();
            return;
        }

        HeroNoUplinkDataText.Visibility = Visibility.Collapsed;
        HeroUplinkDetailsPanel.Visibility = Visibility.Visible;
        HeroSwitchIdText.Text = $" {health.SwitchId}";
        // A missing port shows "-"; the leading space separates the value from its label.
        HeroSwitchPortText.Text = " " + (health.SwitchPort ?? "-");
        HeroUplinkPortText.Text = " " + (health.UplinkPort ?? "-");
        HeroUplinkStatusText.Text = health.UplinkStatus;
        // The carrier flag is tested first: carrier true or status "up" gives green; otherwise
        // carrier false or status "down" gives red; anything else gives gray. With carrier false
        // and status "up", the first test matches and the badge is green.
        HeroUplinkStatusBadge.Background = health.UplinkCarrier is true || health.UplinkStatus == "up"
            ? Brushes.ForestGreen
            : health.UplinkCarrier is false || health.UplinkStatus == "down"
                ? Brushes.Firebrick
                : Brushes.Gray;
    }

    private void ClearHeroSwitchPoeCard()
    {
        HeroNoSwitchPoeDataText.Visibility = Visibility.Visible;
        HeroSwitchPoeDetailsPanel.Visibility = Visibility.Collapsed;
        HeroSwitchPoeStatusBadge.Background = Brushes.Gray;
        HeroSwitchPoeStatusText.Text = string.Empty;
    }

    private void ShowHeroSwitchPoe(SwitchPortPoe poe)
    {
        HeroNoSwitchPoeDataText.Visibility = Visibility.Collapsed;
        HeroSwitchPoeDetailsPanel.Visibility = Visibility.Visible;
        // Watts are shown with one decimal, so 7.46 becomes " 7.5 W"; a missing value shows " -".
        HeroSwitchPoeWattsText.Text = poe.Watts is { } watts ? $" {watts:0.0} W" : " -";
        HeroSwitchPoeMaxWattsText.Text = poe.MaxWatts is { } maxWatts ? $" {maxWatts:0.0} W" : " -";
        HeroSwitchPoeStatusText.Text = poe.Status;
        // Only "delivering" is green and "fault" red; "disabled" and any unknown status are both
        // gray.
        HeroSwitchPoeStatusBadge.Background = poe.Status switch
        {
            "delivering" => Brushes.ForestGreen,
            "fault" => Brushes.Firebrick,
            "disabled" => Brushes.Gray,
            _ => Brushes.Gray,
        };
    }
#endregion
}

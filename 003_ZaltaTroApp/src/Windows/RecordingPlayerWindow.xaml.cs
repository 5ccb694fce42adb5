/*
 * Plays a recorded clip or a live stream in a pop-out window, with detection and bookmark markers
 * on a clickable timeline, clip export, bookmarking and a decode-capacity overlay. LoadAsync is
 * the entry point: it stores the clip, detections and bookmark context, shows or hides controls
 * for live versus recorded playback, opens the player, then builds the timeline and restarts the
 * sampler. BuildTimeline turns detections and bookmarks into layouts against the player's
 * duration, and RenderTimeline draws them, again on every canvas resize. Until LoadAsync runs, the
 * export and bookmark handlers return early because their URI and path fields are still null.
 * Closing raises PoppedBackIn and disposes the sampler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.App.Tabs;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Diagnostics;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Recording.Bookmarks;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class RecordingPlayerWindow : Window
{
    /// <summary>
    /// Falls back to the key itself when there is no catalog or the catalog returns null, so a
    /// missing translation shows the raw key instead of blank text.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    private List<DetectionRowItem> _detections = new();
    /// <summary>
    /// Index into _detections of the detection last jumped to; LoadAsync replaces it with the
    /// caller's start index, and Prev and Next clamp it to the list bounds.
    /// </summary>
    private int _detectionIndex = -1;
    /// <summary>
    /// Both layouts are reset to default in LoadAsync and rebuilt by BuildTimeline; RenderTimeline
    /// treats null Markers as nothing to draw.
    /// </summary>
    private TimelineLayout _timeline;
    private BookmarkTimelineLayout _bookmarkTimeline;
    /// <summary>
    /// Bookmarks for the current clip, fetched with a limit of 500 on load and again after each
    /// add.
    /// </summary>
    private IReadOnlyList<Bookmark> _bookmarks = [];
    private const string BookmarkMarkerColour = "#2ecc71";
    /// <summary>
    /// Key under which bookmarks are stored and searched: the local path for file URIs, otherwise
    /// the full URI string.
    /// </summary>
    private string _bookmarkClipPath;
    private string _bookmarkCameraId;
    private Uri _exportClipUri;
    private bool _isLiveStream;
    private const string DecodeOverlayPreferenceKey = "diagnostics.decodeOverlay.enabled";
    private DecodeCapacitySampler _sampler;
    private readonly UiPreferencesStore _uiPreferences = new();
    /// <summary>
    /// Shared by every export; the infinite timeout stops long clip downloads from being cut off by
    /// HttpClient's default 100-second limit.
    /// </summary>
    private static readonly HttpClient ExportHttp = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    public event EventHandler PoppedBackIn;

    public RecordingPlayerWindow()
    {
        InitializeComponent();
        Closing += (_, _) =>
        {
            PoppedBackIn?.Invoke(this, EventArgs.Empty);
            StopSampler();
        };
        // Only the exact ordinal string "true" turns the overlay on; a missing or other value
        // leaves it hidden. DiagButton_Click writes the matching values.
        Loaded += async (_, _) =>
        {
            var persistedValue = await _uiPreferences.GetAsync(DecodeOverlayPreferenceKey);
            PlayerDiagnostics.IsOverlayVisible = string.Equals(persistedValue, "true", StringComparison.Ordinal);
        };
    }

    private async void AddBookmarkButton_Click(object sender, RoutedEventArgs e)
    {
        var store = BookmarkServices.Store;
        if (store is null || _bookmarkClipPath is null) return;
        var position = PopOutPlayer.Position;
        var typed = BookmarkLabelBox.Text.Trim();
        var label = typed.Length > 0 ? typed : $"@{position:hh\\:mm\\:ss}";
        try
        {
            await store.AddAsync(_bookmarkClipPath, _bookmarkCameraId, position.TotalSeconds, label, "");
            BookmarkStatusText.Text = string.Format(L("bookmarks.addedStatus"), label, position.ToString("hh\\:mm\\:ss"));
            BookmarkLabelBox.Text = string.Empty;
            _bookmarks = await store.SearchAsync(null, _bookmarkClipPath, 500);
            TimelinePanel.Visibility = Visibility.Visible;
            BuildTimeline();
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            BookmarkStatusText.Text = string.Format(L("bookmarks.addFailedStatus"), ex.Message);
        }
    }

    private void BookmarksButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new BookmarksWindow { Owner = this };
        window.Show();
    }

    /// <summary>
    /// File URIs are copied straight to the chosen path, overwriting any existing file, and the
    /// status reports the size of the written file. Other URIs go through ClipExporter, and its
    /// outcome is mapped to a status message. The suggested file name is the last segment of the
    /// URI path, or "clip.mp4" when that segment is empty.
    /// </summary>
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_exportClipUri is null) return;

        var dialog = new SaveFileDialog
        {
            Title = L("nvrTab.clipsExportDialogTitle"),
            Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*",
            FileName = System.IO.Path.GetFileName(_exportClipUri.IsFile ? _exportClipUri.LocalPath : _exportClipUri.AbsolutePath) is { Length: > 0 } n ? n : "clip.mp4",
        };
        if (dialog.ShowDialog() != true) return;

        ExportStatusText.Text = L("nvrTab.clipsExportSaving");
        try
        {
            if (_exportClipUri.IsFile)
            {
                File.Copy(_exportClipUri.LocalPath, dialog.FileName, overwrite: true);
                var copiedLocal = new FileInfo(dialog.FileName).Length;
                ExportStatusText.Text = string.Format(L("nvrTab.clipsExportSaved"), copiedLocal);
                return;
            }

            var exporter = new ClipExporter(ExportHttp);
            var result = await exporter.ExportAsync(_exportClipUri.ToString(), dialog.FileName);
            // Truncated reports both written and expected byte counts; any outcome not listed
            // falls to the generic failure text, with the exporter's detail in parentheses when
            // there is one.
            ExportStatusText.Text = result.Outcome switch
            {
                ClipExportOutcome.Written => string.Format(L("nvrTab.clipsExportSaved"), result.BytesWritten),
                ClipExportOutcome.Truncated => string.Format(L("nvrTab.clipsExportTruncated"), result.BytesWritten, result.ExpectedBytes),
                ClipExportOutcome.Unverifiable => string.Format(L("nvrTab.clipsExportUnverifiable"), result.BytesWritten),
                ClipExportOutcome.DestinationExists => L("nvrTab.clipsExportExists"),
                ClipExportOutcome.NoUrl => L("nvrTab.clipsExportNoUrl"),
                _ => L("nvrTab.clipsExportFailed") + (string.IsNullOrWhiteSpace(result.Detail) ? "" : " (" + result.Detail + ")"),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // Only I/O, access and HTTP errors are caught here; the status names the exception
            // type.
            ExportStatusText.Text = L("nvrTab.clipsExportFailed") + " (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// The steps run in order: bookmarks are fetched before visibility is decided, because the
    /// timeline shows when either detections or bookmarks exist. The player is opened before the
    /// speed, play state and position are set, and BuildTimeline runs after Open because it reads
    /// the player's NaturalDuration.
    /// </summary>
    public async Task LoadAsync(Uri clipUri, List<DetectionRowItem> detections, int startIndex, TimeSpan startPosition, bool isLiveStream = false, string cameraId = null, bool autoPlay = true)
    {
        _detections = detections;
        _detectionIndex = startIndex;
        _exportClipUri = clipUri;
        _isLiveStream = isLiveStream;
        ExportButton.Visibility = isLiveStream ? Visibility.Collapsed : Visibility.Visible;
        ExportStatusText.Text = string.Empty;

        _bookmarkClipPath = clipUri.IsFile ? clipUri.LocalPath : clipUri.ToString();
        _bookmarkCameraId = cameraId;
        // Bookmark controls are hidden for live streams and when no bookmark store is registered;
        // the bookmark list is then empty, so no flags are drawn.
        var bookmarksVisible = isLiveStream || BookmarkServices.Store is null ? Visibility.Collapsed : Visibility.Visible;
        BookmarkLabelBox.Visibility = bookmarksVisible;
        AddBookmarkButton.Visibility = bookmarksVisible;
        BookmarksButton.Visibility = bookmarksVisible;
        BookmarkStatusText.Text = string.Empty;

        _bookmarks = isLiveStream || BookmarkServices.Store is null
            ? Array.Empty<Bookmark>()
            : await BookmarkServices.Store.SearchAsync(null, _bookmarkClipPath, 500);

        // Prev and Next need at least one detection.
        var detectionVis = _detections.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PrevButton.Visibility = detectionVis;
        NextButton.Visibility = detectionVis;
        var timelineVis = (_detections.Count > 0 || _bookmarks.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
        TimelinePanel.Visibility = timelineVis;
        // Clearing the old layouts and canvas keeps a resize from redrawing the previous clip's
        // markers when this clip builds no timeline.
        _timeline = default;
        _bookmarkTimeline = default;
        TimelineCanvas.Children.Clear();
        // Live streams cannot be paused, stepped or re-speeded, so all transport buttons are
        // hidden for them.
        var transportVis = isLiveStream ? Visibility.Collapsed : Visibility.Visible;
        PlayPauseButton.Visibility = transportVis;
        StepBackButton.Visibility = transportVis;
        StepForwardButton.Visibility = transportVis;
        SlowerButton.Visibility = transportVis;
        SpeedBadgeButton.Visibility = transportVis;
        FasterButton.Visibility = transportVis;

        await PopOutPlayer.Open(clipUri);
        // Each load starts at normal speed, whatever the previous clip used.
        ApplySpeed(1.0);
        // A caller may ask to open paused (instant replay); the play button then resumes.
        if (autoPlay)
        {
            await PopOutPlayer.Play();
            PlayPauseButton.Content = L("nvrTab.clipsPause");
        }
        else
        {
            PlayPauseButton.Content = L("nvrTab.clipsResume");
        }
        // The start position is applied after play or pause, so the clip also opens at the
        // requested offset when it opens paused.
        PopOutPlayer.Position = startPosition;

        if (_detections.Count > 0 || _bookmarks.Count > 0)
            BuildTimeline();

        RestartSampler();
    }

    /// <summary>
    /// Disposes any earlier sampler first, so only one feeds the overlay at a time; the label tells
    /// live samples from clip samples.
    /// </summary>
    private void RestartSampler()
    {
        StopSampler();
        PlayerDiagnostics.ShowAwaitingFirstSample();
        var sampler = new DecodeCapacitySampler(PopOutPlayer, _isLiveStream ? "RecordingPlayerWindow.Live" : "RecordingPlayerWindow.Clip");
        sampler.SampleProduced += (_, sample) => PlayerDiagnostics.UpdateSample(sample);
        sampler.Start();
        _sampler = sampler;
    }

    private void StopSampler()
    {
        _sampler?.Dispose();
        _sampler = null;
    }

    private async void DiagButton_Click(object sender, RoutedEventArgs e)
    {
        PlayerDiagnostics.ToggleVisibility();
        await _uiPreferences.SetAsync(DecodeOverlayPreferenceKey, PlayerDiagnostics.IsOverlayVisible ? "true" : "false");
    }

    /// <summary>
    /// Status text cases: no detections shows only the bookmark count, or nothing. With an unknown
    /// duration it shows the duration message and no bookmark suffix. Otherwise it shows the marker
    /// count, and when some detections fall outside the clip or are unusable it also shows how
    /// many. For example, 5 markers with 2 outside and 1 unusable gives the outside message with 5
    /// and 3, plus " · " and the bookmark count when there are flags.
    /// </summary>
    private void BuildTimeline()
    {
        var duration = PopOutPlayer.NaturalDuration ?? TimeSpan.Zero;
        var detections = _detections.Select(d => d.Detection).ToList();
        _timeline = PlaybackTimeline.Build(detections, duration);
        _bookmarkTimeline = BookmarkTimeline.Build(_bookmarks, duration);

        var bookmarkSuffix = _bookmarkTimeline.Markers.Count > 0
            ? " · " + string.Format(L("bookmarks.countStatus"), _bookmarkTimeline.Markers.Count)
            : string.Empty;

        TimelineStatusText.Text = _detections.Count == 0
            ? _bookmarkTimeline.Markers.Count > 0
                ? string.Format(L("bookmarks.countStatus"), _bookmarkTimeline.Markers.Count)
                : string.Empty
            : _timeline.Reason == TimelineUnavailableReason.DurationUnknown
                ? L("nvrTab.clipsTimelineDurationUnknown")
                : _timeline.OutsideClipCount + _timeline.UnusableCount > 0
                    ? string.Format(L("nvrTab.clipsTimelineSomeOutside"), _timeline.Markers.Count, _timeline.OutsideClipCount + _timeline.UnusableCount) + bookmarkSuffix
                    : string.Format(L("nvrTab.clipsTimelineHint"), _timeline.Markers.Count) + bookmarkSuffix;

        RenderTimeline();
    }

    /// <summary>
    /// Returns before the canvas has a size; the SizeChanged handler calls it again once layout
    /// runs. Bookmark flags are added after detection bars, so they draw on top of them.
    /// </summary>
    private void RenderTimeline()
    {
        TimelineCanvas.Children.Clear();
        var width = TimelineCanvas.ActualWidth;
        var height = TimelineCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        if (_timeline.Markers is not null)
            foreach (var marker in _timeline.Markers)
            {
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = 3,
                    Height = height,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(PlaybackTimeline.ColourFor(marker.ClassName))),
                    Cursor = Cursors.Hand,
                    ToolTip = $"{marker.ClassName} @ {TimeSpan.FromSeconds(marker.OffsetSeconds):mm\\:ss}",
                };
                // Centres the 3-pixel bar on its fraction and keeps it inside the canvas. For
                // example, width 300 and fraction 1.0 give 298.5, which is clamped to 297.
                var x = Math.Clamp(marker.Fraction * width - 1.5, 0, Math.Max(0, width - 3));
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, 0);
                TimelineCanvas.Children.Add(rect);
            }

        if (_bookmarkTimeline.Markers is not null)
            foreach (var marker in _bookmarkTimeline.Markers)
            {
                var flag = new Polygon
                {
                    Points = new PointCollection { new Point(0, 0), new Point(9, 0), new Point(4.5, 8) },
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(BookmarkMarkerColour)),
                    Cursor = Cursors.Hand,
                    ToolTip = string.IsNullOrWhiteSpace(marker.Note)
                        ? $"{marker.Label} @ {TimeSpan.FromSeconds(marker.OffsetSeconds):mm\\:ss}"
                        : $"{marker.Label} @ {TimeSpan.FromSeconds(marker.OffsetSeconds):mm\\:ss} — {marker.Note}",
                };
                // The same centring for the 9-pixel-wide flag, which is offset by half its width
                // (4.5).
                var x = Math.Clamp(marker.Fraction * width - 4.5, 0, Math.Max(0, width - 9));
                Canvas.SetLeft(flag, x);
                Canvas.SetTop(flag, 0);
                TimelineCanvas.Children.Add(flag);
            }
    }

    private void TimelineCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RenderTimeline();

    /// <summary>
    /// The click x position is divided by the canvas width to get a fraction of the clip, and
    /// PlaybackTimeline.SeekTarget turns that fraction into a position. Clicks do nothing when the
    /// width or duration is zero or unknown.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var width = TimelineCanvas.ActualWidth;
        if (width <= 0) return;
        var duration = PopOutPlayer.NaturalDuration ?? TimeSpan.Zero;
        if (duration <= TimeSpan.Zero) return;
        var clickX = e.GetPosition(TimelineCanvas).X;
        var target = PlaybackTimeline.SeekTarget(clickX / width, duration);
        PopOutPlayer.Position = target;
    }

    /// <summary>
    /// Out-of-range screen indexes are ignored. Device pixels are divided by the window's DPI
    /// scale; for example, a 3840-pixel-wide working area at 150% scaling becomes 2560 units wide.
    /// </summary>
    public void MoveToScreen(int screenIndex)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screenIndex < 0 || screenIndex >= screens.Length) return;

        var target = screens[screenIndex].WorkingArea;
        // Screen reports device pixels, while a window is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = target.Left / dpi.DpiScaleX;
        Top = target.Top / dpi.DpiScaleY;
        Width = target.Width / dpi.DpiScaleX;
        Height = target.Height / dpi.DpiScaleY;
        WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Stops at the first detection instead of wrapping, then seeks to that detection's offset in
    /// seconds.
    /// </summary>
    private void PrevButton_Click(object sender, RoutedEventArgs e)
    {
        if (_detections.Count == 0) return;
        _detectionIndex = Math.Max(_detectionIndex - 1, 0);
        PopOutPlayer.Position = TimeSpan.FromSeconds(_detections[_detectionIndex].Detection.TimestampOffsetSeconds);
    }

    /// <summary>
    /// Stops at the last detection instead of wrapping.
    /// </summary>
    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_detections.Count == 0) return;
        _detectionIndex = Math.Min(_detectionIndex + 1, _detections.Count - 1);
        PopOutPlayer.Position = TimeSpan.FromSeconds(_detections[_detectionIndex].Detection.TimestampOffsetSeconds);
    }

    /// <summary>
    /// The badge label is built from the ratio read back from the player, not from the value
    /// requested.
    /// </summary>
    private void ApplySpeed(double speed)
    {
        PopOutPlayer.SpeedRatio = speed;
        SpeedBadgeButton.Content = PlaybackSpeed.Label(PopOutPlayer.SpeedRatio);
    }

    /// <summary>
    /// The Slower and Faster steps are worked out by PlaybackSpeed from the current ratio; clicking
    /// the badge resets the speed to 1.0.
    /// </summary>
    private void SlowerButton_Click(object sender, RoutedEventArgs e) =>
        ApplySpeed(PlaybackSpeed.Slower(PopOutPlayer.SpeedRatio));

    private void FasterButton_Click(object sender, RoutedEventArgs e) =>
        ApplySpeed(PlaybackSpeed.Faster(PopOutPlayer.SpeedRatio));

    private void SpeedBadgeButton_Click(object sender, RoutedEventArgs e) => ApplySpeed(1.0);

    /// <summary>
    /// The button label always names the next action: Pause while playing, Resume while paused.
    /// </summary>
    private async void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (PopOutPlayer.IsPlaying)
        {
            await PopOutPlayer.Pause();
            PlayPauseButton.Content = L("nvrTab.clipsResume");
        }
        else
        {
            await PopOutPlayer.Play();
            PlayPauseButton.Content = L("nvrTab.clipsPause");
        }
    }

    /// <summary>
    /// Stepping pauses playback first and updates the label, so the button doesn't keep offering
    /// Pause after the step.
    /// </summary>
    private async void StepBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (PopOutPlayer.IsPlaying)
        {
            await PopOutPlayer.Pause();
            PlayPauseButton.Content = L("nvrTab.clipsResume");
        }
        await PopOutPlayer.StepBackward();
    }

    /// <summary>
    /// Same pause-then-step sequence as StepBackButton_Click, moving forward.
    /// </summary>
    private async void StepForwardButton_Click(object sender, RoutedEventArgs e)
    {
        if (PopOutPlayer.IsPlaying)
        {
            await PopOutPlayer.Pause();
            PlayPauseButton.Content = L("nvrTab.clipsResume");
        }
        await PopOutPlayer.StepForward();
    }
}

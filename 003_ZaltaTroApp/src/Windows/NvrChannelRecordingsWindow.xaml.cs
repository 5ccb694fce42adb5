/*
 * Searches one NVR channel's recordings for a time range picked in the window, optionally filtered
 * by event types, and lists them newest first. The selected row can be played, opened in sync
 * playback, or stepped through event by event. SearchAsync builds the range and filter from the
 * controls, calls the NVR client, and keeps the rows in _currentRows, which event navigation reads
 * afterwards. Playback and export both turn a segment into a URL through GetRecordUrlAsync and ask
 * for credentials only for rtsp or rtsps URLs. Export searches the range again, plans parts and
 * writes a CSV manifest; when an ffmpeg locator was given, it also runs the video export on the
 * shared export queue off the UI thread.
 */
using ZaltaTro.App.Controls;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Lists the playable recording segments of a single NVR channel for a time range, so an operator can play,
/// sync-play or export them.
/// </summary>
public partial class NvrChannelRecordingsWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    private readonly string _channelLabel;
    /// <summary>
    /// Used by playback, sync playback and video export to get the credentials that
    /// PlaybackRtspUrl.Prepare embeds into rtsp or rtsps URLs.
    /// </summary>
    private readonly NvrPlaybackCredentials _playbackCredentials;
    /// <summary>
    /// Null turns off video export: both export paths then offer or write only the CSV manifest,
    /// and RunExportCoreAsync relies on it being non-null whenever videoPossible is true.
    /// </summary>
    private readonly IFfmpegLocator? _ffmpegLocator;
    private readonly IClipFfmpegRunner _ffmpegRunner;

    public NvrChannelRecordingsWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId, int channelId, string channelLabel, IFfmpegLocator? ffmpegLocator = null, IClipFfmpegRunner? ffmpegRunner = null)
    {
        InitializeComponent();

        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        _channelLabel = channelLabel;
        // Built here over a new SQLite-backed store for this NVR id, with a label made from it;
        // for example, nvrId 7 gives the label "NVR 7".
        _playbackCredentials = new NvrPlaybackCredentials(new SqliteLocalDeviceCredentialStore(), locale, nvrId, $"NVR {nvrId}");
        _ffmpegLocator = ffmpegLocator;
        // Without an injected runner, the default process runner is used; the locator has no such
        // fallback, so leaving it null disables video export.
        _ffmpegRunner = ffmpegRunner ?? new ClipFfmpegProcessRunner();

        // The window title and the header use the same localized template, filled with the channel
        // label and then the channel id.
        Title = string.Format(_locale.Get("nvrRecordings.title"), channelLabel, channelId);
        HeaderText.Text = string.Format(_locale.Get("nvrRecordings.title"), channelLabel, channelId);

        // The queue is shared across the app, so the handler is removed on Closed; otherwise the
        // queue would keep this window alive and keep writing to a closed window's text block.
        ExportTaskQueue.Shared.StateChanged += ExportTaskQueue_StateChanged;
        Closed += (_, _) => ExportTaskQueue.Shared.StateChanged -= ExportTaskQueue_StateChanged;
        // Called once here so the status text is filled before the queue raises its first event.
        UpdateExportQueueStatusText();

        // The first search runs when the window loads, so the list fills without a click;
        // SearchAsync catches its expected network and NVR errors itself.
        Loaded += async (_, _) => await SearchAsync();
    }

    private void ExportTaskQueue_StateChanged(object? sender, EventArgs e) =>
        Dispatcher.InvokeAsync(UpdateExportQueueStatusText);

    /// <summary>
    /// Fills the localized template with the running count, a fixed value, and the queued count.
    /// </summary>
    private void UpdateExportQueueStatusText() =>
        ExportQueueStatusText.Text = string.Format(
            _locale.Get("nvrRecordings.exportQueueStatus"),
            ExportTaskQueue.Shared.RunningCount,
            3,
            ExportTaskQueue.Shared.QueuedCount);

    /// <summary>Resolves the search range from the window's "since" selector, recomputed on each search.</summary>
    private (DateTime Begin, DateTime End) ResolveRange()
    {
        // Every range ends at the current UTC time, except the custom date, which covers one whole
        // local day.
        var now = DateTime.UtcNow;
        // No selection, or a tag that is not a string, falls back to the last 24 hours.
        if (SinceCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return (now.AddDays(-1), now);
        }

        switch (tag)
        {
            case "today":
                // Today starts at local midnight converted to UTC; for example, at UTC+2, local
                // midnight becomes 22:00 UTC on the previous day.
                return (DateTime.Today.ToUniversalTime(), now);
            case "date":
                return ResolveCustomDateRange();
            default:
                // Any other tag is read as a number of hours, so "6" gives now minus 6 hours; a
                // tag that does not parse falls back to the last day.
                if (int.TryParse(tag, out var hours))
                {
                    return (now.AddHours(-hours), now);
                }

                return (now.AddDays(-1), now);
        }
    }

    private (DateTime Begin, DateTime End) ResolveCustomDateRange()
    {
        // If no date is picked, today is used.
        var picked = CustomDatePicker.SelectedDate?.Date ?? DateTime.Today;
        // The picked date is marked as local, so the range runs from local midnight to the next
        // local midnight before conversion; on a daylight-saving change day, this span is 23 or 25
        // hours.
        var begin = DateTime.SpecifyKind(picked, DateTimeKind.Local);
        var end = DateTime.SpecifyKind(picked.AddDays(1), DateTimeKind.Local);
        return (begin.ToUniversalTime(), end.ToUniversalTime());
    }

    private void SinceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Matches the same "date" tag that ResolveRange sends to the custom range; the picker is
        // collapsed for every other choice.
        var isCustom = SinceCombo.SelectedItem is ComboBoxItem { Tag: "date" };
        CustomDatePicker.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
    }

    private int? ResolveEventTypeFilter()
    {
        // Each checked box ORs its flag into the mask; with nothing checked, null is returned, so
        // the search sends no event filter rather than a zero mask.
        int mask = 0;
        if (EventMotionCheck.IsChecked == true) mask |= NvrRecordingEventTypes.MotionDetection;
        if (EventFaceCheck.IsChecked == true) mask |= NvrRecordingEventTypes.FaceDetection;
        if (EventCrossLineCheck.IsChecked == true) mask |= NvrRecordingEventTypes.CrossLine;
        if (EventIntrusionCheck.IsChecked == true) mask |= NvrRecordingEventTypes.Intrusion;
        if (EventLoiteringCheck.IsChecked == true) mask |= NvrRecordingEventTypes.Loitering;
        if (EventPeopleGatheringCheck.IsChecked == true) mask |= NvrRecordingEventTypes.PeopleGathering;
        if (EventQuickMovingCheck.IsChecked == true) mask |= NvrRecordingEventTypes.QuickMoving;
        if (EventObjectLeftCheck.IsChecked == true) mask |= NvrRecordingEventTypes.ObjectLeft;
        if (EventHumanBodyCheck.IsChecked == true) mask |= NvrRecordingEventTypes.HumanBodyDetection;
        return mask == 0 ? null : mask;
    }

    private int? ResolveRelationOfTypes(int? eventTypeMask)
    {
        // The relation only matters when two or more event types are selected: 0 = all types, 1 = any type.
        if (eventTypeMask is null || CountSetBits(eventTypeMask.Value) < 2)
        {
            return null;
        }

        return RelationAllRadio.IsChecked == true ? 0 : 1;
    }

    private static int CountSetBits(int mask)
    {
        var count = 0;
        while (mask != 0)
        {
            // Each pass clears the lowest set bit, so the loop runs once per set bit; for example,
            // 0b1010 becomes 0b1000 and then 0, giving 2.
            mask &= mask - 1;
            count++;
        }

        return count;
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async Task SearchAsync()
    {
        var (begin, end) = ResolveRange();
        var eventType = ResolveEventTypeFilter();
        var relationOfTypes = ResolveRelationOfTypes(eventType);

        // All action buttons are disabled during the search. Play and sync only return through
        // RecordingsListBox_SelectionChanged, and if the search fails they all stay disabled.
        StatusText.Text = _locale.Get("nvrRecordings.searching");
        PlayButton.IsEnabled = false;
        SyncButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        NextEventButton.IsEnabled = false;
        PrevEventButton.IsEnabled = false;

        try
        {
            // eventType and relationOfTypes are null when no filter applies.
            var result = await _nvrClient.SearchRecordingsAsync(_nvrId, _channelId, begin, end, eventType, relationOfTypes);
            // Rows are sorted newest first, and their labels are formatted once here in local
            // time: the begin with date and time, the end with time only.
            var rows = result.Files
                .OrderByDescending(f => f.Begin)
                .Select(f => new RecordingRow
                {
                    File = f,
                    TimeRangeLabel = $"{f.Begin.ToLocalTime():g} - {f.End.ToLocalTime():t}",
                    TypeLabel = DescribeRecordType(f.RecordType)
                })
                .ToList();

            // The rows and the flag are replaced together, so event navigation indexes into the
            // same list the list box shows and knows whether it came from an event-filtered
            // search.
            _currentRows = rows;
            _currentRowsAreEventFiltered = eventType is not null;
            RecordingsListBox.ItemsSource = rows;
            ExportButton.IsEnabled = rows.Count > 0;
            UpdateEventNavButtons();
            // The count shown comes from the response's Nums value, not from rows.Count.
            StatusText.Text = rows.Count == 0
                ? _locale.Get("nvrRecordings.empty")
                : string.Format(_locale.Get("nvrRecordings.resultCount"), result.Nums);
        }
        catch (NvrException ex)
        {
            // On failure, the previous rows and _currentRows are left as they were.
            StatusText.Text = string.Format(_locale.Get("nvrRecordings.searchFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            // A transport failure is reported as the device being offline.
            StatusText.Text = _locale.Get("addNvr.offlineError");
        }
    }

    /// <summary>
    /// Joins the names of the known flags with " + "; for example, a value with the motion and
    /// intrusion bits set gives "Motion + Intrusion".
    /// </summary>
    private static string DescribeRecordType(long recordType)
    {
        var names = new List<string>();
        if ((recordType & NvrRecordingEventTypes.MotionDetection) != 0) names.Add("Motion");
        if ((recordType & NvrRecordingEventTypes.FaceDetection) != 0) names.Add("Face");
        if ((recordType & NvrRecordingEventTypes.CrossLine) != 0) names.Add("Cross Line");
        if ((recordType & NvrRecordingEventTypes.Intrusion) != 0) names.Add("Intrusion");
        if ((recordType & NvrRecordingEventTypes.ObjectLeft) != 0) names.Add("Object Left");
        if ((recordType & NvrRecordingEventTypes.HumanBodyDetection) != 0) names.Add("Human Body");
        if ((recordType & NvrRecordingEventTypes.Loitering) != 0) names.Add("Loitering");
        if ((recordType & NvrRecordingEventTypes.PeopleGathering) != 0) names.Add("People Gathering");
        if ((recordType & NvrRecordingEventTypes.QuickMoving) != 0) names.Add("Quick Moving");

        // Bits outside the known event types are shown as a raw hex value.
        var unknownBits = recordType & ~60851972L;
        if (unknownBits != 0)
        {
            names.Add($"0x{unknownBits:X}");
        }

        // A value of 0 produces no names and is shown as its decimal number.
        return names.Count == 0 ? recordType.ToString() : string.Join(" + ", names);
    }

    private void RecordingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Play and sync need exactly one selected row; with several rows selected, both stay
        // disabled.
        var hasSelection = RecordingsListBox.SelectedItems.Count == 1;
        PlayButton.IsEnabled = hasSelection;
        SyncButton.IsEnabled = hasSelection;
        UpdateEventNavButtons();
    }

    private void UpdateEventNavButtons()
    {
        // Navigation is offered only for a non-empty, event-filtered result with at most one
        // selected row, because the next index is computed from the single selected item.
        var enabled = _currentRowsAreEventFiltered && _currentRows.Count > 0 && RecordingsListBox.SelectedItems.Count <= 1;
        NextEventButton.IsEnabled = enabled;
        PrevEventButton.IsEnabled = enabled;
    }

    private int CurrentRowIndex() =>
        RecordingsListBox.SelectedItem is RecordingRow row ? _currentRows.IndexOf(row) : -1;

    private async void NextEventButton_Click(object sender, RoutedEventArgs e) => await JumpToAdjacentEventAsync(forward: true);

    private async void PrevEventButton_Click(object sender, RoutedEventArgs e) => await JumpToAdjacentEventAsync(forward: false);

    private async Task JumpToAdjacentEventAsync(bool forward)
    {
        // The navigator receives the row count, the current index (-1 when none) and the
        // direction; a null result means there is no row to move to.
        var next = EventFilteredRecordingNavigator.NextIndex(_currentRows.Count, CurrentRowIndex(), forward);
        if (next is null)
        {
            StatusText.Text = forward ? _locale.Get("nvrRecordings.noNextEvent") : _locale.Get("nvrRecordings.noPrevEvent");
            return;
        }

        // Setting the selection raises SelectionChanged, which updates the buttons before playback
        // starts.
        RecordingsListBox.SelectedItem = _currentRows[next.Value];
        RecordingsListBox.ScrollIntoView(RecordingsListBox.SelectedItem);
        await PlaySelectedAsync();
    }

    private async void RecordingsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecordingsListBox.SelectedItem is RecordingRow)
        {
            await PlaySelectedAsync();
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e) => await PlaySelectedAsync();

    private async Task PlaySelectedAsync()
    {
        if (RecordingsListBox.SelectedItem is not RecordingRow row)
        {
            return;
        }

        try
        {
            // A null URL means the NVR gave no playable stream for this segment's file and time
            // span.
            var url = await _nvrClient.GetRecordUrlAsync(_nvrId, _channelId, row.File.FileName, row.File.Begin, row.File.End);
            if (url is null)
            {
                MessageBox.Show(
                    _locale.Get("nvrRecordings.noPlayableUrl"),
                    "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DeviceCredential? credential = null;
            // Only rtsp or rtsps URLs ask for credentials; other schemes and strings that do not
            // parse go on without one.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                uri.Scheme is "rtsp" or "rtsps")
            {
                // The prompt is owned by this window; a null result stops playback with a warning.
                credential = _playbackCredentials.GetOrPrompt(this);
                if (credential is null)
                {
                    MessageBox.Show(
                        _locale.Get("nvrSync.reasonNoCredentials"),
                        "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // A null result from Prepare is reported the same way as a missing URL.
            var playback = PlaybackRtspUrl.Prepare(url, credential?.Username, credential?.Password);
            if (playback is null)
            {
                MessageBox.Show(
                    _locale.Get("nvrRecordings.noPlayableUrl"),
                    "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A malformed prepared URL throws UriFormatException here, which the second catch
            // reports.
            var mediaUri = new Uri(playback.Url, UriKind.Absolute);
            // The player is owned by this window and shown before loading, so it is visible while
            // the stream opens; no detection rows are passed for an NVR recording.
            var player = new RecordingPlayerWindow
            {
                Owner = this
            };
            player.Show();
            await player.LoadAsync(mediaUri, new List<DetectionRowItem>(), -1, TimeSpan.Zero, false, null);
        }
        catch (NvrException ex)
        {
            MessageBox.Show(
                string.Format(_locale.Get("nvrTab.clipsPlayFailed"), ex.Message),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (UriFormatException ex)
        {
            MessageBox.Show(
                string.Format(_locale.Get("discovery.recordingsPlayFailed"), ex.Message),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (HttpRequestException)
        {
            // A network failure goes to the status line instead of a message box.
            StatusText.Text = _locale.Get("addNvr.offlineError");
        }
    }

    private void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecordingsListBox.SelectedItem is not RecordingRow row)
        {
            return;
        }

        // Sync playback starts at the selected segment's begin time and receives the GetOrPrompt
        // method itself, so it can ask for credentials when it needs them.
        var window = new SyncPlaybackWindow(_nvrClient, _nvrId, _channelId, row.File.Begin, _playbackCredentials.GetOrPrompt)
        {
            Owner = this
        };
        window.Show();
    }

    /// <summary>
    /// The preference key that both export paths read the last folder from and store it under.
    /// </summary>
    private const string LastExportFolderKey = "export.lastFolder";

    /// <summary>
    /// True while <see cref="_currentRows"/> is the result of an event-filtered search; only then are the
    /// next/previous-event buttons enabled.
    /// </summary>
    private bool _currentRowsAreEventFiltered;

    /// <summary>
    /// The current search result, index-aligned with the list box, kept so next/prev event navigation can find
    /// the next/previous item.
    /// </summary>
    private List<RecordingRow> _currentRows = new();

    /// <summary>
    /// Per-user preferences store; the last export folder is remembered here.
    /// </summary>
    private readonly UiPreferencesStore _uiPreferences = new();

    /// <summary>
    /// Exports the selected segments (or the whole current search range when nothing is selected) to one
    /// time-ordered video plus a CSV manifest. Only the manifest is written when no ffmpeg locator is available
    /// or the operator picks a CSV file name.
    /// </summary>
    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Selected rows give a span from the earliest begin to the latest end; for example, rows
        // 10:00-10:15 and 11:00-11:10 give 10:00-11:10, which also covers the hour between them.
        // With no selection, the window's current range is used.
        var selected = RecordingsListBox.SelectedItems.OfType<RecordingRow>().ToList();
        DateTime begin;
        DateTime end;
        if (selected.Count > 0)
        {
            begin = selected.Min(r => r.File.Begin);
            end = selected.Max(r => r.File.End);
        }
        else
        {
            (begin, end) = ResolveRange();
        }

        // Both export buttons stay disabled for the whole flow; the finally block turns them back
        // on only if the list still has items.
        QuickExportButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        try
        {
            // The range is searched again without event filters, so the export takes every
            // recording in the span, not only the rows shown.
            var response = await _nvrClient.SearchRecordingsAsync(_nvrId, _channelId, begin, end);
            var plan = ClipExportPlanner.Plan(response.Files, begin, end);
            if (plan.Parts.Count == 0)
            {
                StatusText.Text = _locale.Get("nvrRecordings.exportNone");
                return;
            }

            // An optional annotation recorded in the manifest; cancelling the dialog cancels the export.
            if (!ExportAnnotationDialog.Prompt(this, out var exportAnnotation))
            {
                return;
            }

            // Video needs an ffmpeg locator; without one, the dialog offers CSV files and all
            // files, and suggests a .csv name.
            var videoPossible = _ffmpegLocator is not null;

            // The dialog opens in the remembered folder, or in the Videos folder, as resolved by
            // OneStepExportDestination.
            var folder = OneStepExportDestination.ResolveFolder(
                await _uiPreferences.GetAsync(LastExportFolderKey), MyVideosPath());

            var dialog = new SaveFileDialog
            {
                Filter = videoPossible
                    ? "MP4 video (*.mp4)|*.mp4|CSV manifest only (*.csv)|*.csv"
                    : "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = ClipExportPlanner.SuggestFileName(_channelLabel, begin, end, videoPossible ? "mp4" : "csv"),
                InitialDirectory = folder
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The chosen folder is stored without awaiting, so the preference write does not delay
            // the export.
            var chosenFolder = Path.GetDirectoryName(dialog.FileName);
            if (!string.IsNullOrEmpty(chosenFolder))
            {
                _ = _uiPreferences.SetAsync(LastExportFolderKey, chosenFolder);
            }

            await RunExportCoreAsync(plan, dialog.FileName, videoPossible, exportAnnotation);
        }
        catch (Exception ex) when (IsExportFailureException(ex))
        {
            ReportExportFailure(ex);
        }
        finally
        {
            var hasResults = RecordingsListBox.Items.Count > 0;
            QuickExportButton.IsEnabled = hasResults;
            ExportButton.IsEnabled = hasResults;
        }
    }

    /// <summary>
    /// One-step export: no annotation or save-file dialog. The file goes to the destination resolved from the
    /// last export folder (or the Videos folder) under a suggested file name. Same segment resolution and export
    /// core as <see cref="ExportButton_Click"/>.
    /// </summary>
    private async void QuickExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Span resolution is the same as in ExportButton_Click: the selected rows' earliest begin
        // and latest end, or the current range.
        var selected = RecordingsListBox.SelectedItems.OfType<RecordingRow>().ToList();
        DateTime begin;
        DateTime end;
        if (selected.Count > 0)
        {
            begin = selected.Min(r => r.File.Begin);
            end = selected.Max(r => r.File.End);
        }
        else
        {
            (begin, end) = ResolveRange();
        }

        QuickExportButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        try
        {
            var response = await _nvrClient.SearchRecordingsAsync(_nvrId, _channelId, begin, end);
            var plan = ClipExportPlanner.Plan(response.Files, begin, end);
            if (plan.Parts.Count == 0)
            {
                StatusText.Text = _locale.Get("nvrRecordings.exportNone");
                return;
            }

            var videoPossible = _ffmpegLocator is not null;
            // Combines the remembered folder or the Videos fallback with the suggested name; the
            // directory is created because the resolved folder may not exist yet.
            var destination = OneStepExportDestination.ResolvePath(
                await _uiPreferences.GetAsync(LastExportFolderKey),
                MyVideosPath(),
                ClipExportPlanner.SuggestFileName(_channelLabel, begin, end, videoPossible ? "mp4" : "csv"));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // No annotation dialog on the one-step path.
            await RunExportCoreAsync(plan, destination, videoPossible, exportAnnotation: null);
        }
        catch (Exception ex) when (IsExportFailureException(ex))
        {
            ReportExportFailure(ex);
        }
        finally
        {
            var hasResults = RecordingsListBox.Items.Count > 0;
            QuickExportButton.IsEnabled = hasResults;
            ExportButton.IsEnabled = hasResults;
        }
    }

    /// <summary>The operator's Videos folder, the default export destination root.</summary>
    private static string MyVideosPath() => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    private async Task RunExportCoreAsync(ClipExportPlan plan, string destinationFileName, bool videoPossible, string? exportAnnotation)
    {
        // URLs are fetched one part at a time in plan order, so urls[i] matches plan.Parts[i]; a
        // null entry is kept in place rather than dropped.
        var urls = new List<string?>();
        foreach (var part in plan.Parts)
        {
            urls.Add(await _nvrClient.GetRecordUrlAsync(_nvrId, _channelId, part.File.FileName, part.File.Begin, part.File.End));
        }

        // A .csv name, in any letter case, means manifest only even when video is possible;
        // otherwise the manifest sits next to the video, so clip.mp4 gets clip.csv.
        var manifestOnly = !videoPossible || destinationFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
        var csvPath = manifestOnly
            ? destinationFileName
            : Path.ChangeExtension(destinationFileName, ".csv");

        var csv = ClipExportPlanner.BuildManifest(plan, $"{_channelLabel} ({_channelId})", urls, exportAnnotation);
        // The manifest is written as UTF-8 with a byte order mark.
        await File.WriteAllTextAsync(csvPath, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        if (manifestOnly)
        {
            StatusText.Text = string.Format(_locale.Get("nvrRecordings.exportDone"), plan.Parts.Count);
            // A positive gap from the plan is reported with the part count and the gap as hours,
            // minutes and seconds.
            if (plan.Gap > TimeSpan.Zero)
            {
                MessageBox.Show(
                    string.Format(_locale.Get("nvrRecordings.exportGap"), plan.Parts.Count, plan.Gap.ToString(@"hh\:mm\:ss")),
                    "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // RTSP playback URLs need the NVR credentials embedded before ffmpeg can open them.
        DeviceCredential? credential = null;
        // The credential prompt appears only if at least one URL uses rtsp or rtsps; declining it
        // ends the export after the manifest has already been written.
        if (urls.Any(u => u is not null && Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
            uri.Scheme is "rtsp" or "rtsps"))
        {
            credential = _playbackCredentials.GetOrPrompt(this);
            if (credential is null)
            {
                StatusText.Text = _locale.Get("nvrSync.reasonNoCredentials");
                return;
            }
        }

        // ffmpegUrls stays index-aligned with urls: null entries stay null, and when Prepare
        // returns null the raw URL is used instead.
        var ffmpegUrls = new List<string?>(urls.Count);
        foreach (var url in urls)
        {
            if (url is null)
            {
                ffmpegUrls.Add(null);
                continue;
            }

            var playback = PlaybackRtspUrl.Prepare(url, credential?.Username, credential?.Password);
            ffmpegUrls.Add(playback?.Url ?? url);
        }

        // Progress captures the UI context when it is created, so reports from the exporter
        // running in Task.Run update the status text on the UI thread.
        var progress = new Progress<(int Done, int Total)>(p =>
            StatusText.Text = string.Format(_locale.Get("nvrRecordings.exportingVideo"), p.Done, p.Total));

        // Opt-in watermark, read on the UI thread before the off-thread hop; null when the checkbox is unchecked.
        var watermarkText = WatermarkCheck.IsChecked == true
            ? WatermarkFilterBuilder.BuildWatermarkText(_channelLabel, DateTime.Now)
            : null;

        // Shows 0 of the planned part count before the queued job starts.
        StatusText.Text = string.Format(_locale.Get("nvrRecordings.exportingVideo"), 0, plan.Parts.Count);

        // The ffmpeg work runs on the shared export queue, hopped off the UI thread.
        var result = await ExportTaskQueue.Shared.EnqueueAsync(() => Task.Run(
            () => ClipVideoExporter.ExportAsync(plan, ffmpegUrls, destinationFileName, _ffmpegLocator!, _ffmpegRunner, progress, watermarkText: watermarkText)));
        // The count comes from the written files, which can be fewer than the planned parts, for
        // example when segments had no URL.
        StatusText.Text = string.Format(_locale.Get("nvrRecordings.exportVideoDone"), result.WrittenFiles.Count);

        if (plan.Gap > TimeSpan.Zero)
        {
            MessageBox.Show(
                string.Format(_locale.Get("nvrRecordings.exportVideoGap"), result.WrittenFiles.Count, plan.Gap.ToString(@"hh\:mm\:ss")),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Segments without a URL are counted by the exporter and reported separately from any gap.
        if (result.SkippedNoUrl > 0)
        {
            MessageBox.Show(
                string.Format(_locale.Get("nvrRecordings.exportVideoNoUrl"), result.SkippedNoUrl),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Exception types the video-export flow may surface that the operator can act on — a search/parse failure,
    /// a network or disk problem, or a missing/undownloadable ffmpeg (what an antivirus false positive looks
    /// like on a fresh Windows box) or a per-segment slice failure.
    /// </summary>
    private static bool IsExportFailureException(Exception ex) =>
        ex is NvrException
            or HttpRequestException
            or IOException
            or UnauthorizedAccessException
            or FfmpegProvisioningException
            or ClipVideoExportException
            or Win32Exception;

    /// <summary>
    /// Shows the export error in the status line and, for the ffmpeg/process-level failures a missing ffmpeg
    /// download or an antivirus block produce, a dedicated antivirus hint instead of leaving the
    /// operator to guess why a known-good export failed only on their machine.
    /// </summary>
    private void ReportExportFailure(Exception ex)
    {
        // The status line always shows the message; the antivirus hint is added only for the
        // ffmpeg and process-level types, not for NVR, network or disk errors.
        StatusText.Text = string.Format(_locale.Get("nvrRecordings.exportFailed"), ex.Message);
        if (ex is FfmpegProvisioningException or ClipVideoExportException or Win32Exception)
        {
            MessageBox.Show(
                _locale.Get("nvrRecordings.exportFailedAntivirusHint"),
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Closing raises Closed, which removes the export queue handler added in the constructor.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One selectable recording segment. The display labels are formatted eagerly when the row is built.
    /// </summary>
    private sealed class RecordingRow
    {
        /// <summary>
        /// The NVR record behind the row; its file name and times are passed to GetRecordUrlAsync,
        /// and its begin and end bound the export span.
        /// </summary>
        public required NvrRecordingFile File { get; init; }

        public required string TimeRangeLabel { get; init; }

        public required string TypeLabel { get; init; }
    }
}

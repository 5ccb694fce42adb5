/*
 * Lists one device's recorded clips in pages of 50, filtered by a time window and an optional
 * detection class, and lets the user play or export the selected clip. The Loaded event, each
 * filter change and Refresh reset the shared paging offset and call LoadClipsAsync, which fetches
 * a page of clips plus up to 200 detections, rebuilds the class combo from those detections and
 * counts detections per clip. Load More advances the offset and appends to the rows already shown.
 * Playback refetches detections to build trigger rows for the player window, and export downloads
 * the clip's segment through one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace ZaltaTro.App.Windows;

public partial class CameraClipsWindow : Window
{
    private readonly IRecordingClient _recordingClient;
    private readonly LocaleCatalog _locale;
    private readonly int _deviceId;
    private readonly string _cameraName;
    /// <summary>
    /// Shared by every instance of the window, and the infinite timeout stops long clip downloads
    /// from being cut off by HttpClient's default timeout.
    /// </summary>
    private static readonly HttpClient ExportHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Offset of the next clip page: each non-appending reload resets it to 0 and each Load More
    /// raises it by PageSize, giving 0, then 50, then 100.
    /// </summary>
    private int _offset;
    private const int PageSize = 50;

    public CameraClipsWindow(
        IRecordingClient recordingClient,
        LocaleCatalog locale,
        int deviceId,
        string cameraName)
    {
        InitializeComponent();
        _recordingClient = recordingClient;
        _locale = locale;
        _deviceId = deviceId;
        _cameraName = cameraName;

        Title = string.Format(_locale.Get("cameraWallTab.clipsWindowTitle"), _cameraName);
        HeaderText.Text = string.Format(_locale.Get("cameraWallTab.clipsWindowTitle"), _cameraName);

        Loaded += async (_, _) =>
        {
            await LoadClipsAsync(append: false);
        };
    }

    /// <summary>
    /// Maps the selected item's Tag to a lower time bound. "today" gives local midnight, and "all",
    /// no selection or an unknown tag give null, meaning no bound. A numeric tag counts hours back
    /// from now in UTC, so "24" yields UtcNow minus 24 hours.
    /// </summary>
    private DateTime? ResolveSinceFilter()
    {
        if (SinceCombo.SelectedItem is not ComboBoxItem item)
            return null;

        var tag = item.Tag as string;
        if (tag == "today")
            return DateTime.Today;
        if (tag == "all")
            return null;
        if (int.TryParse(tag, out var hours))
            return DateTime.UtcNow.AddHours(-hours);

        return null;
    }

    private async void SinceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored, and the Loaded
        // handler performs the first load.
        if (!IsLoaded) return;
        _offset = 0;
        await LoadClipsAsync(append: false);
    }

    private string? ResolveClassNameFilter() =>
        (TypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Set while PopulateTypeCombo rebuilds the items, so clearing and reselecting them does not
    /// start a second load from inside LoadClipsAsync.
    /// </summary>
    private bool _suppressTypeReload;

    private void PopulateTypeCombo(IEnumerable<string> classNames)
    {
        // Read before the items are cleared so that the user's class choice survives the rebuild
        // if that class still appears. Otherwise the selection falls back to All, whose null Tag
        // means no class filter.
        var previous = ResolveClassNameFilter();
        _suppressTypeReload = true;
        try
        {
            TypeCombo.Items.Clear();
            var allItem = new ComboBoxItem
            {
                Content = _locale.Get("cameraWallTab.clipsTypeAll"),
                Tag = null,
            };
            TypeCombo.Items.Add(allItem);

            var selected = allItem;
            // Distinct compares names case-sensitively, while the sort ignores case.
            foreach (var className in classNames
                .Distinct()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                var item = new ComboBoxItem { Content = className, Tag = className };
                TypeCombo.Items.Add(item);
                if (className == previous)
                    selected = item;
            }

            TypeCombo.SelectedItem = selected;
        }
        finally
        {
            _suppressTypeReload = false;
        }
    }

    private async void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTypeReload) return;
        _offset = 0;
        await LoadClipsAsync(append: false);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _offset = 0;
        await LoadClipsAsync(append: false);
    }

    private async void LoadMoreButton_Click(object sender, RoutedEventArgs e)
    {
        _offset += PageSize;
        await LoadClipsAsync(append: true);
    }

    private async Task LoadClipsAsync(bool append)
    {
        var since = ResolveSinceFilter();
        try
        {
            var clips = await _recordingClient.GetClipsAsync(
                cameraMac: null,
                since: since,
                deviceId: _deviceId,
                limit: PageSize,
                offset: _offset);

            // Detections are always fetched from offset 0, appends included, so the class list and
            // the per-clip counts come from at most the first 200 detections returned.
            var detections = await _recordingClient.GetDetectionsAsync(
                cameraMac: null,
                since: since,
                className: null,
                deviceId: _deviceId,
                limit: 200,
                offset: 0);

            PopulateTypeCombo(detections
                .Select(d => d.ClassName)
                .Where(c => !string.IsNullOrEmpty(c)));

            var selectedType = ResolveClassNameFilter();
            // Only detections attached to a clip are counted, and only those of the chosen class
            // when one is selected. For example, a clip with two person detections and one car
            // detection counts 3 under All and 2 under person.
            var detectionCountByClip = detections
                .Where(d => d.ClipId != null && (selectedType == null || d.ClassName == selectedType))
                .GroupBy(d => d.ClipId!)
                .ToDictionary(g => g.Key, g => g.Count());

            var rows = new List<ClipCardRow>();
            // When appending, the rows already bound are kept and the new page follows them. A new
            // list is always assigned, so the ListBox rebinds to it.
            if (append && ClipsListBox.ItemsSource is IEnumerable<ClipCardRow> existing)
                rows.AddRange(existing);
            foreach (var clip in clips)
            {
                var count = detectionCountByClip.GetValueOrDefault(clip.Id);
                // With a class selected, any clip that has no matching detection is left out of
                // the page.
                if (selectedType != null && count == 0)
                    continue;

                rows.Add(new ClipCardRow
                {
                    Clip = clip,
                    CameraLabel = _cameraName,
                    DetectionCount = count,
                    DetectionCountLabel = string.Format(
                        _locale.Get("nvrTab.clipsDetectionCount"),
                        count)
                });
            }

            ClipsListBox.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Load More is shown only after a full page, so 50 clips shows it and 37 hides it. The
            // check uses the unfiltered clip count, so a page thinned by the class filter can
            // still offer more.
            LoadMoreButton.Visibility = clips.Count == PageSize ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (RecordingException ex)
        {
            EmptyText.Text = string.Format(_locale.Get("nvrTab.clipsLoadFailed"), ex.Message);
            EmptyText.Visibility = Visibility.Visible;
        }
        catch (HttpRequestException)
        {
            EmptyText.Text = _locale.Get("addNvr.offlineError");
            EmptyText.Visibility = Visibility.Visible;
        }
    }

    private void ClipsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Play and Export are enabled only while a clip is selected, and any change of selection
        // clears the last export status.
        var hasSelection = ClipsListBox.SelectedItem is ClipCardRow;
        PlayButton.IsEnabled = hasSelection;
        ExportButton.IsEnabled = hasSelection;
        ExportStatusText.Text = string.Empty;
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (ClipsListBox.SelectedItem is not ClipCardRow row)
            return;

        var clip = row.Clip;
        var dialog = new SaveFileDialog
        {
            Title = _locale.Get("cameraWallTab.clipsExportDialogTitle"),
            Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*",
            FileName = ClipExportFileName.For(_deviceId, clip.StartedAt, clip.ClosedAt, Path.GetFileName(clip.SegmentPath))
        };

        if (dialog.ShowDialog() != true)
            return;

        ExportStatusText.Text = _locale.Get("cameraWallTab.clipsExportSaving");
        var exporter = new ClipExporter(ExportHttp);
        var result = await exporter.ExportAsync(clip.SegmentPath, dialog.FileName, true);

        // If the user picked another clip while the export ran, the result is dropped, because
        // changing the selection already cleared the status text.
        if (!ReferenceEquals(ClipsListBox.SelectedItem, row)) return;

        // Written, Truncated and Unverifiable messages include byte counts. Any other outcome
        // shows the generic failure text, with Detail appended when it is not blank.
        ExportStatusText.Text = result.Outcome switch
        {
            ClipExportOutcome.Written => string.Format(
                _locale.Get("cameraWallTab.clipsExportSaved"), result.BytesWritten),
            ClipExportOutcome.NoUrl => _locale.Get("cameraWallTab.clipsExportNoUrl"),
            ClipExportOutcome.Truncated => string.Format(
                _locale.Get("cameraWallTab.clipsExportTruncated"),
                result.BytesWritten, result.ExpectedBytes),
            ClipExportOutcome.Unverifiable => string.Format(
                _locale.Get("cameraWallTab.clipsExportUnverifiable"), result.BytesWritten),
            ClipExportOutcome.DestinationExists => _locale.Get("cameraWallTab.clipsExportExists"),
            _ => _locale.Get("cameraWallTab.clipsExportFailed") +
                (string.IsNullOrWhiteSpace(result.Detail) ? "" : $" ({result.Detail})"),
        };
    }

    private async void ClipsListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ClipsListBox.SelectedItem is ClipCardRow)
            await PlaySelectedAsync();
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        await PlaySelectedAsync();
    }

    private async Task PlaySelectedAsync()
    {
        if (ClipsListBox.SelectedItem is not ClipCardRow row)
            return;

        try
        {
            // No since bound is passed here, so the clip's trigger list does not depend on the
            // current time filter. It is still capped at 200 detections.
            var detections = await _recordingClient.GetDetectionsAsync(
                cameraMac: null,
                since: null,
                className: null,
                deviceId: _deviceId,
                limit: 200,
                offset: 0);

            // Keeps only this clip's detections, ordered by their offset into the clip so the
            // player lists them in playback order.
            var triggerRows = detections
                .Where(d => d.ClipId == row.Clip.Id)
                .OrderBy(d => d.TimestampOffsetSeconds)
                .Select(d => new DetectionRowItem { Detection = d })
                .ToList();

            // SegmentPath must form an absolute URI, such as a rooted file path. If it does not,
            // the UriFormatException handler below reports the failure.
            var localPath = new Uri(row.Clip.SegmentPath, UriKind.Absolute);

            var player = new RecordingPlayerWindow
            {
                Owner = this,
            };
            player.Show();
            await player.LoadAsync(
                localPath,
                triggerRows,
                startIndex: -1,
                startPosition: TimeSpan.Zero,
                isLiveStream: false);
        }
        catch (RecordingException ex)
        {
            MessageBox.Show(
                string.Format(_locale.Get("nvrTab.clipsPlayFailed"), ex.Message),
                "FenvoRix Windows",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (UriFormatException ex)
        {
            MessageBox.Show(
                string.Format(_locale.Get("discovery.recordingsPlayFailed"), ex.Message),
                "FenvoRix Windows",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (HttpRequestException)
        {
            MessageBox.Show(
                _locale.Get("addNvr.offlineError"),
                "FenvoRix Windows",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

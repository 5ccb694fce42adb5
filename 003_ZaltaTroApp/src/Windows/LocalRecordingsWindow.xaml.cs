/*
 * Lists the .mp4 files in a camera's segment directory, taken from the recording coordinator's
 * status for the given MAC, and lets the user play one file or merge several. The list is filled
 * once, in the constructor. Selection changes enable Play for exactly one row and Merge for two or
 * more. A merge orders the paths with LocalSegmentMerger, asks for an output file and runs on a
 * worker thread while progress updates the status text. Play opens an owned RecordingPlayerWindow
 * on the file's URI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>WPF window for browsing and merging locally recorded MP4 segments.</summary>
public partial class LocalRecordingsWindow : Window
{
    private readonly CameraRecordingCoordinator _recordingCoordinator;
    private readonly LocaleCatalog _locale;
    private readonly string _mac;
    private readonly string _displayName;
    private readonly IFfmpegLocator _ffmpegLocator;
    private readonly IClipFfmpegRunner _ffmpegRunner;

    public LocalRecordingsWindow(
        CameraRecordingCoordinator recordingCoordinator,
        LocaleCatalog locale,
        string mac,
        string displayName,
        IFfmpegLocator? ffmpegLocator = null,
        IClipFfmpegRunner? ffmpegRunner = null)
    {
        InitializeComponent();
        _recordingCoordinator = recordingCoordinator;
        _locale = locale;
        _mac = mac;
        _displayName = displayName;
        // Both collaborators can be injected. Otherwise the coordinator's locator and a new
        // process runner are used.
        _ffmpegLocator = ffmpegLocator ?? recordingCoordinator.FfmpegLocator;
        _ffmpegRunner = ffmpegRunner ?? new ClipFfmpegProcessRunner();

        Title = string.Format(_locale.Get("discovery.recordingsWindowTitle"), _displayName);
        // Runs after InitializeComponent because it fills controls defined in the XAML.
        LoadRecordings();
    }

    private void LoadRecordings()
    {
        var status = _recordingCoordinator.GetStatus(_mac);
        var segDir = status.SegmentDirectory;
        var rows = new List<LocalRecordingRow>();

        try
        {
            if (Directory.Exists(segDir))
            {
                // Sorted by file name, descending and case-insensitive, not by write time.
                foreach (var path in Directory.GetFiles(segDir, "*.mp4")
                             .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                {
                    var info = new FileInfo(path);
                    rows.Add(new LocalRecordingRow
                    {
                        FullPath = path,
                        FileName = info.Name,
                        LastWriteTimeText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        SizeText = FormatFileSize(info.Length),
                    });
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // On failure the rows gathered before the error are still bound below, so the list may
            // be partial.
            MessageBox.Show(
                string.Format(_locale.Get("discovery.recordingsLoadFailed"), ex.Message),
                "FenvoRix Windows",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        RecordingsListBox.ItemsSource = rows;
        // The empty text is shown whenever no rows were collected, including after a failed load.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is TB. Bytes are shown without
    /// decimals: 1023 gives "1023 B" and 1536 gives "1.5 KB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        int unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{size:0} {units[unitIndex]}" : $"{size:0.0} {units[unitIndex]}";
    }

    private void RecordingsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selectedCount = RecordingsListBox.SelectedItems.OfType<LocalRecordingRow>().Count();
        PlayButton.IsEnabled = selectedCount == 1;
        // Play needs exactly one selected row, and Merge needs at least two.
        MergeButton.IsEnabled = selectedCount >= 2;
    }

    private async void MergeButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = RecordingsListBox.SelectedItems.OfType<LocalRecordingRow>()
            .Select(r => r.FullPath);
        // The check comes after ordering, because the ordered list is what the merge actually
        // receives.
        var ordered = LocalSegmentMerger.OrderSegments(selected);
        if (ordered.Count < 2)
        {
            StatusText.Text = _locale.Get("discovery.recordingsMergeNeedTwo");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "MP4 video (*.mp4)|*.mp4",
            FileName = LocalSegmentMerger.SuggestOutputFileName(ordered),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Both actions stay disabled while the merge runs. The finally block turns them back on
        // from the current selection.
        MergeButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        try
        {
            // Progress<T> is created on the UI thread, so its callback updates StatusText there
            // even though the merge runs inside Task.Run.
            var progress = new Progress<(int phase, int total)>(p =>
            {
                StatusText.Text = string.Format(_locale.Get("discovery.recordingsMerging"), p.phase, p.total);
            });

            // The first status shows phase 0 of Count + 1, before the merger reports any progress.
            StatusText.Text = string.Format(_locale.Get("discovery.recordingsMerging"), 0, ordered.Count + 1);
            var result = await Task.Run(() => LocalSegmentMerger.MergeAsync(
                ordered,
                dialog.FileName,
                _ffmpegLocator,
                _ffmpegRunner,
                progress));

            // Any strategy other than a stream-copy concat is reported with the re-encoded
            // message.
            var doneKey = result.Strategy == LocalSegmentMergeStrategy.ConcatDemuxerCopy
                ? "discovery.recordingsMergeDone"
                : "discovery.recordingsMergeDoneReencoded";
            StatusText.Text = string.Format(
                _locale.Get(doneKey),
                result.SegmentCount,
                Path.GetFileName(result.OutputPath));
        }
        catch (Exception ex) when (ex is LocalSegmentMergeException
                                      or FfmpegProvisioningException
                                      or ClipVideoExportException
                                      or ArgumentException
                                      or IOException
                                      or UnauthorizedAccessException
                                      or Win32Exception)
        {
            // Only the listed exception types are shown here. Any other type is not caught by this
            // handler.
            StatusText.Text = string.Format(_locale.Get("discovery.recordingsMergeFailed"), ex.Message);
        }
        finally
        {
            // The handler is reused only to recompute button state and never reads its event args,
            // so null is passed.
            RecordingsListBox_SelectionChanged(RecordingsListBox, null!);
        }
    }

    private async void RecordingsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click plays only when a single row is selected.
        if (RecordingsListBox.SelectedItems.Count == 1 &&
            RecordingsListBox.SelectedItem is LocalRecordingRow)
        {
            await PlaySelectedAsync();
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        await PlaySelectedAsync();
    }

    private async Task PlaySelectedAsync()
    {
        if (RecordingsListBox.SelectedItem is not LocalRecordingRow row)
        {
            return;
        }

        try
        {
            var fileUri = new Uri(row.FullPath, UriKind.Absolute);
            var player = new RecordingPlayerWindow { Owner = this };
            player.Show();
            // Opens the file with an empty detection list, so the player has no detections to
            // show.
            await player.LoadAsync(fileUri, new List<DetectionRowItem>(), -1, TimeSpan.Zero);
        }
        catch (UriFormatException ex)
        {
            MessageBox.Show(
                string.Format(_locale.Get("discovery.recordingsPlayFailed"), ex.Message),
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

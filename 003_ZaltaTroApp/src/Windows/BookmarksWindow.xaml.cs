/*
 * Shows recording bookmarks from the shared store in a searchable grid. The user can open a
 * bookmark in a player at its saved offset, delete it, or export the current search to CSV. Each
 * handler reads BookmarkServices.Store when it runs, and stops with a status message or silently
 * when the store is null. RefreshAsync fills the grid. Loading, searching and deleting all end in
 * it, and every result is wrapped in a BookmarkRow for display.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.Core.Recording.Bookmarks;
using ZaltaTro.App.Localization;
using Microsoft.Win32;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Recording bookmarks -- searchable list, open-at-offset, delete, CSV
/// export. Reads <see cref="BookmarkStore"/> (local SQLite only, no
/// network). The store lives in <see cref="BookmarkServices.Store"/> --
/// this window never owns/closes the connection.
/// </summary>
public partial class BookmarksWindow : Window
{
    /// <summary>
    /// Resolves a localization key for strings composed by this
    /// code-behind, falling back to the key itself.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public BookmarksWindow()
    {
        InitializeComponent();
        // The first search runs once the window has loaded, so the grid starts with the results
        // for an empty search box, which sends a null query.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var store = BookmarkServices.Store;
        if (store is null)
        {
            StatusText.Text = L("bookmarks.storeUnavailable");
            return;
        }
        try
        {
            // A blank or whitespace-only box is sent as a null query rather than an empty string,
            // and results are capped at 500 rows either way.
            var query = SearchBox.Text.Trim();
            var rows = await store.SearchAsync(
                query.Length == 0 ? null : query,
                clipPath: null,
                limit: 500);
            // Only a SqliteException becomes a status message here; any other exception from the
            // search passes up to the awaiting handler.
            BookmarksGrid.ItemsSource = rows.Select(b => new BookmarkRow(b)).ToList();
            StatusText.Text = string.Format(L("bookmarks.countStatus"), rows.Count);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            StatusText.Text = string.Format(L("bookmarks.searchFailedStatus"), ex.Message);
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await RefreshAsync();
        }
    }

    private void BookmarksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Open and Delete are enabled only while a BookmarkRow is selected, but both handlers
        // still check the selection themselves.
        var selected = BookmarksGrid.SelectedItem is BookmarkRow;
        OpenButton.IsEnabled = selected;
        DeleteButton.IsEnabled = selected;
    }

    private async void BookmarksGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (BookmarksGrid.SelectedItem is BookmarkRow)
        {
            await OpenSelectedAsync();
        }
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e) => await OpenSelectedAsync();

    private async Task OpenSelectedAsync()
    {
        if (BookmarksGrid.SelectedItem is not BookmarkRow row)
        {
            return;
        }
        var clipPath = row.Bookmark.ClipPath;
        // A path containing "://" is treated as a URI and opened without a file check. Anything
        // else must exist on disk, so a moved or deleted clip is reported instead of opening a
        // player.
        if (!clipPath.Contains("://", StringComparison.Ordinal)
            && !File.Exists(clipPath))
        {
            StatusText.Text = string.Format(L("bookmarks.clipMissingStatus"), clipPath);
            return;
        }
        try
        {
            // The path must be absolute. A relative path that exists on disk throws
            // UriFormatException here and ends up in the catch below.
            var uri = new Uri(clipPath, UriKind.Absolute);
            // The player is owned by this window and shown before loading, then starts at the
            // bookmark offset. It gets an empty detection list, start index -1, and is marked as
            // not live.
            var player = new RecordingPlayerWindow { Owner = this };
            player.Show();
            await player.LoadAsync(
                uri,
                new List<Tabs.DetectionRowItem>(),
                startIndex: -1,
                TimeSpan.FromSeconds(row.Bookmark.OffsetSeconds),
                isLiveStream: false,
                cameraId: row.Bookmark.CameraId);
        }
        catch (UriFormatException ex)
        {
            StatusText.Text = string.Format(L("bookmarks.openFailedStatus"), ex.Message);
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (BookmarksGrid.SelectedItem is not BookmarkRow row || BookmarkServices.Store is not { } store)
        {
            return;
        }
        try
        {
            // After a delete the grid is reloaded from the store instead of removing the row
            // locally, so it reflects the current search box text.
            await store.DeleteAsync(row.Bookmark.Id);
            await RefreshAsync();
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            StatusText.Text = string.Format(L("bookmarks.deleteFailedStatus"), ex.Message);
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var store = BookmarkServices.Store;
        if (store is null)
        {
            return;
        }
        try
        {
            // Export runs the search again with the current box text instead of using the grid's
            // rows. Text typed but not yet searched is therefore applied, and at most 500
            // bookmarks are written.
            var query = SearchBox.Text.Trim();
            var rows = await store.SearchAsync(
                query.Length == 0 ? null : query,
                clipPath: null,
                limit: 500);

            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"bookmarks_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            };
            // Cancelling the dialog returns before any file is written.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var csv = BookmarkCsv.Build(rows);
            await File.WriteAllTextAsync(dialog.FileName, csv);
            StatusText.Text = string.Format(L("bookmarks.exportedStatus"), rows.Count, dialog.FileName);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
                                       or IOException
                                       or UnauthorizedAccessException)
        {
            StatusText.Text = string.Format(L("bookmarks.exportFailedStatus"), ex.Message);
        }
    }

    /// <summary>
    /// WPF needs per-cell property-path bindings for a read-only grid --
    /// <see cref="Bookmark"/>'s localized-time string isn't a raw property
    /// the grid can show directly.
    /// </summary>
    internal sealed record BookmarkRow(Bookmark Bookmark)
    {
        public string CreatedText => Bookmark.CreatedAtUtc
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss");

        public string CameraText => Bookmark.CameraId ?? string.Empty;

        public string Label => Bookmark.Label;

        /// <summary>
        /// For example, an offset of 3725 seconds is shown as 01:02:05.
        /// </summary>
        public string OffsetText => TimeSpan
            .FromSeconds(Bookmark.OffsetSeconds)
            .ToString(@"hh\:mm\:ss");

        public string ClipPath => Bookmark.ClipPath;
    }
}

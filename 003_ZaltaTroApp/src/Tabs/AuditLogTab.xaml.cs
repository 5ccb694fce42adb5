/*
 * Shows a filtered, paged audit log in a grid and exports the same filters as a CSV file. Fresh
 * loads run when the control loads and on Load or Reset clicks, while Load More appends the next
 * page. Each load gets a token from the load guard and checks it after the fetch, dropping results
 * and errors once it is cancelled. Loaded rows collect in one list, and the server's total decides
 * whether more pages remain. Every operation runs inside RunBusyAsync, which shows the busy bar
 * and disables the buttons until it finishes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs;

public partial class AuditLogTab : UserControl
{
    private readonly IAuditLogClient _auditLogClient;
    private readonly TabLoadGuard _loadGuard = new();
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Holds rows across appended pages, and its count is the skip offset for the next page.
    /// </summary>
    private readonly List<AuditLogEntry> _loadedEntries = new();
    /// <summary>
    /// True while fewer rows are loaded than the server's total, and it alone re-enables Load More.
    /// </summary>
    private bool _hasMore;

    public AuditLogTab(IAuditLogClient auditLogClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _auditLogClient = auditLogClient;
        _locale = locale;
        // Each Loaded event starts a fresh, non-appending load.
        Loaded += async (_, _) => await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void LoadMoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_hasMore)
        {
            return;
        }

        await LoadAsync(_loadGuard.BeginLoad(), append: true);
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Filters return to their first items and the email is cleared before reloading from
        // offset zero.
        ActionCombo.SelectedIndex = 0;
        ResourceCombo.SelectedIndex = 0;
        UserEmailBox.Text = string.Empty;
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var action = (ActionCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                var resourceType = (ResourceCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                // Blank or whitespace-only input becomes null rather than an empty string.
                var userEmail = string.IsNullOrWhiteSpace(UserEmailBox.Text) ? null : UserEmailBox.Text.Trim();

                var bytes = await _auditLogClient.ExportCsvAsync(action, resourceType, userEmail);

                var dialog = new SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    FileName = $"audit_logs_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv"
                };

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog discards the
                // downloaded bytes and leaves the status unchanged.
                if (dialog.ShowDialog() == true)
                {
                    await File.WriteAllBytesAsync(dialog.FileName, bytes);
                    StatusText.Text = string.Format(_locale.Get("auditLogTab.exported"), dialog.FileName, DateTime.Now.ToShortTimeString());
                }
            }
            catch (AuditLogException ex)
            {
                StatusText.Text = string.Format(_locale.Get("auditLogTab.exportFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = string.Format(_locale.Get("auditLogTab.exportFailed"), ex.Message);
            }
        });
    }

    private async Task LoadAsync(CancellationToken token, bool append = false)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var action = (ActionCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                var resourceType = (ResourceCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                var userEmail = string.IsNullOrWhiteSpace(UserEmailBox.Text) ? null : UserEmailBox.Text.Trim();
                // With 50 rows loaded, an append passes skip 50, while a fresh load always starts
                // at 0.
                var skip = append ? _loadedEntries.Count : 0;

                var page = await _auditLogClient.GetAuditLogsAsync(action, resourceType, userEmail, skip);

                // Checked after the await so a response for a cancelled load does not overwrite
                // newer results.
                if (token.IsCancellationRequested) return;

                if (!append)
                {
                    _loadedEntries.Clear();
                }
                _loadedEntries.AddRange(page.Items);
                // For example, 50 loaded of a total of 120 gives true, and 120 of 120 gives false.
                _hasMore = _loadedEntries.Count < page.Total;
                LoadMoreButton.IsEnabled = _hasMore;

                // List gives no change notifications, so clearing ItemsSource first makes the grid
                // rebind to the same list instance.
                LogsGrid.ItemsSource = null;
                LogsGrid.ItemsSource = _loadedEntries;
                StatusText.Text = $"Loaded {_loadedEntries.Count} of {page.Total} entries at {DateTime.Now:t}.";
            }
            catch (AuditLogException ex)
            {
                if (token.IsCancellationRequested) return;
                // Rows from earlier loads stay on screen, and only the wording depends on whether
                // any exist.
                StatusText.Text = _loadedEntries.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : $"Failed to load audit log: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _loadedEntries.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : _locale.Get("common.offlineError");
            }
        });
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadButton.IsEnabled = false;
        LoadMoreButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            LoadButton.IsEnabled = true;
            // After a failed load this restores whatever _hasMore held before the attempt.
            LoadMoreButton.IsEnabled = _hasMore;
        }
    }
}

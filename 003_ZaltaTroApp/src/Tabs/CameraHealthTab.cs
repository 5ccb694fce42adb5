/*
 * Shows a grid of camera health cells fetched from the health client, with totals and a detail
 * panel for the clicked camera. The Loaded event and the refresh button both start a load through
 * the guard's BeginLoad and pass its token to RefreshAsync, which fills the grid, counters,
 * empty-state text and status line. Clicking a cell builds the detail panel from that cell's entry
 * and records it as the selection. A later refresh closes the panel when that camera's id is
 * missing from the new list. Texts come from the localization catalog, falling back to fixed
 * English when the lookup gives null.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.CameraHealth;

namespace ZaltaTro.App.Tabs;

public partial class CameraHealthTab : UserControl
{
    private readonly ICameraHealthClient _cameraHealthClient;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Set by ShowDetail and cleared by CloseDetail; each refresh checks it to decide whether the
    /// detail panel must close.
    /// </summary>
    private CameraCellViewModel? _selected;

    public CameraHealthTab(ICameraHealthClient cameraHealthClient)
    {
        InitializeComponent();
        _cameraHealthClient = cameraHealthClient;
        // Loads as soon as the control is loaded; the refresh button repeats the same call with a
        // fresh token.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Wraps one health entry for a grid cell; status and tooltip texts are recomputed on each read
    /// from the entry and the catalog.
    /// </summary>
    public sealed class CameraCellViewModel
    {
        public CameraHealthEntry Entry { get; }
        public bool IsDegraded => Entry.IsDegraded;
        public string StatusText => ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get(IsDegraded ? "cameraHealthTab.degraded" : "cameraHealthTab.healthy") ?? (IsDegraded ? "Degraded" : "Healthy");
        /// <summary>
        /// Degraded cells add the last alert message as a third tooltip line; healthy ones show
        /// only name and status.
        /// </summary>
        public string TooltipText => IsDegraded
            ? $"{Entry.Name}\n{StatusText}\n{Entry.LastAlertMessage}"
            : $"{Entry.Name}\n{StatusText}";

        public CameraCellViewModel(CameraHealthEntry entry, CameraHealthTab owner)
        {
            Entry = entry;
            _owner = owner;
        }

        private readonly CameraHealthTab _owner;
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            StatusText.Text = ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get("cameraHealthTab.loading") ?? "Loading...";

            // The token is checked only after the fetch returns, so a load whose token reports
            // cancellation still waits for the request but leaves the UI untouched.
            var cameras = await _cameraHealthClient.GetHealthAsync();
            if (token.IsCancellationRequested)
                return;

            var cells = cameras.Select(c => new CameraCellViewModel(c, this)).ToList();
            CamerasGrid.ItemsSource = cells;

            TotalCamerasText.Text = cells.Count.ToString();
            // For example, five entries with two degraded show 5 and 2.
            DegradedCamerasText.Text = cells.Count(v => v.Entry.IsDegraded).ToString();

            EmptyStateText.Visibility = cells.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Matching is by Id because every refresh builds new view models; if the selected
            // camera is still present, the panel stays open with the entry it was built from.
            if (_selected != null && cells.All(v => v.Entry.Id != _selected.Entry.Id))
            {
                CloseDetail();
            }

            StatusText.Text = $"{ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get("cameraHealthTab.lastUpdated") ?? "Last updated"}: {DateTime.Now:t}";
        }
        catch (CameraHealthException ex)
        {
            // Only these two exception types are handled here, and a cancelled load drops the
            // error message just as it drops results.
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = $"{ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get("cameraHealthTab.loadFailed") ?? "Failed to load camera health"}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
                return;
            // Network failures show an offline marker with the local time instead of the exception
            // text.
            StatusText.Text = $"{ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get("cameraHealthTab.offline") ?? "Offline"} ({DateTime.Now:t})";
        }
    }

    private void CameraCell_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignores clicks whose sender is not an element bound to a cell view model.
        if (sender is not FrameworkElement fe || fe.DataContext is not CameraCellViewModel vm)
            return;
        ShowDetail(vm);
    }

    private void DetailCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseDetail();
    }

    private void ShowDetail(CameraCellViewModel vm)
    {
        _selected = vm;
        var entry = vm.Entry;
        DetailNameText.Text = entry.Name;
        DetailIpText.Text = "IP: " + (entry.Ip ?? "N/A");

        var catalog = ZaltaTro.App.Localization.LocKeyExtension.Catalog;
        // Healthy entries only collapse the alert panel, so its earlier texts stay in place but
        // hidden.
        if (entry.IsDegraded)
        {
            DetailBadge.Background = (Brush)Application.Current.Resources["DangerBrush"];
            DetailBadgeText.Text = catalog?.Get("cameraHealthTab.degraded") ?? "Degraded";
            DetailLastAlertMessageRun.Text = entry.LastAlertMessage ?? "";
            DetailLastAlertAtRun.Text = FormatAt(entry.LastAlertAt);
            DetailAlertCount24hRun.Text = entry.AlertCount24h.ToString();
            DetailDegradedPanel.Visibility = Visibility.Visible;
            DetailNoAlertsText.Visibility = Visibility.Collapsed;
        }
        else
        {
            DetailBadge.Background = (Brush)Application.Current.Resources["SuccessBrush"];
            DetailBadgeText.Text = catalog?.Get("cameraHealthTab.healthy") ?? "Healthy";
            DetailDegradedPanel.Visibility = Visibility.Collapsed;
            DetailNoAlertsText.Visibility = Visibility.Visible;
        }

        DetailPanel.Visibility = Visibility.Visible;
    }

    private void CloseDetail()
    {
        _selected = null;
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Null or empty gives N/A; text that DateTime.TryParse rejects is shown unchanged; a parsed
    /// value goes through ToLocalTime and prints in the current culture's short date and time
    /// pattern.
    /// </summary>
    private static string FormatAt(string? at)
    {
        if (string.IsNullOrEmpty(at))
            return "N/A";
        if (!DateTime.TryParse(at, out var dt))
            return at;
        return dt.ToLocalTime().ToString("g");
    }
}

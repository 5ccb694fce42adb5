/*
 * Shows a paged, filterable list of assets with summary counts, lets the user edit and save the
 * details of one selected asset, and exports the inventory as CSV. Each search, filter, paging or
 * refresh handler sets _offset and then calls RefreshAssetsAsync with a new token from _loadGuard.
 * That refresh fetches the summary and one page together, then fills the grid, the counters and
 * the paging text. All server work goes through RunBusyAsync, which runs one operation at a time
 * and disables the controls while it runs. Selecting a row fills the edit form, and a successful
 * save reloads the list.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;

namespace ZaltaTro.App.Tabs;

public partial class AssetInventoryTab : UserControl
{
    /// <summary>
    /// Hands out the token for each load; RefreshAssetsAsync checks it after its requests finish
    /// and drops the results if it has been signalled.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    private readonly IAssetInventoryClient _client;
    /// <summary>
    /// The row whose details are in the edit form; SaveButton_Click and RunBusyAsync's re-enabling
    /// of Save both depend on it being non-null.
    /// </summary>
    private AssetInventoryItem? _selectedAsset;
    /// <summary>
    /// Set only by RunBusyAsync; while it is true, any further RunBusyAsync call returns without
    /// running its action.
    /// </summary>
    private bool _isBusy;
    private int _pageSize = 50;
    /// <summary>
    /// Zero-based index of the first asset requested from the server. Every filter, search and
    /// page-size change resets it to 0.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Total from the last page that loaded successfully. It decides whether Next is enabled and
    /// whether a failed load reports "showing last known data".
    /// </summary>
    private int _totalAssets;

    public AssetInventoryTab(IAssetInventoryClient client)
    {
        InitializeComponent();
        _client = client;
        // Runs on every Loaded event, which WPF raises each time the control enters the visual
        // tree, so the list reloads whenever the tab is shown again.
        Loaded += async (_, _) => await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        _offset = 0;
        await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = string.Empty;
        _offset = 0;
        // A changed filter already reloads through WarrantyCombo_SelectionChanged; a second load
        // here would cancel that one and then be skipped as busy.
        if (WarrantyCombo.SelectedIndex != 0)
        {
            WarrantyCombo.SelectedIndex = 0;
            return;
        }

        await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    private async void WarrantyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the XAML is still initialising; until the control is
        // loaded, the Loaded handler's own refresh covers the first fetch.
        if (!IsLoaded) return;
        // An index of -1 means the selection was cleared, and there is no filter to load for.
        if (WarrantyCombo.SelectedIndex < 0) return;
        _offset = 0;
        await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    private async void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Reloads only when the selected item's content parses as an integer; any other item
        // leaves _pageSize and _offset unchanged.
        if (PageSizeCombo.SelectedItem is ComboBoxItem item && item.Content is string sizeStr && int.TryParse(sizeStr, out int newSize))
        {
            _pageSize = newSize;
            _offset = 0;
            await RefreshAssetsAsync(_loadGuard.BeginLoad());
        }
    }

    private async void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_offset == 0) return;
        // Clamped at zero. For example, offset 50 with page size 50 gives 0, and offset 30 with
        // page size 50 also gives 0 rather than -20.
        _offset = Math.Max(0, _offset - _pageSize);
        await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    private async void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        // No further page when the next offset would reach the total. For example, offset 50, size
        // 50, total 100: 100 >= 100, so nothing happens.
        if (_offset + _pageSize >= _totalAssets) return;
        _offset += _pageSize;
        await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Formats one-based, inclusive bounds. For offset 100, 20 items and total 120 it returns
    /// "Showing 101-120 of 120". An empty page reports "Showing 0 of 0" even when the total is
    /// above zero.
    /// </summary>
    internal static string BuildPageStatus(int offset, int pageSize, int total, int itemCount)
    {
        if (total == 0 || itemCount == 0)
        {
            return "Showing 0 of 0";
        }
        var firstDisplayIndex = offset + 1;
        var lastDisplayIndex = Math.Min(offset + itemCount, total);
        return $"Showing {firstDisplayIndex}-{lastDisplayIndex} of {total}";
    }

    private async System.Threading.Tasks.Task RefreshAssetsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // Whitespace-only search text is sent as null rather than as an empty string.
                var search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
                // The filter value comes from the selected item's Tag. The "all" tag becomes null,
                // so no warranty filter is passed.
                var warrantyFilter = (WarrantyCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                if (warrantyFilter == "all")
                {
                    warrantyFilter = null;
                }

                // Both requests start before either is awaited, so they run concurrently. If
                // either fails, the await rethrows, none of the displays is updated, and the catch
                // blocks below set the status.
                var summaryTask = _client.GetSummaryAsync();
                var pageTask = _client.GetAssetsAsync(search, warrantyFilter, _pageSize, _offset);
                await System.Threading.Tasks.Task.WhenAll(summaryTask, pageTask);

                var summary = summaryTask.Result;
                var page = pageTask.Result;
                // The token is checked only after both requests finish. A load that was superseded
                // meanwhile still hits the server, but its results are discarded instead of
                // overwriting newer data.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _totalAssets = page.Total;
                AssetsGrid.ItemsSource = page.Assets;
                SummaryTotalDevicesText.Text = summary.TotalDevices.ToString();
                SummaryOnlineDevicesText.Text = summary.OnlineDevices.ToString();
                SummaryWarrantyExpiringText.Text = summary.WarrantyExpiring30d.ToString();
                SummaryWarrantyExpiredText.Text = summary.WarrantyExpired.ToString();
                // Counts only assets on the current page that have both coordinates, not all
                // assets.
                SummaryMappedOnPageText.Text = page.Assets.Count(a => a.Latitude.HasValue && a.Longitude.HasValue).ToString();
                PageStatusText.Text = BuildPageStatus(page.Offset, page.Limit, page.Total, page.Assets.Count);
                // These values are replaced when RunBusyAsync's finally block recomputes both
                // buttons from _offset, _pageSize and _totalAssets.
                PreviousPageButton.IsEnabled = page.Offset > 0;
                NextPageButton.IsEnabled = page.Offset + page.Assets.Count < page.Total;
                StatusText.Text = $"Loaded {page.Assets.Count} of {page.Total} asset(s) at {DateTime.Now:t}.";
            }
            catch (AssetInventoryException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // The grid still holds the previous page on failure, so a nonzero _totalAssets
                // from an earlier load means old data is still visible.
                StatusText.Text = _totalAssets > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : $"Failed to load assets: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = _totalAssets > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : L("common.offlineError");
            }
        });
    }

    private void AssetsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selected item that is not an AssetInventoryItem is treated as no selection.
        _selectedAsset = AssetsGrid.SelectedItem as AssetInventoryItem;
        if (_selectedAsset == null)
        {
            ClearEditForm();
            SaveButton.IsEnabled = false;
            return;
        }

        PopulateEditForm(_selectedAsset);
        SaveButton.IsEnabled = true;
    }

    private void PopulateEditForm(AssetInventoryItem asset)
    {
        // Name, MAC and IP appear only as read-only labels and are not part of the update request
        // built in SaveButton_Click.
        DeviceNameText.Text = $"Device: {asset.Name ?? "(no name)"}";
        DeviceMacText.Text = $"MAC: {asset.Mac ?? "(no MAC)"}";
        DeviceIpText.Text = $"IP: {asset.Ip ?? "(no IP)"}";

        SerialNumberBox.Text = asset.SerialNumber ?? string.Empty;
        LocationBox.Text = asset.InstallLocation ?? string.Empty;
        SiteNameBox.Text = asset.SiteName ?? string.Empty;
        RackLocationBox.Text = asset.RackLocation ?? string.Empty;
        // Coordinates are formatted with the current culture and parsed back with double.TryParse
        // in SaveButton_Click, which also uses the current culture.
        LatitudeBox.Text = asset.Latitude?.ToString() ?? string.Empty;
        LongitudeBox.Text = asset.Longitude?.ToString() ?? string.Empty;
        PurchaseDateBox.Text = asset.PurchaseDate ?? string.Empty;
        WarrantyExpiresBox.Text = asset.WarrantyExpires ?? string.Empty;
        LicenseTypeBox.Text = asset.LicenseType ?? string.Empty;
        LicenseExpiresBox.Text = asset.LicenseExpires ?? string.Empty;
        ContactPersonBox.Text = asset.ContactPerson ?? string.Empty;
        ContactPhoneBox.Text = asset.ContactPhone ?? string.Empty;
        NotesBox.Text = asset.Notes ?? string.Empty;
    }

    private void ClearEditForm()
    {
        DeviceNameText.Text = string.Empty;
        DeviceMacText.Text = string.Empty;
        DeviceIpText.Text = string.Empty;
        SerialNumberBox.Text = string.Empty;
        LocationBox.Text = string.Empty;
        SiteNameBox.Text = string.Empty;
        RackLocationBox.Text = string.Empty;
        LatitudeBox.Text = string.Empty;
        LongitudeBox.Text = string.Empty;
        PurchaseDateBox.Text = string.Empty;
        WarrantyExpiresBox.Text = string.Empty;
        LicenseTypeBox.Text = string.Empty;
        LicenseExpiresBox.Text = string.Empty;
        ContactPersonBox.Text = string.Empty;
        ContactPhoneBox.Text = string.Empty;
        NotesBox.Text = string.Empty;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedAsset == null)
        {
            return;
        }

        // The user must confirm before anything is sent; declining leaves the form as edited.
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm update",
            $"Update asset details for \"{_selectedAsset.Name ?? "(no name)"}\"? This will save the changes you made in the edit form.");

        if (!confirmed)
        {
            return;
        }

        // Set inside the busy action but read after it. A refresh started inside RunBusyAsync
        // would be skipped because _isBusy is still true.
        var saved = false;
        await RunBusyAsync(async () =>
        {
            try
            {
                double? latitude = null;
                // Text that does not parse as a number is sent as a null latitude without any
                // message, the same as an empty box.
                if (!string.IsNullOrWhiteSpace(LatitudeBox.Text) && double.TryParse(LatitudeBox.Text, out var lat))
                    latitude = lat;

                double? longitude = null;
                if (!string.IsNullOrWhiteSpace(LongitudeBox.Text) && double.TryParse(LongitudeBox.Text, out var lon))
                    longitude = lon;

                // Each text field is trimmed, and a blank field is sent as null.
                var request = new AssetUpdateRequest(
                    SerialNumber: string.IsNullOrWhiteSpace(SerialNumberBox.Text) ? null : SerialNumberBox.Text.Trim(),
                    InstallLocation: string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim(),
                    Latitude: latitude,
                    Longitude: longitude,
                    PurchaseDate: string.IsNullOrWhiteSpace(PurchaseDateBox.Text) ? null : PurchaseDateBox.Text.Trim(),
                    WarrantyExpires: string.IsNullOrWhiteSpace(WarrantyExpiresBox.Text) ? null : WarrantyExpiresBox.Text.Trim(),
                    LicenseType: string.IsNullOrWhiteSpace(LicenseTypeBox.Text) ? null : LicenseTypeBox.Text.Trim(),
                    LicenseExpires: string.IsNullOrWhiteSpace(LicenseExpiresBox.Text) ? null : LicenseExpiresBox.Text.Trim(),
                    Notes: string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                    ContactPerson: string.IsNullOrWhiteSpace(ContactPersonBox.Text) ? null : ContactPersonBox.Text.Trim(),
                    ContactPhone: string.IsNullOrWhiteSpace(ContactPhoneBox.Text) ? null : ContactPhoneBox.Text.Trim(),
                    SiteName: string.IsNullOrWhiteSpace(SiteNameBox.Text) ? null : SiteNameBox.Text.Trim(),
                    RackLocation: string.IsNullOrWhiteSpace(RackLocationBox.Text) ? null : RackLocationBox.Text.Trim());

                // The target is the asset captured in _selectedAsset. Changing the grid selection
                // during the await would change which asset the form shows, but not which Id this
                // request uses.
                var response = await _client.UpdateAssetAsync(_selectedAsset.Id, request);
                StatusText.Text = $"Updated {response.Updated.Count} field(s) for asset {response.DeviceId} at {DateTime.Now:t}.";
                saved = true;
            }
            catch (AssetInventoryException ex)
            {
                StatusText.Text = $"Failed to update asset: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });

        if (saved)
        {
            await RefreshAssetsAsync(_loadGuard.BeginLoad());
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // The whole CSV is downloaded before the save dialog opens. Cancelling the dialog
                // discards it and leaves the status text unchanged.
                var data = await _client.ExportInventoryCsvAsync();
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    FileName = $"inventory_export_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv"
                };

                var result = dialog.ShowDialog();
                if (result != true) return;

                // Overwrites any existing file at the chosen path; an IOException while writing is
                // reported by the catch below.
                await System.IO.File.WriteAllBytesAsync(dialog.FileName, data);
                StatusText.Text = $"Inventory exported to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (AssetInventoryException ex)
            {
                StatusText.Text = $"Failed to export CSV: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
            catch (System.IO.IOException ex)
            {
                StatusText.Text = $"Failed to save file: {ex.Message}";
            }
        });
    }

    private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
    {
        // Overlapping operations are dropped, not queued. For example, a Save clicked while a
        // refresh is running does nothing.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        BusyBar.Visibility = Visibility.Visible;
        SearchButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        PreviousPageButton.IsEnabled = false;
        NextPageButton.IsEnabled = false;
        PageSizeCombo.IsEnabled = false;
        WarrantyCombo.IsEnabled = false;

        try
        {
            await action();
        }
        finally
        {
            _isBusy = false;
            BusyBar.Visibility = Visibility.Collapsed;
            SearchButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            ExportButton.IsEnabled = true;
            // Save is enabled again only when a row is selected.
            SaveButton.IsEnabled = _selectedAsset != null;
            PreviousPageButton.IsEnabled = _offset > 0;
            // Mirrors the check in NextPageButton_Click, so the button's enabled state matches
            // whether clicking it would load anything.
            NextPageButton.IsEnabled = _offset + _pageSize < _totalAssets;
            PageSizeCombo.IsEnabled = true;
            WarrantyCombo.IsEnabled = true;
        }
    }

    /// <summary>
    /// Falls back to the key itself when there is no catalog or it has no entry for the key.
    /// </summary>
    private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;
}

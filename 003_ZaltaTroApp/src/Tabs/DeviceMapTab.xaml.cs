/*
 * Loads the whole asset inventory page by page into a grid, summarises how many assets have
 * coordinates, and previews the selected asset's location in two embedded browser controls.
 * Buttons open the same location through the shell instead. Whole-list loads and per-selection
 * previews each take a token from their own guard and check it before touching the UI.
 * RunBusyAsync keeps list fetches and coordinate saves from overlapping. A save validates the
 * typed coordinates, asks for confirmation, sends only latitude and longitude, and then reloads
 * the list.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using Microsoft.Web.WebView2.Core;

namespace ZaltaTro.App.Tabs;

public partial class DeviceMapTab : UserControl, IDisposable
{
    /// <summary>
    /// Number of assets requested per call; the paging loop advances by the count actually
    /// returned, not by this value.
    /// </summary>
    private const int PageSize = 100;
    private readonly IAssetInventoryClient _client;
    /// <summary>
    /// Guards list loads; the preview guard below is separate, so starting a preview does not
    /// affect a list load in progress.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    private readonly TabLoadGuard _previewGuard = new();
    /// <summary>
    /// Subset of the loaded assets that have coordinates; drives the mapped/unmapped counts and the
    /// initial selection.
    /// </summary>
    private IReadOnlyList<AssetInventoryItem> _mappedAssets = Array.Empty<AssetInventoryItem>();
    private bool _isBusy;
    private AssetInventoryItem? _selectedAsset;
    private bool _disposed;

    public DeviceMapTab(IAssetInventoryClient client)
    {
        InitializeComponent();
        _client = client;
        // Every Loaded event starts a fresh list load with a new token.
        Loaded += async (_, _) => await RefreshAssetsAsync(_loadGuard.BeginLoad());
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless; the browsers are disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        MapBrowser.Dispose();
        StreetViewBrowser.Dispose();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAssetsAsync(_loadGuard.BeginLoad());

private async Task RefreshAssetsAsync(CancellationToken token)
{
    // If a load or save is already running, RunBusyAsync drops this call and nothing is fetched.
    await RunBusyAsync(() => FetchAndPopulateAssetsAsync(token));
}

    private async Task FetchAndPopulateAssetsAsync(CancellationToken token)
    {
        try
        {
            var assets = new List<AssetInventoryItem>();
            int offset = 0;
            AssetInventoryPage fetched;
            // Stops on an empty page or once offset reaches Total. For example, Total 250 takes
            // three calls (100, 100, 50). The empty-page check ends the loop if the server reports
            // a Total larger than it delivers. The token is not passed to the client, so all pages
            // are fetched before it is checked.
            do
            {
                fetched = await _client.GetAssetsAsync(null, null, PageSize, offset);
                assets.AddRange(fetched.Assets);
                offset += fetched.Assets.Count;
            } while (fetched.Assets.Count > 0 && offset < fetched.Total);
            // A superseded load returns here without touching the grid or the summary.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _mappedAssets = DeviceMap.FilterAssetsWithCoordinates(assets);
            // The grid lists every asset, mapped or not. Selection defaults to the first mapped
            // asset, or to nothing if none has coordinates.
            AssetsGrid.ItemsSource = assets;
            // Setting SelectedItem raises SelectionChanged, which begins a new preview load on its
            // own guard, so this token is not cancelled by it.
            AssetsGrid.SelectedItem = _mappedAssets.FirstOrDefault();
            SummaryTotalDevicesText.Text = assets.Count.ToString();
            SummaryMappedDevicesText.Text = _mappedAssets.Count.ToString();
            // For example, 250 loaded with 180 mapped shows 70 unmapped.
            SummaryUnmappedDevicesText.Text = (assets.Count - _mappedAssets.Count).ToString();
            StatusText.Text = $"Loaded {_mappedAssets.Count} mapped asset(s) from {assets.Count} asset(s) at {DateTime.Now:t}.";
        }
        catch (AssetInventoryException ex)
        {
            // Errors from a superseded load are dropped silently, so a stale failure does not
            // overwrite newer status.
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = "Failed to load assets: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = Loc("common.offlineError");
        }
    }

    private void OpenInGoogleMapsButton_Click(object sender, RoutedEventArgs e)
    {
        // Both coordinates must be present; with shell execute, the URL opens in its default
        // handler.
        if (_selectedAsset?.Latitude is not { } lat || _selectedAsset.Longitude is not { } lon)
        {
            return;
        }

        var url = DeviceMap.BuildGoogleMapsUrl(lat, lon);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OpenStreetViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedAsset?.Latitude is not { } lat || _selectedAsset.Longitude is not { } lon)
        {
            return;
        }

        var url = DeviceMap.BuildStreetViewUrl(lat, lon);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async void AssetsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The cast yields null when the selection is cleared, which empties the edit form and
        // disables saving.
        _selectedAsset = AssetsGrid.SelectedItem as AssetInventoryItem;
        PopulateCoordinateEditForm(_selectedAsset);
        await UpdateSelectedAssetPreview(_previewGuard.BeginLoad());
    }

    private void PopulateCoordinateEditForm(AssetInventoryItem? asset)
    {
        // Invariant culture keeps the text in the same format that TryParseCoordinates expects.
        LatitudeEditBox.Text = asset?.Latitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        LongitudeEditBox.Text = asset?.Longitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        SaveCoordinatesButton.IsEnabled = asset is not null;
    }

private async Task UpdateSelectedAssetPreview(CancellationToken token)
{
    // Assets missing either coordinate get placeholder text only; the browsers are not navigated
    // and keep whatever they last showed.
    if (_selectedAsset?.Latitude is not { } lat || _selectedAsset.Longitude is not { } lon)
    {
        SelectedAssetText.Text = "Select a mapped asset";
        SelectedAssetDetailText.Text = "Choose an asset with latitude and longitude to preview the map and street view.";
        return;
    }

    SelectedAssetText.Text = _selectedAsset.Name ?? $"Asset #{_selectedAsset.Id}";
    SelectedAssetDetailText.Text = $"{_selectedAsset.SiteName ?? "Unknown site"} - {lat:0.000000}, {lon:0.000000}";

    try
    {
        // The token is checked after each await because a newer selection can start its own
        // preview while the browser is still initialising.
        await MapBrowser.EnsureCoreWebView2Async(await SharedWebView2Environment.GetAsync());
        if (token.IsCancellationRequested)
        {
            return;
        }

        var mapUrl = DeviceMap.BuildMapEmbedUrl(lat, lon, _selectedAsset.Name);
        // Loads generated HTML that wraps the embed URL, rather than navigating to the URL
        // directly.
        MapBrowser.CoreWebView2.NavigateToString(DeviceMap.BuildIframeHtml(mapUrl));

        await StreetViewBrowser.EnsureCoreWebView2Async(await SharedWebView2Environment.GetAsync());
        if (token.IsCancellationRequested)
        {
            return;
        }

        var streetViewUrl = DeviceMap.BuildStreetViewEmbedUrl(lat, lon);
        StreetViewBrowser.CoreWebView2.NavigateToString(DeviceMap.BuildIframeHtml(streetViewUrl));
    }
    catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or NullReferenceException or InvalidOperationException)
    {
        // WebView2/CoreWebView2 can be unavailable on a host with no WebView2 runtime or in a
        // headless/virtualized environment - fall back to the "Open in Google Maps" /
        // "Open Street View" buttons rather than crashing.
        if (token.IsCancellationRequested)
        {
            return;
        }

        // Appends to the detail line so the name and coordinates stay visible.
        SelectedAssetDetailText.Text += $" -- Map preview unavailable in this environment (WebView2 failed to start: {ex.Message}). Use \"Open in Google Maps\"/\"Open Street View\" below instead.";
    }
}

    private async void SaveCoordinatesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedAsset is null)
        {
            return;
        }

        // Input is validated before the confirmation dialog, so invalid text never prompts.
        if (!TryParseCoordinates(LatitudeEditBox.Text, LongitudeEditBox.Text, out var lat, out var lon, out var error))
        {
            CoordinatesStatusText.Text = error;
            return;
        }

        if (!ZaltaTro.App.Controls.ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm update",
                $"Save coordinates for \"{_selectedAsset.Name ?? "(no name)"}\"? This will update the device's location."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Only the latitude and longitude slots are filled; every other argument is null.
                var request = new AssetUpdateRequest(null, null, lat, lon, null, null, null, null, null, null, null, null, null);
                await _client.UpdateAssetAsync(_selectedAsset.Id, request);
                CoordinatesStatusText.Text = $"{Loc("deviceMapTab.coordinatesSaved")} ({DateTime.Now:t})";
                // Calls the fetch directly rather than RefreshAssetsAsync, because RunBusyAsync
                // would drop a nested call while _isBusy is still set. The reload also resets the
                // selection to the first mapped asset.
                await FetchAndPopulateAssetsAsync(_loadGuard.BeginLoad());
            }
            catch (AssetInventoryException ex)
            {
                CoordinatesStatusText.Text = Loc("deviceMapTab.saveFailed") + ": " + ex.Message;
            }
            catch (HttpRequestException)
            {
                CoordinatesStatusText.Text = Loc("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Outputs stay 0 and error is set on any failure. Invariant parsing means "1,5" fails while
    /// "1.5" passes. "NaN" and "Infinity" parse but are rejected by IsFinite. Bounds are inclusive,
    /// so (90, -180) is accepted and (45.5, -200) fails the range check.
    /// </summary>
    internal static bool TryParseCoordinates(string latitudeText, string longitudeText, out double latitude, out double longitude, out string error)
    {
        latitude = 0;
        longitude = 0;
        error = string.Empty;

        if (!double.TryParse(latitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) || !double.IsFinite(lat))
        {
            error = InvalidCoordinatesMessage();
            return false;
        }

        if (!double.TryParse(longitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) || !double.IsFinite(lon))
        {
            error = InvalidCoordinatesMessage();
            return false;
        }

        if (lat < -90 || lat > 90 || lon < -180 || lon > 180)
        {
            error = InvalidCoordinatesMessage();
            return false;
        }

        latitude = lat;
        longitude = lon;
        return true;
    }

    private static string InvalidCoordinatesMessage() =>
        Loc("deviceMapTab.invalidCoordinates");

    /// <summary>
    /// Falls back to the key itself when there is no catalog or it has no entry.
    /// </summary>
    private static string Loc(string key) =>
        LocKeyExtension.Catalog?.Get(key) ?? key;

    private async Task RunBusyAsync(Func<Task> action)
    {
        // A call made while busy returns at once; it is not queued or retried.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            // The finally block restores the busy state even if the action throws; the exception
            // still reaches the async void caller.
            _isBusy = false;
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }
}

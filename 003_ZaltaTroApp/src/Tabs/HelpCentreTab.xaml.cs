/*
 * Implements a WPF help-centre tab that offers product search, a downloads grid filtered by a
 * category tree, a Markdown article reader, an embedded authenticated guide viewer, file saving, a
 * diagnostics bundle and a network checklist. Every content load gets a token from `_loadGuard`,
 * runs inside `RunBusyAsync`, and checks the token after each await before it touches the UI.
 * Fetched products feed the category tree. Tree selections filter the cached unfiltered download
 * list. Articles go through `TryLoadArticleAsync` into `RenderMarkdown`, and knowledge-base
 * results try several slug candidates before the final reporting load. The network test uses its
 * own guard and the static `BuildChecklist` and `BuildGuidance` helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Content;
using ZaltaTro.Core.Diagnostics;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Shortcuts;
using Microsoft.Web.WebView2.Core;

namespace ZaltaTro.App.Tabs;

public partial class HelpCentreTab : UserControl, IDisposable
{
    /// <summary>
    /// Set by the first `Dispose` call, so that any later calls return before disposing the guide
    /// viewer a second time.
    /// </summary>
    private bool _disposed;

    private readonly IHelpCentreClient _client;
    /// <summary>
    /// Used for "Save As..." downloads and, when no bundler is injected, also passed to the default
    /// diagnostics bundler. The bearer header is added per request, only for API-origin URLs.
    /// </summary>
    private readonly HttpClient _downloadHttp; // authenticated download client for "Save As..."
    /// <summary>
    /// Shared by the product, download and article loads. Every handler takes a new token from it
    /// before it starts a load.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Kept apart from `_loadGuard`, so the network test's tokens are handed out independently of
    /// the content loads.
    /// </summary>
    private readonly TabLoadGuard _networkTestLoadGuard = new();

    private readonly string _apiBaseUrl;
    private readonly string _apiToken;
    private readonly LocaleCatalog _locale;
    private readonly IDiagnosticsBundler _diagnosticsBundler;
    /// <summary>
    /// The last unfiltered product result; `RebuildCategoryTree` builds the tree from this list.
    /// </summary>
    private IReadOnlyList<HelpProduct> _allProducts = Array.Empty<HelpProduct>();
    /// <summary>
    /// Updated only by an unfiltered download fetch. Tree selections filter this list, so a typed
    /// category filter never narrows the data the tree works on.
    /// </summary>
    private IReadOnlyList<HelpDownload> _allDownloads = Array.Empty<HelpDownload>();
    private HelpProduct? _selectedProduct;
    private HelpProductDownload? _selectedProductDownload;
    private HelpDownload? _selectedDownload;
    /// <summary>
    /// Keeps the default manual from reloading when WPF raises `Loaded` again, which happens each
    /// time the control is re-attached to the visual tree.
    /// </summary>
    private bool _hasLoadedDefaultManual;
    /// <summary>
    /// Becomes true only after the first successful engine initialization. After that, guides
    /// navigate directly and the tab-change auto-load stops.
    /// </summary>
    private bool _guidesEngineReady;

    /// <summary>Sentinel Tag for the category-tree's "All Categories" root node.</summary>
    private const string AllCategoriesTag = "__all__";

    /// <summary>Documentation-article slug for the Companion desktop application's own user manual,
    /// shown in the in-app article reader.</summary>
    private const string UserManualSlug = "companion-manual";

    /// <summary>Embedded <c>/help</c> route for the Switch-configuration guide.</summary>
    private const string SwitchConfigRoute = "/help/switch-config";

    /// <summary>See <see cref="SwitchConfigRoute"/>; the WiFi/AP-configuration guide's route.</summary>
    private const string ApConfigRoute = "/help/ap-config";

    /// <summary>See <see cref="SwitchConfigRoute"/>; the platform guide's route.</summary>
    private const string PlatformGuideRoute = "/help/platform-guide";

    /// <summary>
    /// Fixed slug/title pairs bound to the known-articles list. Selecting an entry loads its slug.
    /// </summary>
    private static readonly IReadOnlyList<KnownArticleItem> KnownArticles = new[]
    {
        new KnownArticleItem("dashboard", "Dashboard"),
        new KnownArticleItem("devices", "Device Management"),
        new KnownArticleItem("alerts", "Alerts & Notifications"),
        new KnownArticleItem("rules", "Automation Rules"),
        new KnownArticleItem("topology", "Network Topology"),
        new KnownArticleItem("portal", "Captive Portal Manager"),
        new KnownArticleItem("connectivity", "Proxy & Outbound Settings"),
        new KnownArticleItem("articles", "Help Articles"),
        new KnownArticleItem("switch-config", "Switch Configuration"),
        new KnownArticleItem("wifi-config", "WiFi / AP Configuration"),
        new KnownArticleItem("m2m-config", "M2M Gateway Configuration"),
        new KnownArticleItem("pon-config", "PON / GPON Configuration"),
        new KnownArticleItem("camera", "IP Camera Quick Installation Guide"),
        new KnownArticleItem("router", "Router Quick Installation Guide"),
        new KnownArticleItem("wlc", "WLC Quick Installation Guide"),
        new KnownArticleItem("bmc", "BMC Quick Installation Guide"),
        new KnownArticleItem("kvm", "KVM Quick Installation Guide"),
        new KnownArticleItem("nas", "NAS Quick Installation Guide"),
        new KnownArticleItem("pdu", "PDU Quick Installation Guide"),
        new KnownArticleItem("ups", "UPS Quick Installation Guide"),
        new KnownArticleItem("env_sensor", "Environmental Sensor Quick Installation Guide"),
        new KnownArticleItem("load_balancer", "Load Balancer Quick Installation Guide"),
        new KnownArticleItem("sd_wan", "SD-WAN Quick Installation Guide"),
        new KnownArticleItem("voip", "VoIP Quick Installation Guide"),
    };

    public HelpCentreTab(
        IHelpCentreClient client,
        string apiBaseUrl,
        string apiToken,
        LocaleCatalog locale,
        IDiagnosticsBundler? diagnosticsBundler = null)
    {
        InitializeComponent();
        _client = client;
        // Stripping the trailing slash lets every route and path below be appended with its own
        // leading "/" without producing "//".
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _apiToken = apiToken;
        _locale = locale;
        _downloadHttp = new HttpClient();
        // Falls back to a bundler built on the download client, the API base and
        // `BuildSettingsSnapshotText`, which it receives as a delegate.
        _diagnosticsBundler = diagnosticsBundler
            ?? new DiagnosticsBundler(new SystemPinger(), _downloadHttp, _apiBaseUrl, new AppVersionInfo(BuildInfo.Version, BuildInfo.ShortSha, BuildInfo.BuildTimestampUtc), BuildSettingsSnapshotText);

        DownloadsGrid.SelectionChanged += DownloadsGrid_SelectionChanged;
        SectionsTabControl.SelectionChanged += SectionsTabControl_SelectionChanged;
        KnownArticlesList.ItemsSource = KnownArticles;
        // The first load is sequential: products, then downloads, then the manual. It stops as
        // soon as the shared token is cancelled, so a load the user started meanwhile is not
        // overwritten.
        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshProductsAsync(null, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await RefreshDownloadsAsync(null, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The user manual is loaded into the in-app article reader once, on first load.
            if (!_hasLoadedDefaultManual)
            {
                // The flag is set before the await, so a second `Loaded` raised during the manual
                // fetch does not start another one.
                _hasLoadedDefaultManual = true;
                await LoadArticleAsync(UserManualSlug, token);
            }
        };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposes only the guide viewer; no other member is released here.
        GuidesEngine.Dispose();
    }

    private async void ProductSearchButton_Click(object sender, RoutedEventArgs e)
    {
        var query = ProductSearchBox.Text.Trim();
        // A blank or whitespace-only query becomes null, which requests the unfiltered product
        // list.
        await RefreshProductsAsync(string.IsNullOrEmpty(query) ? null : query, _loadGuard.BeginLoad());
    }

    private async void ProductRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        ProductSearchBox.Text = string.Empty;
        await RefreshProductsAsync(null, _loadGuard.BeginLoad());
    }

    private async Task RefreshProductsAsync(string? query, CancellationToken token)
    {
        // A result arriving after cancellation is dropped, so the grid, counts and tree only
        // reflect the latest load. Only `HelpCentreException` and `HttpRequestException` are
        // turned into status text.
        await RunBusyAsync(async () =>
        {
            try
            {
                var products = await _client.SearchProductsAsync(query);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _allProducts = products;
                ProductsGrid.ItemsSource = products;
                SummaryProductsText.Text = products.Count.ToString(CultureInfo.InvariantCulture);
                StatusText.Text = $"Loaded {products.Count} product(s) at {DateTime.Now:t}.";
                // Each successful product fetch rebuilds the category tree, because the tree is
                // derived from `_allProducts`.
                RebuildCategoryTree();
            }
            catch (HelpCentreException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = "Failed to load products: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedProduct = ProductsGrid.SelectedItem as HelpProduct;
        // A new product selection clears the product-download choice, so "Save As" never uses a
        // download from the previous product.
        _selectedProductDownload = null;
        if (_selectedProduct is null)
        {
            ProductDetailText.Text = "Select a product to see its downloads.";
            ProductDownloadsList.ItemsSource = null;
            return;
        }

        // Shows the brief if present, otherwise the summary, otherwise the name.
        ProductDetailText.Text = _selectedProduct.GoodsBrief ?? _selectedProduct.GoodsSummary ?? _selectedProduct.GoodsName;
        ProductDownloadsList.ItemsSource = _selectedProduct.Downloads;
    }

    private void ProductDownloadsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedProductDownload = ProductDownloadsList.SelectedItem as HelpProductDownload;
    }

    private async void DownloadFilterButton_Click(object sender, RoutedEventArgs e)
    {
        var category = DownloadCategoryBox.Text.Trim();
        await RefreshDownloadsAsync(string.IsNullOrEmpty(category) ? null : category, _loadGuard.BeginLoad());
    }

    private async void DownloadRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        DownloadCategoryBox.Text = string.Empty;
        // Detaching the handler first stops the `Clear` from raising a selection change that would
        // filter the grid against the old tree.
        CategoryTree.SelectedItemChanged -= CategoryTree_SelectedItemChanged;
        CategoryTree.Items.Clear();
        await RefreshDownloadsAsync(null, _loadGuard.BeginLoad());
        // The tree is rebuilt from the cached `_allProducts`; products are not fetched again here.
        RebuildCategoryTree();
        CategoryTree.SelectedItemChanged += CategoryTree_SelectedItemChanged;
    }

    private async Task RefreshDownloadsAsync(string? category, CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var downloads = await _client.GetDownloadsAsync(category, product: null);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Only an unfiltered fetch replaces the cache and the summary count. A
                // category-filtered fetch changes the grid alone.
                if (string.IsNullOrEmpty(category))
                {
                    _allDownloads = downloads;
                    SummaryDownloadsText.Text = downloads.Count.ToString(CultureInfo.InvariantCulture);
                }

                DownloadsGrid.ItemsSource = downloads;
                StatusText.Text = $"Loaded {downloads.Count} download(s) at {DateTime.Now:t}.";
            }
            catch (HelpCentreException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = "Failed to load downloads: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void DownloadsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDownload = DownloadsGrid.SelectedItem as HelpDownload;
    }

    /// <summary>
    /// Builds a category tree in a "root category + child subcategories" shape: each root is a clickable
    /// tree node and each of its subcategories is its own child node.
    /// </summary>
    private void RebuildCategoryTree()
    {
        // Clearing the items while a node is selected raises `SelectedItemChanged`, so the handler
        // stays detached until the tree is complete.
        CategoryTree.SelectedItemChanged -= CategoryTree_SelectedItemChanged;
        CategoryTree.Items.Clear();

        var roots = HelpCategoryTreeBuilder.Build(_allProducts);
        var totalCount = HelpCategoryTreeBuilder.TotalCount(roots);
        SummaryCategoriesText.Text = roots.Count.ToString(CultureInfo.InvariantCulture);

        // The sentinel string Tag separates this node from the `HelpCategoryNode` tags used by
        // every other node.
        var allNode = new TreeViewItem
        {
            Header = $"All Categories ({totalCount})",
            Tag = AllCategoriesTag,
            IsExpanded = true,
        };
        CategoryTree.Items.Add(allNode);

        foreach (var root in roots)
        {
            var rootItem = new TreeViewItem
            {
                Header = $"{root.Label} ({root.Count})",
                Tag = root,
            };
            foreach (var child in root.Children)
            {
                rootItem.Items.Add(new TreeViewItem
                {
                    Header = $"{child.Label} ({child.Count})",
                    Tag = child,
                });
            }

            CategoryTree.Items.Add(rootItem);
        }

        CategoryTree.SelectedItemChanged += CategoryTree_SelectedItemChanged;
    }

    /// <summary>
    /// Filters the Downloads grid by the selected tree node client-side (all fetched downloads already contain
    /// every category name, so no extra API round trip is needed): "All Categories" shows everything; a root shows
    /// every download under any of its children; a child shows only downloads whose category matches exactly.
    /// </summary>
    private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not TreeViewItem selected)
        {
            return;
        }

        IReadOnlyList<HelpDownload> filtered;
        // Example: downloads with categories "A", "B" and empty. A leaf labelled "Uncategorized"
        // shows only the empty one. A root whose children are "A" and "B" shows the other two.
        if (selected.Tag is string tag && tag == AllCategoriesTag)
        {
            filtered = _allDownloads;
        }
        else if (selected.Tag is HelpCategoryNode node)
        {
            // A node without children matches on its own label. That covers child nodes and also
            // roots that have no subcategories.
            if (node.Children.Count == 0)
            {
                // A download with a null or empty category name is compared as "Uncategorized".
                filtered = _allDownloads.Where(d => string.Equals(string.IsNullOrEmpty(d.CategoryName) ? "Uncategorized" : d.CategoryName, node.Label, StringComparison.Ordinal)).ToList();
            }
            else
            {
                // Label comparisons are ordinal, so the case must match the names the tree builder
                // produced.
                var categoriesInGroup = node.Children.Select(c => c.Label).ToHashSet(StringComparer.Ordinal);
                filtered = _allDownloads.Where(d => categoriesInGroup.Contains(string.IsNullOrEmpty(d.CategoryName) ? "Uncategorized" : d.CategoryName)).ToList();
            }
        }
        else
        {
            return;
        }

        DownloadsGrid.ItemsSource = filtered;
        StatusText.Text = $"Showing {filtered.Count} download(s).";
    }

    // Public video and overview pages open in the OS default browser.
    private void WatchIntroButton_Click(object sender, RoutedEventArgs e)
    {
        var url = _apiBaseUrl + "/videos/fenvorix_intro_en.mp4";
        try
        {
            // Shell execution is required for a URL to open in the default browser rather than
            // being started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open video: " + ex.Message;
        }
    }

    private void LearnMoreButton_Click(object sender, RoutedEventArgs e)
    {
        var url = _apiBaseUrl + "/fenvorix-windows";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open page: " + ex.Message;
        }
    }

    private void KeyboardShortcutsButton_Click(object sender, RoutedEventArgs e)
    {
        // A new store and a modal window owned by this tab's window are created on each click.
        var shortcutStore = new KeyboardShortcutStore();
        var owner = Window.GetWindow(this);
        var window = new ZaltaTro.App.Windows.KeyboardShortcutsWindow(shortcutStore) { Owner = owner };
        window.ShowDialog();
    }

    private async void SectionsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Auto-loads the switch guide only the first time the Guides tab is shown. Once the engine
        // is ready, switching back keeps the current page.
        if (SectionsTabControl.SelectedItem != GuidesTabItem || _guidesEngineReady)
        {
            return;
        }

        await NavigateGuideAsync(SwitchConfigRoute);
    }

    private async void GuideSwitchConfigButton_Click(object sender, RoutedEventArgs e) =>
        await NavigateGuideAsync(SwitchConfigRoute);

    private async void GuideApConfigButton_Click(object sender, RoutedEventArgs e) =>
        await NavigateGuideAsync(ApConfigRoute);

    private async void GuidePlatformGuideButton_Click(object sender, RoutedEventArgs e) =>
        await NavigateGuideAsync(PlatformGuideRoute);

    /// <summary>
    /// Shows a guide route in the embedded, authenticated viewer, initializing the engine on first use.
    /// </summary>
    private async Task NavigateGuideAsync(string route)
    {
        // With no token, the viewer is never initialized and the engine flag stays false.
        if (string.IsNullOrWhiteSpace(_apiToken))
        {
            GuidesStatusText.Text = "An authenticated session is required to view guides.";
            return;
        }

        try
        {
            if (!_guidesEngineReady)
            {
                // The helper initializes the viewer with the token and opens the first route. Dev
                // tools are switched off afterwards, once `CoreWebView2` exists.
                await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                    GuidesEngine, _apiToken, _apiBaseUrl, route);
                GuidesEngine.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _guidesEngineReady = true;
            }
            else
            {
                // Later calls reuse the initialized engine and only navigate to the base plus the
                // route.
                GuidesEngine.CoreWebView2.Navigate(_apiBaseUrl + route);
            }

            GuidesStatusText.Text = string.Empty;
        }
        catch (InvalidOperationException ex)
        {
            // Only `InvalidOperationException` is reported here. `_guidesEngineReady` stays false,
            // so the next attempt initializes again.
            GuidesStatusText.Text = "Guide viewer failed to initialize: " + ex.Message;
        }
    }

    // Loads the user-manual documentation article into the in-app article reader.
    private async void UserManualButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadArticleAsync(UserManualSlug, _loadGuard.BeginLoad());
    }

    private async void SaveDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        string? fileUrl;
        string title;
        // A selection in the Downloads grid takes precedence over a selection in a product's
        // download list.
        if (_selectedDownload is not null)
        {
            title = _selectedDownload.Title;
            fileUrl = _selectedDownload.FileUrl;
        }
        else if (_selectedProductDownload is not null)
        {
            title = _selectedProductDownload.Title;
            fileUrl = _selectedProductDownload.FileUrl;
        }
        else
        {
            StatusText.Text = "Select a download first (from either the Downloads grid or a product's download list).";
            return;
        }

        if (string.IsNullOrEmpty(fileUrl))
        {
            StatusText.Text = $"\"{title}\" has no file URL to download.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            byte[] bytes;
            try
            {
                // Relative paths are joined to the API base with exactly one slash, for example
                // "files/a.pdf" becomes base + "/files/a.pdf". URLs starting with "http" are used
                // as they are.
                var absoluteUrl = fileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? fileUrl
                    : _apiBaseUrl + (fileUrl.StartsWith('/') ? fileUrl : "/" + fileUrl);
                using var request = new HttpRequestMessage(HttpMethod.Get, absoluteUrl);
                // The bearer token is attached only when the URL has the API base's scheme, host
                // and port. Downloads from other hosts are requested without it.
                if (IsApiOrigin(absoluteUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
                }
                var response = await _downloadHttp.SendAsync(request);
                response.EnsureSuccessStatusCode();
                // The whole file is read into memory before the save dialog opens. Cancelling the
                // dialog discards the bytes.
                bytes = await response.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException httpEx)
            {
                StatusText.Text = $"Failed to download \"{title}\": {httpEx.Message}";
                return;
            }
            catch (TaskCanceledException timeoutEx)
            {
                // `HttpClient` signals a timeout through `TaskCanceledException`, so it is
                // reported the same way as a request failure.
                StatusText.Text = $"Failed to download \"{title}\": {timeoutEx.Message}";
                return;
            }

            // The file name comes from the URL path without its query string. For example,
            // ".../d/x.zip?v=1" suggests "x.zip" and "files/a.pdf" suggests "a.pdf". A path ending
            // in "/" yields an empty name and falls back to the title plus ".bin".
            var suggestedFileName = Path.GetFileName(new Uri(fileUrl, UriKind.RelativeOrAbsolute).IsAbsoluteUri
                ? new Uri(fileUrl).LocalPath
                : fileUrl);
            if (string.IsNullOrEmpty(suggestedFileName))
            {
                suggestedFileName = title + ".bin";
            }

            var dialog = new SaveFileDialog
            {
                Filter = "All files (*.*)|*.*",
                FileName = suggestedFileName,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                await File.WriteAllBytesAsync(dialog.FileName, bytes);
                StatusText.Text = $"\"{title}\" saved to {dialog.FileName} at {DateTime.Now:t}.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = "Failed to save file: " + ex.Message;
            }
        });
    }

    private bool IsApiOrigin(string url)
    {
        // Uses `SchemeAndServer` (scheme, host and port), so an explicit default port matches a
        // base that omits it. A relative URL or an unparsable base returns false.
        return Uri.TryCreate(url, UriKind.Absolute, out var target)
            && Uri.TryCreate(_apiBaseUrl, UriKind.Absolute, out var apiBase)
            && Uri.Compare(target, apiBase, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    private async void LoadArticleButton_Click(object sender, RoutedEventArgs e)
    {
        var slug = ArticleSlugBox.Text.Trim();
        if (string.IsNullOrEmpty(slug))
        {
            StatusText.Text = "Enter an article slug.";
            return;
        }

        await LoadArticleAsync(slug, _loadGuard.BeginLoad());
    }

    private async void KnownArticlesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (KnownArticlesList.SelectedItem is KnownArticleItem item)
        {
            // Selecting a known article loads it directly; no load button is involved.
            await LoadArticleAsync(item.Slug, _loadGuard.BeginLoad());
        }
    }

    /// <summary>
    /// Opens a knowledge-base search result's article in this tab's own viewer.
    /// </summary>
    public async Task OpenKnowledgeResultAsync(string title)
    {
        // Switches to the Articles tab before loading, so the result is visible. One token covers
        // the product search and every slug attempt.
        SectionsTabControl.SelectedItem = ArticlesTabItem;
        var token = _loadGuard.BeginLoad();
        // Try to match the product by name so its exact slug is used.
        IReadOnlyList<HelpProduct> products;
        try
        {
            // The title doubles as a product search. A failed search leaves only the computed slug
            // as a candidate.
            products = await _client.SearchProductsAsync(title);
        }
        catch (HelpCentreException)
        {
            products = Array.Empty<HelpProduct>();
        }
        catch (HttpRequestException)
        {
            products = Array.Empty<HelpProduct>();
        }

        if (token.IsCancellationRequested)
        {
            return;
        }

        foreach (var slug in BuildKnowledgeArticleSlugCandidates(title, products))
        {
            try
            {
                // `TryLoadArticleAsync` runs outside `RunBusyAsync` here. The first candidate that
                // returns true ends the search, including a candidate that returns true only
                // because the token was cancelled.
                if (await TryLoadArticleAsync(slug, token))
                {
                    return;
                }
            }
            catch (HelpCentreException)
            {
                // A failed candidate moves on; the final load reports the error.
            }
            catch (HttpRequestException)
            {
                // A failed candidate moves on; the final load reports the error.
            }
        }

        // Falls back to the computed slug through `LoadArticleAsync`, which shows the not-found
        // message or the error in the reader and status bar.
        await LoadArticleAsync(SlugifyArticleTitle(title), token);
    }

    public static IReadOnlyList<string> BuildKnowledgeArticleSlugCandidates(
        string title,
        IReadOnlyList<HelpProduct> products)
    {
        var candidates = new List<string>();
        var trimmedTitle = title.Trim();

        // Products without a slug are skipped. A product matches when its name equals the trimmed
        // title, or when its brief or summary contains it, all case-insensitive. An empty title
        // matches every product that has a non-blank brief or summary.
        foreach (var product in products.Where(product => !string.IsNullOrWhiteSpace(product.Slug)))
        {
            if (string.Equals(product.GoodsName, trimmedTitle, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(product.GoodsBrief) &&
                 product.GoodsBrief.Contains(trimmedTitle, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(product.GoodsSummary) &&
                 product.GoodsSummary.Contains(trimmedTitle, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(product.Slug!);
            }
        }

        var computed = SlugifyArticleTitle(trimmedTitle);
        if (!string.IsNullOrEmpty(computed))
        {
            // The computed slug always comes after the product slugs, so exact product slugs are
            // tried first.
            candidates.Add(computed);
        }

        // `Distinct` keeps the first occurrence. Example: title "Router" with a matching product
        // slug "router-x" gives ["router-x", "router"].
        return candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string SlugifyArticleTitle(string title)
    {
        // FormD decomposition splits accented letters into a base letter plus combining marks. The
        // loop below drops the marks.
        var normalized = title.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        // Every run of characters outside a-z and 0-9 becomes one hyphen, and edge hyphens are
        // trimmed. Example: "Café Setup & Guide" becomes "cafe-setup-guide", and "  Hello!  "
        // becomes "hello".
        return Regex.Replace(sb.ToString().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
    }

    private async Task LoadArticleAsync(string slug, CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var loaded = await TryLoadArticleAsync(slug, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (!loaded)
                {
                    // Not-found replaces the reader's contents, so an older article is not left on
                    // screen under the new slug.
                    ArticleDocument.Blocks.Clear();
                    ArticleDocument.Blocks.Add(new Paragraph(new Run($"Article \"{slug}\" was not found.")));
                    StatusText.Text = $"Article \"{slug}\" not found.";
                }
            }
            catch (HelpCentreException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = $"Failed to load article \"{slug}\": {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads an article by slug in the current locale.
    /// Returns true if the article was found and rendered.
    /// </summary>
    private async Task<bool> TryLoadArticleAsync(string slug, CancellationToken token)
    {
        var locale = _locale.CurrentLocale;
        // The slug box is updated before the fetch, so it shows the slug being attempted even when
        // that attempt fails.
        ArticleSlugBox.Text = slug;
        var markdown = await _client.GetArticleMarkdownAsync(slug, locale);
        // Null or empty Markdown counts as not found.
        if (string.IsNullOrEmpty(markdown))
        {
            return false;
        }

        if (token.IsCancellationRequested)
        {
            return true; // loaded but caller no longer wants it rendered — treat as handled
        }

        RenderMarkdown(markdown);
        StatusText.Text = $"Loaded article \"{slug}\" at {DateTime.Now:t}.";
        return true;
    }

    /// <summary>
    /// Renders a small, safe subset of Markdown (`#`/`##`/`###` headings, `- `/`* ` bullet lists,
    /// plain paragraphs) into the Articles tab's <c>FlowDocument</c>.
    /// </summary>
    private void RenderMarkdown(string markdown)
    {
        ArticleDocument.Blocks.Clear();
        List? list = null;
        // Lines are split after normalising CRLF to LF, and only trailing whitespace is trimmed.
        // An indented "  - x" is therefore rendered as a plain paragraph, not a bullet.
        foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line, a heading or a plain paragraph ends the current bullet run. The
                // next bullet then starts a new list.
                list = null;
                continue;
            }

            if (line.StartsWith("### "))
            {
                list = null;
                ArticleDocument.Blocks.Add(new Paragraph(new Run(line[4..]))
                {
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 8, 0, 4),
                });
                continue;
            }

            if (line.StartsWith("## "))
            {
                list = null;
                ArticleDocument.Blocks.Add(new Paragraph(new Run(line[3..]))
                {
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 10, 0, 6),
                });
                continue;
            }

            if (line.StartsWith("# "))
            {
                list = null;
                ArticleDocument.Blocks.Add(new Paragraph(new Run(line[2..]))
                {
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 12, 0, 8),
                });
                continue;
            }

            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // The list is added to the document when its first bullet arrives, and following
                // bullets append to that same list.
                list ??= new List { MarkerStyle = TextMarkerStyle.Disc };
                // Each contiguous bullet run adds its List to the document only once.
                if (!ArticleDocument.Blocks.Contains(list))
                {
                    ArticleDocument.Blocks.Add(list);
                }

                // Drops the two-character marker, so "- item" renders as "item".
                list.ListItems.Add(new ListItem(new Paragraph(new Run(line[2..]))));
                continue;
            }

            list = null;
            ArticleDocument.Blocks.Add(new Paragraph(new Run(line))
            {
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        // Input made only of blank lines still shows a placeholder instead of an empty reader.
        if (ArticleDocument.Blocks.Count == 0)
        {
            ArticleDocument.Blocks.Add(new Paragraph(new Run("(empty article)")));
        }
    }

    /// <summary>
    /// Disables the content buttons for the duration of the action. The finally block re-enables
    /// them even when the action throws. The network test button is not in this set.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        ProductSearchButton.IsEnabled = false;
        ProductRefreshButton.IsEnabled = false;
        DownloadFilterButton.IsEnabled = false;
        DownloadRefreshButton.IsEnabled = false;
        SaveDownloadButton.IsEnabled = false;
        LoadArticleButton.IsEnabled = false;
        UserManualButton.IsEnabled = false;
        WatchIntroButton.IsEnabled = false;
        DiagnosticsBundleButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            ProductSearchButton.IsEnabled = true;
            ProductRefreshButton.IsEnabled = true;
            DownloadFilterButton.IsEnabled = true;
            DownloadRefreshButton.IsEnabled = true;
            SaveDownloadButton.IsEnabled = true;
            LoadArticleButton.IsEnabled = true;
            UserManualButton.IsEnabled = true;
            WatchIntroButton.IsEnabled = true;
            DiagnosticsBundleButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Renders the current user preferences as human-readable text for the diagnostics bundle.
    /// </summary>
    private static string BuildSettingsSnapshotText()
    {
        // Reads the preferences fresh on every call, because the bundler calls this delegate when
        // it builds a bundle. Missing values print as "(default)".
        var store = new UserPreferenceStore();
        var sb = new StringBuilder();
        sb.AppendLine($"Locale: {store.LoadLocale() ?? "(default)"}");
        sb.AppendLine($"Theme: {store.LoadThemeId() ?? "(default)"}");
        sb.AppendLine($"Server URL: {store.LoadServerBaseUrl() ?? "(default AldaTec cloud)"}");
        sb.AppendLine($"Sidebar auto-hide empty groups: {store.LoadSidebarAutoHideEmptyGroups()}");
        sb.AppendLine($"Discovery search on launch: {store.LoadDiscoverySearchOnLaunch()}");
        sb.AppendLine($"Periodic ONVIF discovery: {store.LoadPeriodicOnvifDiscoveryEnabled()} (every {store.LoadPeriodicOnvifDiscoveryIntervalMinutes()} min)");
        sb.AppendLine($"Delete local recordings after NAS backup: {store.LoadDeleteLocalAfterNasBackup()}");
        return sb.ToString();
    }

    private async void DiagnosticsBundleButton_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries a local timestamp. The dialog opens before the busy state,
        // so cancelling it touches nothing.
        var dialog = new SaveFileDialog
        {
            Filter = "Zip files (*.zip)|*.zip|All files (*.*)|*.*",
            FileName = $"fenvorix-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _diagnosticsBundler.CreateBundleAsync(dialog.FileName);
                // The localized strings are format templates whose first placeholder receives the
                // saved path or the error message.
                StatusText.Text = string.Format(_locale.Get("helpCentreTab.diagnosticsBundleSaved"), dialog.FileName);
            }
            catch (Exception ex)
            {
                StatusText.Text = string.Format(_locale.Get("helpCentreTab.diagnosticsBundleFailed"), ex.Message);
            }
        });
    }

    /// <summary>
    /// One data-bound row in the "Network diagnostics" checklist panel; <c>Status</c> is
    /// "pass", "fail" or "unknown".
    /// </summary>
    internal sealed record NetworkDiagnosticCheckItem(string Status, string Label, string Detail);

    internal sealed record KnownArticleItem(string Slug, string Title);

    /// <summary>
    /// Builds the four plain-language checklist rows from an already-collected
    /// <see cref="DiagnosticsSnapshot"/>.
    /// </summary>
    internal static IReadOnlyList<NetworkDiagnosticCheckItem> BuildChecklist(DiagnosticsSnapshot snapshot, LocaleCatalog locale)
    {
        // Interfaces count as up when their status equals "Up", ignoring case. The count fills the
        // detail text, for example "2" when two interfaces are up.
        var anyNicUp = snapshot.Interfaces.Any(n => string.Equals(n.Status, "Up", StringComparison.OrdinalIgnoreCase));
        var nicUpCount = snapshot.Interfaces.Count(n => string.Equals(n.Status, "Up", StringComparison.OrdinalIgnoreCase));
        // Rows always come in this order: interface, gateway, firewall, cloud. The gateway row
        // fails when there is no address or when `GatewayReachable` is not true, null included.
        var items = new List<NetworkDiagnosticCheckItem>
        {
            new(
                anyNicUp ? "pass" : "fail",
                locale.Get("networkDiagnosticPanel.checkNic"),
                string.Format(locale.Get("networkDiagnosticPanel.checkNicDetail"), nicUpCount)),
        };

        items.Add(snapshot.DefaultGatewayAddress is not null
            ? new NetworkDiagnosticCheckItem(
                snapshot.GatewayReachable == true ? "pass" : "fail",
                locale.Get("networkDiagnosticPanel.checkGateway"),
                string.Format(locale.Get("networkDiagnosticPanel.checkGatewayDetail"), snapshot.DefaultGatewayAddress))
            : new NetworkDiagnosticCheckItem("fail", locale.Get("networkDiagnosticPanel.checkGateway"), locale.Get("networkDiagnosticPanel.checkGatewayMissing")));

        // A firewall result whose `Allowed` is null shows "unknown", and so does a missing
        // firewall result.
        items.Add(snapshot.FirewallStatus is not null
            ? new NetworkDiagnosticCheckItem(
                snapshot.FirewallStatus.Allowed == true ? "pass" : (snapshot.FirewallStatus.Allowed == false ? "fail" : "unknown"),
                locale.Get("networkDiagnosticPanel.checkFirewall"),
                snapshot.FirewallStatus.Detail)
            : new NetworkDiagnosticCheckItem("unknown", locale.Get("networkDiagnosticPanel.checkFirewall"), locale.Get("networkDiagnosticPanel.checkUnknownDetail")));

        // A reachable cloud with no latency value shows 0 in the detail text.
        items.Add(snapshot.CloudReachable is not null
            ? new NetworkDiagnosticCheckItem(
                snapshot.CloudReachable == true ? "pass" : "fail",
                locale.Get("networkDiagnosticPanel.checkCloud"),
                snapshot.CloudReachable == true
                    ? string.Format(locale.Get("networkDiagnosticPanel.checkCloudDetailReachable"), snapshot.CloudLatencyMs ?? 0)
                    : locale.Get("networkDiagnosticPanel.checkCloudDetailUnreachable"))
            : new NetworkDiagnosticCheckItem("unknown", locale.Get("networkDiagnosticPanel.checkCloud"), locale.Get("networkDiagnosticPanel.checkUnknownDetail")));

        return items;
    }

    /// <summary>Plain-language partner guidance, or an empty string when every check passed.</summary>
    internal static string BuildGuidance(DiagnosticsSnapshot snapshot, LocaleCatalog locale)
    {
        // Returns guidance for the first failing check only, in the checklist's order. A missing
        // gateway and an unreachable gateway both yield the gateway/DNS text.
        if (!snapshot.Interfaces.Any(n => string.Equals(n.Status, "Up", StringComparison.OrdinalIgnoreCase)))
        {
            return locale.Get("networkDiagnosticPanel.guidanceNoNic");
        }

        if (snapshot.DefaultGatewayAddress is null || snapshot.GatewayReachable != true)
        {
            return locale.Get("networkDiagnosticPanel.guidanceGatewayDns");
        }

        // An unknown firewall or cloud state produces no guidance, even though the checklist shows
        // those rows as "unknown".
        if (snapshot.FirewallStatus is { Allowed: false })
        {
            return locale.Get("networkDiagnosticPanel.guidanceFirewallBlocked");
        }

        if (snapshot.CloudReachable == false)
        {
            return locale.Get("networkDiagnosticPanel.guidanceCloudUnreachable");
        }

        return string.Empty;
    }

    private async void RunNetworkTestButton_Click(object sender, RoutedEventArgs e)
    {
        // The panel is reset before collection, so results from an earlier run are never shown
        // next to the new status.
        var token = _networkTestLoadGuard.BeginLoad();
        RunNetworkTestButton.IsEnabled = false;
        NetworkTestBusyBar.Visibility = Visibility.Visible;
        NetworkTestStatusText.Text = _locale.Get("networkDiagnosticPanel.runningStatus");
        NetworkTestChecklist.ItemsSource = null;
        NetworkTestGuidanceText.Text = string.Empty;
        NetworkTestGuidanceBorder.Visibility = Visibility.Collapsed;

        try
        {
            DiagnosticsSnapshot snapshot;
            try
            {
                snapshot = await _diagnosticsBundler.CollectAsync(token);
            }
            catch (Exception ex)
            {
                // A collection failure that arrives after cancellation is dropped silently and the
                // status text stays as it is.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                NetworkTestStatusText.Text = string.Format(_locale.Get("networkDiagnosticPanel.checkFailed"), ex.Message);
                return;
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            var items = BuildChecklist(snapshot, _locale);
            NetworkTestChecklist.ItemsSource = items;
            NetworkTestStatusText.Text = string.Format(_locale.Get("networkDiagnosticPanel.completedStatus"), DateTime.Now.ToString("t"));

            var guidance = BuildGuidance(snapshot, _locale);
            if (!string.IsNullOrEmpty(guidance))
            {
                NetworkTestGuidanceText.Text = guidance;
                NetworkTestGuidanceBorder.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // When the token was cancelled, the button and busy bar are left as they are for the
            // run that replaced this one.
            if (!token.IsCancellationRequested)
            {
                RunNetworkTestButton.IsEnabled = true;
                NetworkTestBusyBar.Visibility = Visibility.Collapsed;
            }
        }
    }
}

/*
 * Loads product categories from the catalog client and builds one tab per category at runtime,
 * each with a read-only grid of products or an error message. Refresh clears the search box, and
 * both Loaded and Refresh take a fresh token from the load guard before fetching. All loads run
 * through RunBusyAsync, which disables the buttons while the fetch is in flight. Search filters
 * only the selected tab's grid, using the category stored in that tab's Tag. Double-clicking a
 * grid row opens the product's page in the default browser.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Content;

namespace ZaltaTro.App.Tabs;

public partial class ProductCatalogTab : UserControl
{
    /// <summary>
    /// Returns the key itself when no catalog is set or the catalog has no entry, so the status
    /// line never ends up blank.
    /// </summary>
    private static string L(String key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    private readonly IProductCatalogClient _client;
    private IReadOnlyList<ProductCategory> _categories = Array.Empty<ProductCategory>();
    /// <summary>
    /// Each call to BeginLoad gives the load its own cancellation token, and RefreshAsync checks
    /// that token after every await.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

    public ProductCatalogTab(IProductCatalogClient client)
    {
        InitializeComponent();
        _client = client;
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The search is cleared before reloading because the new grids are bound to the full,
        // unfiltered product lists.
        SearchBox.Text = string.Empty;
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyFilterToSelectedCategory();
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                StatusText.Text = "Loading product catalog…";
                var categories = await _client.GetCategoriesAsync();
                _categories = categories;
                // If this load's token has been cancelled while the fetch was in flight, the tabs
                // and status line are left untouched.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                RenderCategoryTabs();
                var failed = _categories.Count(c => c.Error != null);
                // Example: three categories with one failure give "Loaded 3 categories (1 with
                // load errors) at …", and a single category gives "Loaded 1 category …".
                StatusText.Text = failed == 0
                    ? $"Loaded {_categories.Count} categor{(_categories.Count == 1 ? "y" : "ies")} at {DateTime.Now:t}."
                    : $"Loaded {_categories.Count} categor{(_categories.Count == 1 ? "y" : "ies")} ({failed} with load errors) at {DateTime.Now:t}.";
            }
            catch (ProductCatalogException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = "Failed to load product catalog: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private void RenderCategoryTabs()
    {
        // All tabs are rebuilt from scratch on every load, which drops any filter that was applied
        // to the old grids.
        CategoryTabs.Items.Clear();

        if (_categories.Count == 0)
        {
            NoContentText.Text = "No product categories are available right now. Try Refresh, or check back later.";
            NoContentText.Visibility = Visibility.Visible;
            CategoryTabs.Visibility = Visibility.Collapsed;
            return;
        }

        NoContentText.Visibility = Visibility.Collapsed;
        CategoryTabs.Visibility = Visibility.Visible;

        foreach (var category in _categories)
        {
            // The Tag holds the category so ApplyFilterToSelectedCategory can get back to the full
            // product list without keeping a separate index.
            var tabItem = new TabItem
            {
                Header = category.Name,
                Tag = category,
                Style = (Style)Application.Current.FindResource("TabItemStyle")
            };

            // A category that failed on its own still gets a tab, but with a message in place of a
            // grid. The filter then skips that tab because its content is not a DataGrid.
            if (category.Error != null)
            {
                tabItem.Content = new TextBlock
                {
                    Text = "Couldn't load this category: " + category.Error,
                    Foreground = System.Windows.Media.Brushes.Firebrick,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12)
                };
            }
            else
            {
                var grid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserAddRows = false,
                    ItemsSource = category.Products,
                    Margin = new Thickness(0, 12, 0, 0),
                    Style = (Style)Application.Current.FindResource("DataGridStyle")
                };

                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Model",
                    Binding = new System.Windows.Data.Binding(nameof(ProductCatalogItem.Model)),
                    Width = 140
                });
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Title",
                    Binding = new System.Windows.Data.Binding(nameof(ProductCatalogItem.Title)),
                    Width = 220
                });
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Description",
                    Binding = new System.Windows.Data.Binding(nameof(ProductCatalogItem.Description)),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Last Updated",
                    Binding = new System.Windows.Data.Binding(nameof(ProductCatalogItem.LastUpdated)),
                    Width = 140
                });

                // The handler captures this grid, so the double-click reads the selection of the
                // tab it belongs to.
                grid.MouseDoubleClick += (_, _) => OpenSelectedProductPage(grid);

                tabItem.Content = grid;
            }

            CategoryTabs.Items.Add(tabItem);
        }
    }

    private static void OpenSelectedProductPage(DataGrid grid)
    {
        var selected = grid.SelectedItem as ProductCatalogItem;
        var url = selected?.ProductPageUrl;
        // Only absolute http or https URLs are passed to the shell. A relative value such as
        // "items/7" or a "file:" URI is ignored without any message.
        if (!string.IsNullOrEmpty(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void ApplyFilterToSelectedCategory()
    {
        if (CategoryTabs.SelectedItem is not TabItem tab)
        {
            return;
        }
        if (tab.Tag is not ProductCategory category)
        {
            return;
        }
        // Each of these checks leaves the grid unchanged rather than failing, for example when no
        // tab is selected or the tab shows an error.
        if (tab.Content is not DataGrid grid)
        {
            return;
        }

        var query = SearchBox.Text.Trim();
        // An empty or all-whitespace query restores the category's full list.
        if (string.IsNullOrEmpty(query))
        {
            grid.ItemsSource = category.Products;
            return;
        }

        // Matching ignores case, so "ab" matches the model "AB-100". A null description counts as
        // no match. ToList captures the matches at this moment, so the grid does not update until
        // the next search.
        grid.ItemsSource = category.Products
            .Where(p => p.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        p.Model.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        (p.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList();
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        SearchButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        // The finally block restores the busy bar and buttons even when the action throws an
        // exception that RefreshAsync does not catch.
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            SearchButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
        }
    }
}

/*
 * Fetches a device support matrix, shows its totals in three summary fields and renders one
 * collapsible read-only grid per category, narrowed by the search box. RefreshAsync is the only
 * path that calls the client. It stores the matrix in _matrix, which RenderCategories reads after
 * every load and on every search-box change to rebuild the panel from scratch. Each load gets its
 * token from the load guard and checks it after the await, so a result is shown only if its token
 * was not cancelled. Exceptions from the support client or from HTTP become a status message.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;

using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class DeviceSupportTab : UserControl
{
    private readonly IDeviceSupportClient _client;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Null until the first successful fetch; while it is null, RenderCategories clears the panel
    /// and stops.
    /// </summary>
    private DeviceSupportMatrix? _matrix;

    public DeviceSupportTab(IDeviceSupportClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;

        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshAsync(token);
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        var token = _loadGuard.BeginLoad();
        await RefreshAsync(token);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenderCategories();
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            _matrix = await _client.GetSupportedDevicesAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(
                _locale.Get("deviceSupportTab.loaded"),
                _matrix.Total,
                _matrix.V2Count);
            SummaryTotalText.Text = _matrix.Total.ToString();
            SummaryCloudV2Text.Text = _matrix.V2Count.ToString();
            // The legacy count is derived rather than fetched: with Total 40 and V2Count 25, it
            // shows 15.
            SummaryLegacyCgiText.Text = (_matrix.Total - _matrix.V2Count).ToString();
            RenderCategories();
        }
        catch (DeviceSupportException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(
                _locale.Get("deviceSupportTab.loadFailed"),
                ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = _locale.Get("deviceSupportTab.offline");
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RenderCategories()
    {
        // The panel is rebuilt from nothing on each call, so earlier expanders and their grids are
        // discarded.
        CategoriesPanel.Children.Clear();
        if (_matrix is null)
        {
            return;
        }

        // Trimmed once here; Matches then treats an empty or whitespace-only query as matching
        // every device.
        var query = SearchBox.Text.Trim();
        foreach (var category in _matrix.Categories)
        {
            var rows = category.Devices
                .Where(device => Matches(device, query))
                .Select(device => new DeviceSupportRow(
                    Model: device.Model,
                    Protocol: device.Protocol,
                    Standard: device.Std,
                    Features: string.Join(", ", device.Features)))
                .ToList();
            // A category with no matching device gets no expander, so a search can hide whole
            // categories.
            if (rows.Count == 0)
            {
                continue;
            }

            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                IsReadOnly = true,
                ItemsSource = rows,
                Style = (Style)FindResource("DataGridStyle")
            };
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = _locale.Get("deviceSupportTab.model"),
                Binding = new System.Windows.Data.Binding("Model"),
                Width = 180
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = _locale.Get("deviceSupportTab.protocol"),
                Binding = new System.Windows.Data.Binding("Protocol"),
                Width = 100
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = _locale.Get("deviceSupportTab.standard"),
                Binding = new System.Windows.Data.Binding("Standard"),
                Width = 150
            });
            // The star width lets the features column take the space left after the three
            // fixed-width columns.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = _locale.Get("deviceSupportTab.features"),
                Binding = new System.Windows.Data.Binding("Features"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            // The header shows the localized category label followed by the number of rows after
            // filtering, for example the label then "(3)" when three devices match.
            CategoriesPanel.Children.Add(new Expander
            {
                Header = $"{CategoryLabel(category)} ({rows.Count})",
                IsExpanded = true,
                Content = grid,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        // Added only when a matrix exists but no category has a matching device; before the first
        // load, the early return leaves the panel empty instead.
        if (CategoriesPanel.Children.Count == 0)
        {
            CategoriesPanel.Children.Add(new TextBlock
            {
                Text = _locale.Get("deviceSupportTab.noResults"),
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(4)
            });
        }
    }

    private string CategoryLabel(DeviceSupportCategory category)
    {
        return _locale.Get($"deviceSupportTab.category.{category.Key}");
    }

    /// <summary>
    /// Case-insensitive substring test across model, protocol, standard and each feature. For
    /// example, the query "poe" matches a device that lists the feature "PoE".
    /// </summary>
    private static bool Matches(SupportedDeviceInfo device, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return device.Model.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.Protocol.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.Std.Contains(query, StringComparison.OrdinalIgnoreCase)
            || device.Features.Any(feature => feature.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Features is a single comma-separated string, so the text column can bind to it directly.
    /// </summary>
    private sealed record DeviceSupportRow(
        string Model,
        string Protocol,
        string Standard,
        string Features);
}

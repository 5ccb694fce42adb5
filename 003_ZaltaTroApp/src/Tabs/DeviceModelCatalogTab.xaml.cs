/*
 * Loads a list of device models when the tab is shown and again on each Refresh click, and keeps
 * the full list in memory. It shows the part of that list that matches the chosen category in a
 * grid. The constructor fills the category combo with an "all" entry tagged with an empty string,
 * then one entry per fixed category key, and ApplyFilter reads that tag to choose the rows.
 * Changing the selection only refilters the cached list, and only RefreshAsync calls the client.
 * Each load takes a fresh token from the load guard and checks it after the await, before it
 * touches the status or grid.
 */
using System;
using System.Collections.Generic;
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

/// <summary>
/// 设备管理模块可接入型号目录列表。
///
/// <para>
/// 在 Loaded 时拉取型号目录，
/// 按品类过滤并在 DataGrid 里展示型号名、品类、协议、标准和功能。
/// 只读浏览 — 不接管设备。
/// </para>
/// </summary>
public partial class DeviceModelCatalogTab : UserControl
{
    private readonly IDeviceModelsClient _client;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Starts as an empty array, so ApplyFilter produces an empty grid rather than failing when it
    /// runs before the first load finishes.
    /// </summary>
    private IReadOnlyList<DeviceModelInfo> _allModels = Array.Empty<DeviceModelInfo>();

    public DeviceModelCatalogTab(IDeviceModelsClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;

        // The empty Tag marks the "all categories" entry, and ApplyFilter treats an empty or
        // missing tag as no filter.
        CategoryFilterCombo.Items.Add(new ComboBoxItem
        {
            Content = _locale.Get("deviceModelCatalog.allCategories"),
            Tag = ""
        });
        foreach (var cat in CategoryValues)
        {
            CategoryFilterCombo.Items.Add(new ComboBoxItem
            {
                Content = _locale.Get($"deviceModelCatalog.category.{cat}"),
                Tag = cat
            });
        }
        CategoryFilterCombo.SelectedIndex = 0;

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

    private void CategoryFilterCombo_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            _allModels = await _client.GetMyDeviceModelsAsync();
            // The token is checked only after the await, so a load whose token was cancelled in
            // the meantime leaves the status and grid untouched. The finally block still hides the
            // busy bar and re-enables the button.
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(
                _locale.Get("deviceModelCatalog.loaded"), _allModels.Count);
            ApplyFilter();
        }
        catch (DeviceModelsException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = string.Format(
                _locale.Get("deviceModelCatalog.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = _locale.Get("deviceModelCatalog.offline");
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        // A null selection or a non-string tag falls back to the empty string, which means all
        // models. For example, choosing the "nvr" item keeps only models whose Category equals
        // "nvr" exactly.
        var selectedCategory = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var filtered = string.IsNullOrEmpty(selectedCategory)
            ? _allModels
            : _allModels.Where(m => m.Category == selectedCategory)
                         .ToList();

        // Each row's category label is looked up as deviceModelCatalog.category.{Category}. IsV1
        // and IsV2 are both false for any protocol other than "v1" or "v2".
        ModelsGrid.ItemsSource = filtered.Select(m => new ModelRow(
            ModelName: m.ModelName,
            CategoryLabel: _locale.Get($"deviceModelCatalog.category.{m.Category}"),
            IsV1: m.Protocol == "v1",
            IsV2: m.Protocol == "v2",
            Std: m.Std,
            Features: m.Features
        )).ToList();
    }

    private static readonly string[] CategoryValues =
    {
        "wireless_ap", "outdoor_cpe", "switches", "routers_controllers",
        "cameras", "cameras_legacy", "nvr", "pon_olt", "m2m_gateway"
    };

    private sealed record ModelRow(
        string ModelName,
        string CategoryLabel,
        bool IsV1,
        bool IsV2,
        string Std,
        IReadOnlyList<string> Features);
}

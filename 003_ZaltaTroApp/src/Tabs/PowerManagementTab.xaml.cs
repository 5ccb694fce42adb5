/*
 * A WPF tab that shows power, PoE, energy and NAS data from a power-management client, grouped as
 * categories and sub tabs, with a basic/advanced mode kept in UI preferences. The constructor
 * builds the category bar and selects the first category. Selecting a category rebuilds the sub
 * tab bar from the sub tabs visible in the current mode, and picking a sub tab shows one panel
 * from a map of named panels. Each load or edit button runs its client call through RunBusyAsync,
 * which disables the buttons while the call runs, and writes errors to StatusText. Add, delete and
 * a NAS discovery that adds devices each end with a fresh refresh under the shared load guard.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Infra;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;

namespace ZaltaTro.App.Tabs;

public partial class PowerManagementTab : UserControl
{
    /// <summary>
    /// Supplies every power, PoE, energy, NAS and backup-job call this tab makes; the switch list
    /// comes from _deviceListClient instead.
    /// </summary>
    private readonly IPowerManagementClient _client;
    private readonly IDeviceListClient _deviceListClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Guards the main refresh. Each BeginLoad hands out the token that RefreshAsync checks after
    /// every await.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Separate guard for the switch list, so starting a main refresh never cancels a switch list
    /// fetch.
    /// </summary>
    private readonly TabLoadGuard _switchLoadGuard = new();
    private readonly IReadOnlyList<PowerManagementCategory> _categories = PowerManagementCategory.BuildCategories();
    /// <summary>
    /// Row picked in DevicesGrid. Delete uses it, and its Type also decides whether energy and
    /// backup-job loads are scoped to one device.
    /// </summary>
    private PowerDevice? _selectedDevice;
    /// <summary>
    /// Switch chosen in SwitchDeviceCombo. The PoE budget and history loads both need it.
    /// </summary>
    private FleetDevice? _selectedSwitchDevice;
    private NasBackupJobEntry? _selectedBackupJob;
    /// <summary>
    /// Maps sub tab ids to their panels. It stays empty until BuildSubTabPanelMap runs in the
    /// constructor.
    /// </summary>
    private Dictionary<string, FrameworkElement> _subTabPanels = new();
    private string? _selectedCategoryId;
    /// <summary>
    /// Null while the empty-category placeholder is shown, so ApplyMode then falls back to the
    /// first visible sub tab.
    /// </summary>
    private string? _selectedSubTabId;
    /// <summary>
    /// Starts false, so the tab opens in basic mode until the saved preference has been read.
    /// </summary>
    private bool _advancedMode;

    private readonly UiPreferencesStore _uiPreferencesStore;

    public PowerManagementTab(
        IPowerManagementClient client,
        IDeviceListClient deviceListClient,
        LocaleCatalog locale,
        UiPreferencesStore uiPreferencesStore)
    {
        // Must run before the next steps, because BuildSubTabPanelMap and the bar builders use
        // named elements that this call creates.
        InitializeComponent();
        _client = client;
        _deviceListClient = deviceListClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        // The handler stops writing to the screen as soon as its token is cancelled, so a load
        // that a newer one has replaced leaves the panels alone. The switch list is fetched after
        // the main refresh under its own guard, so a newer main refresh does not discard it.
        Loaded += async (_, _) =>
        {
            var loadToken = _loadGuard.BeginLoad();
            await RefreshAsync(loadToken);
            await LoadSwitchDevicesAsync(_switchLoadGuard.BeginLoad());
        };
        // The panel map has to exist before SelectCategory, because ShowSubTab sets visibility
        // only on panels listed in the map.
        BuildSubTabPanelMap();
        BuildCategoryBar();
        if (_categories.Count > 0)
        {
            SelectCategory(_categories[0].Id);
        }
        // Not awaited, so the constructor returns at once. The mode shown may switch after the
        // first category has already been built in basic mode.
        _ = InitializeModeAsync();
    }

    private async Task InitializeModeAsync()
    {
        // Only the exact stored value "advanced" turns advanced mode on. A missing or other value
        // leaves the toggle unchecked.
        var saved = await _uiPreferencesStore.GetAsync("tab.PowerManagementTab.mode");
        ModeToggle.IsChecked = saved == "advanced";
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The preference write is not awaited. The screen changes right away whether or not the
        // save completes.
        _ = _uiPreferencesStore.SetAsync("tab.PowerManagementTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Rebuilds the current category's sub tab bar for the new mode. It keeps the selected sub tab
    /// if that tab is still visible; otherwise it shows the first visible one. For example, a sub
    /// tab visible only in advanced mode falls back to the first sub tab when switching to basic.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        _advancedMode = advanced;
        // Nothing to rebuild before a category has been selected, for example while _categories is
        // empty.
        if (_selectedCategoryId is null)
        {
            return;
        }
        var category = System.Linq.Enumerable.FirstOrDefault(_categories, c => c.Id == _selectedCategoryId);
        if (category is null)
        {
            return;
        }
        BuildSubTabBar(category);
        var visibleSubTabs = category.VisibleSubTabs(_advancedMode);
        if (visibleSubTabs.Count == 0)
        {
            ShowEmptyPlaceholder();
            return;
        }
        if (_selectedSubTabId is not null && System.Linq.Enumerable.Any(visibleSubTabs, t => t.Id == _selectedSubTabId))
        {
            ShowSubTab(_selectedSubTabId);
        }
        else
        {
            ShowSubTab(visibleSubTabs[0].Id);
        }
    }

    /// <summary>
    /// Builds one radio button per category, tagged with the category id that
    /// CategoryBarButton_Checked reads back. The shared GroupName lets WPF uncheck the other
    /// buttons.
    /// </summary>
    private void BuildCategoryBar()
    {
        CategoryBar.Children.Clear();
        foreach (var category in _categories)
        {
            var radio = new RadioButton
            {
                Style = (Style)FindResource("CategoryBarButtonStyle"),
                GroupName = "PowerManagementCategoryBar",
                Tag = category.Id,
                Content = new TextBlock { Text = _locale.Get(category.DisplayNameKey) }
            };
            radio.Checked += CategoryBarButton_Checked;
            CategoryBar.Children.Add(radio);
        }
    }

    private void CategoryBarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string categoryId })
        {
            SelectCategory(categoryId);
        }
    }

    /// <summary>
    /// Unknown ids are ignored, so the current selection stays. The sub tab selection is reset to
    /// the first visible sub tab instead of being kept as ApplyMode does.
    /// </summary>
    private void SelectCategory(string categoryId)
    {
        var category = System.Linq.Enumerable.FirstOrDefault(_categories, c => c.Id == categoryId);
        if (category is null)
        {
            return;
        }
        _selectedCategoryId = categoryId;
        // Setting IsChecked to true on the matching button raises Checked when it was not already
        // checked. That calls back into this method with the same id, and the repeated pass ends
        // in the same state.
        foreach (var child in CategoryBar.Children)
        {
            if (child is RadioButton radio && radio.Tag is string id)
            {
                radio.IsChecked = id == categoryId;
            }
        }
        // The bar must be rebuilt before ShowSubTab, because ShowSubTab checks the matching button
        // among those currently in SubTabBar.
        BuildSubTabBar(category);
        var visibleSubTabs = category.VisibleSubTabs(_advancedMode);
        if (visibleSubTabs.Count == 0)
        {
            ShowEmptyPlaceholder();
        }
        else
        {
            ShowSubTab(visibleSubTabs[0].Id);
        }
    }

    /// <summary>
    /// New buttons start unchecked. The caller's following ShowSubTab or ShowEmptyPlaceholder
    /// decides which one, if any, ends up checked.
    /// </summary>
    private void BuildSubTabBar(PowerManagementCategory category)
    {
        SubTabBar.Children.Clear();
        foreach (var subTab in category.VisibleSubTabs(_advancedMode))
        {
            var radio = new RadioButton
            {
                Style = (Style)FindResource("SubTabBarButtonStyle"),
                GroupName = "PowerManagementSubTabBar",
                Tag = subTab.Id,
                Content = new TextBlock { Text = _locale.Get(subTab.DisplayNameKey) }
            };
            radio.Checked += SubTabBarButton_Checked;
            SubTabBar.Children.Add(radio);
        }
    }

    private void SubTabBarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string subTabId })
        {
            ShowSubTab(subTabId);
        }
    }

    /// <summary>
    /// Shows only the panel whose key equals subTabId and collapses the rest. An id with no entry
    /// in _subTabPanels leaves every panel collapsed, with the placeholder hidden as well.
    /// </summary>
    private void ShowSubTab(string subTabId)
    {
        _selectedSubTabId = subTabId;
        EmptyCategoryPlaceholderText.Visibility = Visibility.Collapsed;
        foreach (var (tabId, panel) in _subTabPanels)
        {
            panel.Visibility = tabId == subTabId ? Visibility.Visible : Visibility.Collapsed;
        }
        // As in SelectCategory, checking the button can raise Checked and call this method again
        // with the same id, which has no further effect.
        foreach (var child in SubTabBar.Children)
        {
            if (child is RadioButton radio && radio.Tag is string id)
            {
                radio.IsChecked = id == subTabId;
            }
        }
    }

    /// <summary>
    /// Used when a category has no sub tab visible in the current mode. All panels are hidden and
    /// the placeholder text is shown instead.
    /// </summary>
    private void ShowEmptyPlaceholder()
    {
        _selectedSubTabId = null;
        foreach (var panel in _subTabPanels.Values)
        {
            panel.Visibility = Visibility.Collapsed;
        }
        EmptyCategoryPlaceholderText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Keys must equal the sub tab ids from PowerManagementCategory. A sub tab whose id is missing
    /// here selects nothing visible.
    /// </summary>
    private void BuildSubTabPanelMap()
    {
        _subTabPanels = new Dictionary<string, FrameworkElement>
        {
            ["devices"] = DevicesPanel,
            ["alerts"] = AlertsPanel,
            ["ups"] = UpsPanel,
            ["dcPower"] = DcPowerPanel,
            ["batterySolar"] = BatterySolarPanel,
            ["poeSummary"] = PoeSummaryPanel,
            ["poeBudget"] = PoeBudgetPanel,
            ["poeHistory"] = PoeHistoryPanel,
            ["energy"] = EnergyPanel,
            ["nas"] = NasPanel,
            ["nasBackupJobs"] = NasBackupJobsPanel,
        };
    }

    private async Task LoadSwitchDevicesAsync(System.Threading.CancellationToken token)
    {
        try
        {
            // bypassCache is set, so each load asks for a fresh device list rather than a cached
            // one.
            var devices = await _deviceListClient.GetAllDevicesAsync(bypassCache: true);
            if (token.IsCancellationRequested)
            {
                return;
            }
            // Skipped when a newer switch load has taken over, so an older, slower response cannot
            // replace the newer list.
            SwitchDeviceCombo.ItemsSource = devices;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            // On failure the combo keeps whatever list it already had.
            StatusText.Text = "Offline -- could not load switch device list.";
        }
    }

    private void SwitchDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedSwitchDevice = SwitchDeviceCombo.SelectedItem as FleetDevice;
    }

    /// <summary>
    /// On failure deviceId is 0 and a hint is already in StatusText, so callers only need to
    /// return.
    /// </summary>
    private bool TryGetSelectedSwitchDeviceId(out int deviceId)
    {
        deviceId = 0;
        if (_selectedSwitchDevice is null)
        {
            StatusText.Text = "Select a switch device first.";
            return false;
        }
        deviceId = _selectedSwitchDevice.Id;
        return true;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Loads devices, then alerts, then NUT status, one request after another. Each result is shown
    /// before the next request starts, so a failure partway through leaves the earlier grids
    /// updated. The token is checked after every await, so a superseded refresh stops writing to
    /// the screen.
    /// </summary>
    private async Task RefreshAsync(System.Threading.CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var devices = await _client.GetDevicesAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }
                DevicesGrid.ItemsSource = devices;
                TotalPowerDevicesText.Text = devices.Count.ToString();

                var alerts = await _client.GetAlertsAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }
                AlertsGrid.ItemsSource = alerts;
                var alertSplit = PowerAlertFeed.Partition(alerts);
                // When demo alerts are present, the count shows real alerts with the demo count in
                // brackets. For example, Real 3 and Demo 2 give "3 (+2 …)" with the localized demo
                // tag; otherwise the plain total is shown.
                TotalPowerAlertsText.Text = alertSplit.Demo > 0
                    ? $"{alertSplit.Real} (+{alertSplit.Demo} {_locale.Get("powerManagementTab.demoTag")})"
                    : alertSplit.Total.ToString();

                var nut = await _client.GetNutStatusAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Placeholder NUT data shows its mode and omits manufacturer, model and runtime.
                // Live data shows those three fields instead.
                NutSummaryText.Text = nut.IsStub
                    ? $"{nut.Name} ({nut.Mode}, placeholder data -- no live NUT daemon reachable): {nut.StatusText}, battery {nut.BatteryCharge}%, load {nut.LoadPercent}%"
                    : $"{nut.Name} [{nut.Manufacturer} {nut.Model}]: {nut.StatusText}, battery {nut.BatteryCharge}%, load {nut.LoadPercent}%, runtime {nut.RuntimeHuman}";

                // Reached only when all three requests have succeeded and none was superseded.
                StatusText.Text = $"Last updated: {DateTime.Now:t}";
            }
            catch (PowerManagementException ex)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                StatusText.Text = $"Failed to load power management data: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // The grids keep their previous ItemsSource, which is why the message calls it
                // last known data.
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            }
        });
    }

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedDevice = DevicesGrid.SelectedItem as PowerDevice;
    }

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still being loaded, before these named
        // panels exist.
        if (NasFieldsPanel is null || GenericFieldsPanel is null)
        {
            return;
        }
        // Compares the item's Content with the string "nas". Any other type, or no selection,
        // shows the generic fields.
        var isNas = (TypeCombo.SelectedItem as ComboBoxItem)?.Content is "nas";
        NasFieldsPanel.Visibility = isNas ? Visibility.Visible : Visibility.Collapsed;
        GenericFieldsPanel.Visibility = isNas ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = _locale.Get("common.enterDeviceName");
            return;
        }

        // With no item selected the type defaults to "ups".
        var type = (TypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "ups";
        var ip = NewIpBox.Text.Trim();
        var isNas = type == "nas";
        int? nasPort = null;
        // The port is parsed only for NAS devices and only when the box is not blank. A blank box
        // sends a null port.
        if (isNas && !string.IsNullOrWhiteSpace(NasPortBox.Text))
        {
            if (!int.TryParse(NasPortBox.Text.Trim(), out var parsedPort))
            {
                StatusText.Text = "NAS Port must be a number.";
                return;
            }
            nasPort = parsedPort;
        }

        // SNMP community goes only with non-NAS types and the vendor, model, username, password
        // and port only with NAS, so fields hidden for the chosen type are sent as null. The
        // password is sent untrimmed.
        var create = new PowerDeviceCreate(
            Name: name,
            Type: type,
            Ip: string.IsNullOrEmpty(ip) ? null : ip,
            SnmpCommunity: !isNas && !string.IsNullOrEmpty(SnmpCommunityBox.Text) ? SnmpCommunityBox.Text.Trim() : null,
            NasVendor: isNas && !string.IsNullOrEmpty(NasVendorBox.Text) ? NasVendorBox.Text.Trim() : null,
            NasModel: isNas && !string.IsNullOrEmpty(NasModelBox.Text) ? NasModelBox.Text.Trim() : null,
            NasUsername: isNas && !string.IsNullOrEmpty(NasUsernameBox.Text) ? NasUsernameBox.Text.Trim() : null,
            NasPassword: isNas && !string.IsNullOrEmpty(NasPasswordBox.Password) ? NasPasswordBox.Password : null,
            NasPort: nasPort,
            Enabled: true);

        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.AddDeviceAsync(create);
                StatusText.Text = $"{type} device \"{name}\" added at {DateTime.Now:t}.";
                // Inputs are cleared only after a successful add. On failure they stay filled so
                // the user can retry.
                NewNameBox.Text = string.Empty;
                NewIpBox.Text = string.Empty;
                SnmpCommunityBox.Text = string.Empty;
                NasVendorBox.Text = string.Empty;
                NasModelBox.Text = string.Empty;
                NasUsernameBox.Text = string.Empty;
                NasPasswordBox.Password = string.Empty;
                NasPortBox.Text = string.Empty;
                // Takes a new load token, which makes any refresh already in flight stop writing,
                // so the grid ends up showing the list that includes the new device.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to add {type} device: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDevice is null)
        {
            StatusText.Text = "Select a power device to delete.";
            return;
        }
        // The user has to type the device name exactly before the delete goes ahead.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm power device delete",
                $"Delete {_selectedDevice.Type} device \"{_selectedDevice.Name}\" (id {_selectedDevice.Id})? This only removes the monitoring entry -- it does not change the physical device's own state. Type the device name to confirm.",
                _selectedDevice.Name))
        {
            return;
        }
        // The id is captured before any await, so a selection change during the call cannot change
        // which id is deleted or reported.
        var deletedId = _selectedDevice.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.DeleteDeviceAsync(deletedId);
                StatusText.Text = $"Power device {deletedId} deleted at {DateTime.Now:t}.";
                _selectedDevice = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to delete power device {deletedId}: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadUpsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var items = await _client.GetUpsListAsync();
                UpsGrid.ItemsSource = items;
                // The demo banner appears when at least one UPS reports mode "dummy". For example,
                // two live units and one dummy unit show the banner.
                UpsDemoBanner.Visibility = System.Linq.Enumerable.Any(items, u => u.Mode == "dummy")
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                StatusText.Text = $"Loaded {items.Count} UPS device(s) at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load UPS list: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadDcPowerButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var items = await _client.GetDcPowerListAsync();
                DcPowerGrid.ItemsSource = items;
                // The banner appears when any DC power entry is flagged as demo.
                DcPowerDemoBanner.Visibility = System.Linq.Enumerable.Any(items, d => d.IsDemo)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                StatusText.Text = $"Loaded {items.Count} DC power device(s) at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load DC power list: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadBatterySolarButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var bs = await _client.GetBatterySolarAsync();
                BatteriesGrid.ItemsSource = bs.Batteries;
                SolarArraysGrid.ItemsSource = bs.SolarArrays;
                GenerationGrid.ItemsSource = bs.GenerationByHour;
                GridStatusText.Text = "Grid: " + bs.GridStatus + " | UPS backup remaining: " + bs.UpsBackupRemaining;
                BatterySolarDemoBanner.Visibility = bs.IsDemo ? Visibility.Visible : Visibility.Collapsed;
                StatusText.Text = $"Loaded battery/solar status at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load battery/solar status: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadEnergyButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // A cost query is scoped to the selected device only when its type is "meter".
                // Otherwise null is passed. The summary below is fetched without a device id
                // either way.
                int? deviceId = _selectedDevice?.Type == "meter" ? _selectedDevice.Id : null;
                var items = await _client.GetEnergyCostAsync(deviceId);
                EnergyGrid.ItemsSource = items;
                var summary = await _client.GetEnergySummaryAsync();
                EnergySummaryText.Text =
                    $"{summary.TotalDevices} meter(s), today {summary.TodayKwhTotal} kWh, month {summary.MonthKwhTotal} kWh, est. cost {summary.EstimatedMonthCost} {summary.Currency}";
                StatusText.Text = $"Loaded energy data at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load energy data: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPoeSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var items = await _client.GetPoeSummaryAsync();
                PoeSummaryGrid.ItemsSource = items;
                StatusText.Text = $"Loaded PoE summary for {items.Count} switch(es) at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load PoE summary: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPoeBudgetButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs a switch picked in SwitchDeviceCombo. Without one, a hint is shown and no request
        // is sent.
        if (!TryGetSelectedSwitchDeviceId(out var deviceId))
        {
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                var budget = await _client.GetPoeBudgetAsync(deviceId);
                PoeBudgetGrid.ItemsSource = budget.Ports;
                PoeBudgetSummaryText.Text = $"Total: {budget.TotalWatts}W / Budget: {budget.BudgetWatts}W";
                StatusText.Text = $"Loaded PoE budget for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load PoE budget: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadPoeHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedSwitchDeviceId(out var deviceId))
        {
            return;
        }
        // Defaults to 24 when the box is blank. Otherwise the parsed value is sent as given, for
        // example "48" asks for 48 hours.
        int hours = 24;
        if (!string.IsNullOrWhiteSpace(PoeHistoryHoursBox.Text) && !int.TryParse(PoeHistoryHoursBox.Text.Trim(), out hours))
        {
            StatusText.Text = "Hours must be a number.";
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                var items = await _client.GetPoeHistoryAsync(deviceId, hours: hours);
                PoeHistoryGrid.ItemsSource = items;
                StatusText.Text = $"Loaded {items.Count} PoE history sample(s) for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load PoE history: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadNasButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var status = await _client.GetNasStatusAsync();
                NasStatusGrid.ItemsSource = status;
                // Status and alerts are fetched in sequence. If the alerts request fails, the
                // status grid has already been updated.
                var alerts = await _client.GetNasAlertsAsync();
                NasAlertsGrid.ItemsSource = alerts;
                StatusText.Text = $"Loaded {status.Count} NAS device(s), {alerts.Count} alert(s) at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load NAS data: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DiscoverNasButton_Click(object sender, RoutedEventArgs e)
    {
        var subnet = string.IsNullOrWhiteSpace(NasSubnetBox.Text) ? "192.168.1.0/24" : NasSubnetBox.Text.Trim();
        var autoAdd = NasAutoAddCheck.IsChecked == true;
        // The confirmation text says whether found devices will also be added, because autoAdd is
        // passed straight to the discovery call.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm NAS discovery",
                (autoAdd
                    ? "Scan subnet " + subnet + " for NAS devices and automatically add any newly-found devices? This probes every host in the subnet."
                    : "Scan subnet " + subnet + " for NAS devices? This probes every host in the subnet; results are shown but not added automatically.")))
        {
            return;
        }
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _client.DiscoverNasAsync(subnet, autoAdd);
                StatusText.Text = $"Discovered {result.Count} NAS device(s) on {result.Subnet}, added {result.AddedCount} at {DateTime.Now:t}.";
                // Refreshes only when something was added, so the Devices grid lists the new NAS
                // entries.
                if (result.AddedCount > 0)
                {
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to discover NAS devices: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadBackupJobsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // Scoped to the selected device only when its type is "nas". Otherwise every
                // backup job is loaded.
                int? deviceId = _selectedDevice?.Type == "nas" ? _selectedDevice.Id : null;
                var items = deviceId is { } id
                    ? await _client.GetNasBackupJobsForDeviceAsync(id)
                    : await _client.GetNasBackupJobsAsync();
                BackupJobsGrid.ItemsSource = items;
                StatusText.Text = $"Loaded {items.Count} NAS backup job(s) at {DateTime.Now:t}.";
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to load NAS backup jobs: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Copies the selected job into the editor. Clearing the selection leaves the editor fields as
    /// they were.
    /// </summary>
    private void BackupJobsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedBackupJob = BackupJobsGrid.SelectedItem as NasBackupJobEntry;
        if (_selectedBackupJob is not null)
        {
            BackupJobNameBox.Text = _selectedBackupJob.JobName;
            SelectComboItem(BackupJobTypeCombo, _selectedBackupJob.JobType);
            SelectComboItem(BackupStatusCombo, _selectedBackupJob.Status);
        }
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose string Content equals value. With no match, the combo
    /// keeps its current selection.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem ci && (ci.Content as string) == value)
            {
                combo.SelectedItem = ci;
                return;
            }
        }
    }

    private async void SaveBackupJobButton_Click(object sender, RoutedEventArgs e)
    {
        // The target device comes from DevicesGrid, not from the selected backup job, so the job
        // is saved under whichever NAS device is selected there.
        if (_selectedDevice is null || _selectedDevice.Type != "nas")
        {
            StatusText.Text = "Select a NAS device in the Devices tab first.";
            return;
        }
        var jobName = BackupJobNameBox.Text.Trim();
        if (string.IsNullOrEmpty(jobName))
        {
            StatusText.Text = "Enter a job name.";
            return;
        }
        // Defaults apply when no item is selected: "backup" for the type and "unknown" for the
        // status.
        var jobType = (BackupJobTypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "backup";
        var jobStatus = (BackupStatusCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "unknown";
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm NAS backup job save",
                $"Save backup job \"{jobName}\" ({jobType}, status={jobStatus}) for NAS device \"{_selectedDevice.Name}\"? If a job with this name already exists for this device, it will be overwritten."))
        {
            return;
        }
        // Only the name, type and status are sent. Timing, size and error fields are sent as null.
        var upsert = new NasBackupJobUpsert(
            DeviceId: _selectedDevice.Id,
            JobName: jobName,
            JobType: jobType,
            Status: jobStatus,
            LastRun: null,
            NextRun: null,
            SizeBytes: null,
            DurationSeconds: null,
            ErrorMessage: null);
        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.UpsertNasBackupJobAsync(upsert);
                StatusText.Text = $"Backup job \"{jobName}\" saved at {DateTime.Now:t}.";
                // Reloads the jobs for this device only, so a list that showed every device's jobs
                // is replaced by this device's jobs.
                var items = await _client.GetNasBackupJobsForDeviceAsync(upsert.DeviceId);
                BackupJobsGrid.ItemsSource = items;
            }
            catch (PowerManagementException ex)
            {
                StatusText.Text = $"Failed to save NAS backup job: {ex.Message}";
            }
            catch (System.Net.Http.HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Shows the busy bar and disables the action buttons while action runs. The finally block
    /// restores both even when action throws something it does not catch. When actions nest, such
    /// as an add followed by RefreshAsync, the inner call re-enables the buttons before the outer
    /// call finishes.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        SetControlsEnabled(false);
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            SetControlsEnabled(true);
        }
    }

    /// <summary>
    /// Only the buttons listed here are toggled. A new action button has to be added here to be
    /// disabled during busy work; the mode toggle, combos and tab bars stay usable.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        RefreshButton.IsEnabled = enabled;
        DeleteButton.IsEnabled = enabled;
        AddButton.IsEnabled = enabled;
        LoadUpsButton.IsEnabled = enabled;
        LoadDcPowerButton.IsEnabled = enabled;
        LoadBatterySolarButton.IsEnabled = enabled;
        LoadEnergyButton.IsEnabled = enabled;
        LoadPoeSummaryButton.IsEnabled = enabled;
        LoadPoeBudgetButton.IsEnabled = enabled;
        LoadPoeHistoryButton.IsEnabled = enabled;
        LoadNasButton.IsEnabled = enabled;
        DiscoverNasButton.IsEnabled = enabled;
        LoadBackupJobsButton.IsEnabled = enabled;
        SaveBackupJobButton.IsEnabled = enabled;
    }
}

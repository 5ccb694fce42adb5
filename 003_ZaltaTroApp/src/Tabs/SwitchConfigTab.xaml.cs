/*
 * Hosts the switch configuration panels behind two rows of radio buttons: a category bar built
 * once from SwitchConfigCategory.BuildCategories, and a sub-tab bar rebuilt for the selected
 * category that lists only the sub-tabs visible in the current basic or advanced mode. Showing a
 * sub-tab makes its panel from a fixed id-to-panel map visible and collapses the rest. A category
 * with no visible sub-tabs shows a placeholder instead. The mode is stored in UiPreferencesStore
 * under one key, and fleet loads start on Loaded, on the load button and on SiteChanged, each with
 * a fresh token from a TabLoadGuard.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Localization;
using System.Threading.Tasks;
using ZaltaTro.Core.Async;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Thin host for the switch configuration sub-tabs.
/// Configuration only; switch discovery and registration are handled in the Device discovery window.
/// </summary>
public partial class SwitchConfigTab : UserControl, IDisposable
{
    private readonly ISwitchConfigClient _switchConfigClient;
    private readonly IVlanConfigClient _vlanConfigClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly INmsClient _nmsClient;
    private readonly LocaleCatalog _locale;
    private readonly Action _openDiscoveryWindow;
    private readonly ISwitchListClient _switchListClient;
    private readonly Core.Realtime.IDeviceCache _deviceCache;
    private readonly SiteContext _siteContext;
    /// <summary>
    /// Kept so Dispose can remove the same delegate instance that was added to SiteChanged; it
    /// stays null when no SiteContext was given.
    /// </summary>
    private Action? _onSiteChangedRefresh;
    private bool _disposed;
    private string? _selectedCategoryId;
    /// <summary>
    /// Null while the placeholder is shown, which makes ApplyMode fall back to the first visible
    /// sub-tab.
    /// </summary>
    private string? _selectedSubTabId;
    private bool _advancedMode;
    private readonly UiPreferencesStore _uiPreferencesStore;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// The fleet overview load has its own guard, so its tokens are separate from those of the
    /// fleet list loads.
    /// </summary>
    private readonly TabLoadGuard _fleetOverviewLoadGuard = new();
    private IReadOnlyList<FleetDevice> _switchFleetDevices = Array.Empty<FleetDevice>();
    /// <summary>
    /// Built once per instance; its order sets the order of the category bar, and its first entry
    /// is the category selected at start.
    /// </summary>
    private readonly IReadOnlyList<SwitchConfigCategory> _categories = SwitchConfigCategory.BuildCategories();
    private Dictionary<string, FrameworkElement> _subTabPanels = new();
    private SwitchConfig? _lastLoadedConfig;
    private IReadOnlyList<PortResult> _allPorts = Array.Empty<PortResult>();
    private string _portFilter = "all";
    private IReadOnlyList<PoePortResult> _allPoePorts = Array.Empty<PoePortResult>();
    private string _poeFilter = "all";

    public SwitchConfigTab(
        ISwitchConfigClient switchConfigClient,
        IVlanConfigClient vlanConfigClient,
        IDeviceListClient deviceListClient,
        INmsClient nmsClient,
        LocaleCatalog locale,
        Action openDiscoveryWindow,
        UiPreferencesStore uiPreferencesStore,
        ISwitchListClient switchListClient,
        Core.Realtime.IDeviceCache deviceCache,
        SiteContext siteContext)
    {
        InitializeComponent();
        _switchConfigClient = switchConfigClient;
        _vlanConfigClient = vlanConfigClient;
        _deviceListClient = deviceListClient;
        _nmsClient = nmsClient;
        _locale = locale;
        _openDiscoveryWindow = openDiscoveryWindow;
        _uiPreferencesStore = uiPreferencesStore;
        _switchListClient = switchListClient;
        _deviceCache = deviceCache;
        _siteContext = siteContext;

        ProxyTargetUrlBox.Text = ServerEndpoint.BaseUrl;

        // WPF can raise Loaded again when the control is put back into the visual tree, and each
        // time a new load starts with a new guard token.
        Loaded += async (_, _) => await LoadFleetAsync(_loadGuard.BeginLoad());
        if (_siteContext is not null)
        {
            // Dispatcher.InvokeAsync queues the reload on the control's UI thread, whichever
            // thread raises SiteChanged; the returned operation is discarded.
            _onSiteChangedRefresh = () => _ = Dispatcher.InvokeAsync(() => LoadFleetAsync(_loadGuard.BeginLoad()));
            _siteContext.SiteChanged += _onSiteChangedRefresh;
        }
        Loaded += async (_, _) => await LoadFleetOverviewAsync(_fleetOverviewLoadGuard.BeginLoad());
        // The panel map and the category bar must exist before SelectCategory runs, because it
        // checks bar buttons and sets panel visibility.
        BuildSubTabPanelMap();
        BuildCategoryBar();
        if (_categories.Count > 0)
        {
            SelectCategory(_categories[0].Id);
        }
        // _advancedMode is still false here, so the first category opens with its basic sub-tabs;
        // the saved mode is applied once the preference read finishes.
        _ = InitializeModeAsync();
    }

    /// <summary>
    /// Detaches the SiteChanged subscription.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_onSiteChangedRefresh is not null)
        {
            _siteContext.SiteChanged -= _onSiteChangedRefresh;
        }
    }

    /// <summary>Puts a known device id into the device id box.</summary>
    public void SelectDevice(int deviceId) => DeviceIdBox.Text = deviceId.ToString();

    /// <summary>Jumps to the VLAN sub-tab of the network category.</summary>
    public void SelectVlanTab()
    {
        SelectCategory("network");
        ShowSubTab("vlan");
    }

    // ------------------------------------------------------------------ mode

    private async Task InitializeModeAsync()
    {
        // Any stored value other than "advanced", including none at all, selects basic mode.
        var mode = await _uiPreferencesStore.GetAsync("tab.SwitchConfigTab.mode");
        ModeToggle.IsChecked = mode == "advanced";
        ApplyMode(ModeToggle.IsChecked.GetValueOrDefault());
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked.GetValueOrDefault();
        ApplyMode(advanced);
        // The write is not awaited; the UI has already switched before the preference is saved.
        _ = _uiPreferencesStore.SetAsync("tab.SwitchConfigTab.mode", advanced ? "advanced" : "basic");
    }

    private void ApplyMode(bool advanced)
    {
        _advancedMode = advanced;
        // Before any category is selected, only the flag is stored; the next SelectCategory uses
        // it.
        if (_selectedCategoryId is null)
        {
            return;
        }

        var category = _categories.FirstOrDefault(c => c.Id == _selectedCategoryId);
        if (category is null)
        {
            return;
        }

        // The sub-tab bar is rebuilt because which sub-tabs are visible depends on the mode.
        BuildSubTabBar(category);

        var visibleSubTabs = category.VisibleSubTabs(_advancedMode);
        if (visibleSubTabs.Count == 0)
        {
            ShowEmptyPlaceholder();
            return;
        }

        // Keep the currently selected sub-tab if it's still visible in the new mode; otherwise fall back to the first.
        if (_selectedSubTabId is not null && visibleSubTabs.Any(t => t.Id == _selectedSubTabId))
        {
            ShowSubTab(_selectedSubTabId);
        }
        else
        {
            ShowSubTab(visibleSubTabs[0].Id);
        }
    }

    // -------------------------------------------------- category/sub-tab wiring

    private void BuildCategoryBar()
    {
        CategoryBar.Children.Clear();
        foreach (var category in _categories)
        {
            // The shared GroupName makes the category buttons exclusive, and Tag carries the
            // category id that the Checked handler reads back.
            var button = new RadioButton
            {
                Style = (Style)FindResource("CategoryBarButtonStyle"),
                GroupName = "SwitchConfigCategoryBar",
                Tag = category.Id,
                Content = new TextBlock { Text = _locale.Get(category.DisplayNameKey) },
            };
            button.Checked += CategoryBarButton_Checked;
            CategoryBar.Children.Add(button);
        }
    }

    private void CategoryBarButton_Checked(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string id are handled.
        if (sender is RadioButton { Tag: string categoryId })
        {
            SelectCategory(categoryId);
        }
    }

    private void SelectCategory(string categoryId)
    {
        var category = _categories.FirstOrDefault(c => c.Id == categoryId);
        // Unknown ids leave the current selection unchanged.
        if (category is null)
        {
            return;
        }

        _selectedCategoryId = categoryId;

        foreach (var child in CategoryBar.Children)
        {
            if (child is RadioButton { Tag: string id } radioButton)
            {
                // Checking a button that is not yet checked raises Checked, which calls
                // SelectCategory again with the same id; in that nested call the button is already
                // checked, so no further event fires.
                radioButton.IsChecked = id == categoryId;
            }
        }

        BuildSubTabBar(category);

        // Unlike ApplyMode, a category switch always opens the first visible sub-tab and does not
        // try to keep the previous one.
        var visibleSubTabs = category.VisibleSubTabs(_advancedMode);
        if (visibleSubTabs.Count == 0)
        {
            ShowEmptyPlaceholder();
            return;
        }

        ShowSubTab(visibleSubTabs[0].Id);
    }

    private void BuildSubTabBar(SwitchConfigCategory category)
    {
        // Old buttons are discarded with their handlers; the new set reflects the current mode.
        SubTabBar.Children.Clear();
        foreach (var subTab in category.VisibleSubTabs(_advancedMode))
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("SubTabBarButtonStyle"),
                GroupName = "SwitchConfigSubTabBar",
                Tag = subTab.Id,
                Content = new TextBlock { Text = _locale.Get(subTab.DisplayNameKey) },
            };
            button.Checked += SubTabBarButton_Checked;
            SubTabBar.Children.Add(button);
        }
    }

    private void SubTabBarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string subTabId })
        {
            ShowSubTab(subTabId);
        }
    }

    private void ShowSubTab(string subTabId)
    {
        _selectedSubTabId = subTabId;
        EmptyCategoryPlaceholderText.Visibility = Visibility.Collapsed;

        // Exactly one panel is visible when the id is a map key: ShowSubTab("vlan") shows
        // VlanPanel and collapses the other 19; an id with no entry collapses all 20.
        foreach (var (id, panel) in _subTabPanels)
        {
            panel.Visibility = id == subTabId ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var child in SubTabBar.Children)
        {
            if (child is RadioButton { Tag: string id } radioButton)
            {
                // As with categories, checking the button raises Checked and calls ShowSubTab once
                // more with the same id.
                radioButton.IsChecked = id == subTabId;
            }
        }
    }

    private void ShowEmptyPlaceholder()
    {
        // Clearing the selection makes ApplyMode pick the first visible sub-tab when the mode
        // changes later.
        _selectedSubTabId = null;
        foreach (var panel in _subTabPanels.Values)
        {
            panel.Visibility = Visibility.Collapsed;
        }

        EmptyCategoryPlaceholderText.Visibility = Visibility.Visible;
    }

    private void BuildSubTabPanelMap()
    {
        // Keys must equal the sub-tab ids used by the categories, or their panels are never shown.
        _subTabPanels = new Dictionary<string, FrameworkElement>
        {
            ["fleetOverview"] = FleetOverviewPanel,
            ["system"] = SystemPanel,
            ["vlan"] = VlanPanel,
            ["deviceInfo"] = DeviceInfoPanel,
            ["systemInfo"] = SystemInfoPanel,
            ["ip"] = IpPanel,
            ["snmp"] = SnmpPanel,
            ["ports"] = PortsPanel,
            ["lag"] = LagPanel,
            ["resources"] = ResourcesPanel,
            ["poe"] = PoePanel,
            ["time"] = TimePanel,
            ["lldp"] = LldpPanel,
            ["stormControl"] = StormControlPanel,
            ["stp"] = StpPanel,
            ["qos"] = QosPanel,
            ["syslog"] = SyslogPanel,
            ["accounts"] = AccountsPanel,
            ["vlanMembership"] = VlanMembershipPanel,
            ["diagnostics"] = DiagnosticsPanel,
        };
    }

    // -------------------------------------------------------------- fleet

    /// <summary>
    /// Launches the discovery / registration window.
    /// </summary>
    private void DiscoverDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    /// <summary>
    /// Matches "switch" on the device type or model, or "poe" / "gs-" on the model, case-insensitively.
    /// </summary>
    public static bool IsSwitchShellDevice(FleetDevice device)
    {
        // Null type or model counts as empty text. For example, a null type with model "GS-108"
        // matches on "gs-", while type "router" with model "AP-200" matches none of the terms.
        var type = device.DeviceType ?? string.Empty;
        var model = device.Model ?? string.Empty;
        return type.Contains("switch", StringComparison.OrdinalIgnoreCase)
            || model.Contains("switch", StringComparison.OrdinalIgnoreCase)
            || model.Contains("poe", StringComparison.OrdinalIgnoreCase)
            || model.Contains("gs-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// async void is needed for the event handler signature; an exception from the awaited load is
    /// raised on the dispatcher.
    /// </summary>
    private async void LoadFleetButton_Click(object sender, RoutedEventArgs e) =>
        await LoadFleetAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// Shows (or, with an empty message, clears) the load-error banner.
    /// </summary>
    private void ShowFleetLoadError(string message)
    {
        // Null or empty clears the text and collapses the banner, so a later successful load can
        // call this to hide an old error.
        if (string.IsNullOrEmpty(message))
        {
            FleetLoadErrorText.Text = string.Empty;
            FleetLoadErrorText.Visibility = Visibility.Collapsed;
            return;
        }

        FleetLoadErrorText.Text = message;
        FleetLoadErrorText.Visibility = Visibility.Visible;
    }
}

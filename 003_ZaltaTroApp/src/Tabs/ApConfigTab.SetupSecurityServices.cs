/*
 * Provides the access-point configuration tab: it takes its service clients in the constructor,
 * builds the category bar and the subtab panel map, and restores a basic/advanced view mode saved
 * in UI preferences. Most handlers here follow one path. They parse a device ID from a text box,
 * run the work inside RunBusyAsync, call GetConfigAsync or PushConfigAsync on _apConfigClient with
 * a section key such as "ip-filter" or "qos", and report the outcome in StatusText. The fleet list
 * is reloaded on Loaded and on site change, and each reload takes a fresh token from the shared
 * _loadGuard. Dispose detaches the site-change handler that the constructor attached.
 */
namespace ZaltaTro.App.Tabs;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Realtime;
using System.Windows.Threading;
using ZaltaTro.Core;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Service clients and the locale catalog, assigned once in the constructor and read by the
    /// handlers of every partial of this tab.
    /// </summary>
    private readonly IApConfigClient _apConfigClient;
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly ISubApConfigClient _subApConfigClient;
    private readonly IWifiTemplateClient _wifiTemplateClient;
    private readonly IConfigTemplateClient _configTemplateClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Shared by the Loaded handler and the site-change handler: each calls BeginLoad and passes
    /// the result to LoadFleetAsync, so every fleet reload gets its own token.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>
    /// Starts as an empty collection rather than null, so code reading it before the first fleet
    /// load sees zero devices.
    /// </summary>
    private IReadOnlyList<FleetDevice> _apFleetDevices = [];
    private List<SubApInfo> _subAps = [];
    private List<WifiTemplateInfo> _templates = [];
    /// <summary>
    /// Per-radio working copies for the Wi-Fi template editor, keyed by radio ID, kept apart from
    /// _workingRadios so template edits and device edits do not mix.
    /// </summary>
    private readonly Dictionary<string, RadioConfig> _templateWorkingRadios = new();
    /// <summary>
    /// Defaults to "radio0", the same starting radio as _currentRadioId.
    /// </summary>
    private string _tplCurrentRadioId = "radio0";

    // Bulk-apply state for the Wi-Fi template tab.
    private List<string> _applyAps = [];

    // Config templates state.
    private List<ConfigTemplate> _configTemplates = [];

    // Device groups state — a site's named sets of devices.
    private IReadOnlyList<DeviceGroup> _deviceGroups = [];

    private readonly ZaltaTro.Core.FenvoRixApiClient _apiClient;
    private readonly IDeviceCache _deviceCache;
    private readonly SiteContext _siteContext;
    private readonly UiPreferencesStore _uiPreferencesStore;
    private readonly IDeviceGroupsClient _deviceGroupsClient;
    private readonly Action _openDiscoveryWindow;

    // Working radio config: a snapshot of the selected radio's current
    // device settings, overlaid by any edited values as they're saved.
    private readonly Dictionary<string, RadioConfig> _workingRadios = new();
    /// <summary>
    /// The constructor fills the phymode options for this radio before any selection is loaded into
    /// the UI.
    /// </summary>
    private string _currentRadioId = "radio0";

    // D.8 category/subtab configuration UI
    private readonly IReadOnlyList<ApConfigCategory> _categories = ApConfigCategory.BuildCategories();
    // _selectedCategoryId: single copy declared (with its default) in ApConfigTab.xaml.cs.
    private Dictionary<string, FrameworkElement> _subTabPanels = [];

    private List<DhcpBindRow> _dhcpBindings = [];

    /// <summary>
    /// The order matters: named XAML elements are touched only after InitializeComponent. Radio and
    /// template selections are loaded before the categories are built, and the first category is
    /// selected only after the panel map, the category bar and the rule editors exist.
    /// </summary>
    public ApConfigTab(IApConfigClient apConfigClient, IApConfigMacClient apConfigMacClient, ISubApConfigClient subApConfigClient, IWifiTemplateClient wifiTemplateClient, IConfigTemplateClient configTemplateClient, IDeviceListClient deviceListClient, LocaleCatalog locale, Action openDiscoveryWindow, UiPreferencesStore uiPreferencesStore, IDeviceGroupsClient deviceGroupsClient, ZaltaTro.Core.FenvoRixApiClient apiClient, IDeviceCache deviceCache, SiteContext siteContext)
    {
        // Creates the named XAML elements. Every following line that touches DeviceIdRouteRadio,
        // CategoryBar or the editors depends on this running first.
        InitializeComponent();
        _apConfigClient = apConfigClient;
        _apConfigMacClient = apConfigMacClient;
        _subApConfigClient = subApConfigClient;
        _wifiTemplateClient = wifiTemplateClient;
        _configTemplateClient = configTemplateClient;
        _deviceListClient = deviceListClient;
        _locale = locale;
        _openDiscoveryWindow = openDiscoveryWindow;
        _uiPreferencesStore = uiPreferencesStore;
        _deviceGroupsClient = deviceGroupsClient;
        _apiClient = apiClient;
        _deviceCache = deviceCache;
        _siteContext = siteContext;
        DeviceIdRouteRadio.IsChecked = true;
        // Fills the phymode choices for "radio0" before LoadSelectionIntoUi, so the loaded
        // selection has options to match against.
        PopulatePhymodeOptions(_currentRadioId);
        LoadSelectionIntoUi();
        LoadTemplateSelectionIntoUi();

        // Load the fleet list whenever the tab is loaded.
        Loaded += async (_, _) => await LoadFleetAsync(_loadGuard.BeginLoad());

        // Reload the fleet list when the site changes.
        if (_siteContext != null)
        {
            // Kept in a field so Dispose can remove this exact delegate; a new lambda would not
            // match. Dispatcher.InvokeAsync moves the reload onto this control's dispatcher
            // thread, whichever thread raises SiteChanged.
            _onSiteChangedRefresh = () => Dispatcher.InvokeAsync(() => LoadFleetAsync(_loadGuard.BeginLoad()));
            _siteContext.SiteChanged += _onSiteChangedRefresh;
        }

        // Initialize subtab panel map
        BuildSubTabPanelMap();

        // Populate dynamic category bar from the config model
        BuildCategoryBar();

        // Configure rule editors with their column definitions
        ConfigureSecurityEditors();

        // Select the first (default) category
        if (_categories.Count > 0)
        {
            // Selecting the first category sets _selectedCategoryId, shows the matching device
            // selector, checks its bar button and shows its first subtab or the empty placeholder.
            SelectCategory(_categories[0].Id);
        }

        // Not awaited, because a constructor cannot await. The section panels keep their current
        // visibility until the saved mode has been read.
        InitializeModeAsync();

        ApplyDeviceGroupsWriteVisibility();
    }

    /// <summary>
    /// Can be called more than once: _disposed makes later calls return at once. Disposal only
    /// detaches the site-change handler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The field stays null when no SiteContext was passed, and then there is nothing to
        // detach.
        if (_onSiteChangedRefresh != null)
        {
            _siteContext.SiteChanged -= _onSiteChangedRefresh;
        }
    }
    /// <summary>
    /// Only the exact ordinal string "advanced" selects advanced mode. A null, missing or
    /// differently cased value such as "Advanced" gives basic. ConfigureAwait(true) resumes on the
    /// UI thread, which setting ModeToggle requires.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        var saved = await _uiPreferencesStore.GetAsync("tab.ApConfigTab.mode").ConfigureAwait(true);
        ModeToggle.IsChecked = string.Equals(saved, "advanced", StringComparison.Ordinal);
        ApplyMode(ModeToggle.IsChecked == true);
    }

    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        // The preference write is discarded rather than awaited, so toggling does not wait for
        // storage. The next InitializeModeAsync reads the value back.
        _ = _uiPreferencesStore.SetAsync("tab.ApConfigTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Advanced mode shows the security, radio, network and mesh section panels; basic mode
    /// collapses all four.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        foreach (StackPanel panel in new[] { SecuritySectionPanel, RadioSectionPanel, NetworkSectionPanel, MeshSectionPanel })
        {
            panel.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Maps 28 string IDs to their panels. The indexer initializer means a repeated key would
    /// silently replace the earlier panel instead of throwing.
    /// </summary>
    private void BuildSubTabPanelMap()
    {
        _subTabPanels = new Dictionary<string, FrameworkElement>
        {
            ["deviceIdTabPush"] = DeviceIdTabPushPanel,
            ["macSectionPush"] = MacSectionPushPanel,
            ["subApTab"] = SubApTabPanel,
            ["wifiTemplateTab"] = WifiTemplateTabPanel,
            ["configTemplates"] = ConfigTemplatesPanel,
            ["deviceGroups"] = DeviceGroupsPanel,
            ["networkWan"] = NetworkWanPanel,
            ["networkLan"] = NetworkLanPanel,
            ["networkDmz"] = NetworkDmzPanel,
            ["networkMacClone"] = NetworkMacClonePanel,
            ["networkNat"] = NetworkNatPanel,
            ["networkDhcpBind"] = NetworkDhcpBindPanel,
            ["networkIgmp"] = NetworkIgmpPanel,
            ["networkUpnp"] = NetworkUpnpPanel,
            ["securityIpFilter"] = SecurityIpFilterPanel,
            ["securityMacFilter"] = SecurityMacFilterPanel,
            ["securityUrlFilter"] = SecurityUrlFilterPanel,
            ["securityRateLimit"] = SecurityRateLimitPanel,
            ["wirelessWifi"] = WirelessWifiPanel,
            ["wirelessGuestWifi"] = WirelessGuestWifiPanel,
            ["wirelessWifiAdv"] = WirelessWifiAdvPanel,
            ["wirelessWps"] = WirelessWpsPanel,
            ["wirelessCountryCode"] = WirelessCountryCodePanel,
            ["wirelessRoaming"] = WirelessRoamingPanel,
            ["servicesMesh"] = ServicesMeshPanel,
            ["servicesQos"] = ServicesQosPanel,
            ["servicesVpn"] = ServicesVpnPanel,
            ["servicesPortalConfig"] = ServicesPortalConfigPanel
        };
    }

    /// <summary>
    /// Clears first so a rebuild does not duplicate buttons. There is one RadioButton per category,
    /// in _categories order. The shared GroupName makes them mutually exclusive, Tag carries the
    /// category ID that CategoryBarButton_Checked reads back, and the label comes from the
    /// category's locale key.
    /// </summary>
    private void BuildCategoryBar()
    {
        CategoryBar.Children.Clear();
        foreach (var cat in _categories)
        {
            var btn = new RadioButton
            {
                Style = (Style)FindResource("CategoryBarButtonStyle"),
                GroupName = "ApConfigCategoryBar",
                Tag = cat.Id,
                Content = new TextBlock { Text = _locale.Get(cat.DisplayNameKey) }
            };
            btn.Checked += CategoryBarButton_Checked;
            CategoryBar.Children.Add(btn);
        }
    }

    /// <summary>
    /// Ignores senders that are not RadioButtons or whose Tag is not a string.
    /// </summary>
    private void CategoryBarButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string categoryId)
        {
            SelectCategory(categoryId);
        }
    }

    /// <summary>
    /// An unknown ID returns before any state or UI changes.
    /// </summary>
    private void SelectCategory(string categoryId)
    {
        var cat = _categories.FirstOrDefault(c => c.Id == categoryId);
        if (cat == null) return;

        // Recorded before any UI update, so handlers raised during the updates below already see
        // the new category.
        _selectedCategoryId = categoryId;

        // Show/hide device selectors
        NetworkCategoryDeviceSelector.Visibility = categoryId == "network" ? Visibility.Visible : Visibility.Collapsed;
        // Only "network", "security", "wireless" and "services" have device selectors; any other
        // category ID hides all four.
        SecurityCategoryDeviceSelector.Visibility = categoryId == "security" ? Visibility.Visible : Visibility.Collapsed;
        WirelessCategoryDeviceSelector.Visibility = categoryId == "wireless" ? Visibility.Visible : Visibility.Collapsed;
        ServicesCategoryDeviceSelector.Visibility = categoryId == "services" ? Visibility.Visible : Visibility.Collapsed;

        // Update RadioButton checked state to match the selected category
        foreach (var child in CategoryBar.Children)
        {
            if (child is RadioButton rb && rb.Tag is string tagId)
            {
                // If the target button was not yet checked, setting it raises Checked and calls
                // SelectCategory again with the same ID. In that nested call the button is already
                // checked, so no further Checked event fires and the recursion stops after one
                // level.
                rb.IsChecked = tagId == categoryId;
            }
        }

        // Build subtab bar for this category
        BuildSubTabBar(cat);

        // Show empty placeholder or first subtab
        if (cat.IsEmpty)
        {
            ShowEmptyPlaceholder();
        }
        else
        {
            // Shows the first subtab. SubTabs[0] assumes that any category not flagged IsEmpty has
            // at least one subtab.
            ShowSubTab(cat.SubTabs[0].Id);
        }
    }

    /// <summary>
    /// Each column gives a locale key for its header, a field key, a field type and, when set,
    /// IsRequired. Every editor requires the name column.
    /// </summary>
    private void ConfigureSecurityEditors()
    {
        var ipFilterColumns = new List<RuleColumnDef>
        {
            new("apConfigTab.security.colName", "name", RuleFieldType.Text, IsRequired: true),
            new("apConfigTab.security.colStartIp", "start_ip", RuleFieldType.Text),
            new("apConfigTab.security.colEndIp", "end_ip", RuleFieldType.Text),
            new("apConfigTab.security.colStartPort", "start_port", RuleFieldType.Number),
            new("apConfigTab.security.colEndPort", "end_port", RuleFieldType.Number),
            new("apConfigTab.security.colProtocol", "protocol", RuleFieldType.ProtocolEnum),
        };
        // For IP filters only the name is required; the IP range, port range and protocol may be
        // left empty.
        IpFilterEditor.Configure(_locale, showTypeSelector: true, ipFilterColumns);

        var macFilterColumns = new List<RuleColumnDef>
        {
            new("apConfigTab.security.colName", "name", RuleFieldType.Text, IsRequired: true),
            new("apConfigTab.security.colMac", "mac", RuleFieldType.Text, IsRequired: true),
        };
        // MAC filter rules need both a name and a MAC.
        MacFilterEditor.Configure(_locale, showTypeSelector: true, macFilterColumns);

        var urlFilterColumns = new List<RuleColumnDef>
        {
            new("apConfigTab.security.colName", "name", RuleFieldType.Text, IsRequired: true),
            new("apConfigTab.security.colUrl", "url", RuleFieldType.Text, IsRequired: true),
        };
        // URL filter rules need both a name and a URL.
        UrlFilterEditor.Configure(_locale, showTypeSelector: true, urlFilterColumns);

        var rateLimitColumns = new List<RuleColumnDef>
        {
            new("apConfigTab.security.colName", "name", RuleFieldType.Text, IsRequired: true),
            new("apConfigTab.security.colStartIp", "start_ip", RuleFieldType.Text),
            new("apConfigTab.security.colEndIp", "end_ip", RuleFieldType.Text),
            new("apConfigTab.security.colBwUp", "bw_up", RuleFieldType.Number),
            new("apConfigTab.security.colBwDown", "bw_down", RuleFieldType.Number),
        };
        // The rate-limit editor is the only one configured with the type selector off.
        RateLimitEditor.Configure(_locale, showTypeSelector: false, rateLimitColumns);
    }

    // --- Security section (D.5) ---
    private async void LoadIpFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Any text that is not an int stops the handler before a request is made. For example
        // "12a", an empty box or "3000000000" (above int.MaxValue) all fail TryParse.
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the editor load and the
                // StatusText update need.
                var config = await _apConfigClient.GetConfigAsync(deviceId, "ip-filter").ConfigureAwait(true);
                IpFilterEditor.LoadFromJson(config);
                // The "t" format gives the local short time, so the message shows only the hour
                // and minute of the load.
                StatusText.Text = $"Loaded IP filter config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to load IP filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                // An HTTP failure shows the localized offline message. Exceptions other than these
                // two types are not caught here.
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveIpFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The editor's JSON node is written to a string and parsed again because
                // PushConfigAsync takes a JsonElement. The `using` keeps the document alive until
                // the awaited push has finished with RootElement.
                var jsonConfig = IpFilterEditor.ToJsonConfig();
                using var doc = JsonDocument.Parse(jsonConfig.ToJsonString());
                await _apConfigClient.PushConfigAsync(deviceId, "ip-filter", doc.RootElement).ConfigureAwait(true);
                StatusText.Text = $"Pushed IP filter config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push IP filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Same load flow as the IP filter, reading the "mac-filter" section into MacFilterEditor.
    /// </summary>
    private async void LoadMacFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "mac-filter").ConfigureAwait(true);
                MacFilterEditor.LoadFromJson(config);
                StatusText.Text = $"Loaded MAC filter config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to load MAC filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Same push flow as the IP filter, sending MacFilterEditor's rules under "mac-filter".
    /// </summary>
    private async void SaveMacFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var jsonConfig = MacFilterEditor.ToJsonConfig();
                using var doc = JsonDocument.Parse(jsonConfig.ToJsonString());
                await _apConfigClient.PushConfigAsync(deviceId, "mac-filter", doc.RootElement).ConfigureAwait(true);
                StatusText.Text = $"Pushed MAC filter config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push MAC filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Same load flow, reading the "url-filter" section into UrlFilterEditor.
    /// </summary>
    private async void LoadUrlFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _apConfigClient.GetConfigAsync(deviceId, "url-filter").ConfigureAwait(true);
                UrlFilterEditor.LoadFromJson(config);
                StatusText.Text = $"Loaded URL filter config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to load URL filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Same push flow, sending UrlFilterEditor's rules under "url-filter".
    /// </summary>
    private async void SaveUrlFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SecurityDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var jsonConfig = UrlFilterEditor.ToJsonConfig();
                using var doc = JsonDocument.Parse(jsonConfig.ToJsonString());
                await _apConfigClient.PushConfigAsync(deviceId, "url-filter", doc.RootElement).ConfigureAwait(true);
                StatusText.Text = $"Pushed URL filter config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push URL filter config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadMeshButton_Click(object sender, RoutedEventArgs e)
    {
        // The mesh, QoS and VPN handlers read the device ID from ServicesDeviceIdBox instead of
        // SecurityDeviceIdBox.
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var map = await _apConfigClient.GetConfigAsync(deviceId, "mesh").ConfigureAwait(true);
                // A checkbox is set only when its value is exactly "1"; a missing key, "0" or
                // "true" leaves it unchecked. A missing role falls back to "master", and a missing
                // mesh ID clears the box.
                MeshEnableCheck.IsChecked = TryGetString(map, "mesh_enable") == "1";
                SetComboByTag(MeshRoleCombo, TryGetString(map, "mesh_device_role") ?? "master");
                MeshSteeringCheck.IsChecked = TryGetString(map, "mesh_steering") == "1";
                MeshIdBox.Text = TryGetString(map, "meshid") ?? "";
                StatusText.Text = $"Loaded mesh config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to load mesh config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveMeshButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Asks the user before the push. Cancelling returns before RunBusyAsync, so no request is
        // sent and no busy state is entered.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm mesh save",
                $"Push mesh config to device {deviceId}? This can affect wireless mesh topology and node connectivity."))
        {
            return;
        }

        // The push (flags as "1"/"0" strings, as LoadMeshButton_Click reads them back, plus the mesh password) is
        // PushMeshAsync in ApConfigTab.RoamingMeshVpn.cs.
        await RunBusyAsync(() => PushMeshAsync(deviceId));
    }

    private async void LoadQosButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var map = await _apConfigClient.GetConfigAsync(deviceId, "qos").ConfigureAwait(true);
                QosEnableCheck.IsChecked = TryGetString(map, "qos_enable") == "1";
                // Missing speeds show as "0" rather than an empty box.
                QosDownSpeedBox.Text = TryGetString(map, "down_speed") ?? "0";
                QosUpSpeedBox.Text = TryGetString(map, "up_speed") ?? "0";
                QosGameEnableCheck.IsChecked = TryGetString(map, "game_enable") == "1";
                StatusText.Text = $"Loaded QoS config for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to load QoS config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveQosButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Every value goes out as a string: the flags as "1" or "0" and the speeds exactly as
            // typed. For example, "100" in the down box is sent as "down_speed": "100".
            var values = new Dictionary<string, object>
            {
                ["qos_enable"] = QosEnableCheck.IsChecked == true ? "1" : "0",
                ["down_speed"] = QosDownSpeedBox.Text,
                ["up_speed"] = QosUpSpeedBox.Text,
                ["game_enable"] = QosGameEnableCheck.IsChecked == true ? "1" : "0"
            };
            // The document is built outside the try, so only the push itself is covered by the two
            // catch clauses. The `using` frees it when the lambda ends.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(values));
            try
            {
                await _apConfigClient.PushConfigAsync(deviceId, "qos", document.RootElement).ConfigureAwait(true);
                StatusText.Text = $"Pushed QoS config to device {deviceId} at {DateTime.Now:t}.";
            }
            catch (ApConfigException ex)
            {
                StatusText.Text = "Failed to push QoS config: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadVpnButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // The entry list is read and shown by LoadVpnEntriesAsync in ApConfigTab.RoamingMeshVpn.cs.
        await RunBusyAsync(() => LoadVpnEntriesAsync(deviceId));
    }

    private async void AddVpnButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ServicesDeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        // Whitespace-only text counts as empty. These checks run before the confirmation, so
        // incomplete entries never reach the dialog.
        if (string.IsNullOrWhiteSpace(VpnNameBox.Text) || string.IsNullOrWhiteSpace(VpnServerBox.Text) || string.IsNullOrWhiteSpace(VpnUsernameBox.Text))
        {
            StatusText.Text = "Name, server, and username are required.";
            return;
        }

        // The confirmation names the entry and the device. Declining returns before any request.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm VPN entry add",
                $"Add VPN entry \"{VpnNameBox.Text}\" to device {deviceId}? This will store real VPN credentials on the device."))
        {
            return;
        }

        // The entry (name, protocol, server and credentials from the form) is created by AddVpnEntryAsync in
        // ApConfigTab.RoamingMeshVpn.cs. The list is not reloaded afterwards, so the new entry appears after the next load.
        await RunBusyAsync(() => AddVpnEntryAsync(deviceId));
    }
}

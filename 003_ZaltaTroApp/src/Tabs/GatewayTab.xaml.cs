/*
 * Runs a WPF user control for managing gateway sites, inter-site routing rules, VPN profiles and
 * connections, and VPN client tunnels through three injected clients. On Loaded it refreshes all
 * five lists in sequence with a token from the load guard, then starts a dispatcher timer that
 * sends heartbeats for connected sites; Unloaded stops the timer. Every network call runs inside
 * RunBusyAsync and turns gateway and HTTP errors into status text instead of letting them escape.
 * Most mutating buttons ask for confirmation, call a client, then reload the affected list with a
 * fresh token. The cached site and connection lists feed both the summary cards and the topology
 * canvas, so RenderTopology runs whenever either list or the selected site changes. A
 * basic/advanced mode, saved in the preferences store, hides four sub-tabs.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ZaltaTro.Core.Gateway;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Vpn;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Control Plane tab: Gateway VPN truth for Inter-Site (Advanced), My Connections
/// heartbeat, Sites/Rules CRUD, and WireGuard fetch.
/// </summary>
public partial class GatewayTab : UserControl
{
    /// <summary>
    /// Serves sites, inter-site status and rules, WireGuard configs and rescans.
    /// </summary>
    private readonly IGatewayClient _gateway;
    /// <summary>
    /// Serves profiles, connections, connect/disconnect and the periodic heartbeats.
    /// </summary>
    private readonly IVpnClient _vpn;
    /// <summary>
    /// Serves the client VPN list, creation, config download and deletion.
    /// </summary>
    private readonly IVpnTunnelClient _vpnTunnelClient;
    private readonly LocaleCatalog _locale;
    private readonly UiPreferencesStore _uiPreferencesStore;
    /// <summary>
    /// Ticks on the UI thread, so the heartbeat handler may write StatusText directly; it runs only
    /// between the first completed load and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer;
    /// <summary>
    /// Decides whether a tick should send anything and which site ids to send it for, based on the
    /// cached connections.
    /// </summary>
    private readonly VpnHeartbeatSchedule _heartbeatSchedule = new();
    /// <summary>
    /// Issues the cancellation tokens that every load checks after its await before it touches
    /// fields or controls.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Set only from the Sites grid; Save, Delete, Config, Rescan and Connect all act on it, and
    /// the topology highlights it.
    /// </summary>
    private GatewaySite? _selectedSite;
    private VpnProfile? _selectedProfile;
    /// <summary>
    /// Starts as an empty array rather than null, so Count, the heartbeat schedule and the topology
    /// builder work before the first load returns.
    /// </summary>
    private IReadOnlyList<VpnConnection> _connections = Array.Empty<VpnConnection>();
    private IReadOnlyList<GatewaySite> _sites = Array.Empty<GatewaySite>();

    /// <summary>
    /// The timer is built and hooked before Loaded can fire, so the first Loaded handler can start
    /// it right after its refresh.
    /// </summary>
    public GatewayTab(IGatewayClient gateway, IVpnClient vpn, IVpnTunnelClient vpnTunnelClient,
        LocaleCatalog locale, UiPreferencesStore uiPreferencesStore)
    {
        InitializeComponent();
        _gateway = gateway;
        _vpn = vpn;
        _vpnTunnelClient = vpnTunnelClient;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        _heartbeatTimer = new DispatcherTimer { Interval = VpnHeartbeatSchedule.Interval };
        // The async lambda is fire-and-forget from the timer's point of view, so a slow round of
        // heartbeats does not hold back the next tick.
        _heartbeatTimer.Tick += async (_, _) => await SendHeartbeatsAsync();
        // Not awaited; the saved mode is applied whenever the preference read finishes, which may
        // be after the first refresh has begun.
        _ = InitializeModeAsync();
        // WPF can raise Loaded again when the control re-enters the visual tree; each time it
        // does, all lists are reloaded and the timer is restarted.
        Loaded += async (_, _) =>
        {
            await RefreshAllAsync(_loadGuard.BeginLoad());
            _heartbeatTimer.Start();
        };
        // Stopping here pauses heartbeats while the tab is out of the tree; the cached connections
        // are kept for the next Loaded.
        Unloaded += (_, _) => _heartbeatTimer.Stop();
    }

    /// <summary>
    /// Only the exact stored string "advanced" turns advanced mode on; null (never saved) or any
    /// other value gives basic mode.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        var mode = await _uiPreferencesStore.GetAsync("tab.GatewayTab.mode");
        ModeToggle.IsChecked = mode == "advanced";
        ApplyMode(ModeToggle.IsChecked == true);
    }

    /// <summary>
    /// Applies the new mode at once and persists it without awaiting, so a failed write does not
    /// affect the visible state.
    /// </summary>
    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        _ = _uiPreferencesStore.SetAsync("tab.GatewayTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Shows or hides the Inter-Site, VPN Connections, Topology and Client VPN sub-tabs together.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        foreach (var item in new[] { IntersiteTabItem, VpnConnectionsTabItem, TopologyTabItem, ClientVpnTabItem })
            item.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;

        // A collapsed tab item can stay selected, so when switching to basic mode with one of the
        // four hidden tabs open, selection moves to the first item in the tab control.
        if (!advanced && new[] { IntersiteTabItem, VpnConnectionsTabItem, TopologyTabItem, ClientVpnTabItem }
                .Contains(SubTabControl.SelectedItem))
            SubTabControl.SelectedItem = SubTabControl.Items[0];
    }

    /// <summary>
    /// Loads run one after another so sites are cached before connections and the topology draws
    /// with both; checking the shared token between steps stops the rest of the chain once a newer
    /// load has taken over.
    /// </summary>
    private async Task RefreshAllAsync(CancellationToken token)
    {
        await LoadSitesAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadIntersiteAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadProfilesAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadConnectionsAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadVpnClientsAsync(token);
    }

    private async void RefreshSitesButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadSitesAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Profiles and connections share one token, so cancellation after the first step skips the
    /// second.
    /// </summary>
    private async void RefreshConnectionsButton_Click(object sender, RoutedEventArgs e)
    {
        var token = _loadGuard.BeginLoad();
        await LoadProfilesAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadConnectionsAsync(token);
    }

    /// <summary>
    /// On success the site cache, grid, topology and a timestamped status are all updated together;
    /// on failure the cache is left as it was.
    /// </summary>
    private async Task LoadSitesAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var sites = await _gateway.GetSitesAsync();
                // Checked after the await, because the request itself is not cancellable here; a
                // cancelled load throws its result away rather than overwrite newer data.
                if (token.IsCancellationRequested) return;
                _sites = sites;
                SitesGrid.ItemsSource = _sites;
                RenderTopology();
                StatusText.Text = string.Format(_locale.Get("gatewayTab.sitesRefreshed"), DateTime.Now.ToShortTimeString());
            }
            catch (GatewayException ex)
            {
                if (token.IsCancellationRequested) return;
                // With sites already cached the grid still shows them, so the message says the
                // data is stale; with an empty cache only the error text is shown.
                StatusText.Text = _sites.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                    : ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _sites.Count > 0
                    ? $"Offline -- showing last known data ({DateTime.Now:t})."
                    : _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fills the inter-site checkbox and the routing-rules grid; failures only write the status
    /// line.
    /// </summary>
    private async Task LoadIntersiteAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var status = await _gateway.GetIntersiteStatusAsync();
                if (token.IsCancellationRequested) return;
                IntersiteEnabledBox.IsChecked = status.Enabled;
                // The rules are copied into an ObservableCollection so the grid edits a mutable
                // collection of its own, which SaveRulesButton_Click later reads back through
                // RulesGrid.Items.
                RulesGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<RoutingRule>(status.RoutingRules);
            }
            catch (GatewayException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Profiles are not cached in a field; the grid is their only holder, and selection reads back
    /// from it.
    /// </summary>
    private async Task LoadProfilesAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var profiles = await _vpn.GetProfilesAsync();
                if (token.IsCancellationRequested) return;
                ProfilesGrid.ItemsSource = profiles;
            }
            catch (GatewayException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The connection cache set here is what the heartbeat timer and the topology read, so a failed
    /// load leaves heartbeats going to the last known connected sites.
    /// </summary>
    private async Task LoadConnectionsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var connections = await _vpn.GetConnectionsAsync();
                if (token.IsCancellationRequested) return;
                // Cache and grid are set before RenderTopology so the redraw and summary cards see
                // the new list.
                _connections = connections;
                ConnectionsGrid.ItemsSource = _connections;
                RenderTopology();
            }
            catch (GatewayException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Lists client VPN tunnels into their grid.
    /// </summary>
    private async Task LoadVpnClientsAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var clients = await _vpnTunnelClient.ListAsync();
                if (token.IsCancellationRequested) return;
                VpnClientsGrid.ItemsSource = clients;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// A cleared selection, for example after the grid's ItemsSource is replaced, sets the field to
    /// null and returns without touching the text boxes or redrawing.
    /// </summary>
    private void SitesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedSite = SitesGrid.SelectedItem as GatewaySite;
        // The edit boxes keep whatever they last showed while nothing is selected.
        if (_selectedSite is null) return;
        NameBox.Text = _selectedSite.Name;
        LocationBox.Text = _selectedSite.Location ?? string.Empty;
        LanSubnetBox.Text = _selectedSite.LanSubnet ?? string.Empty;
        LanGatewayBox.Text = _selectedSite.LanGateway ?? string.Empty;
        RenderTopology();
    }

    /// <summary>
    /// Same pattern as the Sites grid: null selection clears the field but leaves the profile boxes
    /// as they were.
    /// </summary>
    private void ProfilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedProfile = ProfilesGrid.SelectedItem as VpnProfile;
        if (_selectedProfile is null) return;
        ProfileNameBox.Text = _selectedProfile.Name;
        ProfileLocalSubnetBox.Text = _selectedProfile.LocalSubnet ?? string.Empty;
        ProfileLocalGatewayBox.Text = _selectedProfile.LocalGateway ?? string.Empty;
        ProfileLocalIpBox.Text = _selectedProfile.LocalIp ?? string.Empty;
    }

    /// <summary>
    /// Creates a site from the name and location boxes only; the LAN subnet and gateway boxes are
    /// not sent on create.
    /// </summary>
    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only names stop before any dialog or request.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            StatusText.Text = _locale.Get("gatewayTab.enterSiteName");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("gatewayTab.confirmCreateTitle"),
                string.Format(_locale.Get("gatewayTab.confirmCreateMessage"), NameBox.Text)))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                // The location is trimmed and may be an empty string.
                await _gateway.CreateSiteAsync(NameBox.Text.Trim(), LocationBox.Text.Trim());
                // A new token is taken for the reload, so any load still running is treated as
                // superseded by this one.
                await LoadSitesAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Sends all four edit boxes for the selected site's id, whatever the user has typed since
    /// selecting it.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectSite");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("gatewayTab.confirmSaveTitle"),
                string.Format(_locale.Get("gatewayTab.confirmSaveMessage"), _selectedSite.Name)))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                // Empty boxes are sent as empty strings here, whereas ProfileWrite turns blank
                // profile fields into null.
                await _gateway.UpdateSiteAsync(_selectedSite.Id, new GatewaySiteWrite(
                    NameBox.Text.Trim(),
                    LocationBox.Text.Trim(),
                    LanSubnetBox.Text.Trim(),
                    LanGatewayBox.Text.Trim()));
                await LoadSitesAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Deletion uses the typed confirmation variant, passing the site's name as the final argument.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectSite");
            return;
        }

        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this),
                _locale.Get("gatewayTab.confirmDeleteTitle"),
                string.Format(_locale.Get("gatewayTab.confirmDeleteMessage"), _selectedSite.Name),
                _selectedSite.Name))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _gateway.DeleteSiteAsync(_selectedSite.Id);
                // Cleared before the reload so later site actions need a fresh selection.
                _selectedSite = null;
                await LoadSitesAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fetches the WireGuard configuration for the selected site, puts its text in ConfigBox and
    /// names the returned file in the status line.
    /// </summary>
    private async void ConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectSite");
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this),
                _locale.Get("gatewayTab.confirmConfigTitle"),
                string.Format(_locale.Get("gatewayTab.confirmConfigMessage"), _selectedSite.Name)))
            return;

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _gateway.GetWireGuardConfigAsync(_selectedSite.Id);
                ConfigBox.Text = config.Config;
                StatusText.Text = string.Format(_locale.Get("gatewayTab.wireGuardConfigLoaded"), config.Filename);
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void RescanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null) { StatusText.Text = _locale.Get("gatewayTab.selectSite"); return; }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmRescanTitle"),
                string.Format(_locale.Get("gatewayTab.confirmRescanMessage"), _selectedSite.Name))) return;

        // The site is copied to a local before the await, so the request and the status message
        // both use the site that was confirmed even if the grid selection changes during the call.
        var site = _selectedSite;
        await RunBusyAsync(async () =>
        {
            try
            {
                await _gateway.RequestRescanAsync(site.Id);
                StatusText.Text = string.Format(_locale.Get("gatewayTab.rescanRequested"), site.Name);
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Sends only the checkbox state; the rules grid is saved separately by SaveRulesButton_Click.
    /// </summary>
    private async void SaveIntersiteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmIntersiteTitle"),
                _locale.Get("gatewayTab.confirmIntersiteMessage"))) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _gateway.UpdateIntersiteAsync(IntersiteEnabledBox.IsChecked == true);
                await LoadIntersiteAsync(_loadGuard.BeginLoad());
            }
            catch (IntersiteConflictException ex)
            {
                StatusText.Text = ex.Message + ": " +
                    string.Join("; ", ex.Conflicts.Select(c => $"{c.SiteA} ({c.SiteASubnet}) <> {c.SiteB} ({c.SiteBSubnet})"));
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Asks the gateway to refresh inter-site routes; nothing is reloaded afterwards, only the
    /// status line changes.
    /// </summary>
    private async void RefreshRoutesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmRefreshTitle"),
                _locale.Get("gatewayTab.confirmRefreshMessage"))) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _gateway.RefreshIntersiteAsync();
                StatusText.Text = _locale.Get("gatewayTab.interSiteRoutesRefreshed");
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void SaveRulesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmRulesTitle"),
                _locale.Get("gatewayTab.confirmRulesMessage"))) return;
        // Commit any in-progress row edit before reading the bound collection so a rule
        // the admin was just editing is not written back stale.
        RulesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        // Committing the cell first and then the row makes sure both a pending cell value and a
        // pending new row reach the collection.
        RulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // OfType drops the DataGrid's placeholder row for new items, and ToList snapshots the
        // rules before the await so later grid edits do not change what is sent.
        var rules = RulesGrid.Items.OfType<RoutingRule>().ToList();
        await RunBusyAsync(async () =>
        {
            try
            {
                await _gateway.UpdateRoutingRulesAsync(rules);
                await LoadIntersiteAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Connects to the site selected on the Sites tab; LoadConnectionsAsync then redraws the
    /// topology with the new link.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSite is null) { StatusText.Text = _locale.Get("gatewayTab.selectSiteInSites"); return; }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmConnectTitle"),
                string.Format(_locale.Get("gatewayTab.confirmConnectMessage"), _selectedSite.Name))) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpn.ConnectAsync(_selectedSite.Id);
                await LoadConnectionsAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Uses the SiteId of the selected connection, not the Sites tab selection, so it works even
    /// when no site is selected.
    /// </summary>
    private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ConnectionsGrid.SelectedItem as VpnConnection;
        if (selected is null) { StatusText.Text = _locale.Get("gatewayTab.selectConnection"); return; }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("gatewayTab.confirmDisconnectTitle"),
                string.Format(_locale.Get("gatewayTab.confirmDisconnectMessage"), selected.SiteName))) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpn.DisconnectAsync(selected.SiteId);
                await LoadConnectionsAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Requires a non-blank name; the other profile fields are optional.
    /// </summary>
    private async void CreateProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ProfileNameBox.Text))
        {
            StatusText.Text = _locale.Get("gatewayTab.enterProfileName");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpn.CreateProfileAsync(ProfileWrite());
                await LoadProfilesAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Needs both a selected profile and a non-blank name before the update is sent with the
    /// profile's id.
    /// </summary>
    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectProfile");
            return;
        }

        if (string.IsNullOrWhiteSpace(ProfileNameBox.Text))
        {
            StatusText.Text = _locale.Get("gatewayTab.enterProfileName");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpn.UpdateProfileAsync(_selectedProfile.Id, ProfileWrite());
                await LoadProfilesAsync(_loadGuard.BeginLoad());
            }
            catch (GatewayException ex)
            {
                StatusText.Text = ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Builds the request body from the profile boxes: the name is trimmed, and each optional field
    /// goes through EmptyToNull.
    /// </summary>
    private VpnProfileWrite ProfileWrite()
    {
        return new VpnProfileWrite(
            ProfileNameBox.Text.Trim(),
            EmptyToNull(ProfileLocalSubnetBox.Text),
            EmptyToNull(ProfileLocalGatewayBox.Text),
            EmptyToNull(ProfileLocalIpBox.Text));
    }

    private static string? EmptyToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Heartbeats are sent one site at a time; an error for one site goes to the status line and
    /// the loop moves on, so with several failures the last message is the one shown.
    /// </summary>
    private async Task SendHeartbeatsAsync()
    {
        // The schedule is given the current IsLoaded flag and cached connections and can skip the
        // whole tick.
        if (!_heartbeatSchedule.ShouldHeartbeat(IsLoaded, _connections)) return;
        foreach (var siteId in _heartbeatSchedule.ConnectedSiteIds(_connections))
        {
            try
            {
                await _vpn.HeartbeatAsync(siteId);
            }
            catch (GatewayException ex)
            {
                StatusText.Text = string.Format(_locale.Get("gatewayTab.heartbeatFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }
    }

    /// <summary>
    /// The finally block collapses the busy bar even when the action throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Counts come from the caches, e.g. sites [online, offline, online] and connections with
    /// statuses ["Connected", "failed"] show 3 total, 2 online and 1 connection, because the status
    /// match ignores case.
    /// </summary>
    private void UpdateSummaryCards()
    {
        SummaryTotalSitesText.Text = _sites.Count.ToString();
        SummaryVpnOnlineText.Text = _sites.Count(s => s.Online).ToString();
        SummaryMyConnectionsText.Text = _connections.Count(c => string.Equals(c.Status, "connected", StringComparison.OrdinalIgnoreCase)).ToString();
    }

    /// <summary>
    /// Rebuilds the whole canvas from the cached sites and connections on each call;
    /// GatewayTopology supplies node positions, links and which node is selected.
    /// </summary>
    private void RenderTopology()
    {
        UpdateSummaryCards();
        TopologyCanvas.Children.Clear();
        var graph = GatewayTopology.Build(_sites, _connections, _selectedSite?.Id);
        // With no nodes an empty message is shown; otherwise the summary names the selected site,
        // or the first node when nothing is selected.
        TopologyStatusText.Text = graph.Nodes.Count == 0
            ? _locale.Get("gatewayTab.topologyEmpty")
            : string.Format(_locale.Get("gatewayTab.topologySummary"), graph.Nodes.Count, graph.Links.Count, _selectedSite?.Name ?? graph.Nodes[0].Name);

        // Links are added before nodes because a Canvas draws later children on top, so dots cover
        // the line ends.
        foreach (var link in graph.Links)
        {
            var from = graph.Nodes.FirstOrDefault(node => node.SiteId == link.FromSiteId);
            var to = graph.Nodes.FirstOrDefault(node => node.SiteId == link.ToSiteId);
            // A link whose endpoint is not among the nodes is skipped rather than drawn to a
            // default point.
            if (from is null || to is null) continue;
            var line = new System.Windows.Shapes.Line
            {
                X1 = from.X,
                Y1 = from.Y,
                X2 = to.X,
                Y2 = to.Y,
                Stroke = string.Equals(link.Status, "connected", StringComparison.OrdinalIgnoreCase)
                    ? Brushes.DeepSkyBlue
                    : Brushes.DimGray,
                StrokeThickness = 2
            };
            TopologyCanvas.Children.Add(line);
        }

        foreach (var node in graph.Nodes)
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 22,
                Height = 22,
                Fill = node.Online ? Brushes.MediumSeaGreen : Brushes.SlateGray,
                Stroke = node.Selected ? Brushes.Gold : Brushes.WhiteSmoke,
                StrokeThickness = node.Selected ? 3 : 1.5
            };
            // The offset is half the 22-pixel size, centring the dot on the node, e.g. a node at
            // (100, 50) gets its dot's top-left corner at (89, 39).
            Canvas.SetLeft(dot, node.X - 11);
            Canvas.SetTop(dot, node.Y - 11);
            TopologyCanvas.Children.Add(dot);

            var label = new TextBlock
            {
                Text = node.Name,
                Foreground = Brushes.WhiteSmoke
            };
            // The label starts 24 pixels left of centre and 14 below it, which is 3 pixels under
            // the dot's lower edge.
            Canvas.SetLeft(label, node.X - 24);
            Canvas.SetTop(label, node.Y + 14);
            TopologyCanvas.Children.Add(label);
        }
    }

    private async void RefreshVpnClientsButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadVpnClientsAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Requires a non-blank client name, creates the tunnel and reloads the client list.
    /// </summary>
    private async void CreateVpnClientButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(VpnClientNameBox.Text))
        {
            StatusText.Text = _locale.Get("gatewayTab.clientNameRequired");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpnTunnelClient.CreateAsync(VpnClientNameBox.Text.Trim());
                await LoadVpnClientsAsync(_loadGuard.BeginLoad());
                // The name in the message is read from the box again after the reload.
                StatusText.Text = string.Format(_locale.Get("gatewayTab.clientVpnCreated"), VpnClientNameBox.Text.Trim());
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Pattern matching both checks for a selection and gives the typed client whose id is used for
    /// the config request.
    /// </summary>
    private async void LoadVpnClientConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (VpnClientsGrid.SelectedItem is not ZaltaTro.Core.Vpn.VpnClient client)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectVpnClient");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var config = await _vpnTunnelClient.GetConfigAsync(client.Id);
                VpnClientConfigBox.Text = config.Config;
                StatusText.Text = string.Format(_locale.Get("gatewayTab.clientConfigLoaded"), config.Filename);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Deletes the selected client tunnel and clears the config box before the list reload, so a
    /// deleted client's config is no longer shown.
    /// </summary>
    private async void DeleteVpnClientButton_Click(object sender, RoutedEventArgs e)
    {
        if (VpnClientsGrid.SelectedItem is not ZaltaTro.Core.Vpn.VpnClient client)
        {
            StatusText.Text = _locale.Get("gatewayTab.selectVpnClient");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vpnTunnelClient.DeleteAsync(client.Id);
                VpnClientConfigBox.Text = string.Empty;
                await LoadVpnClientsAsync(_loadGuard.BeginLoad());
                StatusText.Text = string.Format(_locale.Get("gatewayTab.clientVpnDeleted"), client.Name);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }
}

/*
 * Shows the Core API's routers in a grid and runs the operator's poll, add and delete actions and
 * config load and push against the injected router client. Every call goes through RefreshAsync or
 * one of the click handlers, and each reports its outcome in a status line. Grid actions share
 * _selectedRouter, which the grid's selection handler keeps current. Config actions share
 * _loadedConfig: a push must follow a load and goes to the router that load named. Each refresh
 * takes a new token from _loadGuard and drops its result if that token is cancelled by the time
 * the reply arrives.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Routers tab: lists the Core API's network infrastructure devices with
    /// status, and lets the operator poll, add or delete a router and load or
    /// push a router's config. Refreshed on load and after an add or delete.
    /// </summary>
    public partial class RoutersTab : UserControl
    {
        /// <summary>
        /// Client for every router call made by this tab; the constructor takes it and never
        /// replaces it.
        /// </summary>
        private readonly IRouterClient _routerClient;
        /// <summary>
        /// Current grid selection, used by poll and delete; it is null until a row is selected and
        /// is reset to null after a successful delete.
        /// </summary>
        private Router? _selectedRouter;
        /// <summary>
        /// Config from the last successful load; push refuses to run while this is null and always
        /// targets its RouterId.
        /// </summary>
        private RouterConfig? _loadedConfig;
        /// <summary>
        /// Hands out the cancellation token that each refresh checks before touching the grid or
        /// the status line.
        /// </summary>
        private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

        public RoutersTab(IRouterClient routerClient)
        {
            InitializeComponent();
            _routerClient = routerClient;

            // WPF can raise Loaded more than once, for example when the tab is put back into the
            // visual tree, and each time starts a fresh refresh.
            Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
            await RefreshAsync(_loadGuard.BeginLoad());

        private async Task RefreshAsync(CancellationToken token)
        {
            RouterList list;
            try
            {
                // Exceptions other than the two caught below are not handled here and pass to the
                // caller.
                list = await _routerClient.GetRoutersAsync();
            }
            catch (RouterException ex)
            {
                // A refresh whose token was cancelled leaves the error unreported, so a stale
                // failure cannot overwrite the status line.
                if (token.IsCancellationRequested) return;
                StatusText.Text = "Failed to load routers: " + ex.Message;
                return;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // The grid's ItemsSource is left untouched, so the rows from the last successful
                // refresh stay on screen, which is what this message states.
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
                return;
            }

            // The token is checked after the await because it may be cancelled while the request
            // is in flight.
            if (token.IsCancellationRequested) return;

            RoutersGrid.ItemsSource = list.Items;
            // This status replaces any message set just before the refresh, so after an add or
            // delete the success text is overwritten by these counts.
            StatusText.Text = $"Last updated: {DateTime.Now:t}. Total: {list.Total}, Online: {list.Online}, Offline: {list.Offline}";
        }

        private void RoutersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            _selectedRouter = RoutersGrid.SelectedItem as Router;

        private async void PollButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRouter is null)
            {
                StatusText.Text = "Select a router to poll.";
                return;
            }

            // The id is captured before the await so the messages name the polled router even if
            // the selection changes meanwhile.
            var id = _selectedRouter.Id;
            try
            {
                // Disabling the button stops repeat polls while one is running; the finally block
                // enables it again on every path.
                PollButton.IsEnabled = false;
                var result = await _routerClient.PollAsync(id);
                // The grid is not refreshed here, so the new status only appears after a later
                // refresh.
                StatusText.Text = $"Poll requested for router {id} (online: {result.IsOnline}) at {DateTime.Now:t}. Refresh shortly for the updated status.";
            }
            catch (RouterException ex)
            {
                StatusText.Text = $"Failed to poll router {id}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
            finally
            {
                PollButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Looks the key up in the localization catalog; if there is no catalog or no entry, the
        /// key itself is shown.
        /// </summary>
        private static string L(string key) => Localization.LocKeyExtension.Catalog?.Get(key) ?? key;

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Trim runs before the empty check, so a name of only spaces is rejected.
            var name = NewNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                StatusText.Text = "Enter a router name.";
                return;
            }

            var ip = NewIpBox.Text.Trim();
            if (string.IsNullOrEmpty(ip))
            {
                StatusText.Text = "Enter a router IP.";
                return;
            }

            // Blank vendor, SNMP community and SNMP version fall back to the same defaults the
            // form is reset to after a successful add.
            var vendor = string.IsNullOrWhiteSpace(NewVendorBox.Text) ? "openwrt" : NewVendorBox.Text.Trim();
            var model = NewModelBox.Text.Trim();
            var snmpCommunity = string.IsNullOrWhiteSpace(NewSnmpCommunityBox.Text) ? "public" : NewSnmpCommunityBox.Text.Trim();
            var snmpVersion = string.IsNullOrWhiteSpace(NewSnmpVersionBox.Text) ? "v2c" : NewSnmpVersionBox.Text.Trim();
            int? siteId = null;
            // Site id text that does not parse as an int leaves SiteId null: "12" gives 12, while
            // "abc" gives null and raises no message.
            if (!string.IsNullOrWhiteSpace(NewSiteIdBox.Text) && int.TryParse(NewSiteIdBox.Text.Trim(), out var parsedSite))
                siteId = parsedSite;

            var request = new RouterCreate(
                Name: name,
                Ip: ip,
                SnmpCommunity: snmpCommunity,
                SnmpVersion: snmpVersion,
                Vendor: vendor,
                Model: string.IsNullOrEmpty(model) ? null : model,
                SiteId: siteId);

            try
            {
                AddButton.IsEnabled = false;
                await _routerClient.AddRouterAsync(request);
                StatusText.Text = $"Router \"{name}\" added at {DateTime.Now:t}.";
                // The form is cleared only after the server accepts the add, so a failed add keeps
                // the operator's input for another try.
                NewNameBox.Text = string.Empty;
                NewIpBox.Text = string.Empty;
                NewVendorBox.Text = "openwrt";
                NewModelBox.Text = string.Empty;
                NewSnmpCommunityBox.Text = "public";
                NewSnmpVersionBox.Text = "v2c";
                NewSiteIdBox.Text = string.Empty;
                // This refresh catches its own errors, so a failed reload reports through
                // RefreshAsync and does not reach the catch blocks below.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (RouterException ex)
            {
                StatusText.Text = "Failed to add router: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
            finally
            {
                AddButton.IsEnabled = true;
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRouter is null)
            {
                StatusText.Text = "Select a router to delete.";
                return;
            }

            // A router carries no type-the-label confirmation code, so a plain
            // Yes/No dialog covers its delete.
            if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm router delete",
                $"Delete router \"{_selectedRouter.Name}\" (id {_selectedRouter.Id})? This only removes the monitoring entry -- it does not change the physical router's own state."))
                return;

            // The id is captured before the await, so the status messages still name the right
            // router after the selection is cleared.
            var deletedId = _selectedRouter.Id;
            try
            {
                DeleteButton.IsEnabled = false;
                await _routerClient.DeleteAsync(deletedId);
                StatusText.Text = $"Router {deletedId} deleted at {DateTime.Now:t}.";
                // Clearing the selection makes another click ask for a new selection rather than
                // delete the same id a second time.
                _selectedRouter = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (RouterException ex)
            {
                StatusText.Text = $"Failed to delete router {deletedId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
            finally
            {
                DeleteButton.IsEnabled = true;
            }
        }

        private async void LoadConfigButton_Click(object sender, RoutedEventArgs e)
        {
            // The config target comes from the id box and not from the grid selection, so any
            // router id can be loaded.
            if (!int.TryParse(ConfigRouterIdBox.Text.Trim(), out var routerId))
            {
                ConfigStatusText.Text = "Enter a valid router ID.";
                return;
            }

            try
            {
                LoadConfigButton.IsEnabled = false;
                var config = await _routerClient.GetConfigAsync(routerId);
                // The config is stored before the boxes are filled, and that stored config decides
                // which router a later push goes to.
                _loadedConfig = config;

                HostnameBox.Text = config.Hostname ?? string.Empty;
                LanIpBox.Text = config.LanIp ?? string.Empty;
                LanSubnetBox.Text = config.LanSubnet ?? string.Empty;
                WanModeBox.Text = config.WanMode ?? string.Empty;
                WanIpBox.Text = config.WanIp ?? string.Empty;
                WanGatewayBox.Text = config.WanGateway ?? string.Empty;
                DnsServersBox.Text = config.DnsServers is null ? string.Empty : string.Join(", ", config.DnsServers);
                FirewallZoneBox.Text = config.FirewallZone ?? string.Empty;
                // IsChecked is a bool?, so the config's value is assigned to it as is.
                DhcpEnabledBox.IsChecked = config.DhcpEnabled;
                UpnpEnabledBox.IsChecked = config.UpnpEnabled;
                DmzIpBox.Text = config.DmzIp ?? string.Empty;

                ConfigStatusText.Text = $"Loaded config for router {routerId} (\"{config.Name}\") at {DateTime.Now:t}.";
            }
            catch (RouterException ex)
            {
                ConfigStatusText.Text = $"Failed to load router config {routerId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                ConfigStatusText.Text = L("common.offlineError");
            }
            finally
            {
                LoadConfigButton.IsEnabled = true;
            }
        }

        private async void PushConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedConfig is null)
            {
                ConfigStatusText.Text = "Load a router config first.";
                return;
            }

            // The loaded config carries the router's Name and Ip, so the
            // type-the-code label is built from them.
            var printedLabel = $"{_loadedConfig.Name}/{_loadedConfig.Ip}";

            if (!ConfirmationDialog.AskTyped(
                Window.GetWindow(this),
                "Confirm router config push",
                $"Push config changes to router \"{_loadedConfig.Name}\" (id {_loadedConfig.RouterId}, IP {_loadedConfig.Ip})? This will change the live router's actual configuration.\n\n" +
                $"Type \"{printedLabel}\" to confirm:",
                printedLabel))
                return;

            // The text is split on both commas and spaces, dropping empty pieces, so "a, b" and "a
            // b" each yield ["a","b"]; blank text sends null.
            string[]? dnsServers = string.IsNullOrWhiteSpace(DnsServersBox.Text)
                ? null
                : DnsServersBox.Text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // The pushed values come from the edited boxes and not from _loadedConfig, and any
            // blank box is sent as null.
            var push = new RouterConfigPush(
                Hostname: string.IsNullOrWhiteSpace(HostnameBox.Text) ? null : HostnameBox.Text.Trim(),
                LanIp: string.IsNullOrWhiteSpace(LanIpBox.Text) ? null : LanIpBox.Text.Trim(),
                LanSubnet: string.IsNullOrWhiteSpace(LanSubnetBox.Text) ? null : LanSubnetBox.Text.Trim(),
                WanMode: string.IsNullOrWhiteSpace(WanModeBox.Text) ? null : WanModeBox.Text.Trim(),
                WanIp: string.IsNullOrWhiteSpace(WanIpBox.Text) ? null : WanIpBox.Text.Trim(),
                WanGateway: string.IsNullOrWhiteSpace(WanGatewayBox.Text) ? null : WanGatewayBox.Text.Trim(),
                DnsServers: dnsServers,
                FirewallZone: string.IsNullOrWhiteSpace(FirewallZoneBox.Text) ? null : FirewallZoneBox.Text.Trim(),
                DhcpEnabled: DhcpEnabledBox.IsChecked,
                UpnpEnabled: UpnpEnabledBox.IsChecked,
                DmzIp: string.IsNullOrWhiteSpace(DmzIpBox.Text) ? null : DmzIpBox.Text.Trim());

            try
            {
                PushConfigButton.IsEnabled = false;
                // The target is the loaded config's RouterId, even if the id box has been changed
                // since that load.
                await _routerClient.PushConfigAsync(_loadedConfig.RouterId, push);
                ConfigStatusText.Text = $"Config pushed to router {_loadedConfig.RouterId} at {DateTime.Now:t}.";
            }
            catch (RouterException ex)
            {
                ConfigStatusText.Text = $"Failed to push config to router {_loadedConfig.RouterId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                ConfigStatusText.Text = L("common.offlineError");
            }
            finally
            {
                PushConfigButton.IsEnabled = true;
            }
        }
    }
}

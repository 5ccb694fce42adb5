/*
 * Code-behind for a WPF admin panel with five sections: device sharing, permission tiers, user
 * roles, resellers and distributors. Each section reads data through its injected client, binds
 * the result to grids, lists or combos, and reports the outcome in StatusText. Write handlers
 * confirm with a dialog, send the change, and then reload the affected list whether or not the
 * write worked. When the control loads, it refreshes the caller's tier, then the shareable
 * devices, then all shares, then the KPI cards. Each step checks a token from _loadGuard so a
 * superseded run stops updating the UI. RunBusyAsync wraps most calls, showing the busy bar and
 * disabling the load and share buttons while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Realtime;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs
{
    public partial class AdminTab : UserControl
    {
        /// <summary>
        /// Display row for AllSharesGrid, built in LoadAllSharesAsync. DeviceName falls back to
        /// "Device #&lt;id&gt;" when the share has no name, and SharedBy comes from
        /// BuildSharedByDisplay.
        /// </summary>
        public record TenantShareRow(string DeviceName, string SharedTo, string SharedBy, string Permission, string CreatedAt);

        private readonly ITenantAdminClient _tenantAdminClient;
        private readonly ITierClient _tierClient;
        private readonly IRbacClient _rbacClient;
        private readonly IProfileClient _profileClient;
        private readonly IResellerClient _resellerClient;
        private readonly IDistributorClient _distributorClient;
        private readonly IDeviceListClient _deviceListClient;
        private readonly IDeviceCache _deviceCache;
        private readonly FenvoRixApiClient _apiClient;
        /// <summary>
        /// Hands out a token per load run. Load sequences check it after each await and drop their
        /// results once it is cancelled, so an older run cannot overwrite a newer one.
        /// </summary>
        private readonly TabLoadGuard _loadGuard = new();
        private readonly LocaleCatalog _locale;
        private readonly UiPreferencesStore _uiPreferencesStore;
        /// <summary>
        /// Filled lazily by LoadUsersAsync from the profile. While it stays null, the self-lockout
        /// guard treats no row as the current user.
        /// </summary>
        private int? _myUserId;

        /// <summary>
        /// Fetched on the first successful LoadTiersAsync. An empty list doubles as "not fetched
        /// yet", so an empty server answer is requested again on every load.
        /// </summary>
        private IReadOnlyList<string> _availableTierPages = Array.Empty<string>();
        /// <summary>
        /// Working copy of the layers shown in the tier editor. It is bound once in the
        /// constructor, so Clear and Add show up without rebinding, and BuildTierWriteFromForm
        /// serialises it.
        /// </summary>
        private readonly ObservableCollection<TierLayerRow> _tierLayers = new();
        /// <summary>
        /// Null means the form describes a new tier. Save and delete both refuse to run while it is
        /// null.
        /// </summary>
        private TierSummary? _selectedTier;
        /// <summary>
        /// Reset whenever the editor is reloaded. Combined with the tick count, it keeps ids of
        /// layers added in the same tick distinct.
        /// </summary>
        private int _customTierLayerCounter;
        /// <summary>
        /// Cache shared by the reseller and distributor sections. LoadResellersAsync fills it only
        /// when empty, while LoadDistributorsAsync replaces it on every call.
        /// </summary>
        private IReadOnlyList<Distributor> _distributors = Array.Empty<Distributor>();
        private Reseller? _selectedReseller;
        private Distributor? _selectedDistributor;
        private bool _devicesLoaded;
        private bool _shareDevicesLoaded;
        /// <summary>
        /// The three auto-load latches are set to true before their await, so a second tab switch
        /// during loading does not start another load. They then take the load's result, so a
        /// failure lets the next visit retry.
        /// </summary>
        private bool _tiersAutoLoaded;
        private bool _resellersAutoLoaded;
        private bool _distributorsAutoLoaded;
        /// <summary>
        /// Devices from the device cache, used by the reseller bind combo and the bulk-bind list.
        /// This is separate from _shareableDevices, which comes from the device list client.
        /// </summary>
        private IReadOnlyList<FleetDevice> _allDevices = Array.Empty<FleetDevice>();
        private IReadOnlyList<FleetDevice> _shareableDevices = Array.Empty<FleetDevice>();
        /// <summary>
        /// Last result of GetAllMySharesAsync. It feeds the KPI cards and is reset to empty when
        /// that load fails.
        /// </summary>
        private IReadOnlyList<TenantShare> _allShares = Array.Empty<TenantShare>();
        /// <summary>
        /// Tiers from the last successful LoadTiersAsync. RefreshShareLevelOptions draws the
        /// share-level cards from their layers.
        /// </summary>
        private IReadOnlyList<TierSummary> _loadedTiers = Array.Empty<TierSummary>();
        private PermissionLayer? _selectedPermissionLayer;

        /// <summary>
        /// Debounce settings for e-mail suggestions: a search starts 250 ms after the last
        /// keystroke, and only once the trimmed text has at least 2 characters.
        /// </summary>
        private static readonly TimeSpan ShareEmailSuggestDelay = TimeSpan.FromMilliseconds(250);
        private const int ShareEmailSuggestMinLength = 2;
        private readonly DispatcherTimer _shareEmailSuggestTimer;
        /// <summary>
        /// Belongs to the newest suggestion search. It is cancelled when a newer search starts,
        /// when the text gets too short, or when the control unloads.
        /// </summary>
        private CancellationTokenSource? _shareEmailSuggestCancellation;

        /// <summary>
        /// Mutable editor row for one permission layer. The five bits are independent flags, and
        /// only rows that are not built-in can be removed.
        /// </summary>
        private sealed class TierLayerRow : INotifyPropertyChanged
        {
            public TierLayerRow(string id, string label, bool isBuiltin)
            {
                Id = id;
                Label = label;
                IsBuiltin = isBuiltin;
            }

            public string Id { get; }
            public string Label { get; set; }
            public bool IsBuiltin { get; }
            public bool CanRemove => !IsBuiltin;
            public bool ViewBit { get; set; }
            public bool ControlBit { get; set; }
            public bool ShareBit { get; set; }
            public bool ManageUsersBit { get; set; }
            public bool AdminBit { get; set; }

            public static TierLayerRow FromPermissionLayer(PermissionLayer layer) =>
                new(layer.Id, layer.Label, layer.IsBuiltin)
                {
                    ViewBit = layer.ViewBit,
                    ControlBit = layer.ControlBit,
                    ShareBit = layer.ShareBit,
                    ManageUsersBit = layer.ManageUsersBit,
                    AdminBit = layer.AdminBit,
                };

            /// <summary>
            /// A blank or whitespace label falls back to the id. For example, id "L2" with label "
            /// " yields label "L2", while label " Ops " yields "Ops".
            /// </summary>
            public PermissionLayer ToPermissionLayer() =>
                new(Id, string.IsNullOrWhiteSpace(Label) ? Id : Label.Trim(), ViewBit, ControlBit, ShareBit, ManageUsersBit, AdminBit, IsBuiltin);

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        public AdminTab(
            ITenantAdminClient tenantAdminClient,
            ITierClient tierClient,
            IRbacClient rbacClient,
            IProfileClient profileClient,
            IResellerClient resellerClient,
            IDistributorClient distributorClient,
            IDeviceListClient deviceListClient,
            FenvoRixApiClient apiClient,
            LocaleCatalog locale,
            UiPreferencesStore uiPreferencesStore,
            IDeviceCache deviceCache)
        {
            // Must run before anything below touches the named XAML elements such as
            // TierLayersList.
            InitializeComponent();
            _tenantAdminClient = tenantAdminClient;
            _tierClient = tierClient;
            _rbacClient = rbacClient;
            _profileClient = profileClient;
            _resellerClient = resellerClient;
            _distributorClient = distributorClient;
            _deviceListClient = deviceListClient;
            _deviceCache = deviceCache;
            _apiClient = apiClient;
            _locale = locale;
            _uiPreferencesStore = uiPreferencesStore;
            TierLayersList.ItemsSource = _tierLayers;
            // A DispatcherTimer raises Tick on the UI thread, so the tick handler can read
            // ShareEmailBox and set the popup directly.
            _shareEmailSuggestTimer = new DispatcherTimer
            {
                Interval = ShareEmailSuggestDelay
            };
            _shareEmailSuggestTimer.Tick += ShareEmailSuggestTimer_Tick;

            // No tiers are loaded yet at this point, so the cards are built from the built-in
            // default layers.
            RefreshShareLevelOptions();
            // Started without awaiting. The mode toggle is set from the stored preference whenever
            // that read completes.
            InitializeModeAsync();

            // Loaded can fire again each time the control re-enters the visual tree. Every firing
            // starts a fresh run under a new load token.
            Loaded += async (_, _) =>
            {
                var token = _loadGuard.BeginLoad();
                await RefreshTierAsync(token);
                if (token.IsCancellationRequested) return;
                try
                {
                    // An HttpRequestException from the device fetch is caught here and does not
                    // stop the sequence, so the shares load is still attempted afterwards.
                    await EnsureShareDevicesLoadedAsync(token);
                }
                catch (HttpRequestException)
                {
                    if (!token.IsCancellationRequested) StatusText.Text = _locale.Get("common.offlineError");
                }
                if (token.IsCancellationRequested) return;
                // Runs after the device list because BuildSharedByDisplay looks up each share's
                // device in _shareableDevices.
                await LoadAllSharesAsync(token);
                if (token.IsCancellationRequested) return;
                UpdateSharingKpiCards();
                await ApplyResellerDistributorTabVisibilityAsync();
            };
            // Stops any pending debounce tick and flags the in-flight suggestion search, so
            // neither updates the popup after the tab is gone.
            Unloaded += (_, _) =>
            {
                _shareEmailSuggestTimer.Stop();
                _shareEmailSuggestCancellation?.Cancel();
            };
        }

        private async Task InitializeModeAsync()
        {
            // Only the exact stored value "advanced" selects advanced mode. Anything else,
            // including a missing value, selects basic.
            var advanced = await _uiPreferencesStore.GetAsync("tab.AdminTab.mode");
            ModeToggle.IsChecked = advanced == "advanced";
            ApplyMode(ModeToggle.IsChecked == true);
        }

        private void ModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            var advanced = ModeToggle.IsChecked == true;
            ApplyMode(advanced);
            // Saved without awaiting. The mode is already applied to the UI before the write
            // finishes.
            _ = _uiPreferencesStore.SetAsync("tab.AdminTab.mode", advanced ? "advanced" : "basic");
        }

        /// <summary>
        /// Shows or collapses the role and tier tabs. If one of them is selected when hiding,
        /// selection moves to the first tab, otherwise a collapsed tab would stay on screen.
        /// </summary>
        private void ApplyMode(bool advanced)
        {
            TabItem[] advancedTabs = new[] { RoleManagementTabItem, TierManagementTabItem };
            foreach (var tabItem in advancedTabs)
            {
                tabItem.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!advanced && advancedTabs.Contains(AdminSectionsTabControl.SelectedItem))
            {
                AdminSectionsTabControl.SelectedIndex = 0;
            }
        }

        private async void AdminSectionsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from DataGrids and combos inside the tabs. This filter
            // keeps only changes made by the tab control itself.
            if (e.Source != AdminSectionsTabControl)
            {
                return;
            }

            if (e.AddedItems.Count == 0 || e.AddedItems[0] is not TabItem tabItem)
            {
                return;
            }

            // Only the first visit to each of these tabs triggers a load. The latch becomes the
            // load's result, so a failed load is retried on the next visit.
            if (tabItem == TierManagementTabItem && !_tiersAutoLoaded)
            {
                _tiersAutoLoaded = true;
                _tiersAutoLoaded = await LoadTiersAsync();
            }
            else if (tabItem == ResellerManagementTabItem && !_resellersAutoLoaded)
            {
                _resellersAutoLoaded = true;
                _resellersAutoLoaded = await LoadResellersAsync();
            }
            else if (tabItem == DistributorManagementTabItem && !_distributorsAutoLoaded)
            {
                _distributorsAutoLoaded = true;
                _distributorsAutoLoaded = await LoadDistributorsAsync();
            }
        }

        /// <summary>
        /// Example: shares to a@x for devices 1 and 2 plus b@x for device 1 give 3 total shares and
        /// 2 shared users. Available devices counts the whole shareable list, and My devices counts
        /// those not flagged Shared.
        /// </summary>
        private void UpdateSharingKpiCards()
        {
            TotalSharesText.Text = _allShares.Count.ToString();
            SharedUsersText.Text = _allShares.Select(s => s.TargetEmail).Distinct().Count().ToString();
            AvailableDevicesText.Text = _shareableDevices.Count.ToString();
            MyDevicesText.Text = _shareableDevices.Count(d => !d.Shared).ToString();
        }

        /// <summary>
        /// Removes duplicate ids and keeps first-seen order, so [5, 3, 5] becomes [5, 3]. An empty
        /// selection gives an empty array.
        /// </summary>
        public static IReadOnlyList<int> BuildShareDeviceIds(IEnumerable<FleetDevice> selectedDevices) =>
            selectedDevices.Select(device => device.Id).Distinct().ToArray();

        private async void RefreshTierButton_Click(object sender, RoutedEventArgs e)
        {
            // Each manual refresh starts a new load run, cancelling the token of any earlier run
            // through the guard.
            await RefreshTierAsync(_loadGuard.BeginLoad());
        }

        private async Task RefreshTierAsync(CancellationToken token)
        {
            try
            {
                var tier = await _tenantAdminClient.GetMyTierAsync();
                if (token.IsCancellationRequested) return;
                TierText.Text = tier.Tier;
                UpdateTierBadges(tier);
            }
            catch (TenantAdminException ex)
            {
                if (token.IsCancellationRequested) return;
                // An empty TierText means no tier was ever shown, so the badges are cleared and a
                // failure is reported. Otherwise the previous values stay on screen and the
                // message says they are stale, with the current time.
                if (string.IsNullOrEmpty(TierText.Text))
                {
                    ClearTierBadges();
                    StatusText.Text = $"Failed to load tier: {ex.Message}";
                }
                else
                {
                    StatusText.Text = $"Offline -- showing last known tier data ({DateTime.Now:t}) -- {ex.Message}";
                }
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                if (string.IsNullOrEmpty(TierText.Text))
                {
                    ClearTierBadges();
                    StatusText.Text = _locale.Get("common.offlineError");
                }
                else
                {
                    StatusText.Text = $"Offline -- showing last known tier data ({DateTime.Now:t}).";
                }
            }
        }

        internal Task ApplyResellerDistributorTabVisibilityAsync()
        {
            // Only a true result counts as the root claim. Both null and false take this branch,
            // which moves the selection off the reseller or distributor tab if one is selected.
            if (_apiClient.IsSystemRootClaim() != true)
            {
                if (AdminSectionsTabControl.SelectedItem == ResellerManagementTabItem ||
                    AdminSectionsTabControl.SelectedItem == DistributorManagementTabItem)
                {
                    AdminSectionsTabControl.SelectedIndex = 0;
                }
            }
            else
            {
                // Only the root branch changes tab visibility. The method does no asynchronous
                // work and returns an already-completed task.
                ResellerManagementTabItem.Visibility = Visibility.Visible;
                DistributorManagementTabItem.Visibility = Visibility.Visible;
            }

            return Task.CompletedTask;
        }

        private void UpdateTierBadges(TierInfo tier)
        {
            // The localized badge pattern receives the page count as {0}. The three flags each map
            // to Visible or Collapsed.
            TierPagesBadgeText.Text = string.Format(_locale.Get("adminTab.tierPagesBadge"), tier.Pages.Count);
            TierDeviceControlBadge.Visibility = tier.DeviceControl ? Visibility.Visible : Visibility.Collapsed;
            TierCanShareBadge.Visibility = tier.CanShare ? Visibility.Visible : Visibility.Collapsed;
            TierCanAdminBadge.Visibility = tier.CanAdmin ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearTierBadges()
        {
            TierPagesBadgeText.Text = "";
            TierDeviceControlBadge.Visibility = Visibility.Collapsed;
            TierCanShareBadge.Visibility = Visibility.Collapsed;
            TierCanAdminBadge.Visibility = Visibility.Collapsed;
        }

        private async void LoadSharesButton_Click(object sender, RoutedEventArgs e)
        {
            // Non-numeric or empty input stops here with a prompt, and no request is made.
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            await LoadSharesAsync(deviceId);
        }

        private async Task LoadSharesAsync(int deviceId)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Replaces the per-device grid only. The KPI refresh that follows recalculates
                    // from _allShares and _shareableDevices, not from this list.
                    var shares = await _tenantAdminClient.GetDeviceSharesAsync(deviceId);
                    SharesGrid.ItemsSource = shares;
                    UpdateSharingKpiCards();
                    StatusText.Text = $"Loaded {shares.Count} share(s) for device {deviceId} at {DateTime.Now:t}.";
                }
                catch (TenantAdminException ex)
                {
                    StatusText.Text = $"Failed to load shares: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        private async void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            // Devices come from the list's multi-selection, with duplicate ids removed. No
            // selection or no e-mail stops the handler before any request.
            var selectedDeviceIds = BuildShareDeviceIds(ShareDevicesListBox.SelectedItems.Cast<FleetDevice>());
            if (selectedDeviceIds.Count == 0)
            {
                StatusText.Text = "Select at least one device to share.";
                return;
            }

            var targetEmail = ShareEmailBox.Text?.Trim();
            if (string.IsNullOrEmpty(targetEmail))
            {
                StatusText.Text = "Enter the email to share with.";
                return;
            }

            // Without a picked share-level card the share is sent as "view". Otherwise the picked
            // layer's bits decide the value.
            var permission = _selectedPermissionLayer is { } sl ? PermissionLayerToShareValue(sl) : "view";
            // Resolved before the request, so the expiry is measured from the click.
            var expiresAt = ResolveExpiry();

            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _tenantAdminClient.ShareDevicesAsync(
                        selectedDeviceIds, new ShareRequest(targetEmail, permission, expiresAt));
                    // The input box and device selection are cleared only on success, so a failed
                    // share can be retried as typed.
                    StatusText.Text = $"Shared {result.SharedCount} device(s) with {targetEmail} ({permission}) at {DateTime.Now:t}.";
                    ShareEmailBox.Text = "";
                    ShareDevicesListBox.UnselectAll();
                }
                catch (TenantAdminException ex)
                {
                    StatusText.Text = $"Failed to share device: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            // Runs whether or not the share worked. A single shared device becomes the one shown
            // in the per-device grid, and for several devices the grid reloads only if its current
            // device id was among them.
            if (selectedDeviceIds.Count == 1)
            {
                DeviceIdBox.Text = selectedDeviceIds[0].ToString();
                await LoadSharesAsync(selectedDeviceIds[0]);
            }
            else if (int.TryParse(DeviceIdBox.Text, out var selectedId) && selectedDeviceIds.Contains(selectedId))
            {
                await LoadSharesAsync(selectedId);
            }
        }

        private async void LoadShareDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Created inside the busy wrapper, so the buttons stay disabled for the whole
                    // forced device and share reload.
                    var token = _loadGuard.BeginLoad();
                    await EnsureShareDevicesLoadedAsync(token, forceReload: true);
                    if (token.IsCancellationRequested) return;
                    await LoadAllSharesAsync(token);
                    if (token.IsCancellationRequested) return;
                    UpdateSharingKpiCards();
                    StatusText.Text = $"Loaded {_shareableDevices.Count} shareable device(s) at {DateTime.Now:t}.";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// After the first successful bind, later calls return at once unless forceReload is set.
        /// If the token is cancelled after the fetch, the list is not bound and the flag stays
        /// false, so the next call fetches again.
        /// </summary>
        private async Task EnsureShareDevicesLoadedAsync(CancellationToken token, bool forceReload = false)
        {
            if (_shareDevicesLoaded && !forceReload)
            {
                return;
            }

            _shareableDevices = await _deviceListClient.GetAllDevicesAsync();
            if (token.IsCancellationRequested) return;
            ShareDevicesListBox.ItemsSource = _shareableDevices;
            _shareDevicesLoaded = true;
        }

        private async Task LoadAllSharesAsync(CancellationToken token)
        {
            try
            {
                // On failure _allShares is emptied and the grid unbound, so the KPI cards count
                // zero shares instead of showing old data.
                var shares = await _tenantAdminClient.GetAllMySharesAsync();
                if (token.IsCancellationRequested) return;
                _allShares = shares;
                AllSharesGrid.ItemsSource = shares
                    .Select(s => new TenantShareRow(
                        s.DeviceName ?? $"Device #{s.DeviceId}",
                        s.TargetEmail,
                        BuildSharedByDisplay(s, _shareableDevices),
                        s.Permission,
                        s.CreatedAt))
                    .ToList();
            }
            catch (TenantAdminException ex)
            {
                if (token.IsCancellationRequested) return;
                _allShares = Array.Empty<TenantShare>();
                AllSharesGrid.ItemsSource = null;
                StatusText.Text = $"Failed to load all shares: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                _allShares = Array.Empty<TenantShare>();
                AllSharesGrid.ItemsSource = null;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }

        public static string BuildSharedByDisplay(TenantShare share, IReadOnlyCollection<FleetDevice> myDevices)
        {
            // Example: a share on device 7 shows "You" when device 7 is in the list with Shared
            // false. If device 7 is absent or flagged Shared, it shows "User #<SharedById>".
            var owned = myDevices.FirstOrDefault(d => d.Id == share.DeviceId);
            return owned is { Shared: false } ? "You" : $"User #{share.SharedById}";
        }

        private async void RevokeShareButton_Click(object sender, RoutedEventArgs e)
        {
            // The revoke button's Tag carries the DeviceShare row. Any other sender is ignored.
            if (sender is not Button { Tag: DeviceShare share }) return;
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Revoke share", $"Revoke this share for {share.SharedWithEmail} on device {share.DeviceId}?"))
            {
                return;
            }
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _tenantAdminClient.RevokeDeviceShareAsync(share.DeviceId, share.Id);
                    StatusText.Text = $"Revoked share {share.Id} for device {share.DeviceId} at {DateTime.Now:t}.";
                }
                catch (TenantAdminException ex)
                {
                    StatusText.Text = $"Failed to revoke share: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Runs after the revoke attempt, successful or not, and points the per-device grid at
            // that device so it reflects the server state.
            DeviceIdBox.Text = share.DeviceId.ToString();
            await LoadSharesAsync(share.DeviceId);
        }

        private DateTimeOffset? ResolveExpiry()
        {
            // The selected combo item's Tag string picks the expiry. No selection or an unknown
            // tag returns null, so no expiry is sent.
            var expiry = (ExpiryCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            return expiry switch
            {
                "1 day" => DateTimeOffset.UtcNow + TimeSpan.FromDays(1),
                "7 days" => DateTimeOffset.UtcNow + TimeSpan.FromDays(7),
                "30 days" => DateTimeOffset.UtcNow + TimeSpan.FromDays(30),
                _ => null,
            };
        }

        // Rebuilds the share-level cards from every distinct layer (by id) across the loaded tiers,
        // falling back to the built-in layers, and keeps the current pick when its id is still present.
        private void RefreshShareLevelOptions()
        {
            // Captured before the rebuild so the same layer can be picked again after new tiers
            // arrive.
            var previousId = _selectedPermissionLayer?.Id;
            // Layers are flattened in tier order and de-duplicated by id, keeping the first
            // occurrence. Two tiers that both define "L3" yield one "L3" card.
            var layers = _loadedTiers
                .SelectMany(t => t.Layers)
                .GroupBy(l => l.Id)
                .Select(g => g.First())
                .ToList();
            // Falling back to the defaults keeps the list non-empty, so a first card always exists
            // to pick.
            if (layers.Count == 0)
            {
                layers = DefaultBasePermissionLayers().ToList();
            }

            var chosen = (previousId is not null
                ? layers.FirstOrDefault(o => o.Id == previousId)
                : null) ?? layers.FirstOrDefault();

            PermissionLevelCardsPanel.Children.Clear();
            foreach (var opt in layers)
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = opt.Id, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
                // The label line is added only when it differs from the id by ordinal comparison,
                // so a layer whose label equals its id shows just one line.
                if (!string.Equals(opt.Label, opt.Id, StringComparison.Ordinal))
                {
                    card.Children.Add(new TextBlock
                    {
                        Text = opt.Label, FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    });
                }

                // The shared GroupName makes the cards mutually exclusive. Tag holds the layer
                // that the Checked handler reads back.
                var button = new RadioButton
                {
                    Style = (Style)FindResource("PermissionLevelCardStyle"),
                    GroupName = "PermissionLevelCards",
                    Tag = opt,
                    Margin = new Thickness(0, 0, 8, 8),
                    Content = card,
                };
                // Attached before IsChecked is set, so checking the chosen card already raises
                // Checked. The assignment after the loop sets the same layer either way.
                button.Checked += PermissionLevelCard_Checked;
                // Matches by reference or by id, so an equivalent layer from a newer tier list
                // still counts as the previous pick.
                if (opt == chosen || opt.Id == chosen?.Id)
                {
                    button.IsChecked = true;
                }

                PermissionLevelCardsPanel.Children.Add(button);
            }

            _selectedPermissionLayer = chosen;
        }

        private void PermissionLevelCard_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton { Tag: PermissionLayer layer })
            {
                _selectedPermissionLayer = layer;
            }
        }

        // Maps the picked layer to a share permission value by its bit flags rather than by its name.
        private static string PermissionLayerToShareValue(PermissionLayer layer)
        {
            // Bits are checked from highest to lowest. With the defaults, L1 maps to view, L2 to
            // L4 to editor, and L5 to owner. A custom layer with only ManageUsersBit set maps to
            // view.
            if (layer.AdminBit) return "owner";
            if (layer.ShareBit || layer.ControlBit) return "editor";
            return "view";
        }

        private void ShareEmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke restarts the timer, so a search runs only after 250 ms without
            // typing.
            _shareEmailSuggestTimer.Stop();
            var typed = ShareEmailBox.Text?.Trim() ?? "";
            if (typed.Length < ShareEmailSuggestMinLength)
            {
                // Below two characters any pending search is marked cancelled and the suggestions
                // are cleared and hidden.
                _shareEmailSuggestCancellation?.Cancel();
                ShareEmailSuggestionsList.ItemsSource = null;
                ShareEmailSuggestionsPopup.IsOpen = false;
                return;
            }

            _shareEmailSuggestTimer.Start();
        }

        private async void ShareEmailSuggestTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer makes each tick a one-shot until the next keystroke starts it
            // again.
            _shareEmailSuggestTimer.Stop();
            var query = ShareEmailBox.Text?.Trim();
            // Checked again because the text may have changed between the last keystroke and the
            // tick.
            if (string.IsNullOrEmpty(query) || query.Length < ShareEmailSuggestMinLength)
            {
                return;
            }

            // The token is not passed to the search. It is checked after the search returns, so
            // cancelling only discards the result.
            _shareEmailSuggestCancellation?.Cancel();
            var cancellation = _shareEmailSuggestCancellation = new CancellationTokenSource();

            try
            {
                var suggestions = await _tenantAdminClient.SearchTenantUsersAsync(query);
                // A result is also dropped when the box text no longer equals the query, even
                // without cancellation.
                if (cancellation.IsCancellationRequested || query != ShareEmailBox.Text?.Trim())
                {
                    return; // user backspaced before we finished -- stale result
                }

                ShareEmailSuggestionsList.ItemsSource = suggestions;
                ShareEmailSuggestionsPopup.IsOpen = suggestions.Count > 0;
            }
            catch (TenantAdminException)
            {
                ShareEmailSuggestionsList.ItemsSource = null;
                ShareEmailSuggestionsPopup.IsOpen = false;
            }
            catch (HttpRequestException)
            {
                ShareEmailSuggestionsList.ItemsSource = null;
                ShareEmailSuggestionsPopup.IsOpen = false;
            }
            finally
            {
                // The field is cleared only if it still points to this search's source. A newer
                // tick may already have replaced it with its own.
                cancellation.Dispose();
                if (ReferenceEquals(_shareEmailSuggestCancellation, cancellation))
                {
                    _shareEmailSuggestCancellation = null;
                }
            }
        }

        private void ShareEmailSuggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ShareEmailSuggestionsList.SelectedItem is TenantUserSuggestion picked)
            {
                // Setting Text raises TextChanged, which schedules a new debounced search for the
                // picked address.
                ShareEmailBox.Text = picked.Email;
                ShareEmailBox.CaretIndex = ShareEmailBox.Text.Length;
            }

            // The popup closes even if the click did not land on a suggestion.
            ShareEmailSuggestionsPopup.IsOpen = false;
        }

        private async void LoadTiersButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadTiersAsync();
        }

        // Returns true on success, false if the roster could not be loaded. A caller that auto-loads
        // on first tab open only latches its "tried once" flag on success, so the next open retries.
        internal async Task<bool> LoadTiersAsync()
        {
            // succeeded becomes true only after both the page fetch, when needed, and the tier
            // list fetch complete.
            var succeeded = false;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Available pages are requested only while the cached list is empty, and are
                    // then bound to the page picker.
                    if (_availableTierPages.Count == 0)
                    {
                        _availableTierPages = await _tierClient.ListAvailablePagesAsync();
                        TierPagesList.ItemsSource = _availableTierPages;
                    }

                    var tiers = await _tierClient.ListTiersAsync();
                    TiersGrid.ItemsSource = tiers;
                    // Stored before RefreshShareLevelOptions so the share-level cards are rebuilt
                    // from the new tiers' layers.
                    _loadedTiers = tiers;
                    RefreshShareLevelOptions();
                    StatusText.Text = $"Loaded {tiers.Count} tier(s) at {DateTime.Now:t}.";
                    succeeded = true;
                }
                catch (TierException ex)
                {
                    StatusText.Text = $"Failed to load tiers: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            return succeeded;
        }

        private void TiersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the grid selection leaves the form as it was. Only a real selection
            // overwrites it.
            _selectedTier = TiersGrid.SelectedItem as TierSummary;
            if (_selectedTier is null)
            {
                return;
            }

            TierNameBox.Text = _selectedTier.Name;
            TierDescriptionBox.Text = _selectedTier.Description ?? string.Empty;
            TierDeviceControlCheck.IsChecked = _selectedTier.DeviceControl;
            TierCanShareCheck.IsChecked = _selectedTier.CanShare;
            TierCanAdminCheck.IsChecked = _selectedTier.CanAdmin;

            // Built-in tiers load into the form read-only. Every input and the save and delete
            // buttons are disabled for them.
            var editable = !_selectedTier.IsBuiltin;
            TierNameBox.IsEnabled = editable;
            TierDescriptionBox.IsEnabled = editable;
            TierDeviceControlCheck.IsEnabled = editable;
            TierCanShareCheck.IsEnabled = editable;
            TierCanAdminCheck.IsEnabled = editable;
            TierPagesList.IsEnabled = editable;
            TierLayersList.IsEnabled = editable;
            AddTierLayerButton.IsEnabled = editable;
            SaveTierButton.IsEnabled = editable;
            DeleteTierButton.IsEnabled = editable;

            // Only pages present in the available-page list can be selected. Pages of the tier
            // that are missing from it are skipped.
            TierPagesList.SelectedItems.Clear();
            foreach (var page in _selectedTier.Pages)
            {
                if (TierPagesList.Items.Contains(page))
                {
                    TierPagesList.SelectedItems.Add(page);
                }
            }

            // A tier with no stored layers opens with the five default layers.
            LoadTierLayersIntoEditor(_selectedTier.Layers.Count > 0 ? _selectedTier.Layers : DefaultBasePermissionLayers());
        }

        /// <summary>
        /// Clears the grid selection and form and enables every editor control, so the next Create
        /// starts from a blank tier.
        /// </summary>
        private void NewTierButton_Click(object sender, RoutedEventArgs e)
        {
            _selectedTier = null;
            TiersGrid.SelectedItem = null;
            TierNameBox.Text = string.Empty;
            TierDescriptionBox.Text = string.Empty;
            TierDeviceControlCheck.IsChecked = false;
            TierCanShareCheck.IsChecked = false;
            TierCanAdminCheck.IsChecked = false;
            TierPagesList.SelectedItems.Clear();
            TierNameBox.IsEnabled = true;
            TierDescriptionBox.IsEnabled = true;
            TierDeviceControlCheck.IsEnabled = true;
            TierCanShareCheck.IsEnabled = true;
            TierCanAdminCheck.IsEnabled = true;
            TierPagesList.IsEnabled = true;
            TierLayersList.IsEnabled = true;
            AddTierLayerButton.IsEnabled = true;
            SaveTierButton.IsEnabled = true;
            DeleteTierButton.IsEnabled = true;
            // No prior tier to copy from — start a new tier with the built-in baseline layers.
            LoadTierLayersIntoEditor(DefaultBasePermissionLayers());
        }

        /// <summary>
        /// Name is trimmed, with null giving empty, and a blank description becomes null. Pages
        /// come from the picker's selection and layers from the editor rows in display order.
        /// </summary>
        private TierWrite BuildTierWriteFromForm()
        {
            var pages = TierPagesList.SelectedItems.Cast<string>().ToList();
            return new TierWrite(
                TierNameBox.Text?.Trim() ?? string.Empty,
                string.IsNullOrWhiteSpace(TierDescriptionBox.Text) ? null : TierDescriptionBox.Text.Trim(),
                pages,
                TierDeviceControlCheck.IsChecked == true,
                TierCanShareCheck.IsChecked == true,
                TierCanAdminCheck.IsChecked == true,
                _tierLayers.Select(row => row.ToPermissionLayer()).ToList());
        }

        /// <summary>
        /// Cumulative defaults: each level from L1 to L5 keeps the previous bits and adds one, from
        /// view alone up to all five. All are built-in, so their rows cannot be removed.
        /// </summary>
        private static IReadOnlyList<PermissionLayer> DefaultBasePermissionLayers() =>
            new PermissionLayer[]
            {
                new("L1", "View", true, false, false, false, false, IsBuiltin: true),
                new("L2", "Control", true, true, false, false, false, IsBuiltin: true),
                new("L3", "Share", true, true, true, false, false, IsBuiltin: true),
                new("L4", "Manage users", true, true, true, true, false, IsBuiltin: true),
                new("L5", "Admin", true, true, true, true, true, IsBuiltin: true),
            };

        /// <summary>
        /// The counter is reset with the rows because custom ids only need to be unique within one
        /// editing session.
        /// </summary>
        private void LoadTierLayersIntoEditor(IReadOnlyList<PermissionLayer> layers)
        {
            _tierLayers.Clear();
            _customTierLayerCounter = 0;
            foreach (var layer in layers)
            {
                _tierLayers.Add(TierLayerRow.FromPermissionLayer(layer));
            }
        }

        private void AddTierLayerButton_Click(object sender, RoutedEventArgs e)
        {
            _customTierLayerCounter++;
            // The id takes the form "custom-<UTC ticks>-<counter>", for example "custom-<ticks>-1"
            // for the first add. The counter keeps two adds within the same tick apart.
            _tierLayers.Add(new TierLayerRow($"custom-{DateTime.UtcNow.Ticks}-{_customTierLayerCounter}", _locale.Get("adminTab.tierLayerDefaultName"), isBuiltin: false));
        }

        private void RemoveTierLayerButton_Click(object sender, RoutedEventArgs e)
        {
            // The remove button sits inside the row template, so its DataContext is the row to
            // drop.
            if (sender is FrameworkElement { DataContext: TierLayerRow row })
            {
                _tierLayers.Remove(row);
            }
        }

        private async void CreateTierButton_Click(object sender, RoutedEventArgs e)
        {
            var write = BuildTierWriteFromForm();
            // An empty trimmed name stops here before the confirmation dialog.
            if (string.IsNullOrEmpty(write.Name))
            {
                StatusText.Text = "Enter a tier name.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Create tier", $"Create a new permission tier named \"{write.Name}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _tierClient.CreateTierAsync(write);
                    StatusText.Text = $"Tier \"{write.Name}\" created at {DateTime.Now:t}.";
                }
                catch (TierException ex)
                {
                    StatusText.Text = $"Failed to create tier: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Reloads the tier list after the attempt either way, which also refreshes the
            // share-level cards.
            await LoadTiersAsync();
        }

        private async void SaveTierButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTier is null)
            {
                StatusText.Text = "Select a tier to edit first, or use New Tier to create one.";
                return;
            }

            if (_selectedTier.IsBuiltin)
            {
                StatusText.Text = "Built-in tiers cannot be edited.";
                return;
            }

            var write = BuildTierWriteFromForm();
            if (string.IsNullOrEmpty(write.Name))
            {
                StatusText.Text = "Enter a tier name.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Save tier", $"Save changes to tier \"{_selectedTier.Name}\"?"))
            {
                return;
            }

            // The id is captured before the await, so a grid selection change during the request
            // cannot redirect the update.
            var tierId = _selectedTier.Id;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _tierClient.UpdateTierAsync(tierId, write);
                    StatusText.Text = $"Tier \"{write.Name}\" saved at {DateTime.Now:t}.";
                }
                catch (TierException ex)
                {
                    StatusText.Text = $"Failed to save tier: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadTiersAsync();
        }

        private async void DeleteTierButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTier is null)
            {
                StatusText.Text = "Select a tier to delete first.";
                return;
            }

            if (_selectedTier.IsBuiltin)
            {
                StatusText.Text = "Built-in tiers cannot be deleted.";
                return;
            }

            var tier = _selectedTier;
            // AskTyped succeeds only when the tier name is typed back, as a stronger check for an
            // irreversible delete.
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Delete tier", $"Delete tier \"{tier.Name}\"? Any user currently on this tier will be automatically reassigned to the default \"User\" tier -- no user accounts are deleted, but their permissions will change immediately. This cannot be undone.\n\nType the tier name to confirm.", tier.Name))
            {
                return;
            }
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _tierClient.DeleteTierAsync(tier.Id);
                    StatusText.Text = $"Tier \"{tier.Name}\" deleted at {DateTime.Now:t}. Any affected users were reassigned to the User tier.";
                    // The selection is cleared only on success. After a failure the same tier
                    // stays selected for another try.
                    _selectedTier = null;
                }
                catch (TierException ex)
                {
                    StatusText.Text = $"Failed to delete tier: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadTiersAsync();
        }

        private async void LoadUsersButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadUsersAsync();
        }

        private async Task LoadUsersAsync()
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The profile is fetched only until an id is known. A ProfileException is
                    // swallowed, but an HttpRequestException from it reaches the outer catch and
                    // skips the user list.
                    if (_myUserId == null)
                    {
                        try
                        {
                            var me = await _profileClient.GetProfileAsync();
                            _myUserId = me.Id;
                        }
                        catch (ProfileException)
                        {
                            // Not worth blocking the user list over a failed profile fetch, but leave
                            // _myUserId null so the row stays editable rather than silently locked.
                        }
                    }

                    var users = await _rbacClient.ListScopedUsersAsync();
                    UsersGrid.ItemsSource = users;
                    StatusText.Text = $"Loaded {users.Count} user(s) at {DateTime.Now:t}.";
                }
                catch (RbacException ex)
                {
                    StatusText.Text = $"Failed to load users: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// Fires for each row's combo. When the combo has no selection, the item whose string
        /// content equals the user's current role is selected, and then the self-lockout guard is
        /// applied.
        /// </summary>
        private void RoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || combo.Tag is not ScopedUser user)
            {
                return;
            }

            if (combo.SelectedIndex < 0)
            {
                for (var i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i] is ComboBoxItem { Content: string role } && role == user.Role)
                    {
                        combo.SelectedIndex = i;
                        break;
                    }
                }
            }

            ApplySelfLockoutGuard(combo, user);
        }

        private void ApplySelfLockoutGuard(ComboBox combo, ScopedUser user)
        {
            var isSelf = _myUserId != null && user.Id == _myUserId.Value;
            // Disables the row's picker outright so the client never even offers to change your own role.
            combo.IsEnabled = !isSelf;

            // The save button is found in the same grid row. If the combo is not inside a
            // DataGridRow, only the combo is changed.
            var saveButton = FindSaveButtonForRow(combo, user);
            if (saveButton != null)
            {
                saveButton.IsEnabled = !isSelf;
            }
        }

        /// <summary>
        /// Walks up the visual tree to the enclosing DataGridRow, then searches down for the Button
        /// whose Tag is this very user object (reference equality). Returns null when no row
        /// encloses the start.
        /// </summary>
        private static Button? FindSaveButtonForRow(DependencyObject start, ScopedUser user)
        {
            DependencyObject? current = start;
            while (current != null && current is not DataGridRow)
            {
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            var row = current as DataGridRow;
            return row == null ? null : FindVisualChildren<Button>(row).FirstOrDefault(b => ReferenceEquals(b.Tag, user));
        }

        /// <summary>
        /// Recursive, depth-first and pre-order: each match is yielded before its own descendants,
        /// and lazily, so FirstOrDefault stops at the first match.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        private async void SaveRoleButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: ScopedUser user } button)
            {
                return;
            }

            // Repeats the self check at click time, which also covers a row whose button was not
            // found when the guard ran.
            if (_myUserId != null && user.Id == _myUserId.Value)
            {
                StatusText.Text = "You cannot change your own role from this panel.";
                return;
            }

            var combo = FindComboForRow(button, user);
            // The role is the string content of the row combo's selected ComboBoxItem. If no combo
            // is found or nothing is selected, the handler stops here.
            if (combo?.SelectedItem is not ComboBoxItem { Content: string role })
            {
                StatusText.Text = "Select a role first.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Change role", $"Change {user.Email}'s role to \"{role}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _rbacClient.UpdateUserRoleAsync(user.Id, role);
                    StatusText.Text = $"Updated {user.Email}'s role to \"{role}\" at {DateTime.Now:t}.";
                }
                catch (RbacException ex)
                {
                    StatusText.Text = $"Failed to update role: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Reloads the user list after the attempt, so each row shows the role the server now
            // holds.
            await LoadUsersAsync();
        }

        /// <summary>
        /// Same upward walk and reference-equal Tag match as FindSaveButtonForRow, but for the
        /// row's ComboBox.
        /// </summary>
        private static ComboBox? FindComboForRow(DependencyObject start, ScopedUser user)
        {
            DependencyObject? current = start;
            while (current != null && current is not DataGridRow)
            {
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            var row = current as DataGridRow;
            return row == null ? null : FindVisualChildren<ComboBox>(row).FirstOrDefault(c => ReferenceEquals(c.Tag, user));
        }

        private async void LoadResellersButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadResellersAsync();
        }

        // Same Task<bool> contract as LoadTiersAsync above.
        internal async Task<bool> LoadResellersAsync()
        {
            var succeeded = false;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Distributors are fetched only while the cache is empty, so distributors
                    // added elsewhere show here only after LoadDistributorsAsync refreshes the
                    // cache.
                    if (_distributors.Count == 0)
                    {
                        var distributors = await _distributorClient.ListDistributorsAsync();
                        _distributors = distributors;
                    }

                    var activeDistributors = _distributors.Where(d => d.IsActive).ToList();
                    ResellerDistributorCombo.ItemsSource = activeDistributors;
                    // Cleared before the reseller fetch, so a failure leaves the bulk target combo
                    // empty instead of listing stale resellers.
                    BulkResellerCombo.ItemsSource = null;

                    // Binds the device combo and bulk list on the first call only.
                    await EnsureDevicesLoadedAsync();

                    var resellers = await _resellerClient.ListResellersAsync();
                    ResellersGrid.ItemsSource = resellers;
                    // Only active resellers are offered as bulk-bind targets, while the grid lists
                    // every reseller.
                    BulkResellerCombo.ItemsSource = resellers.Where(r => r.IsActive).ToList();
                    StatusText.Text = $"Loaded {resellers.Count} reseller(s) at {DateTime.Now:t}.";
                    succeeded = true;
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to load resellers: {ex.Message}";
                }
                catch (DistributorException ex)
                {
                    StatusText.Text = $"Failed to load distributors: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            return succeeded;
        }

        private async Task EnsureDevicesLoadedAsync()
        {
            // Once loaded, the device list is kept for the life of the control.
            if (_devicesLoaded) return;
            _allDevices = await _deviceCache.GetDevicesAsync();
            BindDeviceCombo.ItemsSource = _allDevices;
            BulkDevicesListBox.ItemsSource = _allDevices;
            _devicesLoaded = true;
        }

        private async void ResellersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection hides the binding panel. A selection fills the edit form and loads that
            // reseller's device bindings.
            _selectedReseller = ResellersGrid.SelectedItem as Reseller;
            if (_selectedReseller is null)
            {
                DeviceBindingGroupBox.Visibility = Visibility.Collapsed;
                return;
            }

            ResellerCompanyNameBox.Text = _selectedReseller.CompanyName;
            ResellerNotifyEmailBox.Text = _selectedReseller.NotifyEmail ?? string.Empty;
            // SelectedValue selects the distributor whose value matches the reseller's
            // DistributorId among the active distributors bound to the combo.
            ResellerDistributorCombo.SelectedValue = _selectedReseller.DistributorId;
            SelectedResellerText.Text = _selectedReseller.CompanyName + "'s devices";
            DeviceBindingGroupBox.Visibility = Visibility.Visible;
            await LoadResellerDevicesAsync(_selectedReseller.Id);
        }

        private async Task LoadResellerDevicesAsync(int resellerId)
        {
            try
            {
                // On failure the status shows the error and the previously bound grid is left as
                // it was.
                var bindings = await _resellerClient.ListResellerDevicesAsync(resellerId);
                ResellerDevicesGrid.ItemsSource = bindings;
            }
            catch (ResellerException ex)
            {
                StatusText.Text = $"Failed to load device bindings: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        }

        private ResellerCreate BuildResellerCreateFromForm()
        {
            // The three middle fields are sent as null and the notification events are fixed to
            // down, recovery and escalation. The distributor id is null when nothing is picked.
            // Blank optional fields become null, and the password is sent untrimmed.
            return new ResellerCreate(
                ResellerCompanyNameBox.Text?.Trim() ?? string.Empty,
                string.IsNullOrWhiteSpace(ResellerNotifyEmailBox.Text) ? null : ResellerNotifyEmailBox.Text.Trim(),
                null, null, null,
                new[] { "down", "recovery", "escalation" },
                ResellerDistributorCombo.SelectedValue as int?,
                string.IsNullOrWhiteSpace(ResellerUserEmailBox.Text) ? null : ResellerUserEmailBox.Text.Trim(),
                string.IsNullOrEmpty(ResellerUserPasswordBox.Password) ? null : ResellerUserPasswordBox.Password);
        }

        private async void CreateResellerButton_Click(object sender, RoutedEventArgs e)
        {
            var create = BuildResellerCreateFromForm();
            if (string.IsNullOrEmpty(create.CompanyName))
            {
                StatusText.Text = "Enter a company name.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Create reseller", $"Create a new reseller named \"{create.CompanyName}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _resellerClient.CreateResellerAsync(create);
                    StatusText.Text = $"Reseller \"{create.CompanyName}\" created at {DateTime.Now:t}.";
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to create reseller: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadResellersAsync();
        }

        private async void SaveResellerButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedReseller is null)
            {
                StatusText.Text = "Select a reseller to edit first.";
                return;
            }

            var companyName = ResellerCompanyNameBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(companyName))
            {
                StatusText.Text = "Enter a company name.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Save reseller", $"Save changes to reseller \"{_selectedReseller.CompanyName}\"?"))
            {
                return;
            }

            // The update carries only name, notify e-mail and the fixed event list. The
            // distributor and login fields on the form are not part of it.
            var notifyEmail = string.IsNullOrWhiteSpace(ResellerNotifyEmailBox.Text) ? null : ResellerNotifyEmailBox.Text.Trim();
            var update = new ResellerUpdate(
                companyName, notifyEmail,
                null, null, null,
                new[] { "down", "recovery", "escalation" });

            // Captured before the await so a selection change during the request cannot redirect
            // the save.
            var resellerId = _selectedReseller.Id;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _resellerClient.UpdateResellerAsync(resellerId, update);
                    StatusText.Text = $"Reseller \"{companyName}\" saved at {DateTime.Now:t}.";
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to save reseller: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadResellersAsync();
        }

        private async void ToggleResellerButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Reseller reseller })
            {
                return;
            }

            // The new state is the opposite of the row's IsActive as loaded. The extra warning
            // detail is shown only when deactivating.
            var newState = !reseller.IsActive;
            var verb = newState ? "re-activate" : "deactivate";
            var detail = newState ? null : "Deactivating a reseller immediately revokes their login sessions. Device bindings are not deleted.";
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Toggle reseller", $"Are you sure you want to {verb} reseller \"{reseller.CompanyName}\"?", detail))
            {
                return;
            }
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _resellerClient.ToggleResellerAsync(reseller.Id, newState);
                    StatusText.Text = $"Reseller \"{reseller.CompanyName}\" {(newState ? "activated" : "deactivated")} at {DateTime.Now:t}.";
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to toggle reseller: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadResellersAsync();
        }

        private async void BindDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedReseller is null)
            {
                StatusText.Text = "Select a reseller first.";
                return;
            }

            // SelectedValue must be an int device id. With no selection the handler stops before
            // confirming.
            if (BindDeviceCombo.SelectedValue is not int deviceId)
            {
                StatusText.Text = "Select a device to bind.";
                return;
            }

            // The confirmation and status use the device's name, or its id when the selected item
            // has no name.
            var deviceName = (BindDeviceCombo.SelectedItem as FleetDevice)?.Name ?? deviceId.ToString();
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Bind device", $"Bind device \"{deviceName}\" to reseller \"{_selectedReseller.CompanyName}\"?"))
            {
                return;
            }

            var resellerId = _selectedReseller.Id;
            var resellerCompanyName = _selectedReseller.CompanyName;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Only the device id is sent. Every other binding field is null.
                    await _resellerClient.BindDeviceAsync(resellerId, new DeviceBindingCreate(deviceId, null, null, null, null, null, null, null, null, null));
                    // The reseller name was captured with the id before the request.
                    StatusText.Text = $"Device \"{deviceName}\" bound to \"{resellerCompanyName}\" at {DateTime.Now:t}.";
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to bind device: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Runs after the attempt either way, refreshing the binding grid first and then the
            // reseller list.
            await LoadResellerDevicesAsync(resellerId);
            await LoadResellersAsync();
        }

        private async void UnbindDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // The unbind button's Tag carries the binding row. Nothing happens without it or
            // without a selected reseller.
            if (sender is not Button { Tag: DeviceBinding binding } || _selectedReseller is null)
            {
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Unbind device", $"Unbind device \"{binding.DeviceName ?? binding.DeviceId.ToString()}\" from reseller \"{_selectedReseller.CompanyName}\"?"))
            {
                return;
            }

            var resellerId = _selectedReseller.Id;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _resellerClient.UnbindDeviceAsync(resellerId, binding.DeviceId);
                    StatusText.Text = $"Device unbound at {DateTime.Now:t}.";
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to unbind device: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Both reloads use the captured id, so they target the reseller the unbind went to.
            await LoadResellerDevicesAsync(resellerId);
            await LoadResellersAsync();
        }

        private async void BulkBindButton_Click(object sender, RoutedEventArgs e)
        {
            if (BulkResellerCombo.SelectedValue is not int resellerId)
            {
                StatusText.Text = "Select a target reseller first.";
                return;
            }

            var deviceIds = BulkDevicesListBox.SelectedItems.Cast<FleetDevice>().Select(d => d.Id).ToList();
            if (deviceIds.Count == 0)
            {
                StatusText.Text = "Select at least one device to bind.";
                return;
            }

            var resellerName = (BulkResellerCombo.SelectedItem as Reseller)?.CompanyName ?? resellerId.ToString();
            var count = deviceIds.Count;
            // Typing the count back confirms: for 3 selected devices the user must type "3".
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Bulk bind devices",
                    $"You are about to bulk-bind {count} device(s) to reseller \"{resellerName}\". "
                    + "This action affects multiple devices at once and cannot be bulk-undone "
                    + $"(each device would need to be unbound individually). Type the number {count} to confirm.",
                    count.ToString()))
            {
                return;
            }

            // Starts empty, so a network failure, the only exception caught here, skips the
            // summary below.
            IReadOnlyList<BulkBindResult> results = Array.Empty<BulkBindResult>();
            await RunBusyAsync(async () =>
            {
                try
                {
                    results = await _resellerClient.BulkBindDevicesAsync(resellerId, deviceIds);
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            if (results.Count > 0)
            {
                var ok = results.Count(r => r.Success);
                var failed = results.Count - ok;
                // Example: 5 results with 4 successes give "4 device(s) bound successfully, 1
                // failed: device 9: <error>".
                BulkBindResultText.Text = failed == 0
                    ? $"All {ok} device(s) bound successfully."
                    : $"{ok} device(s) bound successfully, {failed} failed: "
                      + string.Join("; ", results.Where(r => !r.Success).Select(r => $"device {r.DeviceId}: {r.ErrorMessage}"));
                StatusText.Text = $"Bulk bind finished at {DateTime.Now:t} ({ok} ok, {failed} failed).";
            }

            // Selection is cleared and lists reloaded even when the bind failed or returned no
            // results.
            BulkDevicesListBox.SelectedItems.Clear();
            await LoadResellersAsync();
            if (_selectedReseller is not null)
            {
                await LoadResellerDevicesAsync(_selectedReseller.Id);
            }
        }

        private async void LoadDistributorsButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadDistributorsAsync();
        }

        // Same Task<bool> contract as LoadTiersAsync above.
        internal async Task<bool> LoadDistributorsAsync()
        {
            // Always fetches again and replaces the shared cache, which also refreshes the
            // active-distributor combo in the reseller form.
            var succeeded = false;
            await RunBusyAsync(async () =>
            {
                try
                {
                    var distributors = await _distributorClient.ListDistributorsAsync();
                    _distributors = distributors;
                    DistributorsGrid.ItemsSource = _distributors;
                    ResellerDistributorCombo.ItemsSource = _distributors.Where(d => d.IsActive).ToList();
                    StatusText.Text = $"Loaded {_distributors.Count} distributor(s) at {DateTime.Now:t}.";
                    succeeded = true;
                }
                catch (DistributorException ex)
                {
                    StatusText.Text = $"Failed to load distributors: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            return succeeded;
        }

        private async void DistributorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedDistributor = DistributorsGrid.SelectedItem as Distributor;
            if (_selectedDistributor is null)
            {
                NestedResellersGroupBox.Visibility = Visibility.Collapsed;
                return;
            }

            SelectedDistributorText.Text = "Resellers under " + _selectedDistributor.CompanyName;
            NestedResellersGroupBox.Visibility = Visibility.Visible;
            // The id is captured so the filter uses the distributor selected at the click, even if
            // the selection changes during the request.
            var distributorId = _selectedDistributor.Id;
            await RunBusyAsync(async () =>
            {
                try
                {
                    var resellers = await _resellerClient.ListResellersAsync();
                    // All resellers are fetched and filtered on the client to those whose
                    // DistributorId matches.
                    NestedResellersGrid.ItemsSource = resellers.Where(r => r.DistributorId == distributorId).ToList();
                }
                catch (ResellerException ex)
                {
                    StatusText.Text = $"Failed to load resellers: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        private async void CreateDistributorButton_Click(object sender, RoutedEventArgs e)
        {
            var companyName = DistributorCompanyNameBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(companyName))
            {
                StatusText.Text = "Enter a company name.";
                return;
            }

            var notifyEmail = string.IsNullOrWhiteSpace(DistributorNotifyEmailBox.Text) ? null : DistributorNotifyEmailBox.Text.Trim();
            var userEmail = string.IsNullOrWhiteSpace(DistributorUserEmailBox.Text) ? null : DistributorUserEmailBox.Text.Trim();
            // Blank optional inputs become null. The password is taken as typed, with no trimming.
            var userPassword = string.IsNullOrEmpty(DistributorUserPasswordBox.Password) ? null : DistributorUserPasswordBox.Password;
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Create distributor", $"Create a new distributor named \"{companyName}\"?"))
            {
                return;
            }
            // The third field is sent as null.
            var create = new DistributorCreate(companyName, notifyEmail, null, userEmail, userPassword);
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _distributorClient.CreateDistributorAsync(create);
                    StatusText.Text = $"Distributor \"{companyName}\" created at {DateTime.Now:t}.";
                }
                catch (DistributorException ex)
                {
                    StatusText.Text = $"Failed to create distributor: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadDistributorsAsync();
        }

        private async void ToggleDistributorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Distributor distributor })
            {
                return;
            }

            // Flips the row's loaded IsActive. The warning detail appears only when deactivating.
            var newState = !distributor.IsActive;
            var verb = newState ? "re-activate" : "deactivate";
            var detail = newState ? null : "Deactivating a distributor immediately revokes their login sessions. Resellers under this distributor are not affected/deleted.";
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Toggle distributor", $"Are you sure you want to {verb} distributor \"{distributor.CompanyName}\"?", detail))
            {
                return;
            }
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _distributorClient.ToggleDistributorAsync(distributor.Id, newState);
                    StatusText.Text = $"Distributor \"{distributor.CompanyName}\" {(newState ? "activated" : "deactivated")} at {DateTime.Now:t}.";
                }
                catch (DistributorException ex)
                {
                    StatusText.Text = $"Failed to toggle distributor: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            await LoadDistributorsAsync();
        }

        /// <summary>
        /// Shows the busy bar and disables the load and share buttons while the action runs. The
        /// finally block restores them even when the action throws, and the exception still reaches
        /// the caller.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            LoadSharesButton.IsEnabled = false;
            LoadShareDevicesButton.IsEnabled = false;
            ShareButton.IsEnabled = false;
            LoadTiersButton.IsEnabled = false;
            LoadUsersButton.IsEnabled = false;
            LoadResellersButton.IsEnabled = false;
            LoadDistributorsButton.IsEnabled = false;

            try
            {
                await action();
            }
            finally
            {
                BusyBar.Visibility = Visibility.Collapsed;
                LoadSharesButton.IsEnabled = true;
                LoadShareDevicesButton.IsEnabled = true;
                ShareButton.IsEnabled = true;
                LoadTiersButton.IsEnabled = true;
                LoadUsersButton.IsEnabled = true;
                LoadResellersButton.IsEnabled = true;
                LoadDistributorsButton.IsEnabled = true;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Shortcuts;
using ZaltaTro.App.Tabs;
using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Shortcuts;
using ZaltaTro.Core.Sites;
using ZaltaTro.Core.Updates;
using ZaltaTro.Core.Vendor;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
    private Tabs.ReportsTab BuildReportsTab()
        => new(_reportsClient, _profileClient, _locale, _alertInboxClient);

    private Tabs.SlaTab BuildSlaTab()
        => new(_slaClient);

    private Tabs.ResellerPortalTab BuildResellerPortalTab()
        => new(_resellerPortalClient, _locale, _uiPreferencesStore);

    private Tabs.ChannelPartnersTab BuildChannelPartnersTab()
        => new(_sadminSessionClient, _channelPartnerClient, _locale);

    private Tabs.BulkDeviceRegistrationPanel BuildBulkDeviceRegistrationTab()
        => new(_api, _locale);

    private Tabs.WhatsAppTab BuildWhatsAppTab()
        => new(_whatsAppClient);

    private Tabs.PortalManagementTab BuildPortalManagementTab()
        => new(_portalConfigClient, _portalTemplateClient, _portalVoucherClient,
               _portalAnalyticsClient, _locale, _uiPreferencesStore);

    private Tabs.SiteManagementTab BuildSiteManagementTab()
        => new(_siteCache, _siteManagementClient, _deviceListClient, _siteTemplateClient,
               _claimStatusClient, _locale, _uiPreferencesStore);

    private Tabs.GatewayTab BuildGatewayTab()
        => new(_gatewayClient, _siteVpnClient, _vpnTunnelClient, _locale, _uiPreferencesStore);

    /// <summary>Builds the site templates tab.</summary>
    private Tabs.SiteTemplatesTab BuildSiteTemplatesTab()
        => new(_siteTemplateClient, _siteManagementClient, _locale);

    /// <summary>Builds the "AI Config Assistant" tab.</summary>
    private Tabs.AiConfigAssistantTab BuildAiConfigAssistantTab()
        => new(_aiConfigAssistantClient, _locale);

    /// <summary>
    /// Builds the unified Device panel; it can open the discovery window.
    /// </summary>
    private Tabs.UnifiedDeviceTab BuildUnifiedDeviceTab()
        => new(_unifiedDeviceClient, _locale, _credentialStore, OpenDiscoveryWindow);

    private void OpenDiscoveryWindow()
    {
        // With no adoption callback, an adoption does not navigate to a live view.
        OpenDiscoveryWindow(null);
    }

    private void OpenDiscoveryWindow(Action<string, int>? onDeviceAdopted)
    {
        var window = new DiscoveryWindow(_apiToken, _credentialStore, _locale, _recordingCoordinator, _syncStore, _connectivityMonitor, _syncEngine,
            // Navigate to the bulk registration panel.
            () =>
            {
                NavList.SelectedItem = BulkDeviceRegistrationTabItem;
                // Activate brings the shell in front of the discovery window after navigating.
                Activate();
            },
            // One adopted camera → go straight to its live view.
            onDeviceAdopted,
            // Several selected cameras → open the camera wall focused on them.
            cameraIds =>
            {
                NavList.SelectedItem = CameraWallTabItem;
                ((Tabs.CameraWallTab)_tabContent["CameraWallTabItem"]).ShowCamerasAsync(cameraIds);
                Activate();
            });
        window.Show();
    }

    private void OpenVendorPortalButton_Click(object sender, RoutedEventArgs e)
    {
        // A null HttpClient is handed to the portal client, which decides how to connect.
        var portalClient = new Core.Vendor.VendorPortalClient(
            ServerEndpoint.BaseUrl,
            null);

        var portalWindow = new VendorPortalWindow(portalClient, _locale);
        portalWindow.Show();
    }

    /// <summary>
    /// The web live camera wall, on this session's API client and token.
    /// </summary>
    private void LiveCameraWallButton_Click(object sender, RoutedEventArgs e)
    {
        new Windows.LiveCameraWallWindow(_api!) { Owner = this }.Show();
    }

    /// <summary>
    /// Recordings of every NVR's channels side by side over the last day, with the 14-day calendar.
    /// </summary>
    private void CrossChannelTimelineButton_Click(object sender, RoutedEventArgs e)
    {
        new Windows.CrossChannelTimelineWindow(_nvrClient!, _locale) { Owner = this }.Show();
    }

    private async Task LoadSiteContextSitesAsync()
    {
        for (var attempt = 1; attempt <= LoadSiteContextSitesMaxAttempts; attempt++)
        {
            try
            {
                var sites = await _sitesClient.GetSitesAsync();
                _siteContext.SetSites(sites);

                // Clear a persisted selection that no longer matches any site.
                var currentId = _siteContext.CurrentSiteId;
                // A stored site id that is missing from the fresh list is reset to null (all
                // sites). This keeps the switcher from pointing at a site that no longer exists.
                if (currentId is { } selectedId && !sites.Any(s => s.Id == selectedId))
                {
                    _siteContext.SetCurrentSite(null);
                }

                SiteSwitcherCombo.ItemsSource = BuildSiteSwitcherItems(sites);
                // This runs after any reset above, so the combo shows the corrected selection. A
                // null selection matches the "All Sites" entry.
                SiteSwitcherCombo.SelectedValue = _siteContext.CurrentSiteId;
                return;
            }
            catch (HttpRequestException) when (attempt < LoadSiteContextSitesMaxAttempts)
            {
                // Backoff doubles with each attempt: 2 seconds after the first failure and 4 after
                // the second. The third failure returns quietly, so the longest wait across all
                // attempts is 6 seconds.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
            // swallow silently on final attempt — toolbar switcher is best-effort
            catch (HttpRequestException)
            {
                return;
            }
        }
    }

    private static List<SiteSwitcherItem> BuildSiteSwitcherItems(IReadOnlyList<ZaltaTro.Core.Sites.Site> sites)
    {
        // The first entry carries a null id. Selecting it clears the current site, meaning all
        // sites.
        var items = new List<SiteSwitcherItem> { new(null, "🌐 All Sites") };
        items.AddRange(sites.Select(s => new SiteSwitcherItem(s.Id, s.Name)));
        return items;
    }

    private void SiteSwitcherCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SiteSwitcherCombo.SelectedItem is SiteSwitcherItem item)
        {
            _siteContext.SetCurrentSite(item.Id);
        }
    }

    /// <summary>
    /// The switcher follows the site context, whichever code changed the current site.
    /// </summary>
    private void OnSiteContextChanged()
    {
        Dispatcher.Invoke(() => SiteSwitcherCombo.SelectedValue = _siteContext.CurrentSiteId);
    }

    // ── Gated navigation visibility ─────────

    /// <summary>
    /// Hides sidebar groups whose device types are not present in the device
    /// inventory, when the "hide empty groups" preference is on.
    /// </summary>
    private async Task ApplySidebarGroupVisibilityAsync()
    {
        // With the preference off nothing is hidden and the reveal button stays as it is.
        if (!new UserPreferenceStore().LoadSidebarAutoHideEmptyGroups())
        {
            return;
        }

        try
        {
            var summary = await _deviceListClient.GetDeviceTypeSummaryAsync();
            var changed = false;

            // PON pages: OLT and ONU devices.
            changed |= SetSidebarGroupVisibility(
                new[] { PonTabItem, OnuProfilesTabItem, SpeedTestTabItem, OnuAssignmentsTabItem, FiberHealthTabItem, OltTabItem },
                summary, "olt", "onu", "pon_onu");

            // Camera Wall: any camera device.
            changed |= SetSidebarGroupVisibility(
                new[] { CameraWallTabItem },
                summary, "camera", "camera_older", "camera_xai");

            // Discover and NVR: an NVR in the inventory.
            changed |= SetSidebarGroupVisibility(
                new[] { DiscoverTabItem, NvrTabItem },
                summary, "nvr");

            // Once something is hidden, offer an explicit way to show it again.
            if (changed)
                ShowAllCategoriesButton.Visibility = Visibility.Visible;
        }
        catch (HttpRequestException)
        {
            // A network failure leaves the sidebar as it is.
        }
    }

    /// <summary>
    /// Hides the group members when none of the trigger device types is present.
    /// Returns true when members were hidden, false otherwise.
    /// </summary>
    private bool SetSidebarGroupVisibility(
        ListBoxItem[] members, IReadOnlyDictionary<string, int> summary, params string[] triggerTypes)
    {
        // When any trigger type is present the group is left untouched, so nothing is hidden and
        // false is returned.
        if (DeviceTypeGroupVisibility.HasAnyDeviceType(summary, triggerTypes))
            return false;

        foreach (var item in members)
        {
            // Writing the gate makes later recomputes, such as a group toggle, keep the item
            // hidden. Passing groupExpanded true leaves the decision to the gates alone.
            _deviceTypeAllowed[item] = false;
            RecomputeItemVisibility(item, groupExpanded: true);
        }

        return true;
    }

    /// <summary>
    /// Turns the "hide empty groups" preference off and re-shows every item it
    /// hid, respecting each item's own group collapse state.
    /// </summary>
    private void ShowAllCategoriesButton_Click(object sender, RoutedEventArgs e)
    {
        // The preference is turned off first, so the next startup does not hide these groups
        // again.
        new UserPreferenceStore().SaveSidebarAutoHideEmptyGroups(false);

        foreach (var member in new ListBoxItem[]
        {
            PonTabItem, OnuProfilesTabItem, SpeedTestTabItem, OnuAssignmentsTabItem,
            FiberHealthTabItem, OltTabItem, CameraWallTabItem, DiscoverTabItem, NvrTabItem,
        })
        {
            _deviceTypeAllowed[member] = true;

            // The item may still be hidden by its own group's collapse state —
            // recompute rather than blanket-reveal.
            var allItems = NavList.Items.OfType<ListBoxItem>().ToList();
            var owningHeader = SidebarGroups
                .Select(g => FindName(g.Item1) as ListBoxItem)
                .FirstOrDefault(h => h is not null && GetGroupMemberItems(h, allItems).Contains(member));
            // An item with no owning header is treated as being in an expanded group.
            var groupExpanded = owningHeader is null || !IsGroupCollapsed(owningHeader);
            RecomputeItemVisibility(member, groupExpanded);
        }

        // All device-type gates were reopened above, so the reveal button is no longer needed.
        ShowAllCategoriesButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A group is collapsed when its chevron is rotated by -90 degrees
    /// (<see cref="ApplyGroupCollapseState"/> sets that rotation).
    /// </summary>
    private bool IsGroupCollapsed(ListBoxItem header)
    {
        var chevron = FindVisualChild<Path>(header, "ChevronIcon");
        // Collapsed state is read from the chevron transform and nothing else. Only a rotation of
        // exactly -90 counts, and a missing chevron reads as expanded.
        return chevron?.RenderTransform is RotateTransform { Angle: -90 };
    }

    /// <summary>
    /// The Vendor Admin item only shows when the signed-in user holds the
    /// system-root claim.
    /// </summary>
    private Task ApplyVendorAdminVisibilityAsync()
    {
        // The claim check can yield null. Only a definite true shows the Vendor Admin item.
        var isSdmAdmin = _api.IsSystemRootClaim() == true;
        _vendorAdminAllowed[VendorAdminTabItem] = isSdmAdmin;
        RecomputeItemVisibility(VendorAdminTabItem, groupExpanded: true);
        return Task.CompletedTask;
    }

    private async Task ApplyTierGatingAsync(ITierCapabilityClient tierClient)
    {
        try
        {
            var caps = await tierClient.GetMyCapabilitiesAsync();
            // An unsuccessful response leaves the tier gate empty, so every item stays allowed by
            // it.
            if (!caps.Success) return;

            foreach (var item in NavList.Items.OfType<ListBoxItem>())
            {
                var tag = item.Tag as string;
                // Items without a Tag are always allowed by the tier gate.
                var allowed = tag is null || caps.AllowedPages.Contains(tag);

                _tierAllowed[item] = allowed;
                if (!allowed)
                {
                    // The tier gate only hides items. Allowed items keep whatever visibility they
                    // already had, and the gate dictionary is recorded for later recomputes.
                    item.Visibility = Visibility.Collapsed;
                }
            }
        }
        catch (HttpRequestException)
        {
            // Network failure must never break the UI — default is all-visible.
        }
    }

    /// <summary>
    /// All visibility gates: tier · device-type group visibility · vendor admin ·
    /// pricing · demo-catalog simplification.
    /// </summary>
    private IReadOnlyList<IReadOnlyDictionary<ListBoxItem, bool>> ItemGates =>
    [
        _tierAllowed, _deviceTypeAllowed, _vendorAdminAllowed,
        _pricingAllowed, _demoCatalogAllowed,
    ];

    /// <summary>
    /// Pricing is never shown in this shell.
    /// </summary>
    private void ApplyPricingVisibility()
    {
        // The gate is set as well, so group expansion never reveals Pricing.
        _pricingAllowed[PricingTabItem] = false;
        PricingTabItem.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides the broader catalog items from the sidebar; the tabs themselves
    /// stay in the code.
    /// </summary>
    private void ApplyDemoSidebarSimplification()
    {
        ListBoxItem[] homeConnectivityAndBroaderCatalog =
        [
            VlanManagementTabItem,
            LoadBalancerTabItem,
            SdwanTabItem,
            GatewayTabItem,
            ConnectivityTabItem,
            PortalManagementTabItem,
            UpsTabItem,
            PduTabItem,
            EnvSensorsTabItem,
            PowerManagementTabItem,
            SpeedTestTabItem,
            KvmTabItem,
            VoipTabItem,
            BmcTabItem,
            NasTabItem,
            AccessControlTabItem,
        ];

        foreach (var item in homeConnectivityAndBroaderCatalog)
        {
            // Recording the gate, not just collapsing the item, stops later recomputes from
            // showing the item again.
            _demoCatalogAllowed[item] = false;
            item.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Single visibility decider: an item is visible only when every gate in
    /// <see cref="ItemGates"/> allows it and its group is expanded.
    /// </summary>
    private void RecomputeItemVisibility(ListBoxItem item, bool groupExpanded)
    {
        // A single false from any gate hides the item, whatever the group state.
        var allowed = SidebarItemGates.IsAllowedByAllGates<ListBoxItem>(item, ItemGates);
        item.Visibility = allowed && groupExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Applies persisted collapse/expand state to every sidebar group on startup,
    /// falling back to each group's default when no preference is stored
    /// ("sidebar.group.{GroupName}.collapsed").
    /// </summary>
    private async void InitializeSidebarGroupCollapseState()
    {
        var allItems = NavList.Items.OfType<ListBoxItem>().ToList();

        foreach (var (groupName, defaultCollapsed) in SidebarGroups)
        {
            if (FindName(groupName) is not ListBoxItem header)
                continue;

            var key = $"sidebar.group.{groupName}.collapsed";
            var stored = await _uiPreferencesStore.GetAsync(key);
            // A missing value falls back to the group default. Any stored text other than "true"
            // means expanded.
            var collapsed = stored is null ? defaultCollapsed : stored == "true";

            ApplyGroupCollapseState(header, allItems, collapsed);

            // Removing the handler before adding it keeps a single subscription if this
            // initialisation runs more than once.
            header.MouseLeftButtonUp -= GroupHeader_Click;
            header.MouseLeftButtonUp += GroupHeader_Click;
            // From here on the header's Tag holds the preference key, and GroupHeader_Click
            // ignores headers without a string Tag.
            header.Tag = key; // stash the key the click handler will need
        }
    }

    private void GroupHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem header || header.Tag is not string key)
            return;

        var allItems = NavList.Items.OfType<ListBoxItem>().ToList();
        var gates = ItemGates;
        // Collapse unless an allowed member is currently hidden (then expand).
        var collapse = !GetGroupMemberItems(header, allItems).Any(i =>
            i.Visibility != Visibility.Visible
            && SidebarItemGates.IsAllowedByAllGates(i, gates));

        ApplyGroupCollapseState(header, allItems, collapse);
        // The returned task is not awaited. A failed save only loses the remembered state.
        _uiPreferencesStore.SetAsync(key, collapse ? "true" : "false"); // fire-and-forget, non-critical
    }

    /// <summary>
    /// Sets a group's expanded/collapsed state visually. Item visibility always
    /// flows through <see cref="RecomputeItemVisibility"/>.
    /// </summary>
    private void ApplyGroupCollapseState(ListBoxItem header, List<ListBoxItem> allItems, bool collapsed)
    {
        foreach (var item in GetGroupMemberItems(header, allItems))
        {
            RecomputeItemVisibility(item, groupExpanded: !collapsed);
        }

        // Flip the chevron via a RotateTransform on the header's own Path element.
        if (FindVisualChild<Path>(header, "ChevronIcon") is { } chevron)
        {
            chevron.RenderTransform = collapsed
                ? new RotateTransform(-90, 5, 5)
                : Transform.Identity;
        }

        // A collapsed group shows how many allowed items it holds.
        if (FindVisualChild<TextBlock>(header, "CountBadge") is { } badge)
        {
            // The badge counts members allowed by every gate, including ones hidden only by the
            // collapse. The count is shown only while collapsed.
            var total = SidebarItemGates.CountAllowed(GetGroupMemberItems(header, allItems), ItemGates);
            badge.Text = collapsed ? $"({total})" : "";
        }
    }

    /// <summary>
    /// Everything between this group header and the next one (the next item
    /// styled as a group header, or end of list).
    /// </summary>
    private IEnumerable<ListBoxItem> GetGroupMemberItems(ListBoxItem header, List<ListBoxItem> allItems)
    {
        // IndexOf returns -1 for a header not in the list, so the scan then starts at index 0.
        var headerIndex = allItems.IndexOf(header) + 1;
        for (var i = headerIndex; i < allItems.Count; i++)
        {
            // A group header is recognised only by holding the exact shared style instance,
            // compared by reference. An item whose style is a copy or derived from that style
            // counts as a member, not a header.
            if (ReferenceEquals(allItems[i].Style, FindResource("SidebarGroupHeaderStyle")))
                yield break; // hit the next group header

            yield return allItems[i];
        }
    }

    /// <summary>
    /// Finds a child of a specific type and exact Name anywhere in a visual
    /// subtree.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && typed.Name == name) return typed;

            var nested = FindVisualChild<T>(child, name);
            if (nested is not null) return nested;
        }

        return null;
    }

    private void MainShellWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+K focuses the global search box.
        if (e.Key == Key.K && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Handling the key here, in the preview phase, runs before any focused control can
            // consume Ctrl+K.
            GlobalSearchBox.Focus();
            GlobalSearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape closes the search dropdown.
        if (e.Key == Key.Escape && GlobalSearchPopup.IsOpen)
        {
            GlobalSearchPopup.IsOpen = false;
            e.Handled = true;
            return;
        }

        // Alt-key combos arrive as Key.System; map to the base key for dispatch.
        var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;

        // User-configurable keyboard shortcuts.
        if (TryExecuteCustomShortcut(effectiveKey, Keyboard.Modifiers))
        {
            e.Handled = true;
            return;
        }

        // Home/End/PageUp/PageDown scroll the tab the user is working in.
        if (e.Key != Key.Home && e.Key != Key.End && e.Key != Key.PageUp && e.Key != Key.PageDown)
        {
            return;
        }

        // The sidebar handles its own Home/End.
        if (NavList.IsKeyboardFocusWithin)
        {
            // Leaving the event unhandled lets the sidebar list move its selection.
            return;
        }

        // A focused text box, combo box, list or tree handles these keys itself.
        if (OwnsPagingKeyForItself(Keyboard.FocusedElement as DependencyObject))
        {
            return;
        }

        // The current tab's own root viewport, else the outer content viewport.
        var scroller = GetTabOwnRootScrollViewer() ?? OuterContentScrollViewer;
        // Only the four paging keys reach this point, so the default branch is PageUp.
        switch (e.Key)
        {
            case Key.End:
                scroller.ScrollToEnd();
                break;
            case Key.Home:
                scroller.ScrollToHome();
                break;
            case Key.PageDown:
                scroller.PageDown();
                break;
            default:
                scroller.PageUp();
                break;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Dispatches a key/modifier pair through the configurable shortcuts. When no
    /// stored shortcuts exist, <see cref="DefaultKeyboardShortcuts"/> is used.
    /// </summary>
    private bool TryExecuteCustomShortcut(Key key, ModifierKeys modifiers)
    {
        var store = new KeyboardShortcutStore();
        // Shortcuts are re-read on every key press, so edits take effect without a restart.
        // Defaults apply only while no stored file exists.
        var bindings = store.Exists() ? store.Load() : DefaultKeyboardShortcuts.Create();
        // Key and modifiers are passed as their numeric enum values, so stored bindings must use
        // the same numbering.
        var command = KeyboardShortcutOperations.Lookup(bindings, (int)key, (int)modifiers);
        if (command is null)
        {
            return false;
        }

        ExecuteShortcut(command.Value);
        return true;
    }

    /// <summary>Runs one shortcut command.</summary>
    private void ExecuteShortcut(ShortcutCommand command)
    {
        switch (command)
        {
            case ShortcutCommand.NavigateDashboard:
                NavList.SelectedItem = DashboardTabItem;
                break;
            case ShortcutCommand.NavigateCameraWall:
                NavList.SelectedItem = CameraWallTabItem;
                break;
            case ShortcutCommand.NavigateNvr:
                NavList.SelectedItem = NvrTabItem;
                break;
            case ShortcutCommand.NavigateAlertInbox:
                NavList.SelectedItem = AlertInboxTabItem;
                break;
            case ShortcutCommand.OpenDiscoveryWindow:
                OpenDiscoveryWindow();
                break;
            case ShortcutCommand.CameraWallCycleSplitMode:
                if (_tabContent.TryGetValue("CameraWallTabItem", out var wall) && wall is Tabs.CameraWallTab cameraWall)
                {
                    cameraWall.CycleSplitMode();
                }
                break;
        }
    }

    /// <summary>
    /// The tab's own root ScrollViewer: either the mounted content itself, or the
    /// direct content of a mounted content control. Returns <c>null</c> otherwise.
    /// </summary>
    private ScrollViewer? GetTabOwnRootScrollViewer()
    {
        // A tab whose root is a ScrollViewer, or is wrapped one level in a content control,
        // scrolls itself. Keys and the wheel then target that viewer.
        if (ContentHost.Content is ScrollViewer bareRoot)
        {
            return bareRoot;
        }

        if (ContentHost.Content is ContentControl wrapper && wrapper.Content is ScrollViewer wrappedRoot)
        {
            return wrappedRoot;
        }

        return null;
    }

    private void ContentHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A tab with its own root scrollviewer scrolls by itself.
        if (GetTabOwnRootScrollViewer() is not null)
        {
            return;
        }

        // Only re-broadcast when the outer viewport can still scroll in this
        // direction; otherwise let the event continue upward naturally.
        var canScroll = e.Delta > 0
            ? OuterContentScrollViewer.VerticalOffset > 0
            : OuterContentScrollViewer.VerticalOffset < OuterContentScrollViewer.ScrollableHeight;

        if (!canScroll)
        {
            return;
        }

        // A new event is raised on the outer viewer so it scrolls the page even when an inner
        // element would take the wheel. The original event is marked handled.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender,
        };

        OuterContentScrollViewer.RaiseEvent(forwarded);
        e.Handled = true;
    }

    /// <summary>
    /// Whether <paramref name="element"/> or one of its visual/logical ancestors,
    /// up to but not including the content host, is a text box, combo box,
    /// selector or tree view that handles Home/End/PageUp/PageDown itself.
    /// </summary>
    private bool OwnsPagingKeyForItself(DependencyObject? element)
    {
        // The walk stops at the content host, so controls outside the tab content never block
        // paging.
        for (var current = element; current is not null && !ReferenceEquals(current, ContentHost); current = GetVisualOrLogicalParent(current))
        {
            if (current is TextBoxBase)
            {
                return true;
            }

            if (current is ComboBox)
            {
                return true;
            }

            // Selector also covers list boxes and data grids, which page through their own items.
            if (current is Selector or TreeView)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject element)
        => element is Visual or Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    private void PopulateUpdateStatusText()
    {
        try
        {
            RenderUpdateStatus(new UpdateStatusStore().Load());
        }
        catch
        {
            // Any failure to load or format the stored status blanks the line.
            UpdateStatusText.Text = string.Empty;
        }
    }

    private void RenderUpdateStatus(UpdateStatus status)
    {
        UpdateStatusText.Text = UpdateStatusLineFormatter.Format(status, _locale);
    }

    /// <summary>Re-renders the update status line while an update downloads.</summary>
    public void ShowUpdateDownloadProgress(int percent)
    {
        try
        {
            RenderUpdateStatus(new UpdateStatusStore().Load());
        }
        catch
        {
            // Informational only — never fail the download over a status render.
        }
    }

    /// <summary>
    /// Manual update check, bounded by a 30-second timeout. Every outcome is
    /// recorded through <see cref="UpdateStatusStore"/> and rendered onto the
    /// status line.
    /// </summary>
    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        var api = _api;
        // The in-flight flag blocks a second concurrent check. Without an API session no check is
        // made.
        if (_updateCheckInFlight || api is null)
            return;

        _updateCheckInFlight = true;
        CheckForUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = _locale.Get("appUpdate.checkingInProgress");

        // An assembly without a version reports "1.0.0".
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        var statusStore = new UpdateStatusStore();

        try
        {
            // The 30-second cancellation surfaces as OperationCanceledException. It must be caught
            // before the general catch to be recorded as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var updateInfo = await new UpdateChecker(api, null).CheckAsync(currentVersion, timeout.Token);

            // The outcome is stored before any prompt, so the status line is current even if the
            // dialog stays open.
            statusStore.RecordSuccess(currentVersion, updateInfo.LatestVersion, updateInfo.UpdateAvailable);
            Diagnostics.AppFileLog.Append("UpdateCheck", $"manual ok: current={currentVersion} latest={updateInfo.LatestVersion ?? "(none)"} updateAvailable={updateInfo.UpdateAvailable}");
            RenderUpdateStatus(statusStore.Load());

            if (updateInfo.UpdateAvailable)
            {
                var title = updateInfo.Urgent
                    ? _locale.Get("appUpdate.urgentTitle")
                    : _locale.Get("appUpdate.title");
                // An urgent update with a blank message falls back to the standard text showing
                // the latest version.
                var message = updateInfo.Urgent && !string.IsNullOrWhiteSpace(updateInfo.UrgentMessage)
                    ? updateInfo.UrgentMessage!
                    : string.Format(_locale.Get("appUpdate.availableMessage"), updateInfo.LatestVersion);

                if (ConfirmationDialog.Ask(this, title, message,
                    updateInfo.DownloadUrl,
                    _locale.Get("appUpdate.updateNow"),
                    _locale.Get("appUpdate.remindLater")))
                {
                    // The apply task is not awaited, so the click handler finishes while the
                    // update proceeds.
                    App.ApplyVelopackUpdateAsync(updateInfo.DownloadUrl, _locale);
                }
            }
        }
        catch (OperationCanceledException)
        {
            var message = _locale.Get("appUpdate.checkTimedOut");
            statusStore.RecordFailure(currentVersion, message);
            Diagnostics.AppFileLog.Append("UpdateCheck", $"manual TIMEOUT: current={currentVersion}");
            RenderUpdateStatus(statusStore.Load());
        }
        catch (Exception ex)
        {
            statusStore.RecordFailure(currentVersion, ex.Message);
            Diagnostics.AppFileLog.Append("UpdateCheck", $"manual FAILED: current={currentVersion} {ex.GetType().Name}: {ex.Message}");
            RenderUpdateStatus(statusStore.Load());
        }
        finally
        {
            // The button and the in-flight flag are always restored, on success, timeout or
            // failure.
            CheckForUpdatesButton.IsEnabled = true;
            _updateCheckInFlight = false;
        }
    }

}

/*
 * Drives the shell's main navigation and its side panels. Selecting a sidebar item puts either a
 * licence placeholder or the tab from GetOrBuildTab into ContentHost, resets the scroll cap, and
 * rebuilds the group sub-nav bar. The bar's own selection writes back to NavList under the
 * _updatingGroupSubNav guard. Sidebar hover animates a cloned, mutable border brush, which
 * selection changes and ResetSidebarItemThemeBrushes later clear. Global search debounces typing,
 * cancels superseded searches and drops stale results, while a poll timer feeds the alert bell
 * badge and event-client callbacks drive the offline banner and its timed hide.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace ZaltaTro.App;

public partial class MainShellWindow
{
    private void ApplyContentHostScrollPolicy()
    {
        // When the tab has its own root ScrollViewer, MaxHeight is bound to the outer viewer's
        // ActualHeight. This limits the tab to the visible height, so its own viewer scrolls
        // instead of being stretched by the outer one. Otherwise the cap is removed and the outer
        // viewer scrolls the whole tab.
        if (GetTabOwnRootScrollViewer() is not null)
        {
            ContentHost.SetBinding(System.Windows.FrameworkElement.MaxHeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = OuterContentScrollViewer });
            return;
        }
        System.Windows.Data.BindingOperations.ClearBinding(ContentHost, System.Windows.FrameworkElement.MaxHeightProperty);
        ContentHost.MaxHeight = double.PositiveInfinity;
    }

    private void NavList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Group header items, recognised by the SidebarGroupHeaderStyle style, cannot stay
        // selected. Selection goes back to the removed item, or to none, and that raises this
        // handler again for the restored item.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is System.Windows.Controls.ListBoxItem addedLbi && addedLbi.Style == FindResource("SidebarGroupHeaderStyle") as System.Windows.Style)
        {
            NavList.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            return;
        }

        // Each item losing selection stops any hover animation and drops the mutable brush that
        // GetItemBorderBrush set as a local value. Its border then falls back to the template's
        // background.
        foreach (object? removed in e.RemovedItems)
        {
            if (removed is System.Windows.Controls.ListBoxItem lbi && lbi.Template is not null && lbi.Template.FindName("ItemBorder", lbi) is System.Windows.Controls.Border border && border.ReadLocalValue(System.Windows.Controls.Border.BackgroundProperty) is System.Windows.Media.SolidColorBrush mutableBrush)
            {
                mutableBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
                border.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
            }
        }

        if (NavList.SelectedItem is System.Windows.Controls.ListBoxItem selectedItem)
        {
            NavList.ScrollIntoView(selectedItem);
        }

        if (NavList.SelectedItem is System.Windows.Controls.ListBoxItem selected)
        {
            // The item's Name is the key for both the licence check and GetOrBuildTab.
            var tag = selected.Name;
            if (tag is not null && IsManagedFeatureBlocked(tag))
            {
                // A blocked feature shows a placeholder instead of the tab, and returning here
                // skips the sub-nav bar update at the end.
                ContentHost.Content = BuildLicenseBlockedPlaceholder();
                ApplyContentHostScrollPolicy();
                ZaltaTro.App.Diagnostics.AppLog.Nav($"{tag} (blocked: license {_licenseDecision?.Status})");
                return;
            }
            else if (NavList.SelectedItem is System.Windows.Controls.ListBoxItem sel2)
            {
                var tag2 = sel2.Name;
                if (tag2 is not null)
                {
                    var tab = GetOrBuildTab(tag2);
                    if (tab is not null)
                    {
                        ContentHost.Content = tab;
                        ApplyContentHostScrollPolicy();
                        ZaltaTro.App.Diagnostics.AppLog.Nav(tag2);
                        // These two items also switch their tab to an inner view: the VLAN view of
                        // a SwitchConfigTab and the profiles view of a PonTab.
                        if (tag2 == nameof(VlanManagementTabItem) && tab is ZaltaTro.App.Tabs.SwitchConfigTab sct)
                        {
                            sct.SelectVlanTab();
                        }
                        if (tag2 == nameof(OnuProfilesTabItem) && tab is ZaltaTro.App.Tabs.PonTab pt)
                        {
                            pt.SelectProfilesTab();
                        }
                    }
                }
            }
        }
        // Runs for any non-header selection, including none, which hides the bar.
        UpdateGroupSubNavBar(NavList.SelectedItem as System.Windows.Controls.ListBoxItem);
    }

    private void UpdateGroupSubNavBar(System.Windows.Controls.ListBoxItem? selectedItem)
    {
        var ownerHeader = selectedItem is null ? null : GetOwningGroupSubNavHeader(selectedItem);
        if (ownerHeader is null)
        {
            GroupSubNavBar.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // Only members that pass every sidebar gate in ItemGates get an entry in the bar.
        var members = NavList.Items.OfType<System.Windows.Controls.ListBoxItem>().ToList();
        var reachableOptions = GetGroupMemberItems(ownerHeader, members)
            .Where(member => ZaltaTro.Core.Fleet.SidebarItemGates.IsAllowedByAllGates(member, ItemGates))
            .Select(member => new GroupSubNavEntry(GroupSubNavLabel(member), member))
            .ToList();

        // The flag makes GroupSubNavList_SelectionChanged ignore the selection set here, so
        // filling the bar does not write back to NavList. The finally block resets the flag even
        // if setting the items throws.
        _updatingGroupSubNav = true;
        try
        {
            GroupSubNavList.ItemsSource = reachableOptions;
            // The entry for the selected item is matched by reference; if none matches, the bar
            // shows no selection.
            GroupSubNavList.SelectedItem = reachableOptions.FirstOrDefault(entry => ReferenceEquals(entry.Target, selectedItem));
        }
        finally
        {
            _updatingGroupSubNav = false;
        }

        GroupSubNavBar.Visibility = System.Windows.Visibility.Visible;
    }

    private System.Windows.Controls.ListBoxItem? GetOwningGroupSubNavHeader(System.Windows.Controls.ListBoxItem? selectedItem)
    {
        var members = NavList.Items.OfType<System.Windows.Controls.ListBoxItem>().ToList();
        // The two headers are checked in order, and the first whose members include the item wins.
        // An item under neither header yields null.
        foreach (var header in new[] { DevicesGroupHeader, MonitoringAutomationGroupHeader })
        {
            if (GetGroupMemberItems(header, members).Contains(selectedItem))
                return header;
        }
        return null;
    }

    /// <summary>
    /// Uses the item's string content, else the content's text, else the item's Name.
    /// </summary>
    private static string GroupSubNavLabel(System.Windows.Controls.ListBoxItem item)
        => item.Content as string ?? item.Content?.ToString() ?? item.Name;

    private void GroupSubNavList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingGroupSubNav)
        {
            return;
        }

        // NavList is written only when the target differs, which avoids a redundant selection
        // event. The write runs NavList_SelectionChanged, which loads the tab and rebuilds this
        // bar under the guard flag.
        if (GroupSubNavList.SelectedItem is GroupSubNavEntry entry
            && !ReferenceEquals(NavList.SelectedItem, entry.Target))
        {
            NavList.SelectedItem = entry.Target;
        }
    }

    private static System.Windows.Media.SolidColorBrush? GetItemBorderBrush(object sender)
    {
        if (sender is System.Windows.Controls.ListBoxItem lbi && lbi.Template is not null
            && lbi.Template.FindName("ItemBorder", lbi) is System.Windows.Controls.Border border
            && border.Background is System.Windows.Media.SolidColorBrush scb)
        {
            // A frozen brush cannot be animated, so it is cloned and the clone is stored as the
            // border's local Background. The selection handler and ResetSidebarItemThemeBrushes
            // later clear this local value.
            if (scb.IsFrozen)
            {
                scb = scb.Clone();
                border.Background = scb;
            }
            return scb;
        }
        return null;
    }

    private void SidebarNavItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Animates the item's brush toward the BgHoverColor resource over 0.15 seconds; if that
        // resource is missing, nothing happens.
        if (GetItemBorderBrush(sender) is { } brush && sender is System.Windows.Controls.ListBoxItem lbi && lbi.TryFindResource("BgHoverColor") is System.Windows.Media.Color hoverColor)
        {
            brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(hoverColor, new System.Windows.Duration(System.TimeSpan.FromSeconds(0.15))) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
        }
    }

    private void SidebarNavItem_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (GetItemBorderBrush(sender) is { } brush && sender is System.Windows.Controls.ListBoxItem lbi)
        {
            // A selected item goes back to the hover color and others go to transparent. If the
            // resource is missing, a selected item also goes transparent.
            var target = lbi.IsSelected && lbi.TryFindResource("BgHoverColor") is System.Windows.Media.Color selHover ? selHover : System.Windows.Media.Colors.Transparent;
            brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(target, new System.Windows.Duration(System.TimeSpan.FromSeconds(0.15))) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
        }
    }

    private void ResetSidebarItemThemeBrushes()
    {
        // Returns when NavList is not set yet.
        if (NavList is null) return;

        foreach (var item in NavList.Items)
        {
            // Only generated containers are touched. For each one, the cloned brush's animation is
            // stopped and the local Background cleared, so the template brush applies again.
            if (NavList.ItemContainerGenerator.ContainerFromItem(item) is System.Windows.Controls.ListBoxItem container
                && container.Template is not null
                && container.Template.FindName("ItemBorder", container) is System.Windows.Controls.Border border
                && border.ReadLocalValue(System.Windows.Controls.Border.BackgroundProperty) is System.Windows.Media.SolidColorBrush mutableBrush)
            {
                mutableBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, null);
                border.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
            }
        }
    }

    /// <summary>
    /// After a language switch the flow direction follows the new locale, markup resolved through
    /// LocKey is looked up again, and the group sub-nav bar is rebuilt from the items' labels.
    /// </summary>
    private void RebuildSidebarLabels(ZaltaTro.Core.Localization.LocaleCatalog locale)
    {
        App.ApplyFlowDirection(locale.CurrentLocale);
        ZaltaTro.App.Localization.LocKeyExtension.RefreshRegisteredValues();
        UpdateGroupSubNavBar(NavList.SelectedItem as System.Windows.Controls.ListBoxItem);
    }

    private void GlobalSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty.
        GlobalSearchPlaceholderText.Visibility = GlobalSearchBox.Text.Length == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // Stopping before any restart makes the timer count from the latest keystroke, so a search
        // runs only after typing pauses.
        _globalSearchDebounceTimer.Stop();

        // When Normalize yields null there is nothing to search. Any running search is cancelled,
        // the results are cleared and the popup is closed, without restarting the timer.
        if (ZaltaTro.Core.Fleet.GlobalSearchQuery.Normalize(GlobalSearchBox.Text) is null)
        {
            _globalSearchCancellation?.Cancel();
            GlobalSearchResults.ItemsSource = null;
            GlobalSearchNoResultsText.Visibility = System.Windows.Visibility.Collapsed;
            GlobalSearchPopup.IsOpen = false;
            return;
        }

        _globalSearchDebounceTimer.Start();
    }

    private async void GlobalSearchDebounceTimer_Tick(object? sender, System.EventArgs e)
    {
        // Stopped so that one pause yields one search.
        _globalSearchDebounceTimer.Stop();
        var query = ZaltaTro.Core.Fleet.GlobalSearchQuery.Normalize(GlobalSearchBox.Text);
        if (query is null) return;

        // A previous search still in flight is cancelled, and a new source becomes the current
        // one.
        _globalSearchCancellation?.Cancel();
        var cancellation = _globalSearchCancellation = new CancellationTokenSource();
        try
        {
            // The token is not passed into SearchAsync; instead, the result is checked after the
            // await.
            var results = await _searchClient.SearchAsync(query, null);
            // Results are dropped if a newer search cancelled this one, or if the box text no
            // longer normalizes to the same query.
            if (cancellation.IsCancellationRequested || query != ZaltaTro.Core.Fleet.GlobalSearchQuery.Normalize(GlobalSearchBox.Text))
            {
                return;
            }

            // Results are grouped by Type ignoring case, so "Device" and "device" share a group,
            // and each label comes from GetSearchGroupLabel.
            var groups = results.GroupBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
                .Select(g => new SearchResultGroup(GetSearchGroupLabel(g.Key), g.ToList()))
                .ToList();
            GlobalSearchResults.ItemsSource = groups;
            // An empty result list still opens the popup, showing the no-results text.
            GlobalSearchNoResultsText.Visibility = groups.Count == 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            GlobalSearchPopup.IsOpen = true;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            // A failed request shows the no-results text, unless this search was already
            // superseded.
            if (cancellation.IsCancellationRequested) return;
            GlobalSearchResults.ItemsSource = null;
            GlobalSearchNoResultsText.Visibility = System.Windows.Visibility.Visible;
            GlobalSearchPopup.IsOpen = true;
        }
        finally
        {
            cancellation.Dispose();
            // The field is cleared only if it still holds this source, so a newer search's source
            // is kept.
            if (ReferenceEquals(_globalSearchCancellation, cancellation)) _globalSearchCancellation = null;
        }
    }

    /// <summary>
    /// The key is built from the lowercased type; for example, "Device" looks up
    /// "globalSearch.device".
    /// </summary>
    private string GetSearchGroupLabel(string type)
        => _locale.Get("globalSearch." + type.ToLowerInvariant());

    private async void AlertBellPollTimer_Tick(object? sender, System.EventArgs e)
    {
        await PollAlertBellAsync();
    }

    private async System.Threading.Tasks.Task PollAlertBellAsync()
    {
        // The in-flight flag makes ticks that arrive during a poll skip instead of stacking
        // requests, and a missing client means no polling.
        if (_isAlertPollInFlight || _alertInboxClient is null) return;
        _isAlertPollInFlight = true;
        try
        {
            var page = await _alertInboxClient.GetAlertsAsync(200, false);
            // The badge shows page.Total rather than the number of items returned in the page.
            UpdateAlertBellBadge(page.Total);
        }
        catch (ZaltaTro.Core.Alerts.AlertInboxException)
        {
        }
        catch (System.Net.Http.HttpRequestException)
        {
        }
        finally
        {
            // The flag is reset in finally so a failed poll does not block later ones, and on
            // failure the badge keeps its last value.
            _isAlertPollInFlight = false;
        }
    }

    private void OnEventsClientDisconnected(int retryCount)
    {
        // Stopping the hide timer keeps a pending reconnected-message hide from hiding the offline
        // banner.
        _offlineBannerHideTimer?.Stop();
        OfflineBannerReconnectedText.Visibility = System.Windows.Visibility.Collapsed;
        OfflineBannerIcon.Visibility = System.Windows.Visibility.Visible;
        OfflineBannerText.Visibility = System.Windows.Visibility.Visible;
        OfflineBannerBorder.Visibility = System.Windows.Visibility.Visible;

        // A positive retry count shows the badge with that number; for example, 3 formats
        // wsBanner.retrying with 3. Zero hides the badge.
        if (retryCount > 0)
        {
            OfflineBannerRetryText.Text = string.Format(_locale.Get("wsBanner.retrying"), retryCount);
            OfflineBannerRetryBadge.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            OfflineBannerRetryBadge.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void OnEventsClientReconnected(int retryCount)
    {
        OfflineBannerIcon.Visibility = System.Windows.Visibility.Collapsed;
        OfflineBannerText.Visibility = System.Windows.Visibility.Collapsed;
        OfflineBannerRetryBadge.Visibility = System.Windows.Visibility.Collapsed;
        OfflineBannerReconnectedText.Visibility = System.Windows.Visibility.Visible;
        OfflineBannerBorder.Visibility = System.Windows.Visibility.Visible;

        // The hide timer is created once, on first use, and then reused.
        _offlineBannerHideTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(2500) };
        // Stop then Start restarts the 2.5-second countdown on each reconnect. Removing the
        // handler before adding it keeps exactly one subscription.
        _offlineBannerHideTimer.Stop();
        _offlineBannerHideTimer.Tick -= OfflineBannerHideTimer_Tick;
        _offlineBannerHideTimer.Tick += OfflineBannerHideTimer_Tick;
        _offlineBannerHideTimer.Start();
    }

    private void OfflineBannerHideTimer_Tick(object? sender, System.EventArgs e)
    {
        // Stopping makes the timer fire once per reconnect.
        _offlineBannerHideTimer!.Stop();
        OfflineBannerBorder.Visibility = System.Windows.Visibility.Collapsed;
        OfflineBannerReconnectedText.Visibility = System.Windows.Visibility.Collapsed;
    }
}

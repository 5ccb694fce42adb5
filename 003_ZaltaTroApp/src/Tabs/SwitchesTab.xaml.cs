/*
 * Lists the managed switches, and shows the PoE ports and VLANs of the selected switch, all
 * fetched through the injected ISwitchListClient. The list loads on Loaded and on Refresh, and
 * selecting a row loads that switch's details. Each of these runs through RunBusyAsync, which
 * shows the busy bar and disables Refresh until the work finishes. Client and HTTP errors are
 * caught and reported in the status text, with a localized message when the request itself fails.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// A read-only listing of the managed switches and, for the selected one,
/// its current PoE configuration and VLANs.
/// </summary>
public partial class SwitchesTab : UserControl
{
    private readonly ISwitchListClient _switchListClient;

    /// <summary>
    /// Falls back to the key itself when no catalog is set or the catalog returns null for that
    /// key.
    /// </summary>
    private static string L(string key) => ZaltaTro.App.Localization.LocKeyExtension.Catalog?.Get(key) ?? key;

    public SwitchesTab(ISwitchListClient switchListClient)
    {
        InitializeComponent();
        _switchListClient = switchListClient;
        // Loaded can fire again when the control is re-added to the visual tree, and each time it
        // refetches the list.
        Loaded += async (_, _) => await LoadSwitchesAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadSwitchesAsync();

    private async System.Threading.Tasks.Task LoadSwitchesAsync()
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var switches = await _switchListClient.GetSwitchesAsync();
                SwitchesGrid.ItemsSource = switches;
                // Uses the short time format, so the text reads like "Loaded 3 switch(es) at
                // 14:05."
                StatusText.Text = $"Loaded {switches.Count} switch(es) at {DateTime.Now:t}.";
            }
            catch (SwitchListException ex)
            {
                StatusText.Text = "Failed to load switches: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async void SwitchesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when the selection is cleared, and leaves the detail grids and header
        // showing the previous switch.
        if (SwitchesGrid.SelectedItem is not SwitchSummary selected) return;
        DetailHeaderText.Text = $"{selected.Name} ({selected.Ip})";
        await RunBusyAsync(async () =>
        {
            // PoE and VLANs are independent calls; one failing shouldn't blank the other.
            try
            {
                var poe = await _switchListClient.GetPoeAsync(selected.Id);
                PoeGrid.ItemsSource = poe.Ports;
            }
            catch (SwitchListException ex)
            {
                StatusText.Text = $"Failed to load PoE for {selected.Name}: {ex.Message}";
                // Clears the grid so ports from the previously selected switch aren't shown under
                // the new header.
                PoeGrid.ItemsSource = null;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
                // Skips the VLAN request entirely, so the VLAN grid keeps whatever it held before.
                return;
            }

            try
            {
                var vlans = await _switchListClient.GetVlansAsync(selected.Id);
                VlansGrid.ItemsSource = vlans;
            }
            catch (SwitchListException ex)
            {
                // This message overwrites any PoE failure message, because both write to the same
                // StatusText.
                StatusText.Text = $"Failed to load VLANs for {selected.Name}: {ex.Message}";
                VlansGrid.ItemsSource = null;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = L("common.offlineError");
            }
        });
    }

    private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        // The finally block hides the bar and re-enables Refresh even when the action throws an
        // exception that the callers don't catch.
        try { await action(); }
        finally { BusyBar.Visibility = Visibility.Collapsed; RefreshButton.IsEnabled = true; }
    }
}

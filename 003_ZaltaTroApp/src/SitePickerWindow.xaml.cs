/*
 * Fetches the user's sites through ISitesClient once the window has loaded and shows a loading
 * panel during the fetch. A failed fetch hides the panel, shows a warning box and leaves the list
 * empty. Otherwise the sites are bound to the list: no sites shows the empty text, and exactly one
 * site is chosen at once. A site chosen automatically or with the select button is passed to
 * SiteSelected, and then the window closes. Handlers must be attached to SiteSelected before the
 * window is shown, or the automatic single-site choice goes unheard.
 */
using ZaltaTro.Core.Sites;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App;

/// <summary>
/// Picker window: lists sites the authenticated user can access and lets
/// them select one.
///
/// If only one site is returned the picker auto-selects it and closes without prompting.
/// </summary>
public partial class SitePickerWindow : Window
{
    private readonly ISitesClient _sitesClient;

    public event Action<Site>? SiteSelected;

    public SitePickerWindow(ISitesClient sitesClient)
    {
        InitializeComponent();
        _sitesClient = sitesClient;
        // The fetch is started from Loaded rather than run in the constructor, so it begins only
        // after the window is displayed.
        Loaded += async (_, _) => await LoadSitesAsync();
    }

    private async System.Threading.Tasks.Task LoadSitesAsync()
    {
        // The empty text is hidden up front so a state from an earlier load is not left visible
        // during the new fetch.
        EmptyText.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Visible;

        IReadOnlyList<Site> sites;
        try
        {
            sites = await _sitesClient.GetSitesAsync();
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show($"Failed to load sites: {ex.Message}",
                "FenvoRix Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LoadingPanel.Visibility = Visibility.Collapsed;
        SitesList.ItemsSource = sites;

        if (sites.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
        }
        else if (sites.Count == 1)
        {
            // Single-site fast path: pick silently and close.
            SiteSelected?.Invoke(sites[0]);
            // Close runs after the event, so a handler can open the next window before this one
            // closes.
            Close();
        }
    }

    private void SitesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeping the button disabled with nothing selected means a click normally finds a Site in
        // SelectedItem.
        SelectButton.IsEnabled = SitesList.SelectedItem is not null;
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (SitesList.SelectedItem is Site site)
        {
            SiteSelected?.Invoke(site);
            Close();
        }
    }
}

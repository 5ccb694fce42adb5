/*
 * Shows the clients that the API reports as confirmed Wi-Fi in a grid and, next to it, a strip of
 * badges that says how fresh each inventory source is. LoadAsync fetches the client result once,
 * turns each client into a display row with "—" for any blank field, then builds the badge strip
 * and the coverage note from the same Sources list. On failure only the grid, empty-state panel
 * and status text change. Every user-facing text goes through Get, which falls back to the key
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core;

namespace ZaltaTro.App.Tabs;

public partial class WifiClientsTab : UserControl
{
    private readonly FenvoRixApiClient _api;

    public WifiClientsTab(FenvoRixApiClient api)
    {
        InitializeComponent();
        _api = api;
        // The Loaded event and the Refresh button both run the same load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            // The call passes 200. The clients and the source list shown below both come from this
            // single result.
            var result = await _api.GetClientsAsync(200);
            // Only clients flagged as confirmed Wi-Fi become rows. Blank strings become "—", and a
            // null RSSI becomes "—" instead of " dBm".
            var wifi = result.Clients
                .Where(c => c.IsConfirmedWifi)
                .ToList()
                .Select(c => new ClientRow(
                    Mac: c.Mac,
                    HostnameDisplay: string.IsNullOrWhiteSpace(c.Hostname) ? "—" : c.Hostname,
                    IpDisplay: string.IsNullOrWhiteSpace(c.Ip) ? "—" : c.Ip,
                    VendorDisplay: c.IsAldatecVendor
                        ? Get("wifiClientsTab.aldatecVendor")
                        : string.IsNullOrWhiteSpace(c.VendorBrand) ? Get("wifiClientsTab.unknownVendor") : c.VendorBrand,
                    SsidDisplay: string.IsNullOrWhiteSpace(c.Ssid) ? "—" : c.Ssid,
                    BandDisplay: string.IsNullOrWhiteSpace(c.Band) ? "—" : c.Band,
                    RssiDisplay: c.RssiDbm is { } rssi ? $"{rssi} dBm" : "—",
                    AgeDisplay: FormatAge(c.AgeSeconds)))
                .ToList();

            ClientsGrid.ItemsSource = wifi;
            EmptyStatePanel.Visibility = wifi.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderSourceStrip(result.Sources);
            CoverageNoteText.Text = BuildCoverageNote(result.Sources);
            StatusText.Text = string.Format(Get("wifiClientsTab.statusLoaded"), wifi.Count);
        }
        catch (Exception ex)
        {
            ClientsGrid.ItemsSource = null;
            EmptyStatePanel.Visibility = Visibility.Visible;
            StatusText.Text = string.Format(Get("wifiClientsTab.statusError"), ex.Message);
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }

    private void RenderSourceStrip(IReadOnlyList<ClientInventorySource> sources)
    {
        // Cleared first so that repeated refreshes replace the badges and do not add to them.
        SourceStripPanel.Children.Clear();
        foreach (var s in sources)
        {
            // Builds badge text such as "name · 42 · 5m". The row count and the age are left out
            // when null, so a source with neither shows only its localized name.
            var parts = new List<string> { Get("wifiClientsTab.source." + s.Name) };
            if (s.Rows is { } rows)
            {
                parts.Add(rows.ToString());
            }

            if (s.NewestAgeSeconds is { } age)
            {
                parts.Add(FormatAge(age));
            }

            var badge = new Border
            {
                Style = (Style)FindResource(StateBadgeStyleKey(s.State)),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = string.Join(" · ", parts),
                    FontSize = 12,
                },
            };
            SourceStripPanel.Children.Add(badge);
        }
    }

    /// <summary>
    /// Unknown states, including null, fall through to the neutral style.
    /// </summary>
    private static string StateBadgeStyleKey(string state) => state switch
    {
        "FRESH" => "BadgeSuccessStyle",
        "STALE" => "BadgeWarningStyle",
        "NOT_WIRED" => "BadgeDangerStyle",
        _ => "BadgeNeutralStyle"
    };

    /// <summary>
    /// Lists NOT_WIRED sources first and then STALE ones, joined with " · ". An empty source list
    /// gives an empty string, while a non-empty list with no problems gives the all-ok text.
    /// </summary>
    private string BuildCoverageNote(IReadOnlyList<ClientInventorySource> sources)
    {
        var missing = sources.Where(s => s.State == "NOT_WIRED").Select(s => Get("wifiClientsTab.source." + s.Name)).ToList();
        var stale = sources.Where(s => s.State == "STALE").Select(s => Get("wifiClientsTab.source." + s.Name)).ToList();
        var lines = new List<string>();
        if (missing.Count > 0)
        {
            lines.Add(string.Format(Get("wifiClientsTab.coverageMissing"), string.Join(", ", missing)));
        }

        if (stale.Count > 0)
        {
            lines.Add(string.Format(Get("wifiClientsTab.coverageStale"), string.Join(", ", stale)));
        }

        if (lines.Count == 0)
        {
            return sources.Count > 0 ? Get("wifiClientsTab.coverageAllOk") : string.Empty;
        }

        return string.Join(" · ", lines);
    }

    /// <summary>
    /// Truncates to the largest whole unit: 59 gives "59s", 90 gives "1m", 7199 gives "1h", 90000
    /// gives "1d". Negative values fall into the seconds branch.
    /// </summary>
    private static string FormatAge(int? seconds)
    {
        if (seconds is null)
        {
            return "—";
        }

        var s = seconds.Value;
        if (s < 60)
        {
            return $"{s}s";
        }

        if (s < 3600)
        {
            return $"{s / 60}m";
        }

        if (s < 86400)
        {
            return $"{s / 3600}h";
        }

        return $"{s / 86400}d";
    }

    /// <summary>
    /// Holds only preformatted strings, so the grid shows the values as they are and does no
    /// formatting of its own.
    /// </summary>
    private sealed record ClientRow(
        string Mac,
        string HostnameDisplay,
        string IpDisplay,
        string VendorDisplay,
        string SsidDisplay,
        string BandDisplay,
        string RssiDisplay,
        string AgeDisplay);

    /// <summary>
    /// Returns the key itself when the catalog is null or has no entry, so missing translations
    /// show as raw keys and do not throw.
    /// </summary>
    private static string Get(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;
}

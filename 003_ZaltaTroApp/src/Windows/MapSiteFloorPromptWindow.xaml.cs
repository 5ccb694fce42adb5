/*
 * Modal dialog that edits a site id and floor index, prefilled with the current values. On OK it
 * parses the floor with the invariant culture and publishes both results. An unparsable floor
 * shows an error and keeps the dialog open.
 */
using System;
using System.Globalization;
using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>Modal for entering a MapOverlays siteId and floorIndex.</summary>
public partial class MapSiteFloorPromptWindow : Window
{
    private readonly LocaleCatalog _locale;

    public MapSiteFloorPromptWindow(LocaleCatalog locale, string? currentSiteId, int currentFloorIndex)
    {
        InitializeComponent();
        _locale = locale;

        SiteIdBox.Text = currentSiteId ?? string.Empty;
        // Invariant formatting matches the invariant parse in OkButton_Click, so the prefilled
        // value round-trips, e.g. -2 shows as "-2".
        FloorIndexBox.Text = currentFloorIndex.ToString(CultureInfo.InvariantCulture);

        Loaded += (_, _) => SiteIdBox.Focus();
    }

    public string? ResultSiteId { get; private set; }

    public int ResultFloorIndex { get; private set; }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.Integer allows a leading sign but no group separators, so "1,000" fails, as
        // does a value beyond the int range.
        if (!int.TryParse(FloorIndexBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var floor))
        {
            ErrorText.Text = _locale.Get("electronicMap.siteFloorPrompt.floorInvalid");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        var site = SiteIdBox.Text.Trim();
        // A blank site id becomes null rather than an empty string, and the site id is never
        // rejected.
        ResultSiteId = string.IsNullOrEmpty(site) ? null : site;
        ResultFloorIndex = floor;
        DialogResult = true;
        Close();
    }
}

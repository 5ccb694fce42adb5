/*
 * Shows the billing page inside an embedded WebView2 once the control is loaded, sending the API
 * client's bearer token and base URL to a shared navigation helper. If there is no token or
 * navigation fails, the text status line explains why, and a later load tries again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Prices tab — embedded Pricing WebView2 engine.
/// Hosts the pricing page at /billing in an embedded Chromium instance.
/// </summary>
public partial class PricingTab : UserControl
{
    private readonly FenvoRixApiClient _api;
    private bool _engineReady;

    public PricingTab(LocaleCatalog locale, FenvoRixApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += PricingTab_Loaded;
    }

    private async void PricingTab_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, for example when the control is removed and
        // re-added, so a page that already loaded is not navigated again.
        if (_engineReady)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            StatusText.Text = "An authenticated session is required to view pricing.";
            return;
        }

        try
        {
            await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                Engine, _api.BearerToken, _api.BaseUrl, "/billing", null);
            StatusText.Text = string.Empty;
            // The flag is set only after navigation succeeds, so a missing token or a failed load
            // leaves the next Loaded event free to retry.
            _engineReady = true;
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = "Pricing page failed to load: " + ex.Message;
        }
    }
}

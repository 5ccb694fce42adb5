/*
 * Displays an ONU's optical-power trend page in an embedded browser. On Loaded it checks for a
 * bearer token, then asks the navigate helper to initialize the browser with that token and open
 * the MAC-based path against the API base URL. The status panel stays visible with a message when
 * there is no token or initialization throws InvalidOperationException. It is collapsed only after
 * navigation succeeds. Closing the window stops and disposes the browser.
 */
using System;
using ZaltaTro.Core;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Hosts the ONU optical-power trend chart (GET /onu/{mac}/power) in a
/// WebView2 pre-authenticated with the bearer token.
/// </summary>
public partial class OnuPowerTrendWindow
{
    private readonly FenvoRixApiClient _api;
    private readonly string _mac;

    public OnuPowerTrendWindow(FenvoRixApiClient api, string mac, string displayLabel)
    {
        InitializeComponent();
        _api = api;
        _mac = mac;
        Title = $"ONU Power Trend - {displayLabel}";
        Loaded += OnuPowerTrendWindow_Loaded;
    }

    private async void OnuPowerTrendWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            StatusText.Text = "An authenticated session is required to view the power trend.";
            return;
        }

        try
        {
            await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                Browser,
                _api.BearerToken,
                _api.BaseUrl,
                BuildTrendPath(_mac));
            StatusPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = "Power trend view failed to initialize: " + ex.Message;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Any InvalidOperationException from Stop is swallowed so that disposal and base.OnClosed
        // still run.
        try { Browser?.CoreWebView2?.Stop(); } catch (InvalidOperationException) { }
        Browser?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Pure, UI-independent path builder (testable without WPF/WebView2 runtime).</summary>
    public static string BuildTrendPath(string mac) =>
        $"/onu/{Uri.EscapeDataString(mac)}/power";
}

/*
 * Embeds a web page from the API's base URL inside a WebView2 control, signing in with the API
 * client's bearer token. Setup runs on Loaded and again from Refresh until it first succeeds.
 * After that, Refresh only re-navigates the existing engine. Open-in-browser hands the same URL to
 * the operating system's shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// AI Tracking tab — hosts the FenvoRix web app's /ai-tracking page inside
/// an embedded WebView2 control.
/// </summary>
public partial class AiTrackingTab : System.Windows.Controls.UserControl, IDisposable
{
    internal const string AiTrackingRoute = "/ai-tracking";

    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// This flag is set only after authenticated navigation succeeds, so a failed or skipped setup
    /// is retried by the next Loaded event or Refresh click.
    /// </summary>
    private bool _engineReady;
    private bool _disposed;

    public AiTrackingTab(FenvoRixApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += async (_, _) => await EnsureEngineAsync();
    }

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless, so Engine is disposed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Engine.Dispose();
    }

    private async Task EnsureEngineAsync()
    {
        if (_engineReady)
        {
            return;
        }

        // Without a token no engine setup is attempted and the flag stays false.
        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            StatusText.Text = "An authenticated session is required to view AI Tracking.";
            return;
        }

        try
        {
            await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                Engine,
                _api.BearerToken,
                _api.BaseUrl,
                AiTrackingRoute);
            _engineReady = true;
            StatusText.Text = string.Empty;
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = "AI Tracking viewer failed to initialize: " + ex.Message;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_engineReady)
        {
            await EnsureEngineAsync();
            return;
        }

        Engine.CoreWebView2.Navigate(_api.BaseUrl + AiTrackingRoute);
    }

    private void OpenInBrowserButton_Click(object sender, RoutedEventArgs e)
    {
        var url = _api.BaseUrl + AiTrackingRoute;
        try
        {
            // UseShellExecute makes the OS open the URL with its default handler. Any failure is
            // shown instead of thrown.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open page: " + ex.Message;
        }
    }
}

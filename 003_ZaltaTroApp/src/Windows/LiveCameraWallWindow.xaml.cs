/*
 * Waits for the window to load, then checks that the API client holds a non-blank bearer token. If
 * it does, the embedded browser is initialized with that token and navigated to the cameras path
 * under the API base URL. With no token, or on an InvalidOperationException, a message appears in
 * the status text instead.
 */
using System.Windows;
using ZaltaTro.Core;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Live camera wall hosted in WebView2.
/// </summary>
public partial class LiveCameraWallWindow : Window
{
    private readonly FenvoRixApiClient _api;

    public LiveCameraWallWindow(FenvoRixApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += LiveCameraWallWindow_Loaded;
    }

    private async void LiveCameraWallWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            StatusText.Text = "An authenticated session is required to view live cameras.";
            return;
        }

        try
        {
            await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                Engine, _api.BearerToken, _api.BaseUrl, "/cameras");
            // The status text is cleared only after initialization and navigation have both
            // completed without throwing.
            StatusText.Text = string.Empty;
        }
        catch (System.InvalidOperationException ex)
        {
            StatusText.Text = "Live camera wall failed to load: " + ex.Message;
        }
    }
}

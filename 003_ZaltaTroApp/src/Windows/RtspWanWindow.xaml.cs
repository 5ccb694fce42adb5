/*
 * Shows RTSP relay connection details fetched through the camera client and lets the user copy
 * each value. Loading starts when the window's Loaded event fires: LoadAsync fetches the info,
 * Populate fills the fields and the two stream lists, and the status or error text reports the
 * outcome. The token is kept in a field apart from its display, so showing, hiding and copying all
 * work from the real value while the text may show the mask. Every copy button goes through one
 * helper that skips empty values.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class RtspWanWindow : Window
{
    private const string MaskedToken = "••••••••••••••••";

    private readonly ICameraClient _cameraClient;
    private readonly LocaleCatalog _locale;
    private bool _tokenVisible;
    private string _token = string.Empty;

    public RtspWanWindow(ICameraClient cameraClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _cameraClient = cameraClient;
        _locale = locale;

        // _tokenVisible starts false, so the button opens with the show-token label to match the
        // masked text.
        UpdateToggleTokenButtonText();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = _locale.Get("rtspWan.loading");
        string? error = null;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var info = await _cameraClient.GetRtspRelayInfoAsync().ConfigureAwait(true);
            Populate(info);
            ContentPanel.Visibility = Visibility.Visible;
            StatusText.Text = string.Format(_locale.Get("rtspWan.loadedAt"), DateTime.Now.ToShortTimeString());
        }
        catch (CameraException ex)
        {
            error = string.Format(_locale.Get("rtspWan.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            error = _locale.Get("rtspWan.offline");
        }
        finally
        {
            // The loading panel is collapsed whether the fetch succeeded or threw.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }

        if (error != null)
        {
            StatusText.Text = error;
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void Populate(RtspRelayInfo info)
    {
        HostText.Text = info.Host;
        PortText.Text = info.Port.ToString();
        UsernameText.Text = info.Username;
        _token = info.Token;
        UpdateTokenDisplay();

        // Streams are split by IsSub: entries that are not sub streams go to the main list and sub
        // streams to the other, each projected to a path and URL row.
        MainStreamsPanel.ItemsSource = info.Streams
            .Where(s => !s.IsSub)
            .Select(s => new StreamRow(s.Path, s.Url))
            .ToList();

        SubStreamsPanel.ItemsSource = info.Streams
            .Where(s => s.IsSub)
            .Select(s => new StreamRow(s.Path, s.Url))
            .ToList();
    }

    private void UpdateTokenDisplay()
    {
        TokenText.Text = _tokenVisible ? _token : MaskedToken;
    }

    private void UpdateToggleTokenButtonText()
    {
        ToggleTokenButton.Content = _locale.Get(_tokenVisible ? "rtspWan.hideToken" : "rtspWan.showToken");
    }

    private void ToggleTokenButton_Click(object sender, RoutedEventArgs e)
    {
        _tokenVisible = !_tokenVisible;
        UpdateTokenDisplay();
        UpdateToggleTokenButtonText();
    }

    private void CopyHostButton_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(HostText.Text);
    }

    private void CopyPortButton_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(PortText.Text);
    }

    private void CopyUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(UsernameText.Text);
    }

    private void CopyTokenButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies the stored token rather than TokenText, so the real value is copied even while
        // the mask is shown.
        CopyToClipboard(_token);
    }

    private void CopyStreamButton_Click(object sender, RoutedEventArgs e)
    {
        // Stream buttons carry their URL in Tag; a missing or non-string Tag copies nothing.
        if (sender is FrameworkElement el && el.Tag is string url)
        {
            CopyToClipboard(url);
        }
    }

    private void CopyToClipboard(string value)
    {
        // Empty values leave the clipboard and the status text unchanged, for example before
        // loading has filled the fields.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        Clipboard.SetText(value);
        StatusText.Text = _locale.Get("rtspWan.copied");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private sealed record StreamRow(string Path, string Url)
    {
        public string PathLabel => Path;
    }
}

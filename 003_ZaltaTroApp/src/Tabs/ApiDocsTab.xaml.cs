using ZaltaTro.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Developer API reference tab. The base URL is filled in from <see cref="ServerEndpoint.BaseUrl"/>
/// rather than hardcoded in XAML.
/// </summary>
public partial class ApiDocsTab : UserControl
{
    public ApiDocsTab()
    {
        InitializeComponent();
        // The XAML text "Base URL: {0}" is the format string here. Running this twice would fail
        // because the placeholder is already gone.
        BaseUrlText.Text = string.Format(BaseUrlText.Text, ServerEndpoint.BaseUrl);
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the default browser instead of trying to start it as an executable.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marks the navigation as handled so the UserControl does not try to navigate itself after
        // the browser opens.
        e.Handled = true;
    }
}

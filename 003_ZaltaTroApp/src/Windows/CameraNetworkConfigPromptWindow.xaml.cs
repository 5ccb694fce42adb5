/*
 * A modal dialog that pre-fills a device's current IP address, subnet mask and gateway. OK exposes
 * the trimmed values through the Result properties and sets DialogResult to true, while Cancel
 * sets it to false.
 */
using System.Net;
using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

public partial class CameraNetworkConfigPromptWindow : Window
{
    private readonly LocaleCatalog _locale;

    /// <summary>
    /// These are set only after OK passes validation and remain null when the dialog is cancelled.
    /// </summary>
    public string ResultIp { get; private set; }
    public string ResultSubmask { get; private set; }
    public string ResultGateway { get; private set; }

    public CameraNetworkConfigPromptWindow(
        LocaleCatalog locale,
        string deviceName,
        string currentIp,
        string currentSubmask,
        string currentGateway)
    {
        InitializeComponent();
        _locale = locale;
        DeviceNameText.Text = string.Format(_locale.Get("cameraNetworkConfigPrompt.deviceLabel"), deviceName);
        IpBox.Text = currentIp;
        SubmaskBox.Text = currentSubmask;
        GatewayBox.Text = currentGateway;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var ip = IpBox.Text.Trim();
        var submask = SubmaskBox.Text.Trim();
        var gateway = GatewayBox.Text.Trim();

        // All three fields must parse as IP addresses. If any fails, the error text is shown and
        // the dialog stays open with no results set.
        if (!IPAddress.TryParse(ip, out _) || !IPAddress.TryParse(submask, out _) || !IPAddress.TryParse(gateway, out _))
        {
            ErrorText.Text = _locale.Get("cameraNetworkConfigPrompt.invalidAddress");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        ResultIp = ip;
        ResultSubmask = submask;
        ResultGateway = gateway;
        DialogResult = true;
        Close();
    }
}

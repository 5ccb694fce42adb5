/*
 * Modal prompt that collects a username and password for one device, starting from the given
 * defaults, and returns them through the two result properties once it closes with a true dialog
 * result. The device label comes from the locale catalog, with the device name substituted into
 * its format string.
 */
using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

public partial class DeviceCredentialPromptWindow : Window
{
    private readonly LocaleCatalog _locale;

    public string ResultUsername { get; private set; }

    public string ResultPassword { get; private set; }

    public DeviceCredentialPromptWindow(
        LocaleCatalog locale,
        string deviceName,
        string defaultUsername,
        string defaultPassword)
    {
        InitializeComponent();
        _locale = locale;

        DeviceNameText.Text = string.Format(_locale.Get("deviceCredentialPrompt.deviceLabel"), deviceName);
        UsernameBox.Text = defaultUsername;
        PasswordBox.Password = defaultPassword;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the username is trimmed, so a password keeps any leading or trailing spaces as
        // typed.
        string username = UsernameBox.Text.Trim();
        string password = PasswordBox.Password;

        // A whitespace-only username is empty after the trim and is rejected here. The dialog
        // stays open and shows the localized error.
        if (string.IsNullOrEmpty(username))
        {
            ErrorText.Text = _locale.Get("deviceCredentialPrompt.usernameRequired");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        ResultUsername = username;
        ResultPassword = password;
        DialogResult = true;
        Close();
    }
}

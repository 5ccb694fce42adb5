using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// The signed-in user's own profile: e-mail, password, phone, avatar, linked Google account,
/// WhatsApp link, QR sign-in approval and logout. Logout only raises <see cref="LogoutRequested"/>;
/// the shell clears the session and reopens the login window.
/// </summary>
public partial class ProfileTab : UserControl
{
    private readonly IProfileClient _profileClient;
    private readonly IGoogleOAuthClient _googleOAuthClient;
    private readonly IWhatsAppLinkClient _whatsAppLinkClient;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>Raised when the user presses Logout; no confirmation is asked here.</summary>
    public event EventHandler? LogoutRequested;

    public ProfileTab(
        IProfileClient profileClient,
        IGoogleOAuthClient googleOAuthClient,
        IWhatsAppLinkClient whatsAppLinkClient,
        LocaleCatalog locale)
    {
        InitializeComponent();
        _profileClient = profileClient;
        _googleOAuthClient = googleOAuthClient;
        _whatsAppLinkClient = whatsAppLinkClient;
        _locale = locale;
        Loaded += async (_, _) => await LoadAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(_loadGuard.BeginLoad());
    }

    private async Task LoadAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var profile = await _profileClient.GetProfileAsync();
                var config = await _profileClient.GetAuthConfigAsync();
                // A load superseded by a newer one leaves the fields to the newer load.
                if (token.IsCancellationRequested) return;
                ShowProfile(profile, config);
                StatusText.Text = $"Profile loaded at {DateTime.Now:t}.";
            }
            catch (ProfileException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load profile: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }

            await LoadWhatsAppStatusAsync(token);
        });
    }

    private void ShowProfile(UserProfile profile, ProfileAuthConfig config)
    {
        EmailText.Text = profile.Email ?? "-";
        RoleText.Text = profile.IsSystemRoot ? $"{profile.Role} (system root)" : profile.Role;
        PhoneText.Text = string.IsNullOrWhiteSpace(profile.Phone)
            ? "Not bound"
            : $"{profile.CountryCode} {profile.Phone}".Trim();
        GoogleText.Text = profile.HasGoogle ? "Linked" : "Not linked";
        TotpText.Text = profile.HasTotp ? "Enabled" : "Not enabled";
        AvatarText.Text = string.IsNullOrWhiteSpace(profile.AvatarUrl) ? "No avatar" : profile.AvatarUrl;
        CreatedText.Text = profile.CreatedAt ?? "-";
        EmailBox.Text = profile.Email ?? string.Empty;

        // Linking needs the server's Google client id; without one only unlinking is offered.
        LinkGoogleButton.IsEnabled = !profile.HasGoogle && !string.IsNullOrWhiteSpace(config.GoogleClientId);
        UnlinkGoogleButton.IsEnabled = profile.HasGoogle;
        UnbindPhoneButton.IsEnabled = !string.IsNullOrWhiteSpace(profile.Phone);
        QrLoginPanel.Visibility = config.QrLoginEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SaveEmailButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email))
        {
            StatusText.Text = "Enter an e-mail address.";
            return;
        }

        var currentPassword = EmailPasswordBox.Password;
        await RunProfileActionAsync(
            () => _profileClient.UpdateProfileAsync(new ProfileUpdate(email, string.IsNullOrEmpty(currentPassword) ? null : currentPassword)),
            "E-mail updated",
            "Failed to update e-mail");
        EmailPasswordBox.Clear();
    }

    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password) || string.IsNullOrEmpty(NewPasswordBox.Password))
        {
            StatusText.Text = "Enter the current and the new password.";
            return;
        }

        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = "The new password and its confirmation differ.";
            return;
        }

        var current = CurrentPasswordBox.Password;
        var next = NewPasswordBox.Password;
        await RunProfileActionAsync(
            () => _profileClient.ChangePasswordAsync(current, next),
            "Password changed",
            "Failed to change password");
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
    }

    private async void SendOtpButton_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        if (string.IsNullOrEmpty(phone))
        {
            StatusText.Text = "Enter a phone number.";
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.SendPhoneOtpAsync(CountryCodeOrNull(), phone),
            "Verification code sent",
            "Failed to send verification code",
            reload: false);
    }

    private async void VerifyPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        var code = OtpCodeBox.Text.Trim();
        if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
        {
            StatusText.Text = "Enter the phone number and the verification code.";
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.VerifyPhoneAsync(CountryCodeOrNull(), phone, code),
            "Phone bound",
            "Failed to verify phone");
        OtpCodeBox.Text = string.Empty;
    }

    private async void UnbindPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Unbind phone", "Remove the phone number from your account?"))
        {
            return;
        }

        await RunProfileActionAsync(_profileClient.UnbindPhoneAsync, "Phone unbound", "Failed to unbind phone");
    }

    private async void UploadAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException ex)
        {
            StatusText.Text = $"Could not read {dialog.FileName}: {ex.Message}";
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.UploadAvatarAsync(bytes, Path.GetFileName(dialog.FileName)),
            "Avatar uploaded",
            "Failed to upload avatar");
    }

    private async void LinkGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        var currentPassword = GooglePasswordBox.Password;
        if (string.IsNullOrEmpty(currentPassword))
        {
            StatusText.Text = "Enter your current password to link Google.";
            return;
        }

        // The browser sign-in yields the Google id token that the server links to this account.
        GoogleOAuthResult oauthResult;
        LinkGoogleButton.IsEnabled = false;
        try
        {
            oauthResult = await _googleOAuthClient.AuthenticateAsync(OpenBrowser);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
            return;
        }
        finally
        {
            LinkGoogleButton.IsEnabled = true;
        }

        if (!oauthResult.Success || string.IsNullOrEmpty(oauthResult.IdToken))
        {
            StatusText.Text = oauthResult.ErrorMessage ?? "Google sign-in did not complete.";
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.LinkGoogleAsync(oauthResult.IdToken, currentPassword),
            "Google account linked",
            "Failed to link Google");
        GooglePasswordBox.Clear();
    }

    private async void UnlinkGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        var currentPassword = GooglePasswordBox.Password;
        if (string.IsNullOrEmpty(currentPassword))
        {
            StatusText.Text = "Enter your current password to unlink Google.";
            return;
        }

        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Unlink Google", "Stop signing in with your Google account?"))
        {
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.UnlinkGoogleAsync(currentPassword),
            "Google account unlinked",
            "Failed to unlink Google");
        GooglePasswordBox.Clear();
    }

    private async void ApproveQrLoginButton_Click(object sender, RoutedEventArgs e)
    {
        var sessionId = QrSessionIdBox.Text.Trim();
        if (string.IsNullOrEmpty(sessionId))
        {
            StatusText.Text = "Enter the session id shown under the QR code.";
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.ApproveQrLoginAsync(sessionId),
            "QR sign-in approved",
            "Failed to approve QR sign-in",
            reload: false);
        QrSessionIdBox.Text = string.Empty;
    }

    private async void LinkWhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var token = await _whatsAppLinkClient.CreateTokenAsync();
                WhatsAppLinkBox.Text = token.WaLink;
                WhatsAppMessageText.Text = $"{token.Message} (expires {token.ExpiresAt.ToLocalTime():g})";
                WhatsAppQrImage.Source = DecodeQr(token.QrBase64);
                WhatsAppLinkPanel.Visibility = Visibility.Visible;
                StatusText.Text = "Open the link or scan the code with WhatsApp, then refresh the status.";
            }
            catch (WhatsAppLinkException ex)
            {
                StatusText.Text = $"Failed to create WhatsApp link: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void OpenWhatsAppLinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(WhatsAppLinkBox.Text))
        {
            OpenBrowser(WhatsAppLinkBox.Text);
        }
    }

    private async void RefreshWhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(() => LoadWhatsAppStatusAsync(CancellationToken.None));
    }

    private async void UnlinkWhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Unlink WhatsApp", "Stop receiving notifications on WhatsApp?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _whatsAppLinkClient.UnlinkAsync();
                WhatsAppLinkPanel.Visibility = Visibility.Collapsed;
                StatusText.Text = $"WhatsApp unlinked at {DateTime.Now:t}.";
            }
            catch (WhatsAppLinkException ex)
            {
                StatusText.Text = $"Failed to unlink WhatsApp: {ex.Message}";
                return;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }

            await LoadWhatsAppStatusAsync(CancellationToken.None);
        });
    }

    private async Task LoadWhatsAppStatusAsync(CancellationToken token)
    {
        try
        {
            var status = await _whatsAppLinkClient.GetStatusAsync();
            if (token.IsCancellationRequested) return;
            WhatsAppStatusText.Text = string.IsNullOrWhiteSpace(status.PhoneE164)
                ? status.Status
                : $"{status.Status} ({status.PhoneE164})";
            UnlinkWhatsAppButton.IsEnabled = !string.Equals(status.Status, "unlinked", StringComparison.OrdinalIgnoreCase);
        }
        catch (WhatsAppLinkException ex)
        {
            if (token.IsCancellationRequested) return;
            WhatsAppStatusText.Text = $"Unknown ({ex.Message})";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            WhatsAppStatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs one profile call, reports it in the status line and, unless told otherwise, reloads
    /// the profile so the shown fields follow the change.
    /// </summary>
    private async Task RunProfileActionAsync(Func<Task> action, string doneText, string failText, bool reload = true)
    {
        var succeeded = false;
        await RunBusyAsync(async () =>
        {
            try
            {
                await action();
                succeeded = true;
                StatusText.Text = $"{doneText} at {DateTime.Now:t}.";
            }
            catch (ProfileException ex)
            {
                StatusText.Text = $"{failText}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        if (succeeded && reload)
        {
            var token = _loadGuard.BeginLoad();
            await LoadAsync(token);
            // The reload writes its own status; the action's result is kept in front of it.
            if (!token.IsCancellationRequested)
                StatusText.Text = $"{doneText} at {DateTime.Now:t}.";
        }
    }

    private string? CountryCodeOrNull()
    {
        var code = CountryCodeBox.Text.Trim();
        return string.IsNullOrEmpty(code) ? null : code;
    }

    private static BitmapImage? DecodeQr(string qrBase64)
    {
        if (string.IsNullOrWhiteSpace(qrBase64)) return null;
        // The server may send a data URL; only the part after the comma is the image.
        var comma = qrBase64.IndexOf(',');
        var payload = qrBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0
            ? qrBase64[(comma + 1)..]
            : qrBase64;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(payload));
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    private static void OpenBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        ContentPanel.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            ContentPanel.IsEnabled = true;
        }
    }
}

/*
 * Shows the signed-in user's profile and lets the user change e-mail, password, phone, avatar and
 * the Google and WhatsApp links, approve a QR sign-in and ask to log out. LoadAsync reads the
 * profile and then the auth config, fills the fields through ShowProfile and then reads the
 * WhatsApp status. Results whose load token has been cancelled are dropped. Each profile change
 * goes through RunProfileActionAsync, which reports the outcome and by default starts a new
 * guarded load so the fields match the server. WhatsApp actions use their own client and refresh
 * only the WhatsApp status, and RunBusyAsync disables the whole content panel while any call runs.
 */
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
    /// <summary>
    /// Hands out the tokens that LoadAsync checks before it writes to the controls.
    /// </summary>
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
        // The first load runs when the control is loaded.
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
                // Called only after the profile read succeeds; if either call fails, nothing from
                // either call is shown.
                var config = await _profileClient.GetAuthConfigAsync();
                // A load superseded by a newer one leaves the fields to the newer load.
                if (token.IsCancellationRequested) return;
                ShowProfile(profile, config);
                StatusText.Text = string.Format(_locale.Get("profileTab.loadedAt"), DateTime.Now);
            }
            catch (ProfileException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = string.Format(_locale.Get("profileTab.loadFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }

            // The WhatsApp status is read even when the profile load failed. It uses the same
            // token, so it is also dropped when a newer load has superseded this one.
            await LoadWhatsAppStatusAsync(token);
        });
    }

    private void ShowProfile(UserProfile profile, ProfileAuthConfig config)
    {
        EmailText.Text = profile.Email ?? "-";
        // For a system root the role is placed in a localized format; otherwise the role string is
        // shown as it is.
        RoleText.Text = profile.IsSystemRoot ? string.Format(_locale.Get("profileTab.systemRoot"), profile.Role) : profile.Role;
        PhoneText.Text = string.IsNullOrWhiteSpace(profile.Phone)
            ? _locale.Get("profileTab.phoneNotBound")
            : $"{profile.CountryCode} {profile.Phone}".Trim();
        GoogleText.Text = profile.HasGoogle ? _locale.Get("profileTab.googleLinked") : _locale.Get("profileTab.googleNotLinked");
        TotpText.Text = profile.HasTotp ? _locale.Get("profileTab.totpEnabled") : _locale.Get("profileTab.totpNotEnabled");
        AvatarText.Text = string.IsNullOrWhiteSpace(profile.AvatarUrl) ? _locale.Get("profileTab.noAvatar") : profile.AvatarUrl;
        CreatedText.Text = profile.CreatedAt ?? "-";
        EmailBox.Text = profile.Email ?? string.Empty;

        // Linking needs the server's Google client id; without one only unlinking is offered.
        LinkGoogleButton.IsEnabled = !profile.HasGoogle && !string.IsNullOrWhiteSpace(config.GoogleClientId);
        UnlinkGoogleButton.IsEnabled = profile.HasGoogle;
        // Unbinding is offered only while a phone is bound.
        UnbindPhoneButton.IsEnabled = !string.IsNullOrWhiteSpace(profile.Phone);
        // The QR approval panel appears only when the server config enables QR login.
        QrLoginPanel.Visibility = config.QrLoginEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SaveEmailButton_Click(object sender, RoutedEventArgs e)
    {
        // The e-mail is trimmed before the empty check and before it is sent.
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email))
        {
            StatusText.Text = _locale.Get("profileTab.enterEmail");
            return;
        }

        // An empty current-password box is sent as null rather than as an empty string.
        var currentPassword = EmailPasswordBox.Password;
        await RunProfileActionAsync(
            () => _profileClient.UpdateProfileAsync(new ProfileUpdate(email, string.IsNullOrEmpty(currentPassword) ? null : currentPassword)),
            _locale.Get("profileTab.emailUpdated"),
            _locale.Get("profileTab.emailUpdateFailed"));
        // The password box is cleared after the call, whether it succeeded or failed.
        EmailPasswordBox.Clear();
    }

    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // No request is sent unless the current and new passwords are both non-empty and the new
        // one matches the confirmation.
        if (string.IsNullOrEmpty(CurrentPasswordBox.Password) || string.IsNullOrEmpty(NewPasswordBox.Password))
        {
            StatusText.Text = _locale.Get("profileTab.enterPasswords");
            return;
        }

        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = _locale.Get("profileTab.passwordMismatch");
            return;
        }

        var current = CurrentPasswordBox.Password;
        var next = NewPasswordBox.Password;
        await RunProfileActionAsync(
            () => _profileClient.ChangePasswordAsync(current, next),
            _locale.Get("profileTab.passwordChanged"),
            _locale.Get("profileTab.passwordChangeFailed"));
        // All three boxes are cleared after the call, whether it succeeded or failed.
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
    }

    private async void SendOtpButton_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        if (string.IsNullOrEmpty(phone))
        {
            StatusText.Text = _locale.Get("profileTab.enterPhone");
            return;
        }

        // No profile reload follows sending the code; only verifying it reloads the profile.
        await RunProfileActionAsync(
            () => _profileClient.SendPhoneOtpAsync(CountryCodeOrNull(), phone),
            _locale.Get("profileTab.otpSent"),
            _locale.Get("profileTab.otpSendFailed"),
            reload: false);
    }

    private async void VerifyPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        var code = OtpCodeBox.Text.Trim();
        if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
        {
            StatusText.Text = _locale.Get("profileTab.enterPhoneAndCode");
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.VerifyPhoneAsync(CountryCodeOrNull(), phone, code),
            _locale.Get("profileTab.phoneBound"),
            _locale.Get("profileTab.phoneVerifyFailed"));
        // Only the code box is cleared; the phone box keeps its text.
        OtpCodeBox.Text = string.Empty;
    }

    private async void UnbindPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is sent unless the user confirms.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("profileTab.unbindPhoneTitle"), _locale.Get("profileTab.unbindPhoneConfirm")))
        {
            return;
        }

        // The method group is passed directly because UnbindPhoneAsync takes no arguments.
        await RunProfileActionAsync(_profileClient.UnbindPhoneAsync, _locale.Get("profileTab.phoneUnbound"), _locale.Get("profileTab.phoneUnbindFailed"));
    }

    private async void UploadAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry limits the picker to PNG and JPEG files; the second allows any
        // file.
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
            // The whole file is read into memory before the upload. A read failure is reported
            // with the file's path and ends the handler here.
            bytes = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException ex)
        {
            StatusText.Text = string.Format(_locale.Get("profileTab.readFileFailed"), dialog.FileName, ex.Message);
            return;
        }

        // Only the file name, without its folder, is sent with the bytes.
        await RunProfileActionAsync(
            () => _profileClient.UploadAvatarAsync(bytes, Path.GetFileName(dialog.FileName)),
            _locale.Get("profileTab.avatarUploaded"),
            _locale.Get("profileTab.avatarUploadFailed"));
    }

    private async void LinkGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        var currentPassword = GooglePasswordBox.Password;
        // The password is checked before the browser opens, so a missing password never starts the
        // Google sign-in.
        if (string.IsNullOrEmpty(currentPassword))
        {
            StatusText.Text = _locale.Get("profileTab.enterPasswordToLinkGoogle");
            return;
        }

        // The browser sign-in yields the Google id token that the server links to this account.
        GoogleOAuthResult oauthResult;
        // The button is disabled during the browser sign-in. The finally block re-enables it,
        // including when the offline branch returns.
        LinkGoogleButton.IsEnabled = false;
        try
        {
            // OpenBrowser is handed to the OAuth client as the way to show its sign-in page.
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

        // A result counts only if it reports success and carries an id token. Otherwise the
        // client's error text is shown, or a localized fallback when there is none.
        if (!oauthResult.Success || string.IsNullOrEmpty(oauthResult.IdToken))
        {
            StatusText.Text = oauthResult.ErrorMessage ?? _locale.Get("profileTab.googleSignInIncomplete");
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.LinkGoogleAsync(oauthResult.IdToken, currentPassword),
            _locale.Get("profileTab.googleLinkedAt"),
            _locale.Get("profileTab.googleLinkFailed"));
        // The password box is cleared after the link call, whatever its outcome.
        GooglePasswordBox.Clear();
    }

    private async void UnlinkGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        var currentPassword = GooglePasswordBox.Password;
        if (string.IsNullOrEmpty(currentPassword))
        {
            StatusText.Text = _locale.Get("profileTab.enterPasswordToUnlinkGoogle");
            return;
        }

        // The password check comes before the confirmation, so the dialog is shown only when a
        // password was entered.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("profileTab.unlinkGoogleTitle"), _locale.Get("profileTab.unlinkGoogleConfirm")))
        {
            return;
        }

        await RunProfileActionAsync(
            () => _profileClient.UnlinkGoogleAsync(currentPassword),
            _locale.Get("profileTab.googleUnlinkedAt"),
            _locale.Get("profileTab.googleUnlinkFailed"));
        GooglePasswordBox.Clear();
    }

    private async void ApproveQrLoginButton_Click(object sender, RoutedEventArgs e)
    {
        var sessionId = QrSessionIdBox.Text.Trim();
        if (string.IsNullOrEmpty(sessionId))
        {
            StatusText.Text = _locale.Get("profileTab.enterQrSessionId");
            return;
        }

        // The approval is sent without a profile reload, and the session id box is cleared
        // afterwards whatever the outcome.
        await RunProfileActionAsync(
            () => _profileClient.ApproveQrLoginAsync(sessionId),
            _locale.Get("profileTab.qrLoginApproved"),
            _locale.Get("profileTab.qrLoginApproveFailed"),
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
                // The expiry is converted to local time before it is formatted into the message.
                WhatsAppMessageText.Text = string.Format(_locale.Get("profileTab.whatsAppExpires"), token.Message, token.ExpiresAt.ToLocalTime());
                // If the QR data cannot be decoded, the image stays empty while the link and the
                // message are still shown.
                WhatsAppQrImage.Source = DecodeQr(token.QrBase64);
                WhatsAppLinkPanel.Visibility = Visibility.Visible;
                StatusText.Text = _locale.Get("profileTab.whatsAppLinkHint");
            }
            catch (WhatsAppLinkException ex)
            {
                StatusText.Text = string.Format(_locale.Get("profileTab.whatsAppLinkFailed"), ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void OpenWhatsAppLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // When no link has been created yet, the button does nothing.
        if (!string.IsNullOrWhiteSpace(WhatsAppLinkBox.Text))
        {
            OpenBrowser(WhatsAppLinkBox.Text);
        }
    }

    private async void RefreshWhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        // With CancellationToken.None this status read is never dropped by the load guard.
        await RunBusyAsync(() => LoadWhatsAppStatusAsync(CancellationToken.None));
    }

    private async void UnlinkWhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), _locale.Get("profileTab.unlinkWhatsAppTitle"), _locale.Get("profileTab.unlinkWhatsAppConfirm")))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _whatsAppLinkClient.UnlinkAsync();
                WhatsAppLinkPanel.Visibility = Visibility.Collapsed;
                StatusText.Text = string.Format(_locale.Get("profileTab.whatsAppUnlinkedAt"), DateTime.Now);
            }
            catch (WhatsAppLinkException ex)
            {
                StatusText.Text = string.Format(_locale.Get("profileTab.whatsAppUnlinkFailed"), ex.Message);
                // On failure the method returns here, so the status is not read again.
                return;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
                return;
            }

            // After a successful unlink the status is read again so the status text and the Unlink
            // button follow the change.
            await LoadWhatsAppStatusAsync(CancellationToken.None);
        });
    }

    private async Task LoadWhatsAppStatusAsync(CancellationToken token)
    {
        try
        {
            var status = await _whatsAppLinkClient.GetStatusAsync();
            if (token.IsCancellationRequested) return;
            // When a phone is known, it is appended in parentheses after the status; otherwise
            // only the status is shown.
            WhatsAppStatusText.Text = string.IsNullOrWhiteSpace(status.PhoneE164)
                ? status.Status
                : $"{status.Status} ({status.PhoneE164})";
            // The button is disabled only for the status "unlinked", compared ignoring case, so
            // "Unlinked" also disables it; any other status keeps it enabled.
            UnlinkWhatsAppButton.IsEnabled = !string.Equals(status.Status, "unlinked", StringComparison.OrdinalIgnoreCase);
        }
        catch (WhatsAppLinkException ex)
        {
            if (token.IsCancellationRequested) return;
            WhatsAppStatusText.Text = string.Format(_locale.Get("profileTab.whatsAppStatusUnknown"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            WhatsAppStatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Only raises the event; clearing the session is left to the subscriber.
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs one profile call, reports it in the status line and, unless told otherwise, reloads
    /// the profile so the shown fields follow the change. The texts are formats: doneText gets the
    /// time, failText the error message.
    /// </summary>
    private async Task RunProfileActionAsync(Func<Task> action, string doneText, string failText, bool reload = true)
    {
        // Set inside the busy lambda and read after it, so the reload runs only after the action
        // succeeded.
        var succeeded = false;
        await RunBusyAsync(async () =>
        {
            try
            {
                await action();
                succeeded = true;
                StatusText.Text = string.Format(doneText, DateTime.Now);
            }
            catch (ProfileException ex)
            {
                StatusText.Text = string.Format(failText, ex.Message);
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The reload runs after RunBusyAsync has returned because LoadAsync calls RunBusyAsync
        // itself. A nested call's finally would re-enable the panel while the outer call was still
        // running.
        if (succeeded && reload)
        {
            var token = _loadGuard.BeginLoad();
            await LoadAsync(token);
            // The reload writes its own status; the action's result is kept in front of it.
            if (!token.IsCancellationRequested)
                StatusText.Text = string.Format(doneText, DateTime.Now);
        }
    }

    private string? CountryCodeOrNull()
    {
        var code = CountryCodeBox.Text.Trim();
        // A blank country code is sent as null rather than as an empty string.
        return string.IsNullOrEmpty(code) ? null : code;
    }

    private static BitmapImage? DecodeQr(string qrBase64)
    {
        // Blank input gives no image instead of an exception.
        if (string.IsNullOrWhiteSpace(qrBase64)) return null;
        // The server may send a data URL; only the part after the comma is the image.
        var comma = qrBase64.IndexOf(',');
        // Only a string starting with "data:" is cut at the first comma, so
        // "data:image/png;base64,AAAA" becomes "AAAA"; a plain base64 string is used whole.
        var payload = qrBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0
            ? qrBase64[(comma + 1)..]
            : qrBase64;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so afterwards the image no longer
            // depends on the MemoryStream.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(payload));
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler; without it,
    /// Process.Start would try to run the URL as a program.
    /// </summary>
    private static void OpenBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Disabling the whole content panel locks every button while a call runs. The finally block
    /// restores the panel and hides the bar even when the action throws.
    /// </summary>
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

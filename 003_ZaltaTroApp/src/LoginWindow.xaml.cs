/*
 * Runs the sign-in window: it edits the server URL with plain-HTTP warnings and confirmation, and
 * it offers password sign-in, account creation, Google sign-in and QR sign-in on switchable tabs.
 * Each sign-in path ends in CompleteLoginAsync, which stores or clears the token, waits for
 * SiteSelectionFlow and then closes the window. QR sign-in shares its session id, seconds
 * remaining, two timers and a generation counter across StartQrLoginAsync, PollQrOnceAsync and
 * StopQrPolling. StopQrPolling bumps the generation so that async work started earlier discards
 * its result.
 */
using System.Globalization;
using System.IO;
using ZaltaTro.App.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Vendor;
using VendorPortalClient = ZaltaTro.Core.Vendor.VendorPortalClient;

namespace ZaltaTro.App;

public partial class LoginWindow : Window
{
    // Resource keys for the transport warning colours.
    private const string BannerDangerKey = "DangerBrush";
    private const string BannerMutedKey = "TextMutedBrush";

    private readonly AuthClient _authClient;
    private readonly ICredentialStore _credentialStore;
    private readonly LocaleCatalog _locale;
    private readonly IGoogleOAuthClient _googleOAuthClient;
    private DispatcherTimer? _qrPollTimer;
    private DispatcherTimer? _qrCountdownTimer;
    private string? _qrSessionId;
    private int _qrSecondsRemaining;
    /// <summary>
    /// StartQrLoginAsync and StopQrPolling both increment this counter. Suppose the QR tab starts
    /// generation 1 and the user switches tabs before the server answers: StopQrPolling makes it 2,
    /// so the late result sees 1 != 2 and is dropped.
    /// </summary>
    private int _qrGeneration;

    public LoginWindow(AuthClient authClient, ICredentialStore credentialStore, LocaleCatalog locale, IGoogleOAuthClient googleOAuthClient)
    {
        InitializeComponent();
        _authClient = authClient;
        _credentialStore = credentialStore;
        _locale = locale;
        _googleOAuthClient = googleOAuthClient;

        ServerUrlBox.Text = ServerEndpoint.BaseUrl;
        // The server section starts collapsed for the default endpoint and expanded when a custom
        // one is in use.
        ServerExpander.IsExpanded = !ServerEndpoint.IsDefault;
        RefreshTransportWarning(ServerEndpoint.BaseUrl);
    }

    /// <summary>
    /// Plain-HTTP transport warning. Advisory only -- never blocks or
    /// rewrites the URL. Loopback http:// gets a calm note; any other
    /// plain-HTTP URL gets a danger warning.
    /// </summary>
    private void RefreshTransportWarning(string baseUrl)
    {
        // Loopback plain HTTP gets a muted brush and plain HTTP elsewhere gets the danger brush.
        // Any other classification clears and collapses the text, so a stale warning never
        // lingers.
        switch (ServerUrlTransport.Classify(baseUrl))
        {
            case ServerTransportRisk.PlainHttpLoopback:
                ServerUrlTransportWarningText.Foreground = (Brush)FindResource(BannerMutedKey);
                ServerUrlTransportWarningText.Text = _locale.Get("loginWindow.serverUrlPlainHttpLoopbackNote");
                ServerUrlTransportWarningText.Visibility = Visibility.Visible;
                break;
            case ServerTransportRisk.PlainHttp:
                ServerUrlTransportWarningText.Foreground = (Brush)FindResource(BannerDangerKey);
                ServerUrlTransportWarningText.Text = _locale.Get("loginWindow.serverUrlPlainHttpWarning");
                ServerUrlTransportWarningText.Visibility = Visibility.Visible;
                break;
            default:
                ServerUrlTransportWarningText.Text = string.Empty;
                ServerUrlTransportWarningText.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void ServerUrlApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation is asked only when the text normalizes and NeedsPlainHttpConfirmation
        // holds against the current URL. Text that fails to normalize skips this step and gets its
        // error from TrySet below. Declining returns before anything is saved.
        if (ServerUrlValidator.TryNormalize(ServerUrlBox.Text, out var normalized, out _)
            && ServerUrlTransport.NeedsPlainHttpConfirmation(normalized!, ServerEndpoint.BaseUrl)
            && !ConfirmationDialog.Ask(this,
                _locale.Get("loginWindow.serverUrlPlainHttpConfirmTitle"),
                string.Format(CultureInfo.CurrentCulture, _locale.Get("loginWindow.serverUrlPlainHttpConfirmBody"), normalized),
                _locale.Get("loginWindow.serverUrlPlainHttpWarning"),
                confirmLabel: _locale.Get("loginWindow.serverUrlPlainHttpConfirmButton")))
        {
            ServerUrlStatusText.Foreground = (Brush)FindResource("TextMutedBrush");
            ServerUrlStatusText.Text = _locale.Get("loginWindow.serverUrlPlainHttpDeclined");
            return;
        }

        // TrySet validates the raw text again and reports whether the endpoint changed. Any error
        // other than scheme or host is shown as "not a URL".
        if (!ServerEndpoint.TrySet(ServerUrlBox.Text, out var baseUrl, out var error, out var restartRequired))
        {
            ServerUrlStatusText.Foreground = (Brush)FindResource("DangerBrush");
            ServerUrlStatusText.Text = error switch
            {
                ServerUrlError.UnsupportedScheme => _locale.Get("loginWindow.serverUrlErrorScheme"),
                ServerUrlError.MissingHost => _locale.Get("loginWindow.serverUrlErrorHost"),
                _ => _locale.Get("loginWindow.serverUrlErrorNotAUrl")
            };
            return;
        }

        // Preferences are written only after TrySet succeeds. The box then shows the normalized
        // URL rather than what was typed.
        new UserPreferenceStore().SaveServerBaseUrl(baseUrl!);
        ServerUrlBox.Text = baseUrl;
        RefreshTransportWarning(baseUrl!);
        ServerUrlStatusText.Foreground = (Brush)FindResource("TextMutedBrush");
        ServerUrlStatusText.Text = _locale.Get(
            restartRequired ? "loginWindow.serverUrlSavedRestart" : "loginWindow.serverUrlUnchanged");

        // Report when the background service could not be given the new URL.
        var publishOutcome = App.MachineServerPublisher?.LastError;
        // A null publisher counts as no error. When an error exists it replaces the saved message
        // in danger colour, but the URL stays saved and the method carries on to clear the form.
        if (publishOutcome is not null)
        {
            ServerUrlStatusText.Foreground = (Brush)FindResource("DangerBrush");
            ServerUrlStatusText.Text = string.Format(
                CultureInfo.CurrentCulture,
                _locale.Get("loginWindow.serverUrlServiceNotUpdated"),
                publishOutcome);
        }

        if (!restartRequired)
        {
            return; // same URL re-applied; nothing signed-in-state changed.
        }

        // A new server endpoint means the entered credentials no longer
        // apply, so clear the sign-in form.
        EmailBox.Clear();
        PasswordBox.Clear();
        ErrorText.Text = "";
    }

    private void ModeTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the panels exist, so the
        // handler returns until SignInPanel is set.
        if (SignInPanel == null)
        {
            return;
        }

        ErrorText.Text = "";
        SignInPanel.Visibility = sender == SignInTab ? Visibility.Visible : Visibility.Collapsed;
        CreateAccountPanel.Visibility = sender == CreateAccountTab ? Visibility.Visible : Visibility.Collapsed;
        QrPanel.Visibility = sender == QrTab ? Visibility.Visible : Visibility.Collapsed;

        // Switching away from the QR tab (or anywhere) stops any in-flight
        // polling/countdown; selecting the QR tab (re)generates a fresh session.
        StopQrPolling();
        if (sender == QrTab)
        {
            // The task is discarded on purpose. Overlapping starts are resolved by the generation
            // check inside StartQrLoginAsync, not by awaiting here.
            _ = StartQrLoginAsync();
        }
    }

    private async Task StartQrLoginAsync()
    {
        // The UI is reset before the request, so an old code and countdown never show while a new
        // one is fetched.
        QrImage.Source = null;
        QrGeneratingText.Visibility = Visibility.Visible;
        QrRegenerateButton.Visibility = Visibility.Collapsed;
        QrCountdownText.Text = "";

        // The generation is captured before the await so that a tab switch or regenerate during
        // the request can be detected afterwards.
        var generation = ++_qrGeneration;
        var result = await _authClient.GenerateQrLoginAsync(true);
        if (generation != _qrGeneration)
        {
            return;
        }
        if (!result.Success)
        {
            ErrorText.Text = result.ErrorMessage;
            QrGeneratingText.Visibility = Visibility.Collapsed;
            QrRegenerateButton.Visibility = Visibility.Visible;
            return;
        }

        _qrSessionId = result.SessionId;
        _qrSecondsRemaining = result.ExpiresInSeconds;
        QrGeneratingText.Visibility = Visibility.Collapsed;
        // On success the data URI is assumed to be non-null.
        QrImage.Source = DecodeDataUriToBitmap(result.QrImageDataUri!);

        // The countdown text stays empty until the first tick. With ExpiresInSeconds 3, the ticks
        // show 2, then 1, then the expired text at 0. At 0 both timers stop and regenerate
        // appears.
        _qrCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _qrCountdownTimer.Tick += (_, _) =>
        {
            _qrSecondsRemaining--;
            QrCountdownText.Text = FormatQrCountdownText(_locale, _qrSecondsRemaining);
            if (_qrSecondsRemaining <= 0)
            {
                StopQrPolling();
                QrRegenerateButton.Visibility = Visibility.Visible;
            }
        };
        _qrCountdownTimer.Start();

        // Polling runs every 2 seconds, independently of the countdown. It stops on approval, on
        // expiry, or when StopQrPolling is called.
        _qrPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _qrPollTimer.Tick += async (_, _) => await PollQrOnceAsync();
        _qrPollTimer.Start();
    }

    private async Task PollQrOnceAsync()
    {
        // No session means no successful generate has run yet, so there is nothing to poll.
        if (_qrSessionId is null)
        {
            return;
        }

        var status = await _authClient.PollQrLoginStatusAsync(_qrSessionId);
        // Status strings are compared exactly and case-sensitively. Approval also needs a
        // LoginResult. Any other status leaves both timers running so the next tick polls again.
        if (status.Status == "approved" && status.LoginResult is not null)
        {
            // Polling stops before the login completes so that no further ticks fire while site
            // selection is awaited.
            StopQrPolling();
            await CompleteLoginAsync(status.LoginResult);
        }
        else if (status.Status == "expired")
        {
            StopQrPolling();
            QrCountdownText.Text = FormatQrCountdownText(_locale, 0);
            QrRegenerateButton.Visibility = Visibility.Visible;
        }
    }

    internal static string FormatQrCountdownText(LocaleCatalog locale, int secondsRemaining)
    {
        // Zero or below shows the expired text. Otherwise "{n}" in the localized template becomes
        // the number, so 45 yields the template with "45" in place of "{n}".
        if (secondsRemaining <= 0)
        {
            return locale.Get("loginWindow.qrExpired");
        }

        return locale.Get("loginWindow.qrExpiresIn").Replace("{n}", secondsRemaining.ToString());
    }

    private void StopQrPolling()
    {
        // The generation is bumped first so that a StartQrLoginAsync still awaiting will drop its
        // result. Nulling the timers makes repeated calls harmless.
        _qrGeneration++;
        _qrPollTimer?.Stop();
        _qrPollTimer = null;
        _qrCountdownTimer?.Stop();
        _qrCountdownTimer = null;
    }

    private void QrRegenerateButton_Click(object sender, RoutedEventArgs e)
    {
        _ = StartQrLoginAsync();
    }

    private static System.Windows.Media.Imaging.BitmapImage DecodeDataUriToBitmap(string dataUri)
    {
        // Everything after the first comma is treated as base64. With no comma, IndexOf gives -1
        // and the whole string is decoded. Invalid base64 throws FormatException.
        var commaIndex = dataUri.IndexOf(',');
        var base64 = dataUri[(commaIndex + 1)..];
        var bytes = Convert.FromBase64String(base64);

        var image = new System.Windows.Media.Imaging.BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be disposed when the method
        // returns. Freeze makes the image immutable and usable from any thread.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = _locale.Get("loginWindow.connecting");

        try
        {
            // IsChecked is nullable, so an indeterminate checkbox counts as not remembered.
            var rememberMe = RememberMeCheckBox.IsChecked == true;
            var result = await _authClient.LoginAsync(EmailBox.Text, PasswordBox.Password, rememberMe);

            // With remember-me off, persistToken is false, so any previously stored token is
            // cleared rather than kept.
            await CompleteLoginAsync(result, persistToken: rememberMe);
        }
        catch (Exception ex)
        {
            // Every failure, including network exceptions, ends here as text. The finally block
            // restores the button in all cases.
            ErrorText.Text = string.Format(_locale.Get("loginWindow.unexpectedError"), ex.Message);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
            SubmitButton.Content = _locale.Get("loginWindow.signInButton");
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        RegisterButton.IsEnabled = false;

        try
        {
            var registerResult = await _authClient.RegisterAsync(
                RegisterEmailBox.Text, RegisterPasswordBox.Password, RegisterConfirmPasswordBox.Password);

            if (!registerResult.Success)
            {
                ErrorText.Text = registerResult.ErrorMessage;
                return;
            }

            // Successful registration signs the new user in immediately, same as if
            // they had typed their credentials into the Sign In tab afterwards.
            var loginResult = await _authClient.LoginAsync(RegisterEmailBox.Text, RegisterPasswordBox.Password, rememberMe: true);
            await CompleteLoginAsync(loginResult);
        }
        catch (Exception ex)
        {
            ErrorText.Text = string.Format(_locale.Get("loginWindow.unexpectedError"), ex.Message);
        }
        finally
        {
            RegisterButton.IsEnabled = true;
        }
    }

    private async void GoogleSignInButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        GoogleSignInButton.IsEnabled = false;

        try
        {
            // OpenBrowser is passed as the callback the OAuth client uses to show its sign-in
            // page.
            var oauthResult = await _googleOAuthClient.AuthenticateAsync(OpenBrowser);
            if (!oauthResult.Success)
            {
                ErrorText.Text = oauthResult.ErrorMessage ?? "";
                return;
            }

            // On success the id token is assumed present. The same token is then exchanged for an
            // app login.
            var loginResult = await _authClient.LoginWithGoogleAsync(oauthResult.IdToken!, rememberMe: true);
            await CompleteLoginAsync(loginResult);
        }
        catch (Exception ex)
        {
            ErrorText.Text = string.Format(_locale.Get("loginWindow.unexpectedError"), ex.Message);
        }
        finally
        {
            GoogleSignInButton.IsEnabled = true;
        }
    }

    private async void GoogleRegisterButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        GoogleRegisterButton.IsEnabled = false;

        try
        {
            var oauthResult = await _googleOAuthClient.AuthenticateAsync(OpenBrowser);
            if (!oauthResult.Success)
            {
                ErrorText.Text = oauthResult.ErrorMessage ?? "";
                return;
            }

            // Registration and the later login reuse one Google id token, so the user goes through
            // the browser only once.
            var registerResult = await _authClient.RegisterWithGoogleAsync(oauthResult.IdToken!);
            if (!registerResult.Success)
            {
                ErrorText.Text = registerResult.ErrorMessage;
                return;
            }

            // Mirror RegisterButton_Click: sign the new user in immediately.
            var loginResult = await _authClient.LoginWithGoogleAsync(oauthResult.IdToken!, rememberMe: true);
            await CompleteLoginAsync(loginResult);
        }
        catch (Exception ex)
        {
            ErrorText.Text = string.Format(_locale.Get("loginWindow.unexpectedError"), ex.Message);
        }
        finally
        {
            GoogleRegisterButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// On failure the error is shown and the window stays open. On success the token is saved or
    /// cleared before site selection runs, and the window closes only after ProceedAfterLogin
    /// completes.
    /// </summary>
    private async Task CompleteLoginAsync(LoginResult loginResult, bool persistToken = true)
    {
        if (!loginResult.Success)
        {
            ErrorText.Text = loginResult.ErrorMessage;
            return;
        }

        PersistLoginToken(_credentialStore, loginResult.JwtToken, persistToken);

        await SiteSelectionFlow.ProceedAfterLogin(loginResult.JwtToken, _credentialStore, _locale);
        Close();
    }

    /// <summary>
    /// Only InvalidOperationException is swallowed. Any other store exception reaches the calling
    /// handler's catch and shows as an unexpected error, even though the login itself succeeded.
    /// </summary>
    internal static void PersistLoginToken(ICredentialStore credentialStore, string jwtToken, bool persistToken)
    {
        try
        {
            if (persistToken)
            {
                credentialStore.SaveToken(jwtToken);
            }
            else
            {
                credentialStore.ClearToken();
            }
        }
        catch (InvalidOperationException)
        {
            // Credential store unavailable — sign-in succeeded this session;
            // the user simply won't be remembered next launch.
        }
    }

    private static void OpenBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // The dialog is modal and owned by this window, so it stays on top and blocks sign-in
        // until closed.
        var dialog = new ResetPasswordDialog(_authClient) { Owner = this };
        dialog.ShowDialog();
    }

    private void OpenVendorPortalButton_Click(object sender, RoutedEventArgs e)
    {
        // The portal client is built from the base URL current at the moment of the click, so it
        // follows any URL applied earlier.
        var vendorClient = new VendorPortalClient(ServerEndpoint.BaseUrl, null);
        var portalWindow = new VendorPortalWindow(vendorClient, _locale);
        // Intentionally not modal.
        portalWindow.Show();
    }
}

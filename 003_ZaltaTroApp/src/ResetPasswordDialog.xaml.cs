/*
 * Resets a password in two steps through the shared AuthClient. The send handler requests a reset
 * for the typed email and, only on success, swaps the email panel for the token panel. The reset
 * handler then submits the token, new password and confirmation, and on success closes the dialog
 * with a true DialogResult.
 */
using ZaltaTro.Core.Auth;
using System;
using System.Windows;

namespace ZaltaTro.App;

/// <summary>
/// Two-step password reset: first request a token by email, then submit that token plus
/// the new password.
/// </summary>
public partial class ResetPasswordDialog : Window
{
    private readonly AuthClient _authClient;

    public ResetPasswordDialog(AuthClient authClient)
    {
        InitializeComponent();
        _authClient = authClient;
    }

    private async void SendResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the old messages first means text from an earlier attempt never stays on screen
        // next to the new outcome.
        ErrorText.Text = "";
        StatusText.Text = "";
        // Disabling the button while the request is in flight blocks repeat requests; the finally
        // turns it back on after success, an early return or an exception.
        SendResetButton.IsEnabled = false;
        try
        {
            var result = await _authClient.RequestResetAsync(ResetEmailBox.Text);
            if (!result.Success)
            {
                ErrorText.Text = result.ErrorMessage;
                return;
            }

            // The panels only switch on success, so after a failed request the user stays on the
            // email step and can retry.
            EmailStep.Visibility = Visibility.Collapsed;
            TokenStep.Visibility = Visibility.Visible;
            StatusText.Text = "If that email is registered, a reset link has been sent. Check your inbox.";
        }
        finally
        {
            SendResetButton.IsEnabled = true;
        }
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        ResetButton.IsEnabled = false;
        try
        {
            // Checking that the token is valid and the two passwords match is left to
            // ResetPasswordAsync; any failure shows its message and keeps the token step open.
            var result = await _authClient.ResetPasswordAsync(
                TokenBox.Text, NewPasswordBox.Password, ConfirmNewPasswordBox.Password);
            if (!result.Success)
            {
                ErrorText.Text = result.ErrorMessage;
                return;
            }

            StatusText.Text = "Password has been reset. You can now sign in.";
            // The caller receives true, which it can read as a completed reset.
            DialogResult = true;
            Close();
        }
        finally
        {
            ResetButton.IsEnabled = true;
        }
    }
}

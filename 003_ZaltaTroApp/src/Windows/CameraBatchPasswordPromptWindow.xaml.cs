/*
 * Asks once for a new login password covering a given number of cameras. The password must be
 * non-empty and typed identically in both boxes before it is exposed through ResultNewPassword and
 * the dialog closes with DialogResult true.
 */
using System;
using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Single-password modal for the camera batch IP configuration job — 设置所选摄像头
/// 的本地登录密码. The password is never displayed and never logged.
/// </summary>
public partial class CameraBatchPasswordPromptWindow : Window
{
    private readonly LocaleCatalog _locale;
    /// <summary>Populated only when <see cref="Window.DialogResult"/> is <c>true</c>. Never logged.</summary>
    public string ResultNewPassword { get; private set; }

    public CameraBatchPasswordPromptWindow(LocaleCatalog locale, int deviceCount)
    {
        InitializeComponent();
        _locale = locale;
        // The localized label receives the device count as {0}.
        DeviceCountText.Text = string.Format(_locale.Get("cameraBatchPasswordPrompt.deviceCountLabel"), deviceCount);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var newPassword = NewPasswordBox.Password;
        var confirmPassword = ConfirmPasswordBox.Password;
        // Null or empty input is rejected, but a whitespace-only password is accepted.
        if (string.IsNullOrEmpty(newPassword))
        {
            ErrorText.Text = _locale.Get("cameraBatchPasswordPrompt.passwordRequired");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // The comparison is ordinal, so the two entries must match character for character,
        // including case.
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            ErrorText.Text = _locale.Get("cameraBatchPasswordPrompt.passwordMismatch");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // Error text from an earlier failed attempt is left in place; the window closes anyway.
        ResultNewPassword = newPassword;
        DialogResult = true;
        Close();
    }
}

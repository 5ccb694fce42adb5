/*
 * Lets the user turn automatic start and lock-on-autostart on or off, reading and writing both
 * through a StartupSettingsService. RefreshAsync runs on load and after changes to bring the
 * checkboxes in line with the stored state. Exceptions are shown as localized error text rather
 * than thrown.
 */
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Startup;

namespace ZaltaTro.App.Windows;

public partial class StartupSettingsWindow : Window
{
    private readonly LocaleCatalog _locale;
    private readonly StartupSettingsService _service;
    /// <summary>
    /// Falls back to an empty path when the process path is unavailable.
    /// </summary>
    private readonly string _exePath = Environment.ProcessPath ?? string.Empty;

    public StartupSettingsWindow(LocaleCatalog locale)
    {
        InitializeComponent();
        _locale = locale;
        _service = CreateService();
        Loaded += async (_, _) => await RefreshAsync();
    }

    public static StartupSettingsService CreateService() =>
        new(new UiPreferencesStore(), new AutoStartManager(new RegistryRunKeyStore(), "ZaltaTro"));

    private async Task RefreshAsync()
    {
        try
        {
            var snap = await _service.GetSnapshotAsync(_exePath).ConfigureAwait(true);
            // Only On checks the box; a Stale entry leaves it unchecked and shows the stale notice
            // instead.
            AutoStartCheckBox.IsChecked = snap.AutoStart == AutoStartState.On;
            StaleText.Visibility = snap.AutoStart == AutoStartState.Stale ? Visibility.Visible : Visibility.Collapsed;
            LockCheckBox.IsChecked = snap.LockOnAutostart;
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void AutoStartCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _service.SetAutoStart(AutoStartCheckBox.IsChecked == true, _exePath);
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }

        // Refreshes even after a failed change, so the checkbox falls back to the actual
        // registered state.
        await RefreshAsync();
    }

    private async void LockCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SetLockOnAutostartAsync(LockCheckBox.IsChecked == true).ConfigureAwait(true);
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowError(ex);
            // Refreshes only on failure, which reverts the checkbox to the stored value.
            await RefreshAsync();
        }
    }

    private void ShowError(Exception ex)
    {
        ErrorText.Text = string.Format(_locale.Get("startupSettings.error"), ex.Message);
        ErrorText.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Reads one channel's image settings when the window is shown and writes the full set back on
 * Save, closing only if the write returns without an NvrException. The Loaded handler fills the
 * sliders and checkboxes, using 50 for unset numbers and false for unset flags. Save then sends
 * every control's value, so these fallbacks are written to the NVR as real values. Load and save
 * failures share one error line, which nothing in this window hides again once it is shown.
 */
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Modal for an NVR channel's image settings: brightness, contrast, saturation, sharpness,
/// mirror/flip and WDR. It reads them through `INvrClient.GetImageSettingsAsync` and writes them
/// back through `SetImageSettingsAsync`.
/// </summary>
public partial class NvrImageSettingsWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;

    public NvrImageSettingsWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId, int channelId, string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        ChannelLabelText.Text = channelLabel;
        // The read starts when the window is shown instead of inside the constructor, which stays
        // synchronous.
        Loaded += NvrImageSettingsWindow_Loaded;
    }

    private async void NvrImageSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            var settings = await _nvrClient.GetImageSettingsAsync(_nvrId, _channelId);
            // A null from the NVR becomes 50, the same value a real 50 would show, so the form
            // cannot tell the two apart.
            BrightnessSlider.Value = settings.Brightness ?? 50;
            ContrastSlider.Value = settings.Contrast ?? 50;
            SaturationSlider.Value = settings.Saturation ?? 50;
            SharpnessSlider.Value = settings.Sharpness ?? 50;
            MirrorCheckBox.IsChecked = settings.Mirror ?? false;
            FlipCheckBox.IsChecked = settings.Flip ?? false;
            WdrCheckBox.IsChecked = settings.WdrEnabled ?? false;
            WdrLevelSlider.Value = settings.WdrLevel ?? 50;
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // The loading panel is hidden whether the read succeeded or failed.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Save is disabled while the write is awaited so a second click cannot send a
            // duplicate request.
            SaveButton.IsEnabled = false;
            // The int casts truncate slider values, for example 62.9 becomes 62.
            var settings = new NvrImageSettings(
                Brightness: (int)BrightnessSlider.Value,
                Contrast: (int)ContrastSlider.Value,
                Saturation: (int)SaturationSlider.Value,
                Sharpness: (int)SharpnessSlider.Value,
                Mirror: MirrorCheckBox.IsChecked ?? false,
                Flip: FlipCheckBox.IsChecked ?? false,
                WdrEnabled: WdrCheckBox.IsChecked ?? false,
                WdrLevel: (int)WdrLevelSlider.Value);
            await _nvrClient.SetImageSettingsAsync(_nvrId, _channelId, settings);
            // On failure the window stays open with the error shown, and finally turns Save back
            // on.
            Close();
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}

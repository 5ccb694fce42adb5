/*
 * Reads one channel's motion-detection values when the window is shown, then on Save asks the user
 * to confirm the exact values before writing them and closing. If the NVR leaves Enabled or
 * Sensitivity unset, the form shows false and 50, and a confirmed Save sends those values. An
 * NvrException from the load or the save goes to one shared error line, which nothing in this
 * window hides again once it is shown.
 */
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Modal for an NVR channel's motion-detection configuration. It loads the NVR's own
/// `Enabled`/`Sensitivity` values through <c>INvrClient.GetMotionDetectionAsync</c>, with defaults
/// where they are unset. After the user confirms through <see cref="ConfirmationDialog"/>, it writes
/// them back through <c>SetMotionDetectionAsync</c>.
/// </summary>
public partial class NvrMotionDetectionWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    private readonly string _channelLabel;

    public NvrMotionDetectionWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId, int channelId, string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        _channelLabel = channelLabel;
        ChannelLabelText.Text = channelLabel;
        Loaded += NvrMotionDetectionWindow_Loaded;
    }

    private async void NvrMotionDetectionWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            var motion = await _nvrClient.GetMotionDetectionAsync(_nvrId, _channelId);
            // Unset Enabled shows as unchecked and unset Sensitivity as 50, the same as real
            // values of false and 50.
            EnabledCheckBox.IsChecked = motion.Enabled ?? false;
            SensitivitySlider.Value = motion.Sensitivity ?? 50;
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The message is built from the same control values the request below sends, including the
        // int-truncated sensitivity. Declining returns before anything is disabled or sent.
        if (!ConfirmationDialog.Ask(Owner, "Confirm motion detection change",
            $"Change motion detection for \"{_channelLabel}\" (NVR {_nvrId}, channel {_channelId}) to Enabled={EnabledCheckBox.IsChecked ?? false}, Sensitivity={(int)SensitivitySlider.Value} now? This pushes a real config change to the device."))
            return;

        try
        {
            // Save is disabled during the write to block a duplicate submit, and finally turns it
            // back on.
            SaveButton.IsEnabled = false;
            var motion = new NvrMotionDetection(
                Enabled: EnabledCheckBox.IsChecked ?? false,
                Sensitivity: (int)SensitivitySlider.Value);
            await _nvrClient.SetMotionDetectionAsync(_nvrId, _channelId, motion);
            // Close runs only after the write returns without an NvrException. On failure the
            // window stays open showing the error.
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

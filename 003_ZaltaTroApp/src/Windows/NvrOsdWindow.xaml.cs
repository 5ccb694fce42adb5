/*
 * Edits the on-screen display settings of one NVR channel. On load, it fetches the current name
 * and date/time toggles through the NVR client and fills the form. Save sends the edited form back
 * and closes the window. If either call fails with an NvrException, the window stays open and
 * shows an inline error.
 */
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class NvrOsdWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;

    public NvrOsdWindow(
        INvrClient nvrClient,
        LocaleCatalog locale,
        int nvrId,
        int channelId,
        string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        ChannelLabelText.Text = channelLabel;

        Loaded += NvrOsdWindow_Loaded;
    }

    private async void NvrOsdWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            NvrOsd osd = await _nvrClient.GetOsdAsync(_nvrId, _channelId);
            // Null values from the device become an empty name and unchecked boxes, so the form
            // always has editable values.
            NameBox.Text = osd.Name ?? "";
            DateEnabledCheckBox.IsChecked = osd.DateEnabled ?? false;
            TimeEnabledCheckBox.IsChecked = osd.TimeEnabled ?? false;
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
        try
        {
            // Save stays disabled while the write is in flight, so a second click cannot send a
            // duplicate. The finally block re-enables it, including after a failure that leaves
            // the window open.
            SaveButton.IsEnabled = false;
            var osd = new NvrOsd(
                Name: NameBox.Text.Trim(),
                DateEnabled: DateEnabledCheckBox.IsChecked ?? false,
                TimeEnabled: TimeEnabledCheckBox.IsChecked ?? false);
            await _nvrClient.SetOsdAsync(_nvrId, _channelId, osd);
            // The window closes only after SetOsdAsync succeeds; an NvrException skips this line
            // so the user can retry.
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

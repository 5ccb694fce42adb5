/*
 * Reads channel and bandwidth text, sends whichever is filled as a radio update for the AP with
 * the given MAC, and records success in a flag that CanAdvance returns to the wizard. Unlike the
 * network step, the button pushes straight away with no confirmation prompt.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboards AP radio settings — push-only; Reconfigure never pulls. Pushes the channel
/// and/or bandwidth to the first radio band via
/// <c>IApConfigMacClient.UpdateRadioAsync</c> and only permits Next once the push succeeds.
/// </summary>
public partial class ApOnboardRadioStep : UserControl
{
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly string _mac;
    /// <summary>
    /// Becomes true only after UpdateRadioAsync returns without throwing, and it is never cleared.
    /// </summary>
    private bool _pushed;

    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public ApOnboardRadioStep(IApConfigMacClient apConfigMacClient, string mac)
    {
        InitializeComponent();
        _apConfigMacClient = apConfigMacClient;
        _mac = mac;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e) => await PushAsync();

    public async Task<bool> PushAsync()
    {
        var channel = ChannelBox.Text;
        var bandwidth = BandwidthBox.Text;

        if (string.IsNullOrWhiteSpace(channel) && string.IsNullOrWhiteSpace(bandwidth))
        {
            StatusText.Text = "Enter a Channel and/or Bandwidth value.";
            return false;
        }

        PushButton.IsEnabled = false;
        try
        {
            // Whitespace-only input maps to null, and other text passes untrimmed. With the
            // channel filled and the bandwidth blank, only the channel slot of the first band
            // carries a value. The remaining band slots and both later arguments are always null.
            var update = new RadioUpdate(
                new RadioBandUpdate(null, string.IsNullOrWhiteSpace(channel) ? null : channel, string.IsNullOrWhiteSpace(bandwidth) ? null : bandwidth, null, null, null),
                null,
                null);
            await _apConfigMacClient.UpdateRadioAsync(_mac, update);
            _pushed = true;
            StatusText.Text = "Radio pushed. Click Next to continue.";
            return true;
        }
        catch (ApConfigMacException ex)
        {
            StatusText.Text = $"Push failed: {ex.Message}";
            return false;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
            return false;
        }
        finally
        {
            // Runs on every exit, so the button is re-enabled after a caught failure and stays
            // disabled once any push has succeeded.
            PushButton.IsEnabled = !_pushed;
        }
    }
}

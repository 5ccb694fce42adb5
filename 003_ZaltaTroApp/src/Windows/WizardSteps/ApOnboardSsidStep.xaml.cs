/*
 * Sends a required SSID name as the first band's SSID in an update to the AP with the given MAC.
 * The wizard can advance through CanAdvance only after that call succeeds.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboards AP SSID settings — push-only; Reconfigure never pulls. Pushes the SSID name to
/// the first radio band via <c>IApConfigMacClient.UpdateSsidAsync</c> and only permits Next once
/// the push succeeds.
/// </summary>
public partial class ApOnboardSsidStep : UserControl
{
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly string _mac;
    private bool _pushed;

    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public ApOnboardSsidStep(IApConfigMacClient apConfigMacClient, string mac)
    {
        InitializeComponent();
        _apConfigMacClient = apConfigMacClient;
        _mac = mac;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e) => await PushAsync();

    public async Task<bool> PushAsync()
    {
        var ssid = SsidBox.Text;

        // Whitespace-only input is rejected here, while a valid name is sent exactly as typed,
        // including any leading or trailing spaces.
        if (string.IsNullOrWhiteSpace(ssid))
        {
            StatusText.Text = "SSID is required.";
            return false;
        }

        PushButton.IsEnabled = false;
        try
        {
            // Only the first slot of the first band is filled; every other band field and both
            // later arguments are null.
            var update = new SsidUpdate(new SsidBandUpdate(ssid, null, null, null, null, null), null, null);
            await _apConfigMacClient.UpdateSsidAsync(_mac, update);
            _pushed = true;
            StatusText.Text = "SSID pushed. Click Next to continue.";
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
            // After a success the button stays disabled, which blocks further pushes from the UI;
            // after a caught failure it is re-enabled.
            PushButton.IsEnabled = !_pushed;
        }
    }
}

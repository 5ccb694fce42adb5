/*
 * Validates a management IP and an optional VLAN, then sends them with an optional install
 * location as a config update for the switch with the given device id. Success sets the flag that
 * CanAdvance returns. Client and network errors are shown in the status text, and the button is
 * re-enabled.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboards switch management config — push-only; Reconfigure never pulls. Pushes management
/// IP/VLAN via <c>ISwitchConfigClient.UpdateConfigAsync</c> and only permits Next once
/// the push succeeds.
/// </summary>
public partial class SwitchOnboardStep : UserControl
{
    private readonly ISwitchConfigClient _switchConfigClient;
    private readonly int _deviceId;
    private bool _pushed;

    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public SwitchOnboardStep(ISwitchConfigClient switchConfigClient, int deviceId)
    {
        InitializeComponent();
        _switchConfigClient = switchConfigClient;
        _deviceId = deviceId;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e) => await PushAsync();

    public async Task<bool> PushAsync()
    {
        var ip = IpBox.Text;

        if (string.IsNullOrWhiteSpace(ip))
        {
            StatusText.Text = "Management IP is required.";
            return false;
        }

        // Blank VLAN text leaves mgmtVlan null; otherwise int.TryParse must accept the text. For
        // example, " 20 " yields 20 and "-3" yields -3, but "20a" or "1.5" stops the push before
        // the button is disabled.
        int? mgmtVlan = null;
        if (!string.IsNullOrWhiteSpace(MgmtVlanBox.Text))
        {
            if (!int.TryParse(MgmtVlanBox.Text, out var parsed))
            {
                StatusText.Text = "Management VLAN must be a number.";
                return false;
            }
            mgmtVlan = parsed;
        }

        PushButton.IsEnabled = false;
        try
        {
            // Name is always null, and the IP is sent untrimmed; a blank install location becomes
            // null.
            var update = new SwitchConfigUpdate(
                Name: null,
                Ip: ip,
                InstallLocation: string.IsNullOrWhiteSpace(InstallLocationBox.Text) ? null : InstallLocationBox.Text,
                MgmtVlan: mgmtVlan);
            await _switchConfigClient.UpdateConfigAsync(_deviceId, update);
            _pushed = true;
            StatusText.Text = "Switch config pushed. Click Next to continue.";
            return true;
        }
        catch (SwitchConfigException ex)
        {
            StatusText.Text = $"Push failed: {ex.Message}";
            return false;
        }
        catch (HttpRequestException)
        {
            // An HttpRequestException shows the shared localized offline message; other exception
            // types are not caught here.
            StatusText.Text = L("common.offlineError");
            return false;
        }
        finally
        {
            PushButton.IsEnabled = !_pushed;
        }
    }
}

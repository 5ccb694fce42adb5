/*
 * Collects up to three WAN static fields, asks the user to retype the device MAC, and sends the
 * filled ones as one network update to the AP addressed by that MAC. Success sets the flag that
 * CanAdvance reports and leaves the push button disabled. A rejected or unreachable push shows a
 * status message and re-enables the button for another try.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboards AP network settings — push-only; Reconfigure never pulls. Pushes WAN via
/// <c>IApConfigMacClient.UpdateNetworkAsync</c> and only permits Next once the push succeeds.
/// </summary>
public partial class ApOnboardNetworkStep : UserControl
{
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly string _mac;
    /// <summary>
    /// Set only after a successful push and never reset, so CanAdvance stays true for the life of
    /// this step.
    /// </summary>
    private bool _pushed;

    /// <summary>
    /// Falls back to the key itself when no catalog is loaded or the catalog has no entry for the
    /// key.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public ApOnboardNetworkStep(IApConfigMacClient apConfigMacClient, string mac)
    {
        InitializeComponent();
        _apConfigMacClient = apConfigMacClient;
        _mac = mac;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e)
    {
        // The typed confirmation sits in the click handler, not in PushAsync, so it gates only the
        // button path; if the user cancels, nothing is sent.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Confirm network change",
                $"Changing network settings on {_mac} can disconnect the device if the values are wrong. " +
                "Type the device MAC to confirm.", _mac))
            return;
        await PushAsync();
    }

    public async Task<bool> PushAsync()
    {
        var wanIp = WanIpBox.Text;
        var wanNetmask = WanNetmaskBox.Text;
        var wanGateway = WanGatewayBox.Text;

        if (string.IsNullOrWhiteSpace(wanIp) &&
            string.IsNullOrWhiteSpace(wanNetmask) &&
            string.IsNullOrWhiteSpace(wanGateway))
        {
            StatusText.Text = "Enter at least one WAN field.";
            return false;
        }

        PushButton.IsEnabled = false;
        try
        {
            // Blank or whitespace-only boxes become null, while filled text is sent untrimmed.
            // With only the IP box filled, StaticIp carries that text and the netmask and gateway
            // are null.
            var update = new NetworkUpdate(
                new WanUpdate(
                    WanType: null,
                    PppoeUser: null,
                    PppoePass: null,
                    StaticIp: string.IsNullOrWhiteSpace(wanIp) ? null : wanIp,
                    StaticNetmask: string.IsNullOrWhiteSpace(wanNetmask) ? null : wanNetmask,
                    StaticGateway: string.IsNullOrWhiteSpace(wanGateway) ? null : wanGateway,
                    Dns1: null,
                    Dns2: null),
                null);
            await _apConfigMacClient.UpdateNetworkAsync(_mac, update);
            _pushed = true;
            StatusText.Text = "Network pushed. Click Next to continue.";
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
            PushButton.IsEnabled = !_pushed;
        }
    }
}

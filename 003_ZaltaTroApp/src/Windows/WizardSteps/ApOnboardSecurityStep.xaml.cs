/*
 * Requires an encryption value, optionally adds the passphrase, and sends both as a security
 * update for the first band of the AP with the given MAC. A successful push sets the flag that
 * CanAdvance returns. Failures are reported in the status text, and the button is re-enabled.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboards AP security settings — push-only; Reconfigure never pulls. Pushes encryption mode
/// (and an optional passphrase) via <c>IApConfigMacClient.UpdateSecurityAsync</c> and only
/// permits Next once the push succeeds.
/// </summary>
public partial class ApOnboardSecurityStep : UserControl
{
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly string _mac;
    private bool _pushed;

    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public ApOnboardSecurityStep(IApConfigMacClient apConfigMacClient, string mac)
    {
        InitializeComponent();
        _apConfigMacClient = apConfigMacClient;
        _mac = mac;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e) => await PushAsync();

    public async Task<bool> PushAsync()
    {
        var encryption = EncryptionBox.Text;

        if (string.IsNullOrWhiteSpace(encryption))
        {
            StatusText.Text = "Encryption is required.";
            return false;
        }

        PushButton.IsEnabled = false;
        try
        {
            // The passphrase is dropped only when empty, not when whitespace, so a passphrase of
            // spaces is sent as typed. The encryption text is sent untrimmed once it passes the
            // blank check.
            var update = new SecurityUpdate(
                new SecurityBandUpdate(encryption, string.IsNullOrEmpty(PasswordBox.Password) ? null : PasswordBox.Password, null),
                null,
                null);
            await _apConfigMacClient.UpdateSecurityAsync(_mac, update);
            _pushed = true;
            StatusText.Text = "Security pushed. Click Next to continue.";
            return true;
        }
        catch (ApConfigMacException ex)
        {
            StatusText.Text = $"Push failed: {ex.Message}";
            return false;
        }
        catch (HttpRequestException)
        {
            // Network-level failures get the shared localized offline message instead of exception
            // text; the exception message is shown only for the client's own ApConfigMacException.
            StatusText.Text = L("common.offlineError");
            return false;
        }
        finally
        {
            PushButton.IsEnabled = !_pushed;
        }
    }
}

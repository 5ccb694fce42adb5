/*
 * Pushes one access point's mesh setting, addressed by its MAC, and a successful push is what lets
 * the wizard advance. PushAsync reads the checkbox, sends the update and sets _pushed, which
 * CanAdvance returns. The push button is disabled while the request runs and stays disabled once a
 * push has succeeded.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Onboarding wizard step -- pushes the selected mac's mesh configuration via
/// <see cref="IApConfigMacClient.UpdateMeshAsync"/>.
/// </summary>
public partial class ApOnboardMeshStep : UserControl
{
    private readonly IApConfigMacClient _apConfigMacClient;
    private readonly string _mac;
    private bool _pushed;
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public ApOnboardMeshStep(IApConfigMacClient apConfigMacClient, string mac)
    {
        InitializeComponent();
        _apConfigMacClient = apConfigMacClient;
        _mac = mac;
    }

    public bool CanAdvance() => _pushed;

    private async void PushButton_Click(object sender, RoutedEventArgs e)
    {
        await PushAsync();
    }

    public async Task<bool> PushAsync()
    {
        PushButton.IsEnabled = false;
        try
        {
            // CheckBox.IsChecked is a nullable bool, so an indeterminate box is passed on as null.
            var update = new MeshUpdate(EnabledCheckBox.IsChecked);
            await _apConfigMacClient.UpdateMeshAsync(_mac, update);
            // Set only after UpdateMeshAsync returns; any exception skips it and leaves the step
            // blocked.
            _pushed = true;
            StatusText.Text = "Mesh pushed. Click Next to continue.";
            return true;
        }
        catch (ApConfigMacException ex)
        {
            StatusText.Text = $"Push failed: {ex.Message}";
            return false;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
            return false;
        }
        finally
        {
            // Re-enabled after a failure so the user can retry; a successful push keeps it off.
            PushButton.IsEnabled = !_pushed;
        }
    }
}

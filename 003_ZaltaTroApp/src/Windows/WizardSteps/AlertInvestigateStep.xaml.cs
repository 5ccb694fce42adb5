/*
 * Shows one alert's details and lets the user acknowledge it, and acknowledgement is what lets the
 * wizard move past this step. The constructor fills the labels and treats an alert that is already
 * acknowledged as done. AcknowledgeAsync picks the client call from the alert's Source and records
 * success in _acknowledged, which CanAdvance reports. It re-enables the button only while the
 * alert is still unacknowledged.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Alerts;

namespace ZaltaTro.App.Windows.WizardSteps;

/// <summary>
/// Alert wizard step -- shows the selected alert's severity/device/site/created, and an
/// "Acknowledge" button.
/// </summary>
public partial class AlertInvestigateStep : UserControl
{
    private readonly IAlertInboxClient _alertInboxClient;
    private readonly AlertInboxItem _alert;
    private bool _acknowledged;
    /// <summary>
    /// Looks the key up in the shared catalog; if the catalog is unset or returns null, the raw key
    /// is shown instead.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public AlertInvestigateStep(IAlertInboxClient alertInboxClient, AlertInboxItem alert)
    {
        InitializeComponent();
        _alertInboxClient = alertInboxClient;
        _alert = alert;

        SummaryText.Text = $"[{alert.Severity}] {alert.Message}";
        DeviceText.Text = alert.DeviceName ?? L("dashboardTab.unknownDevice");
        SiteText.Text = alert.SiteName ?? L("alertInvestigateStep.unknownSite");
        CreatedAtText.Text = alert.CreatedAt;

        // An alert acknowledged before the step opened counts as done, so CanAdvance is true
        // without any click and the button stays disabled.
        if (alert.Acknowledged)
        {
            _acknowledged = true;
            AcknowledgeButton.IsEnabled = false;
            StatusText.Text = string.Format(L("alertInvestigateStep.alreadyAcknowledgedAt"), alert.AcknowledgedAt);
        }
    }

    public bool CanAdvance() => _acknowledged;

    /// <summary>
    /// The handler discards AcknowledgeAsync's bool; the outcome reaches the user only through
    /// StatusText.
    /// </summary>
    private async void AcknowledgeButton_Click(object sender, RoutedEventArgs e)
    {
        await AcknowledgeAsync();
    }

    public async Task<bool> AcknowledgeAsync()
    {
        // Disabled for the duration of the request so a second click cannot send a duplicate
        // acknowledge.
        AcknowledgeButton.IsEnabled = false;
        try
        {
            // Only a Source of exactly "fault" uses AcknowledgeAlertAsync; every other value,
            // including null, goes to the history endpoint.
            var result = _alert.Source == "fault"
                ? await _alertInboxClient.AcknowledgeAlertAsync(_alert.Id)
                : await _alertInboxClient.AcknowledgeHistoryAlertAsync(_alert.Id);

            if (result.Success)
            {
                _acknowledged = true;
                StatusText.Text = L("alertInvestigateStep.acknowledgedClickNext");
                return true;
            }

            StatusText.Text = string.Format(L("alertInboxTab.acknowledgeFailed"), result.Message);
            return false;
        }
        catch (AlertInboxException ex)
        {
            StatusText.Text = string.Format(L("alertInboxTab.failedToAcknowledgeError"), ex.Message);
            return false;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            StatusText.Text = L("common.offlineError");
            return false;
        }
        finally
        {
            // Runs after success, failure or an uncaught exception, so the button comes back for a
            // retry unless the acknowledge succeeded.
            AcknowledgeButton.IsEnabled = !_acknowledged;
        }
    }
}

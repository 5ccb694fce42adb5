using System.Net.Http;
using System.Windows;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Dialog for the "Scan QR Config" paste flow: the operator pastes a QR
/// configuration payload; this window parses it (QrConfigPayloadParser) and
/// hands it to the import client.
/// </summary>
public partial class QrConfigImportWindow
{
    private readonly IQrConfigImportClient _client;
    private readonly LocaleCatalog _locale;

    public QrConfigImportWindow(IQrConfigImportClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        Title = _locale.Get("deviceListTab.qrScanTitle");
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        QrConfigPayload payload;
        try
        {
            // Parse failures are reported and return before the button is disabled, so the finally
            // block never runs for them.
            payload = QrConfigPayloadParser.Parse(PayloadBox.Text);
        }
        catch (QrConfigPayloadException ex)
        {
            StatusText.Text = ex.Message;
            return;
        }

        try
        {
            // Disabled during the request so a second click cannot start a parallel import.
            ImportButton.IsEnabled = false;
            await _client.ImportAsync(payload);
            StatusText.Text = _locale.Get("deviceListTab.qrScanComplete");
        }
        catch (QrConfigImportException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("deviceListTab.offline");
        }
        finally
        {
            ImportButton.IsEnabled = true;
        }
    }
}

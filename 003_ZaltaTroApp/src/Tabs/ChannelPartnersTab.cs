/*
 * Runs a two-step flow in which the user first authenticates from the regular session and then
 * submits serial numbers for a bulk pre-claim tied to a customer email. The authenticate handler
 * reveals the claim panel only on success. The submit handler parses and validates the input,
 * sends one bulk request, and fills the results grid and summary counts from the response. All
 * user-facing text comes from the locale catalog, and HTTP failures show a shared network-error
 * message.
 */
using System.Linq;
using System.Net.Http;
using System.Windows;
using ZaltaTro.Core.Channel;
using ZaltaTro.Core.Localization;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace ZaltaTro.App.Tabs;

public partial class ChannelPartnersTab : WpfUserControl
{
    private readonly ISadminSessionClient _sessionClient;
    private readonly IChannelPartnerClient _client;
    private readonly LocaleCatalog _locale;

    public ChannelPartnersTab(ISadminSessionClient sessionClient, IChannelPartnerClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _sessionClient = sessionClient;
        _client = client;
        _locale = locale;
    }

    private async void AuthenticateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled while the call is in flight, and the finally block
            // re-enables it on every path, including a failed or thrown result.
            AuthenticateButton.IsEnabled = false;
            StatusText.Text = _locale.Get("channelPartners.enabling");
            var result = await _sessionClient.AuthenticateFromRegularSessionAsync();
            if (!result.Success)
            {
                StatusText.Text = string.Format(_locale.Get("channelPartners.enableFailed"), result.ErrorMessage);
                return;
            }

            // The panels are swapped only here, after a successful result, so the claim form stays
            // hidden until authentication works.
            AuthenticationPanel.Visibility = Visibility.Collapsed;
            ClaimPanel.Visibility = Visibility.Visible;
            StatusText.Text = string.Empty;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("channelPartners.networkError");
        }
        finally
        {
            AuthenticateButton.IsEnabled = true;
        }
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Consecutive separators leave empty pieces that are dropped, and entries are trimmed. For
        // example, "A1, A2\r\n\r\nA3;" gives A1, A2, A3. Duplicates are kept.
        var serials = SerialNumbersBox.Text
            .Split(['\r', '\n', ',', ';'], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .ToList();
        if (serials.Count == 0)
        {
            StatusText.Text = _locale.Get("channelPartners.noSerials");
            return;
        }
        // Exactly 200 entries is allowed. Anything above that is rejected before any request is
        // sent.
        if (serials.Count > 200)
        {
            StatusText.Text = _locale.Get("channelPartners.maxItems");
            return;
        }
        if (string.IsNullOrWhiteSpace(CustomerEmailBox.Text))
        {
            StatusText.Text = _locale.Get("channelPartners.emailRequired");
            return;
        }

        try
        {
            SubmitButton.IsEnabled = false;
            StatusText.Text = _locale.Get("channelPartners.submitting");
            // The security code is not validated. It is trimmed and sent even when empty.
            var request = new BulkPreClaimRequest(serials, CustomerEmailBox.Text.Trim(), SecurityCodeBox.Text.Trim());
            var result = await _client.PreClaimBulkAsync(request);
            // Each row's serial falls back from the input value to the returned serial, then to
            // empty. Its message falls back from Error to Message.
            ResultsGrid.ItemsSource = result.Results.Select(item => new ClaimResultRow(
                item.SerialNumberInput ?? item.SerialNumber ?? string.Empty,
                item.Ok ? _locale.Get("channelPartners.succeeded") : _locale.Get("channelPartners.failed"),
                item.Error ?? item.Message ?? string.Empty,
                item.Ok)).ToList();
            // Invariant culture keeps the counts free of locale-specific digit grouping.
            SummaryTotalText.Text = result.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SummarySucceededText.Text = result.Succeeded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SummaryFailedText.Text = result.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ResultSummaryPanel.Visibility = Visibility.Visible;
            StatusText.Text = string.Format(_locale.Get("channelPartners.summary"), result.Total, result.Succeeded, result.Failed, result.CustomerEmail);
        }
        catch (ChannelPartnerException ex)
        {
            StatusText.Text = string.Format(_locale.Get("channelPartners.requestFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("channelPartners.networkError");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// IsSuccess keeps the raw flag beside the localized Outcome text.
    /// </summary>
    private record ClaimResultRow(string SerialNumberInput, string Outcome, string Message, bool IsSuccess);
}

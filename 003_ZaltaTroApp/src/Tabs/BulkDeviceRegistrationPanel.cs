using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ZaltaTro.Core;
using ZaltaTro.Core.Channel;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Embedded "Bulk Device Registration" surface.
/// <para>
/// Pre-claims a whole batch of serials in ONE call, carrying the same security code to
/// every serial; the per-serial outcome is rendered as a datagrid.
/// </para>
/// </summary>
public partial class BulkDeviceRegistrationPanel : UserControl
{
    private readonly FenvoRixApiClient _api;
    private readonly LocaleCatalog _locale;

    /// <summary>How many serials the confirm dialog names before collapsing the rest into
    /// a "…and N more" line.</summary>
    internal const int ConfirmPreviewSerialCount = 5;

    /// <summary>
    /// Confirmation payload for the bulk-registration write — the trimmed serial list, so the
    /// human approving it names exactly what it will pre-claim access to.
    /// </summary>
    internal sealed record BulkRegistrationConfirmation(IReadOnlyList<string> SerialNumbers);

    /// <summary>Overrides the serial-confirmation dialog (bypassed in tests that exercise the
    /// registration-submit path); runs on the UI thread where set.</summary>
    internal Func<BulkRegistrationConfirmation, bool>? ConfirmRegistrationOverride { get; set; }

    /// <summary>Pure confirm-dialog text (testable, no UI involved).</summary>
    internal (string Title, string Message, string Detail) BuildRegistrationConfirmText(
        BulkRegistrationConfirmation confirmation)
    {
        var serials = confirmation.SerialNumbers;
        var preview = string.Join("\n", serials.Take(ConfirmPreviewSerialCount));
        // Zero or negative when the list fits the preview, e.g. 7 serials leave 2 for the "and N
        // more" line, while 5 or fewer add nothing.
        var more = serials.Count - ConfirmPreviewSerialCount;
        if (more > 0)
        {
            preview += "\n" + string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _locale.Get("bulkDeviceRegistration.confirmMoreSerials"), more);
        }

        var message = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _locale.Get("bulkDeviceRegistration.confirmMessage"), serials.Count, preview);

        return (
            _locale.Get("bulkDeviceRegistration.confirmTitle"),
            message,
            _locale.Get("bulkDeviceRegistration.confirmDetail"));
    }

    private bool ConfirmRegistration(BulkRegistrationConfirmation confirmation)
    {
        // The override replaces the dialog outright, so its return value alone decides whether the
        // server call happens.
        if (ConfirmRegistrationOverride is not null) return ConfirmRegistrationOverride(confirmation);
        var (title, message, detail) = BuildRegistrationConfirmText(confirmation);
        return Controls.ConfirmationDialog.Ask(Window.GetWindow(this), title, message, detail);
    }

    public BulkDeviceRegistrationPanel(FenvoRixApiClient api, LocaleCatalog locale)
    {
        InitializeComponent();
        _api = api;
        _locale = locale;
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Newlines, commas and semicolons all separate serials, and trimming with empty removal
        // means blank lines or a trailing comma never produce an empty serial.
        var serialNumbers = SerialNumbersBox.Text
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        if (serialNumbers.Count == 0)
        {
            StatusText.Text = _locale.Get("bulkDeviceRegistration.noSerials");
            return;
        }
        // Counts after splitting and trimming, so 200 real serials pass and 201 are refused before
        // any dialog or request.
        if (serialNumbers.Count > 200)
        {
            StatusText.Text = _locale.Get("bulkDeviceRegistration.maxItems");
            return;
        }
        // A deliberate wizard can still fire this by accident (e.g. Enter while the Submit
        // button has focus) -- preclaiming access to a batch of serials is a real server
        // mutation, so the human gets one extra confirm.
        if (!ConfirmRegistration(new BulkRegistrationConfirmation(serialNumbers)))
        {
            StatusText.Text = _locale.Get("bulkDeviceRegistration.confirmCancelled");
            return;
        }

        try
        {
            SubmitButton.IsEnabled = false;
            StatusText.Text = _locale.Get("bulkDeviceRegistration.submitting");

            // The same trimmed security code and note go with every serial in the one request.
            var result = await _api.PreClaimBulkAsync(serialNumbers, SecurityCodeBox.Text.Trim(), NoteBox.Text.Trim());

            ResultsGrid.ItemsSource = result.Results
                .Select(item => new ClaimResultRow(
                    SerialNumberInput: item.SerialNumberInput ?? item.SerialNumber ?? string.Empty,
                    Outcome: item.Ok ? _locale.Get("bulkDeviceRegistration.succeeded") : _locale.Get("bulkDeviceRegistration.failed"),
                    Message: item.Error ?? item.Message ?? string.Empty))
                .ToList();

            // Invariant culture keeps the summary counts free of locale digit grouping.
            SummaryTotalText.Text = result.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SummarySucceededText.Text = result.Succeeded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SummaryFailedText.Text = result.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ResultSummaryPanel.Visibility = Visibility.Visible;

            StatusText.Text = string.Format(
                _locale.Get("bulkDeviceRegistration.summary"), result.Total, result.Succeeded, result.Failed);
        }
        catch (ZaltaTro.Core.Channel.ChannelPartnerException ex)
        {
            // Any other exception type is not caught here; since the handler is async void it
            // would escape the handler, though finally still re-enables Submit.
            StatusText.Text = string.Format(
                _locale.Get("bulkDeviceRegistration.requestFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("bulkDeviceRegistration.networkError");
        }
        finally
        {
            // Runs on every path after the confirm, so a failed request never leaves Submit
            // disabled.
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>One row of the per-serial results datagrid.</summary>
    private record ClaimResultRow(string SerialNumberInput, string Outcome, string Message);
}

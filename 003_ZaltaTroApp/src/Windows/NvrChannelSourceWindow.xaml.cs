using System.Net.Http;
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Modal for one NVR channel's connection source. It reads the channel's current source identity
/// (never a credential), then shows an editable form. Save creates the source (PUT) or updates it
/// (PATCH), and Remove deletes it. Each write returns an operation, which this modal polls through
/// <see cref="INvrClient.GetChannelOperationAsync"/> until the NVR reports a terminal state.
/// outcome_unknown is shown explicitly and is never assumed to be a success.
/// </summary>
public partial class NvrChannelSourceWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    private readonly string _channelLabel;

    /// <summary>Whether the channel currently has a real configured source. It chooses PUT (not
    /// configured) or PATCH (configured) on Save, and enables or disables the Remove button.</summary>
    private bool _configured;

    /// <summary>The terminal (or last seen) state of the most recently polled operation.</summary>
    private string _lastOperationState = "";

    public NvrChannelSourceWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId, int channelId, string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        _channelLabel = channelLabel;
        TitleText.Text = string.Format(_locale.Get("nvrChannelSource.title"), channelLabel, channelId);
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Runs once on Loaded. A load failure leaves _configured false and the form blank, so a later
    /// Save would send a PUT.
    /// </summary>
    private async Task LoadAsync()
    {
        SetBusy(true, _locale.Get("nvrChannelSource.loading"));
        try
        {
            var info = await _nvrClient.GetChannelSourceAsync(_nvrId, _channelId);
            _configured = info.Configured;
            NotConfiguredText.Visibility = info.Configured ? Visibility.Collapsed : Visibility.Visible;
            RemoveButton.IsEnabled = info.Configured;
            AddressBox.Text = info.DeviceAddress ?? "";
            PortBox.Text = info.DevicePort?.ToString() ?? "";
            LoginNameBox.Text = info.DeviceLoginName ?? "";
            // An unset access protocol shows as "1", so Save sends 1 unless the user edits it.
            AccessProtocolBox.Text = info.DeviceAccessProtocol?.ToString() ?? "1";
            CameraDeviceIdBox.Text = info.CameraDeviceId?.ToString() ?? "";
            // The password box always starts blank. A password is sent only when the user types one.
            StatusText.Text = "";
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            StatusText.Text = string.Format(_locale.Get("nvrChannelSource.loadFailed"), ex.Message);
        }
        finally
        {
            // Passes the current status text back in so clearing busy keeps either the blank
            // success text or the load-failure message.
            SetBusy(false, StatusText.Text);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank or non-numeric text parses to null rather than failing. For example "abc" in the
        // port box sends DevicePort null.
        int? port = int.TryParse(PortBox.Text, out var parsedPort) ? parsedPort : null;
        int? accessProtocol = int.TryParse(AccessProtocolBox.Text, out var parsedProtocol) ? parsedProtocol : null;
        int? cameraDeviceId = int.TryParse(CameraDeviceIdBox.Text, out var parsedDeviceId) ? parsedDeviceId : null;
        // Sending DevicePasswordProvided along with the secret lets a blank box mean "leave the
        // stored password alone" rather than "set it empty".
        var passwordProvided = PasswordBox.Password.Length > 0;
        var request = new NvrChannelSourceWriteRequest(
            CameraDeviceId: cameraDeviceId,
            DeviceAddress: string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim(),
            DevicePort: port,
            DeviceAccessProtocol: accessProtocol,
            DeviceLoginName: string.IsNullOrWhiteSpace(LoginNameBox.Text) ? null : LoginNameBox.Text.Trim(),
            DevicePasswordSecret: passwordProvided ? PasswordBox.Password : null,
            DevicePasswordProvided: passwordProvided);
        SetBusy(true, _locale.Get("nvrChannelSource.submitting"));
        try
        {
            // The choice between PATCH and PUT follows _configured as last read or updated here,
            // not a fresh read from the NVR.
            var operation = _configured
                ? await _nvrClient.PatchChannelSourceAsync(_nvrId, _channelId, request)
                : await _nvrClient.PutChannelSourceAsync(_nvrId, _channelId, request);
            await PollUntilTerminalAndReportAsync(operation);
            // A PATCH that ends failed or outcome_unknown still leaves the channel marked
            // configured, because it was configured before. A PUT marks it configured only when
            // its outcome is confirmed.
            if (_configured || _lastOperationState == "succeeded")
            {
                _configured = true;
                RemoveButton.IsEnabled = true;
                NotConfiguredText.Visibility = Visibility.Collapsed;
            }
            // The password the user just typed is cleared once it has been submitted.
            PasswordBox.Password = "";
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            // The network or NVR failure text replaces any poll status. The early return skips the
            // closing SetBusy, which would otherwise overwrite this message.
            SetBusy(false, string.Format(_locale.Get("nvrChannelSource.loadFailed"), ex.Message));
            return;
        }
        // Keeps the outcome text that PollUntilTerminalAndReportAsync left in StatusText.
        SetBusy(false, StatusText.Text);
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is sent unless the user confirms.
        if (!ConfirmationDialog.Ask(this,
            _locale.Get("nvrChannelSource.confirmRemoveTitle"),
            string.Format(_locale.Get("nvrChannelSource.confirmRemoveMessage"), _channelLabel)))
        {
            return;
        }
        SetBusy(true, _locale.Get("nvrChannelSource.submitting"));
        try
        {
            var operation = await _nvrClient.RemoveChannelSourceAsync(_nvrId, _channelId);
            await PollUntilTerminalAndReportAsync(operation);
            // Clears the form only when removal is confirmed. On failed or outcome_unknown the
            // channel stays marked configured and Remove comes back on.
            if (_lastOperationState == "succeeded")
            {
                _configured = false;
                RemoveButton.IsEnabled = false;
                NotConfiguredText.Visibility = Visibility.Visible;
                AddressBox.Text = "";
                PortBox.Text = "";
                LoginNameBox.Text = "";
                CameraDeviceIdBox.Text = "";
            }
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            SetBusy(false, string.Format(_locale.Get("nvrChannelSource.loadFailed"), ex.Message));
            return;
        }
        SetBusy(false, StatusText.Text);
    }

    /// <summary>
    /// Polls the NVR's operation status until the operation reaches a terminal state, waiting 1.5s
    /// between polls for at most 10 polls, then shows the outcome. outcome_unknown is reported
    /// explicitly and is never treated as success.
    /// </summary>
    private async Task PollUntilTerminalAndReportAsync(NvrChannelOperationStatus operation)
    {
        var current = operation;
        const int maxPolls = 10;
        // At most 10 polls at 1.5s apart, so about 15s. If the state is still not terminal after
        // that, the last state reported is shown through the fallback arm.
        for (var attempt = 0; attempt < maxPolls && !current.IsTerminal; attempt++)
        {
            StatusText.Text = StatusTextForState(current.State);
            await Task.Delay(millisecondsDelay: 1500);
            // Each poll uses the operation id from the latest status.
            current = await _nvrClient.GetChannelOperationAsync(_nvrId, current.OperationId);
        }

        _lastOperationState = current.State;

        // For failed and outcome_unknown the detail shown falls back from ErrorDetail to ErrorCode
        // to the bare state name.
        StatusText.Text = current.State switch
        {
            "succeeded" => _locale.Get("nvrChannelSource.statusSucceeded"),
            "failed" => string.Format(_locale.Get("nvrChannelSource.statusFailed"), current.ErrorDetail ?? current.ErrorCode ?? current.State),
            "outcome_unknown" => string.Format(_locale.Get("nvrChannelSource.statusOutcomeUnknown"), current.ErrorDetail ?? current.ErrorCode ?? current.State),
            _ => StatusTextForState(current.State)
        };
    }

    /// <summary>
    /// Unrecognised states are shown as their raw text rather than hidden.
    /// </summary>
    private string StatusTextForState(string state) => state switch
    {
        "queued" => _locale.Get("nvrChannelSource.statusQueued"),
        "applying" => _locale.Get("nvrChannelSource.statusApplying"),
        "verifying" => _locale.Get("nvrChannelSource.statusVerifying"),
        "succeeded" => _locale.Get("nvrChannelSource.statusSucceeded"),
        "failed" => string.Format(_locale.Get("nvrChannelSource.statusFailed"), state),
        "outcome_unknown" => string.Format(_locale.Get("nvrChannelSource.statusOutcomeUnknown"), state),
        _ => state
    };

    /// <summary>
    /// Turns the form and Save off while busy and back on when idle. It also always replaces
    /// StatusText.
    /// </summary>
    private void SetBusy(bool busy, string statusText)
    {
        FieldsPanel.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        // Remove stays off while a write is in flight and comes back on only in a settled,
        // still-configured state.
        if (busy) RemoveButton.IsEnabled = false;
        else if (_configured) RemoveButton.IsEnabled = true;
        StatusText.Text = statusText;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

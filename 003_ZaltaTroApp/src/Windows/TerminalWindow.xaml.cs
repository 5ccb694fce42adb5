/*
 * Sends one command to a fleet device through the terminal client and shows the output and exit
 * code it returns. The click handler trims the input and rejects empty text. It then asks
 * ConfirmationDialog.AskTyped for confirmation naming the device, and calls the client only if
 * that returns true. The button stays disabled while the call runs, errors become localized status
 * text, and the finally block re-enables the button.
 */
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.App.Controls;
using System.Net.Http;
using System.Windows;

namespace ZaltaTro.App.Windows;

public partial class TerminalWindow : Window
{
    private readonly IDeviceTerminalClient _client;
    private readonly FleetDevice _device;
    private readonly LocaleCatalog _locale;

    public TerminalWindow(IDeviceTerminalClient client, FleetDevice device, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _device = device;
        _locale = locale;
        Title = _locale.Get("deviceListTab.terminalTitle") + " - " + device.Name;
    }

    private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        var command = CommandBox.Text.Trim();
        if (string.IsNullOrEmpty(command))
        {
            StatusText.Text = _locale.Get("deviceListTab.terminalCommandRequired");
            return;
        }

        // Falls back to the MAC when the IP is null, empty or whitespace. The same label appears
        // in the confirmation message and is also passed as AskTyped's final argument.
        var targetLabel = string.IsNullOrWhiteSpace(_device.Ip) ? _device.Mac : _device.Ip;
        var confirmed = ConfirmationDialog.AskTyped(
            this,
            _locale.Get("deviceListTab.terminalConfirmTitle"),
            string.Format(_locale.Get("deviceListTab.terminalConfirmMessage"), _device.Name, targetLabel),
            targetLabel);
        if (!confirmed)
        {
            return;
        }

        try
        {
            // Disabling across the await stops repeated clicks from starting overlapping
            // executions; the finally block restores the button on every path.
            ExecuteButton.IsEnabled = false;
            StatusText.Text = _locale.Get("deviceListTab.terminalExecuting");
            var result = await _client.ExecuteAsync(_device.Id, command);
            OutputBox.Text = result.Output;
            StatusText.Text = string.Format(_locale.Get("deviceListTab.terminalComplete"), result.ExitCode);
        }
        catch (DeviceTerminalException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (HttpRequestException)
        {
            // A transport failure shows the generic offline text. A DeviceTerminalException shows
            // its own message, and anything else is wrapped in the unexpected-error format.
            StatusText.Text = _locale.Get("deviceListTab.offline");
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(_locale.Get("deviceListTab.terminalUnexpectedError"), ex.Message);
        }
        finally
        {
            ExecuteButton.IsEnabled = true;
        }
    }
}

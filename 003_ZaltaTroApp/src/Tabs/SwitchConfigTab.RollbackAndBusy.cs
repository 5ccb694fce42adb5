/*
 * Lets a user roll a switch back to a stored configuration version and runs long device operations
 * with the tab locked. A per-version button click is checked, confirmed by a typed phrase, then
 * passed through RunBusyAsync, which shows the busy bar and disables the tab's load and save
 * buttons around the request. The _rollbackInFlight flag is shared state that turns away further
 * rollback clicks until the request finishes. After each confirmed rollback the version list is
 * reloaded so it shows the device's current history.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Config;

namespace ZaltaTro.App.Tabs
{
    public partial class SwitchConfigTab : UserControl, IDisposable
    {
        // -- Config History / Rollback ---------------------------------------

        private bool _rollbackInFlight;

        /// <summary>
        /// Parses the device id first, so a non-numeric box stops the rollback with a status
        /// message before any dialog opens.
        /// </summary>
        private async void RollbackConfigVersionButton_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
            {
                StatusText.Text = _locale.Get("common.enterNumericDeviceId");
                return;
            }

            // A click arriving while a rollback is running is dropped silently, with no status
            // change.
            if (_rollbackInFlight)
            {
                return;
            }

            // The version entry is carried in the button's Tag.
            if (sender is not Button button || button.Tag is not ConfigVersionEntry entry || entry.Id is not int versionId)
            {
                // A sender that is not a Button, a Tag that is not a ConfigVersionEntry, or a null
                // entry Id ends the handler without any message.
                return;
            }

            // The label falls back to the numeric id, so with NameBox blank, device 12 and version
            // 3, the user must type "device 12 v3" to confirm.
            var deviceLabel = string.IsNullOrWhiteSpace(NameBox.Text) ? $"device {deviceId}" : NameBox.Text;
            var confirmPhrase = $"{deviceLabel} v{entry.Version}";
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmRollbackTitle"), string.Format(_locale.Get("switchConfigTab.confirmRollbackMessage"), deviceLabel, entry.Version), confirmPhrase))
            {
                return;
            }

            // The rollback runs inside RunBusyAsync, so the tab's buttons are locked while the
            // request is in flight, and the in-flight flag turns away the per-version buttons. A
            // second click cannot start another rollback or save against the same device
            // mid-operation.
            _rollbackInFlight = true;
            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _switchConfigClient.RollbackConfigAsync(deviceId, versionId);
                    // Any Success value other than true goes to the error branch, which reports
                    // each section's error, since the rollback may have been partly applied.
                    if (result.Success == true)
                    {
                        ConfigVersionsResultText.Text = $"Rolled back to v{result.RolledBackTo?.Version}. Applied: {string.Join(", ", result.Applied)}.";
                        StatusText.Text = $"Config rollback succeeded for device {deviceId} at {DateTime.Now:t}.";
                    }
                    else
                    {
                        var errors = string.Join("; ", result.Errors.Select(err => $"{err.Section}: {err.Error}"));
                        ConfigVersionsResultText.Text = $"Rollback completed WITH ERRORS -- check the device: {errors}";
                        StatusText.Text = $"Config rollback for device {deviceId} had errors; device state may be inconsistent.";
                    }
                }
                catch (SwitchConfigException ex)
                {
                    ConfigVersionsResultText.Text = $"Rollback failed: {ex.Message}";
                    StatusText.Text = $"Config rollback failed for device {deviceId}: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    // Offline failures only update the status line and leave the result text
                    // showing its earlier content.
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            // Reached after every run because RunBusyAsync catches exceptions from the action, so
            // the flag cannot stay set and lock out later rollbacks.
            _rollbackInFlight = false;

            // Runs for success, partial failure and failure alike, and only after the buttons are
            // enabled again and the flag is cleared.
            await LoadConfigVersionsAsync(deviceId);
        }

        /// <summary>
        /// Wraps one asynchronous action so the busy bar is visible and the listed buttons are
        /// disabled for its whole duration; the caller never sees an exception from the action.
        /// </summary>
        private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = false;
            RebootButton.IsEnabled = false;
            LoadButton.IsEnabled = false;
            LoadVlansButton.IsEnabled = false;
            CreateVlanButton.IsEnabled = false;
            SaveDeviceInfoButton.IsEnabled = false;
            LoadSysinfoButton.IsEnabled = false;
            SaveSysinfoButton.IsEnabled = false;
            LoadIpButton.IsEnabled = false;
            LoadSnmpButton.IsEnabled = false;
            LoadPortsButton.IsEnabled = false;
            SaveSwitchPortButton.IsEnabled = false;
            LoadLagButton.IsEnabled = false;
            LoadResourcesButton.IsEnabled = false;
            LoadPoeGridButton.IsEnabled = false;
            SaveSwitchPoeButton.IsEnabled = false;
            LoadTimeButton.IsEnabled = false;
            SaveTimeButton.IsEnabled = false;
            LoadLldpButton.IsEnabled = false;
            SaveLldpButton.IsEnabled = false;
            LoadStormButton.IsEnabled = false;
            SaveStormButton.IsEnabled = false;
            SaveDhcpSnoopingButton.IsEnabled = false;
            SaveDhcpSnoopingPortButton.IsEnabled = false;
            LoadStpButton.IsEnabled = false;
            SaveStpButton.IsEnabled = false;
            SaveStpPortButton.IsEnabled = false;
            LoadQosButton.IsEnabled = false;
            SaveQosButton.IsEnabled = false;
            SaveQosPortButton.IsEnabled = false;
            SaveQosRateButton.IsEnabled = false;
            LoadConfigVersionsButton.IsEnabled = false;
            // Any exception the action does not handle itself ends here instead of escaping to the
            // async void caller.
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // The status line changes only when Describe returns a message; a null result
                // leaves the status as the action last set it.
                var escaped = EscapedBusyFailure.Describe(ex, _locale.Get("common.unexpectedError"));
                if (escaped is not null)
                {
                    StatusText.Text = escaped;
                }
            }
            finally
            {
                // Runs even after an exception, and sets every listed button to enabled whatever
                // its state before the call.
                BusyBar.Visibility = Visibility.Collapsed;
                SaveButton.IsEnabled = true;
                RebootButton.IsEnabled = true;
                LoadButton.IsEnabled = true;
                LoadVlansButton.IsEnabled = true;
                CreateVlanButton.IsEnabled = true;
                SaveDeviceInfoButton.IsEnabled = true;
                LoadSysinfoButton.IsEnabled = true;
                SaveSysinfoButton.IsEnabled = true;
                LoadIpButton.IsEnabled = true;
                LoadSnmpButton.IsEnabled = true;
                LoadPortsButton.IsEnabled = true;
                SaveSwitchPortButton.IsEnabled = true;
                LoadLagButton.IsEnabled = true;
                LoadResourcesButton.IsEnabled = true;
                LoadPoeGridButton.IsEnabled = true;
                SaveSwitchPoeButton.IsEnabled = true;
                LoadTimeButton.IsEnabled = true;
                SaveTimeButton.IsEnabled = true;
                LoadLldpButton.IsEnabled = true;
                SaveLldpButton.IsEnabled = true;
                LoadStormButton.IsEnabled = true;
                SaveStormButton.IsEnabled = true;
                SaveDhcpSnoopingButton.IsEnabled = true;
                SaveDhcpSnoopingPortButton.IsEnabled = true;
                LoadStpButton.IsEnabled = true;
                SaveStpButton.IsEnabled = true;
                SaveStpPortButton.IsEnabled = true;
                LoadQosButton.IsEnabled = true;
                SaveQosButton.IsEnabled = true;
                SaveQosPortButton.IsEnabled = true;
                SaveQosRateButton.IsEnabled = true;
                LoadConfigVersionsButton.IsEnabled = true;
            }
        }
    }
}

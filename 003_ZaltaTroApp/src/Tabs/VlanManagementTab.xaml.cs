/*
 * Lets the user list, create and delete VLANs on a device whose numeric id is typed into a box,
 * and edit per-port VLAN membership through a ports editor sub-tab. Every action parses the device
 * id from the box again when it runs, so the box is the only record of the current device, and
 * SelectDevice just fills it in. Create, delete and membership saves first ask for confirmation,
 * then run inside RunBusyAsync, then reload the affected list so the view matches the device after
 * the change. Client errors and network failures each produce a distinct status message.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class VlanManagementTab : UserControl
{
    private readonly IVlanConfigClient _vlanConfigClient;
    private readonly ISwitchConfigClient _switchConfigClient;
    private readonly LocaleCatalog _locale;

    public VlanManagementTab(IVlanConfigClient vlanConfigClient, ISwitchConfigClient switchConfigClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _vlanConfigClient = vlanConfigClient;
        _switchConfigClient = switchConfigClient;
        _locale = locale;
        // Makes the VLANs sub-tab the initial selection.
        VlansSubTabButton.IsChecked = true;
        StatusText.Text = "Enter a device id above, then click \"Refresh VLANs\" to load this device's VLANs.";
    }

    /// <summary>
    /// Only fills the box; nothing loads until the user asks for it.
    /// </summary>
    public void SelectDevice(int deviceId)
    {
        DeviceIdBox.Text = deviceId.ToString();
    }

    private void SubTabButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            ShowSubTab(tag);
        }
    }

    /// <summary>
    /// Any id other than "vlans" or "ports" hides both panels.
    /// </summary>
    private void ShowSubTab(string subTabId)
    {
        VlansSubTabPanel.Visibility = subTabId == "vlans" ? Visibility.Visible : Visibility.Collapsed;
        PortsSubTabPanel.Visibility = subTabId == "ports" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadVlansButton_Click(object sender, RoutedEventArgs e)
    {
        // TryParse rejects empty text, non-numeric text and values outside the int range.
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await LoadVlansAsync(deviceId);
    }

    private async Task LoadVlansAsync(int deviceId)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var vlans = await _vlanConfigClient.GetVlansAsync(deviceId);
                VlansGrid.ItemsSource = vlans;
                StatusText.Text = $"Loaded {vlans.Count} VLAN(s) for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (VlanConfigException ex)
            {
                StatusText.Text = $"Failed to load VLANs: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void CreateVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        if (!int.TryParse(NewVlanIdBox.Text, out var vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }
        // The name may be empty; it is sent exactly as typed.
        var vlanName = NewVlanNameBox.Text ?? string.Empty;

        // Declining the dialog returns before any request is sent.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm VLAN create", $"Create VLAN {vlanId} (\"{vlanName}\") on device {deviceId}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _vlanConfigClient.CreateVlanAsync(deviceId, new VlanCreate(vlanId, vlanName));
                StatusText.Text = $"VLAN {vlanId} created on device {deviceId} at {DateTime.Now:t}.";
                NewVlanIdBox.Text = string.Empty;
                NewVlanNameBox.Text = string.Empty;
            }
            catch (VlanConfigException ex)
            {
                StatusText.Text = $"Failed to create VLAN: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The reload runs whether or not creation succeeded, so the grid shows the device's actual
        // VLANs either way. It runs in its own busy section after the first one ends.
        await LoadVlansAsync(deviceId);
    }

    private async void DeleteVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }
        // The VLAN id comes from the clicked button's Tag; a click whose Tag is not an int does
        // nothing.
        if (sender is Button button && button.Tag is int vlanId)
        {
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Confirm VLAN delete", $"Delete VLAN {vlanId} from device {deviceId}? Any ports/SSIDs assigned to this VLAN will need to be reassigned."))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _vlanConfigClient.DeleteVlanAsync(deviceId, vlanId);
                    StatusText.Text = $"VLAN {vlanId} deleted from device {deviceId} at {DateTime.Now:t}.";
                }
                catch (VlanConfigException ex)
                {
                    StatusText.Text = $"Failed to delete VLAN: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });

            // As with create, the list reloads after both success and failure.
            await LoadVlansAsync(deviceId);
        }
    }

    private async void PortsEditor_LoadRequested(object? sender, EventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var ports = await _switchConfigClient.GetVlanMembershipAsync(deviceId);
                PortsEditor.ShowPorts(ports);
                StatusText.Text = $"VLAN membership loaded for device {deviceId} ({ports.Count} port(s)).";
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to load VLAN membership: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void PortsEditor_SaveRequested(object? sender, VlanPortUpdate update)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var deviceLabel = $"device {deviceId}";
        // The user must type this exact text to confirm: for device 7 and port 3 it is "device 7
        // port 3".
        var expectedToken = $"{deviceLabel} port {update.Port}";
        // The localized format string receives the device label as {0} and the port as {1}.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), _locale.Get("switchConfigTab.confirmVlanMembershipTitle"), string.Format(_locale.Get("switchConfigTab.confirmVlanMembershipMessage"), deviceLabel, update.Port), expectedToken))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _switchConfigClient.UpdateVlanMembershipAsync(deviceId, update);
                // A "failed" status is a rejection by the device that arrives without an
                // exception; its reason appears in the editor. Any other status counts as success.
                if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    // The reason shown is Msg if present, then MsgType, then fixed text.
                    PortsEditor.ShowResult($"Device rejected the change: {result.Msg ?? result.MsgType ?? "unknown reason"}");
                    StatusText.Text = $"VLAN membership save rejected by device {deviceId} for port {update.Port}.";
                }
                else
                {
                    PortsEditor.ClearResult();
                    StatusText.Text = $"VLAN membership updated for port {update.Port} on device {deviceId} at {DateTime.Now:t}.";
                }
            }
            catch (SwitchConfigException ex)
            {
                StatusText.Text = $"Failed to update VLAN membership for port {update.Port}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });

        // The id is parsed again because the box may have been edited during the save; if it is no
        // longer numeric, the reload is skipped. Reload errors overwrite the save's status text.
        if (int.TryParse(DeviceIdBox.Text, out var reloadDeviceId))
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    var ports = await _switchConfigClient.GetVlanMembershipAsync(reloadDeviceId);
                    PortsEditor.ShowPorts(ports);
                }
                catch (SwitchConfigException ex)
                {
                    StatusText.Text = $"Failed to load VLAN membership: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }
    }

    /// <summary>
    /// Shows the busy bar and disables only the load and create buttons while the action runs.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        LoadVlansButton.IsEnabled = false;
        CreateVlanButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            // Runs even if the action throws, so the bar and the buttons never stay in the busy
            // state.
            BusyBar.Visibility = Visibility.Collapsed;
            LoadVlansButton.IsEnabled = true;
            CreateVlanButton.IsEnabled = true;
        }
    }
}

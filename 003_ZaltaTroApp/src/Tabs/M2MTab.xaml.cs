/*
 * Lets an operator list M2M gateways, inspect one selected gateway and send it configuration,
 * commands, firmware, JDM updates or redirects. The constructor stores the injected clients,
 * restores the basic/advanced view mode, and reloads the gateway list each time the control raises
 * Loaded. Choosing a row in the grid sets the selected device, which every action reads through
 * RequireSelection before it asks for confirmation. Each action then runs inside RunBusyAsync,
 * which shows the busy bar, and turns HttpRequestException into status text. Each list refresh
 * gets a token from the load guard and discards its results if that token is cancelled by the time
 * the request returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Preferences;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;




namespace ZaltaTro.App.Tabs
{
    public partial class M2MTab : UserControl
    {
        private readonly ZaltaTro.Core.Fleet.IM2MClient _m2mClient;
        private readonly ZaltaTro.Core.Fleet.IDeviceListClient _deviceListClient;
        private readonly ZaltaTro.Core.Config.ISwitchConfigClient _switchConfigClient;
        private readonly System.Action _openDiscoveryWindow;
        private readonly ZaltaTro.Core.Preferences.UiPreferencesStore _uiPreferencesStore;
        /// <summary>
        /// Set only by the grid selection handler and cleared after a removal; SelectedSn and every
        /// action read the gateway serial from this field.
        /// </summary>
        private M2MDevice? _selectedDevice;
        /// <summary>
        /// Set only after a category load succeeds and cleared on every new selection, so Apply can
        /// only target a category that was loaded for the current gateway.
        /// </summary>
        private string? _selectedCategory;
        /// <summary>
        /// Gives each refresh a cancellation token via BeginLoad; RefreshAsync checks that token
        /// after its request and before touching the grid.
        /// </summary>
        private readonly ZaltaTro.Core.Async.TabLoadGuard _loadGuard = new();
        /// <summary>
        /// Shared by every handler that fills an editing box with JSON, so users edit indented text
        /// that TryParseParameters can read back.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        /// <summary>
        /// The mode restore is started without awaiting it, so the first layout may appear before
        /// the stored mode is applied. Loaded can fire more than once in WPF, and each firing
        /// starts a fresh refresh.
        /// </summary>
        public M2MTab(ZaltaTro.Core.Fleet.IM2MClient m2mClient, ZaltaTro.Core.Fleet.IDeviceListClient deviceListClient, ZaltaTro.Core.Config.ISwitchConfigClient switchConfigClient, System.Action openDiscoveryWindow, ZaltaTro.Core.Preferences.UiPreferencesStore uiPreferencesStore)
        {
            InitializeComponent();
            _m2mClient = m2mClient;
            _deviceListClient = deviceListClient;
            _switchConfigClient = switchConfigClient;
            _openDiscoveryWindow = openDiscoveryWindow;
            _uiPreferencesStore = uiPreferencesStore;
            _ = InitializeModeAsync();
            Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
        }

        /// <summary>
        /// Any stored value other than "advanced" gives basic mode. That includes null when nothing
        /// has been saved yet.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeModeAsync()
        {
            var stored = await _uiPreferencesStore.GetAsync("tab.M2MTab.mode");
            ModeToggle.IsChecked = stored == "advanced";
            ApplyMode(ModeToggle.IsChecked == true);
        }

        /// <summary>
        /// Writes the same "advanced"/"basic" strings that InitializeModeAsync reads back. The save
        /// is not awaited, so a failed write is never reported here.
        /// </summary>
        private void ModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            var advanced = ModeToggle.IsChecked == true;
            ApplyMode(advanced);
            _ = _uiPreferencesStore.SetAsync("tab.M2MTab.mode", advanced ? "advanced" : "basic");
        }

        /// <summary>
        /// In basic mode the raw-parameter and terminal tabs are collapsed. All other detail tabs
        /// stay visible in both modes.
        /// </summary>
        private void ApplyMode(bool advanced)
        {
            var advancedOnlyTabs = new[] { RawParametersTabItem, TerminalTabItem };
            foreach (var tab in advancedOnlyTabs)
                tab.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
            // Never leave the detail panel's own tab control parked on a hidden tab.
            if (!advanced && advancedOnlyTabs.Contains(DetailTabControl.SelectedItem))
            {
                // Clearing the item first and then setting index 0 moves the detail panel to its
                // first tab instead of leaving a collapsed tab selected.
                DetailTabControl.SelectedItem = null;
                DetailTabControl.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Opening the discovery window is left entirely to the callback that the owner passed to
        /// the constructor.
        /// </summary>
        private void DiscoverDevicesButton_Click(object sender, System.Windows.RoutedEventArgs e) => _openDiscoveryWindow();
        private async void RenameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var sn = RequireSelection();
            var name = RenameBox.Text.Trim();
            // The name prompt is shown only when a gateway is selected, because RequireSelection
            // has already written its own message when none is.
            if (sn is null || string.IsNullOrEmpty(name)) { if (sn is not null) StatusText.Text = "Enter a new gateway name."; return; }
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Rename M2M gateway", $"Rename {sn} to \"{name}\"?")) return;
            // A managed gateway's name lives on its switch/device record, so a
            // rename resolves that record by SN and updates its description.
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The name is stored on the general device record, so the full device list is
                    // fetched and searched by serial.
                    var devices = await _deviceListClient.GetAllDevicesAsync();
                    // The serial match ignores case. If several records share a serial, the first
                    // one is used.
                    var device = devices.FirstOrDefault(d => string.Equals(d.Sn, sn, System.StringComparison.OrdinalIgnoreCase));
                    if (device is null)
                    {
                        StatusText.Text = $"No managed device record exists for {sn}; it cannot be renamed.";
                        return;
                    }
                    // The update is addressed by the device record's Id, not by the gateway
                    // serial.
                    await _switchConfigClient.UpdateDeviceInfoAsync(device.Id, new DeviceInfoUpdate(name));
                    RenameBox.Clear();
                    StatusText.Text = $"Gateway {sn} renamed to \"{name}\".";
                    // The list is reloaded with a new token so the grid shows the new name.
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not rename {sn}: {ex.Message}"; }
            });
        }
        /// <summary>
        /// Async handlers compare this with the serial they started with after an await, so they
        /// can tell when the selection changed while a request was running.
        /// </summary>
        private string? SelectedSn => _selectedDevice?.Sn;
        /// <summary>
        /// The manual refresh shows the busy bar. The refresh started from Loaded runs without it.
        /// </summary>
        private async void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e) => await RunBusyAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
        /// <summary>
        /// Only HttpRequestException is handled here. Any other exception is passed on to the
        /// caller.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken token)
        {
            try
            {
                var devices = await _m2mClient.GetDevicesAsync();
                // The token is checked after the await so a load whose token was cancelled
                // meanwhile cannot overwrite the grid or the counters.
                if (token.IsCancellationRequested) return;
                DevicesGrid.ItemsSource = devices;
                // Online and offline are counted separately and always add up to the total. For
                // example, 5 gateways with 3 online show 5, 3 and 2.
                TotalDevicesText.Text = devices.Count.ToString();
                OnlineDevicesText.Text = devices.Count(d => d.Online).ToString();
                OfflineDevicesText.Text = devices.Count(d => !d.Online).ToString();
                StatusText.Text = $"Loaded {devices.Count} M2M gateway(s) at {System.DateTime.Now:t}.";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // On failure the previous grid contents are kept. The "last known data" text
                // appears only when the old source is a read-only collection with at least one
                // item; an empty or missing list gives the "could not load" text.
                StatusText.Text = DevicesGrid.ItemsSource is System.Collections.Generic.IReadOnlyCollection<object> { Count: > 0 } ? $"Offline -- showing last known data ({System.DateTime.Now:t})." : "Offline -- could not load M2M gateways.";
            }
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = AddSnBox.Text.Trim();
            if (string.IsNullOrEmpty(sn)) { StatusText.Text = "Enter a gateway serial number."; return; }
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Add M2M gateway", $"Add gateway {sn} to this account?")) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Only the serial is sent. The list is then reloaded so the new gateway
                    // appears in the grid.
                    await _m2mClient.AddDeviceAsync(new M2MDeviceCreate(sn));
                    AddSnBox.Clear();
                    StatusText.Text = $"Gateway {sn} added.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not add {sn}: {ex.Message}"; }
            });
        }

        private async void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The typed confirmation makes the user enter the exact serial before removal goes
            // ahead.
            var sn = RequireSelection();
            // High-risk destructive operation: type the exact serial to proceed.
            if (sn is null || !ConfirmationDialog.AskTyped(Window.GetWindow(this), "Remove M2M gateway", $"Remove gateway {sn} from this account? It will no longer be manageable from this console.", sn)) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _m2mClient.RemoveDeviceAsync(sn);
                    // The selection and detail panel are cleared before the refresh, so no action
                    // can target the removed gateway.
                    _selectedDevice = null;
                    DetailGroup.IsEnabled = false;
                    StatusText.Text = $"Gateway {sn} removed.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not remove {sn}: {ex.Message}"; }
            });
        }

        private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The `as` cast yields null when the selection is empty or not a gateway, and that
            // disables the detail panel.
            _selectedDevice = DevicesGrid.SelectedItem as M2MDevice;
            DetailGroup.IsEnabled = _selectedDevice is not null;
            // A new selection must not leave another device's configuration (or
            // a stale Apply targeting) on screen.
            SystemInfoBox.Clear();
            CategoryConfigBox.Clear();
            CategoryText.Text = string.Empty;
            RawParamsBox.Clear();
            TerminalOutputBox.Clear();
            _selectedCategory = null;
            UsersGrid.ItemsSource = null;
            SubDevicesGrid.ItemsSource = null;
            UsersStateText.Text = string.Empty;
        }

        private async void LoadDetailButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            if (sn is null) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The detail object is shown as indented JSON for reading only; nothing here
                    // parses it back.
                    var detail = await _m2mClient.GetDeviceAsync(sn);
                    SystemInfoBox.Text = JsonSerializer.Serialize(detail, JsonOptions);
                    StatusText.Text = $"Loaded system information for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not load system information: {ex.Message}"; }
            });
        }

        private async void LoadUsersButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            if (sn is null) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // On success the grid and the user count are updated together.
                    var users = await _m2mClient.GetUsersAsync(sn);
                    UsersGrid.ItemsSource = users;
                    UsersStateText.Text = $"{users.Count} connected user(s).";
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // A 503 means the gateway is offline, so the grid is emptied. Other failures
                    // keep whatever the grid showed before.
                    UsersGrid.ItemsSource = null;
                    UsersStateText.Text = "Offline -- the gateway returned 503.";
                }
                catch (HttpRequestException ex) { UsersStateText.Text = $"Could not load users: {ex.Message}"; }
            });
        }

        private async void LoadCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Several category buttons share this handler, and each names its category in its
            // string Tag. A click with no selection or no string Tag does nothing.
            if (RequireSelection() is not { } sn || sender is not Button { Tag: string category }) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Only the chosen category is requested, so the editor holds just that part of
                    // the configuration.
                    var parameters = await _m2mClient.GetParamsAsync(sn, new[] { category });
                    // If the user picked another gateway while the request was running, the result
                    // is dropped so it cannot show under the wrong device.
                    if (SelectedSn != sn) return;
                    _selectedCategory = category;
                    CategoryText.Text = $"Editing {category}.";
                    // Only the Values part of the response is serialized. That is the dictionary
                    // TryParseParameters expects when the user saves.
                    CategoryConfigBox.Text = JsonSerializer.Serialize(parameters.Values, JsonOptions);
                    StatusText.Text = $"Loaded {category} configuration for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not load {category} configuration: {ex.Message}"; }
            });
        }

        private async void SaveCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            // Saving requires a category loaded earlier for this selection. The selection handler
            // clears it, so switching gateways forces a reload first.
            if (sn is null || string.IsNullOrEmpty(_selectedCategory)) { if (sn is not null) StatusText.Text = "Select a configuration category first."; return; }
            // The JSON is parsed before the confirmation dialog, so a syntax error is reported
            // without asking. The updates hold whatever keys the text contains, not only the
            // category's keys.
            if (!TryParseParameters(CategoryConfigBox.Text, out var updates)) return;
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Apply M2M configuration", $"Apply the edited {_selectedCategory} configuration to {sn}?")) return;
            await SaveParametersAsync(sn, updates, $"{_selectedCategory} configuration");
        }

        private async void LoadRawButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            if (sn is null) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // With no category filter, every parameter of the gateway is fetched.
                    var parameters = await _m2mClient.GetParamsAsync(sn);
                    if (SelectedSn != sn) return;
                    RawParamsBox.Text = JsonSerializer.Serialize(parameters.Values, JsonOptions);
                    StatusText.Text = $"Loaded raw parameters for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not load raw parameters: {ex.Message}"; }
            });
        }

        private async void SaveRawButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            // A parse failure has already set its own status message, so the handler returns
            // quietly.
            if (sn is null || !TryParseParameters(RawParamsBox.Text, out var updates)) return;
            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Apply raw M2M parameters", $"Apply raw parameters to {sn}? Invalid values can make the gateway unreachable.")) return;
            await SaveParametersAsync(sn, updates, "raw parameters");
        }

        /// <summary>
        /// Shared by the category and raw saves. The description only shapes the status text, and
        /// the parameters are not reloaded afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task SaveParametersAsync(string sn, Dictionary<string, object?> updates, string description)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _m2mClient.SetParamsAsync(sn, updates);
                    StatusText.Text = $"Applied {description} to {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not apply {description}: {ex.Message}"; }
            });
        }

        private async void LoadSubDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            if (sn is null) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    var subDevices = await _m2mClient.GetSubDevicesAsync(sn);
                    SubDevicesGrid.ItemsSource = subDevices;
                    StatusText.Text = $"Loaded {subDevices.Count} sub-device(s) for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not load sub-devices: {ex.Message}"; }
            });
        }

        private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            // Each non-blank line becomes one command, trimmed. For example, "show a\r\n\r\n  show
            // b " gives ["show a", "show b"].
            var commands = TerminalCommandBox.Text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (sn is null || commands.Length == 0) { if (sn is not null) StatusText.Text = "Enter one or more terminal commands."; return; }
            // Destructive terminal commands get the type-the-SN protection.
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Execute terminal commands", $"Execute the supplied commands on {sn}? Terminal commands can alter or destroy device configuration.", sn)) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    var result = await _m2mClient.ExecuteAsync(sn, commands);
                    // The main output comes first, then each per-command result, with blank
                    // entries skipped and the rest joined by newlines.
                    TerminalOutputBox.Text = string.Join(System.Environment.NewLine, new[] { result.Output }.Concat(result.Results).Where(value => !string.IsNullOrWhiteSpace(value)));
                    StatusText.Text = $"Terminal command completed for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Terminal execution failed: {ex.Message}"; }
            });
        }

        private async void SendCommandButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var sn = RequireSelection();
            // The command is the text of the selected combo box item. An empty selection stops the
            // handler silently.
            var command = (CommandBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (sn is null || string.IsNullOrEmpty(command)) return;
            // "ack-reset" goes to its own acknowledge call instead of the generic command request.
            if (command == "ack-reset")
            {
                if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Acknowledge reset", $"Acknowledge the reset of {sn}? This confirms the gateway is ready to continue.", sn)) return;
                await RunBusyAsync(async () =>
                {
                    try { await _m2mClient.AcknowledgeResetAsync(sn); StatusText.Text = $"Reset acknowledged for {sn}."; }
                    catch (HttpRequestException ex) { StatusText.Text = $"Could not acknowledge reset: {ex.Message}"; }
                });
                return;
            }
            // "custom" is replaced by the trimmed text from the custom command box, and an empty
            // box is rejected before confirmation.
            var isCustom = command == "custom";
            if (isCustom) command = CustomCommandBox.Text.Trim();
            if (string.IsNullOrEmpty(command)) { StatusText.Text = "Enter a custom command."; return; }
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Send M2M command", $"Send \"{command}\" to {sn}? This command may immediately alter device operation.", sn)) return;
            // The final command string is copied into a local variable that the lambda captures.
            var commandToSend = command;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // Custom commands are sent with CmdType 2 and repeated in the Commands list.
                    // Preset commands use CmdType 1 with the name only.
                    var request = isCustom
                        ? new M2MCommandRequest(Command: commandToSend, CmdType: 2, Commands: new[] { commandToSend })
                        : new M2MCommandRequest(Command: commandToSend, CmdType: 1);
                    await _m2mClient.SendCommandAsync(sn, request);
                    StatusText.Text = $"Command \"{commandToSend}\" sent to {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not send command: {ex.Message}"; }
            });
        }

        private async void UpgradeFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            var url = FirmwareUrlBox.Text.Trim();
            var md5 = FirmwareMd5Box.Text.Trim();
            var version = FirmwareVersionBox.Text.Trim();
            // URL, MD5 and version are required. The configuration URL, text and description are
            // optional and sent as null when blank.
            if (sn is null || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(md5) || string.IsNullOrEmpty(version)) { if (sn is not null) StatusText.Text = "Firmware URL, MD5, and version are required."; return; }
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Upgrade M2M firmware", $"Queue firmware {version} for {sn}? A failed upgrade can leave the gateway unreachable.", sn)) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _m2mClient.UpgradeFirmwareAsync(sn, new M2MFirmwareRequest(url, md5, version, EmptyToNull(FirmwareConfUrlBox.Text), EmptyToNull(FirmwareTextBox.Text), EmptyToNull(FirmwareDescribeBox.Text)));
                    StatusText.Text = $"Firmware {version} queued for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not queue firmware: {ex.Message}"; }
            });
        }

        private async void PushJdmButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            var url = JdmUrlBox.Text.Trim();
            var md5 = JdmMd5Box.Text.Trim();
            if (sn is null || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(md5)) { if (sn is not null) StatusText.Text = "JDM URL and MD5 are required."; return; }
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Push JDM update", $"Push a JDM update to {sn}? This can restart the connectivity module.", sn)) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The optional parameters JSON is parsed only after confirmation. Invalid JSON
                    // sets a status message and returns before anything is sent, while blank text
                    // sends null parameters.
                    if (!TryParseOptionalJson(JdmParamsBox.Text, out var parameters)) return;
                    await _m2mClient.PushJdmAsync(sn, new M2MJdmRequest(url, md5, EmptyToNull(JdmCommandBox.Text), parameters));
                    StatusText.Text = $"JDM update queued for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not queue JDM update: {ex.Message}"; }
            });
        }

        private async void RedirectButton_Click(object sender, RoutedEventArgs e)
        {
            var sn = RequireSelection();
            var host = RedirectHostBox.Text.Trim();
            // The port must parse as an integer from 1 to 65535. For example, "70000" fails the
            // range check and "abc" fails to parse, and both give the same message.
            if (sn is null || string.IsNullOrEmpty(host) || !int.TryParse(RedirectPortBox.Text, out var port) || port is < 1 or > 65535) { if (sn is not null) StatusText.Text = "Enter a host and a valid port (1-65535)."; return; }
            // The permanent flag changes both the warning text and the request that is sent.
            var permanent = PermanentRedirectBox.IsChecked == true;
            var detail = permanent
                ? $"Permanently redirect {sn} to {host}:{port}? This can strand the gateway if the target is wrong and may require physical recovery."
                : $"Redirect {sn} to {host}:{port}? The gateway may disconnect while it changes server.";
            if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Redirect M2M gateway", detail, sn)) return;
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _m2mClient.RedirectAsync(sn, new M2MRedirectRequest(host, port, permanent));
                    StatusText.Text = $"Redirect requested for {sn}.";
                }
                catch (HttpRequestException ex) { StatusText.Text = $"Could not redirect gateway: {ex.Message}"; }
            });
        }

        /// <summary>
        /// Writes the "select a gateway" message itself when nothing is selected and returns null.
        /// This is why callers add their own messages only when the serial is not null.
        /// </summary>
        private string? RequireSelection()
        {
            if (SelectedSn is null) StatusText.Text = "Select an M2M gateway first.";
            return SelectedSn;
        }

        /// <summary>
        /// The text must be a JSON object. For example, {"a":1} gives key "a" with a JsonElement
        /// value, and the literal null becomes an empty dictionary. An array or invalid text sets
        /// the status message and returns false.
        /// </summary>
        private bool TryParseParameters(string text, out Dictionary<string, object?> parameters)
        {
            try { parameters = JsonSerializer.Deserialize<Dictionary<string, object?>>(text) ?? new(); return true; }
            catch (JsonException ex) { parameters = new(); StatusText.Text = $"Invalid JSON: {ex.Message}"; return false; }
        }

        /// <summary>
        /// Blank text counts as success with a null value. Any other text must be valid JSON and
        /// becomes a JsonElement.
        /// </summary>
        private bool TryParseOptionalJson(string text, out object? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            try { value = JsonSerializer.Deserialize<object>(text); return true; }
            catch (JsonException ex) { StatusText.Text = $"Invalid JSON: {ex.Message}"; return false; }
        }

        /// <summary>
        /// Whitespace-only input becomes null so optional request fields are left out. Any other
        /// input is trimmed.
        /// </summary>
        private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// The finally block hides the busy bar even when the action throws an exception that is
        /// not handled inside it.
        /// </summary>
        private async System.Threading.Tasks.Task RunBusyAsync(System.Func<System.Threading.Tasks.Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            try { await action(); }
            finally { BusyBar.Visibility = Visibility.Collapsed; }
        }
    }
}

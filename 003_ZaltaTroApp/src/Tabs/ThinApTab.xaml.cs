/*
 * Shows the fleet's access points in a grid and offers two actions on each row: an auto-optimize
 * that needs a typed confirmation, and a confirmed switch between thin and fat mode. Every reload
 * goes through RefreshAsync, which fetches all devices, filters them with BuildRows, then updates
 * the grid and status line. Each reload gets a token from the shared _loadGuard. Busy flags on
 * ThinApRow raise change notifications, so a row's action availability follows the operations
 * running on it.
 */
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// "ThinAP" tab -- lists the fleet's access points. Data is reloaded each time the tab is
    /// loaded or the refresh button is pressed; the "Add AP" button opens the AP Discovery window.
    /// </summary>
    public partial class ThinApTab : UserControl
    {
        public ThinApTab(IDeviceListClient deviceListClient, LocaleCatalog locale, Action openDiscoveryWindow)
        {
            InitializeComponent();
            _deviceListClient = deviceListClient;
            _locale = locale;
            _openDiscoveryWindow = openDiscoveryWindow;

            // WPF raises Loaded again each time the control re-enters the visual tree, so each of
            // those times starts a new reload with its own token.
            Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
            await RefreshAsync(_loadGuard.BeginLoad());

        private void AddApButton_Click(object sender, RoutedEventArgs e) => _openDiscoveryWindow();

        private async Task RefreshAsync(CancellationToken token)
        {
            try
            {
                IReadOnlyList<FleetDevice> devices = await _deviceListClient.GetAllDevicesAsync();
                // If the token was cancelled while the request was in flight, the response is
                // dropped and the grid and status are left untouched.
                if (token.IsCancellationRequested) return;

                IReadOnlyList<ThinApRow> rows = BuildRows(devices);
                AccessPointsGrid.ItemsSource = rows;
                // With zero AP rows the status shows the empty message instead of a timestamp.
                // Otherwise the local short time is formatted into the lastUpdated text.
                StatusText.Text = rows.Count == 0
                    ? _locale.Get("thinApTab.noAps")
                    : string.Format(_locale.Get("thinApTab.lastUpdated"), DateTime.Now.ToShortTimeString());
            }
            catch (DeviceListException err)
            {
                // Errors that arrive after cancellation are ignored too, for the same reason as on
                // the success path.
                if (token.IsCancellationRequested) return;
                StatusText.Text = err.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // A network failure keeps the previous grid contents. Only the status changes, to
                // the offline message with the current time.
                StatusText.Text = string.Format(_locale.Get("thinApTab.offline"), DateTime.Now.ToShortTimeString());
            }
        }

        private async void AutoOptimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext identifies its row. The click does nothing if the
            // row is not eligible, is busy, or has no serial number.
            if (sender is not Button { DataContext: ThinApRow row } || !row.CanAutoOptimize || row.SerialNumber is null)
                return;

            // The serial number goes into the message and is also the final argument of AskTyped.
            // A false result leaves everything unchanged.
            if (!ConfirmationDialog.AskTyped(
                    Window.GetWindow(this),
                    _locale.Get("thinApTab.confirmTitle"),
                    string.Format(_locale.Get("thinApTab.confirmMessage"), row.Name, row.SerialNumber),
                    row.SerialNumber))
            {
                return;
            }

            // Setting the flag makes CanAutoOptimize and CanToggleMode false through the row's
            // notifications. The finally block clears it whatever the outcome.
            row.IsAutoOptimizing = true;
            try
            {
                ThinApAutoOptimizeResult result = await _deviceListClient.AutoOptimizeThinApAsync(row.SerialNumber);
                // Placeholders are filled in order: name, Channel2G, Channel5G, TxPowerDbm, then a
                // localized pushed or not-pushed word.
                StatusText.Text = string.Format(
                    _locale.Get("thinApTab.optimizeCompleted"),
                    row.Name,
                    result.Channel2G,
                    result.Channel5G,
                    result.TxPowerDbm,
                    result.Pushed ? _locale.Get("thinApTab.pushed") : _locale.Get("thinApTab.notPushed"));
            }
            catch (DeviceListException err)
            {
                StatusText.Text = err.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("thinApTab.networkError");
            }
            finally
            {
                row.IsAutoOptimizing = false;
            }
        }

        private async void ToggleModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: ThinApRow row })
                return;

            // Any mode other than a case-insensitive "thin", including "fat", switches to "thin".
            // For example, "THIN" switches to "fat".
            string nextMode = row.Mode.Equals("thin", StringComparison.OrdinalIgnoreCase) ? "fat" : "thin";

            if (!ConfirmationDialog.Ask(
                    Window.GetWindow(this),
                    _locale.Get("thinApTab.confirmModeTitle"),
                    string.Format(_locale.Get("thinApTab.confirmModeMessage"), row.Name, row.Mode, nextMode)))
            {
                return;
            }

            row.IsTogglingMode = true;
            try
            {
                // Only ApMode is set in the request. Row.Mode is read-only, so the grid must be
                // reloaded to show the new mode.
                await _deviceListClient.UpdateDeviceAsync(row.DeviceId, new DeviceUpdateRequest(ApMode: nextMode));
                StatusText.Text = string.Format(_locale.Get("thinApTab.modeToggled"), row.Name, nextMode);
                // RefreshAsync handles its own errors and writes its own status, so once it
                // finishes, its message replaces the modeToggled text unless its token was
                // cancelled.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (DeviceListException err)
            {
                StatusText.Text = err.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("thinApTab.networkError");
            }
            finally
            {
                // After a successful reload the grid holds new row objects, so this reset only
                // affects the row that was clicked.
                row.IsTogglingMode = false;
            }
        }

        /// <summary>The table shows only access points (fat and thin) -- not other fleet device types.</summary>
        internal static IReadOnlyList<ThinApRow> BuildRows(IEnumerable<FleetDevice> devices) =>
            devices
                .Where(device => device.DeviceType?.ToLowerInvariant() is "wifi_ap" or "wifi_ap_thin")
                .Select(device =>
                {
                    // A missing or blank ApMode counts as "fat". Any other reported mode is kept
                    // as given, including its case.
                    string mode = string.IsNullOrWhiteSpace(device.ApMode) ? "fat" : device.ApMode!;
                    // Eligibility needs thin mode and a non-blank serial. For example, mode "Thin"
                    // with Sn "X" gives true, and mode "fat" gives false.
                    bool canAutoOptimize = mode.Equals("thin", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(device.Sn);
                    return new ThinApRow(device.Id, device.Name, mode, device.Status, device.Sn, canAutoOptimize);
                })
                .ToList();

        private readonly IDeviceListClient _deviceListClient;
        private readonly LocaleCatalog _locale;
        private readonly Action _openDiscoveryWindow;
        /// <summary>
        /// The Loaded handler, the refresh button and the reload after a mode toggle all take their
        /// tokens from this one guard.
        /// </summary>
        private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

        /// <summary>Bound to the DataGrid.</summary>
        internal sealed class ThinApRow : System.ComponentModel.INotifyPropertyChanged
        {
            public ThinApRow(int deviceId, string name, string mode, string? status, string? serialNumber,
                bool canAutoOptimize)
            {
                // This is the fixed eligibility computed by BuildRows. The live CanAutoOptimize
                // also requires that no operation is running on the row.
                _canAutoOptimize = canAutoOptimize;
                DeviceId = deviceId;
                Name = name;
                Mode = mode;
                Status = status;
                SerialNumber = serialNumber;
            }

            public int DeviceId { get; }

            public string Name { get; }

            public string Mode { get; }

            public string? Status { get; }

            public string? SerialNumber { get; }

            public bool CanAutoOptimize => _canAutoOptimize && !_isAutoOptimizing && !_isTogglingMode;

            public bool CanToggleMode => !_isAutoOptimizing && !_isTogglingMode;

            public bool IsAutoOptimizing
            {
                get => _isAutoOptimizing;
                set
                {
                    // Nothing is raised if the value is unchanged. Both derived properties are
                    // raised because each depends on both busy flags.
                    if (_isAutoOptimizing == value) return;
                    _isAutoOptimizing = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanAutoOptimize)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanToggleMode)));
                }
            }

            public bool IsTogglingMode
            {
                get => _isTogglingMode;
                set
                {
                    // Same pattern as IsAutoOptimizing, so a mode toggle also blocks auto-optimize
                    // on this row, and the reverse holds too.
                    if (_isTogglingMode == value) return;
                    _isTogglingMode = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanAutoOptimize)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanToggleMode)));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            private bool _canAutoOptimize;
            private bool _isAutoOptimizing;
            private bool _isTogglingMode;
        }
    }
}

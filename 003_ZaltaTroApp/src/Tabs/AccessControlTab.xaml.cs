/*
 * Code-behind for the access-control tab, which lists doors, people, access logs and alerts from
 * an IAccessControlClient and lets the user create, actuate and delete doors, create people and
 * issue QR credentials. Every call to the service runs through RunBusyAsync, which shows the busy
 * bar and disables Refresh until the call ends. After any successful change, the tab reloads all
 * four lists through RefreshAsync with a new token from _loadGuard. Risky actions first ask
 * through ConfirmationDialog. Linked camera snapshots are shown only when SnapshotContentGate
 * allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Imaging;
using ZaltaTro.Core.Access;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Tabs
{
    public partial class AccessControlTab : UserControl
    {
        private readonly IAccessControlClient _accessClient;
        /// <summary>
        /// Opens the discovery window with a callback that receives a MAC string and a device ID,
        /// which AddDeviceButton_Click uses to fill the door form.
        /// </summary>
        private readonly Action<Action<string, int>> _openDiscoveryWindow;
        /// <summary>
        /// Each refresh takes its token from BeginLoad, and RefreshAsync reads that token only
        /// after all its requests have finished.
        /// </summary>
        private readonly TabLoadGuard _loadGuard = new();

        public AccessControlTab(IAccessControlClient accessClient, Action<Action<string, int>> openDiscoveryWindow)
        {
            InitializeComponent();
            _accessClient = accessClient;
            _openDiscoveryWindow = openDiscoveryWindow;
            // Loaded can fire more than once in WPF, and each firing starts a new full refresh.
            Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync(_loadGuard.BeginLoad());
        }

        private void AddDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the Device ID box is filled in; the other door fields stay as the user left
            // them.
            _openDiscoveryWindow((mac, deviceId) =>
            {
                DoorDeviceIdBox.Text = deviceId.ToString();
                StatusText.Text = $"Device ID {deviceId} filled in automatically (adopted {mac} from Discovery).";
            });
        }

        /// <summary>
        /// The token is not passed to the client calls, so requests are never aborted; it only
        /// decides whether their results reach the screen.
        /// </summary>
        private async Task RefreshAsync(CancellationToken token)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // All four requests start before any is awaited, so they run at the same time
                    // and the total wait is roughly that of the slowest one.
                    var doorsTask = _accessClient.GetDoorsAsync();
                    var personsTask = _accessClient.GetPersonsAsync();
                    var logsTask = _accessClient.GetLogsAsync(limit: 50);
                    var alertsTask = _accessClient.GetAlertsAsync(limit: 20);
                    // If any request throws, awaiting WhenAll rethrows it and no grid is updated,
                    // so the four lists change together or not at all.
                    await Task.WhenAll(doorsTask, personsTask, logsTask, alertsTask);
                    // A load whose token was cancelled while it waited leaves the grids and status
                    // untouched.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Reading Result here does not block, because WhenAll has already completed
                    // every task.
                    DoorsGrid.ItemsSource = doorsTask.Result;
                    PersonsGrid.ItemsSource = personsTask.Result;
                    LogsGrid.ItemsSource = logsTask.Result;
                    AlertsGrid.ItemsSource = alertsTask.Result;
                    UpdateSummaryCards(doorsTask.Result, alertsTask.Result, personsTask.Result, logsTask.Result);
                    StatusText.Text = $"Loaded {doorsTask.Result.Count} door(s), {personsTask.Result.Count} person(s), {logsTask.Result.Count} log(s), and {alertsTask.Result.Count} alert(s).";
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    StatusText.Text = "Could not load access control data: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Fills the four summary cards, each as a total followed by a subset count in parentheses;
        /// for example, 3 doors of which 2 are active gives "3 (2 active)".
        /// </summary>
        private void UpdateSummaryCards(
            IReadOnlyList<AccessDoor> doors,
            IReadOnlyList<AccessAlert> alerts,
            IReadOnlyList<AccessPerson> persons,
            IReadOnlyList<AccessLog> logs)
        {
            var activeDoors = doors.Count(d => d.IsActive);
            // An alert counts as open while its ResolvedAt is null or empty.
            var openAlerts = alerts.Count(a => string.IsNullOrEmpty(a.ResolvedAt));
            var activePeople = persons.Count(p => p.IsActive);
            var grantedLogs = logs.Count(l => l.Granted);

            SummaryDoorsText.Text = $"{doors.Count} ({activeDoors} active)";
            SummaryOpenAlertsText.Text = $"{openAlerts} ({alerts.Count} tracked)";
            SummaryPeopleText.Text = $"{persons.Count} ({activePeople} active)";
            SummaryLogsText.Text = $"{logs.Count} ({grantedLogs} granted)";
        }

        private async void CreateDoorButton_Click(object sender, RoutedEventArgs e)
        {
            var name = DoorNameBox.Text.Trim();
            // The checks short-circuit in order: name, Device ID, Site ID, then minutes. Minutes
            // must parse and lie from 1 to 1440 inclusive, so "0", "1441" and an empty box are all
            // rejected.
            if (string.IsNullOrEmpty(name)
                || !TryOptionalId(DoorDeviceIdBox, "Device ID", out var deviceId)
                || !TryOptionalId(DoorSiteIdBox, "Site ID", out var siteId)
                || !int.TryParse(DoorOpenMinutesBox.Text, out var minutes)
                || minutes is < 1 or > 1440)
            {
                // This message replaces any message TryOptionalId has just written, so an invalid
                // ID shows the combined hint.
                StatusText.Text = string.IsNullOrEmpty(name)
                    ? "Enter a door name."
                    : "Enter valid optional IDs and an open-too-long value from 1 to 1440 minutes.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Create door",
                    $"Create door controller \"{name}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    // Device ID and Site ID are null when their boxes were left blank; the relay
                    // port is sent trimmed, even when it is empty.
                    await _accessClient.CreateDoorAsync(new DoorCreate(
                        name,
                        DeviceId: deviceId,
                        RelayPort: DoorRelayPortBox.Text.Trim(),
                        SiteId: siteId,
                        OpenTooLongMinutes: minutes));
                    // Only the name box is cleared, so the remaining door fields can be reused for
                    // the next door.
                    DoorNameBox.Clear();
                    StatusText.Text = $"Door \"{name}\" created.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = "Could not create door: " + ex.Message;
                }
            });
        }

        private async void OpenDoorButton_Click(object sender, RoutedEventArgs e)
        {
            // The door comes from the clicked button's DataContext, which is the grid row; a
            // button bound to anything else does nothing.
            if (sender is not Button { DataContext: AccessDoor door }
                || !ConfirmationDialog.AskTyped(Window.GetWindow(this), "Physically unlock door",
                    $"Send an MQTT unlock command to \"{door.Name}\"? This physically actuates the door.", door.Name))
            {
                return;
            }

            // The string "unlock" goes into both the success and the failure text built by
            // ExecuteDoorActionAsync.
            await ExecuteDoorActionAsync(door, "unlock", () => _accessClient.OpenDoorAsync(door.Id));
        }

        private async void CloseDoorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: AccessDoor door }
                || !ConfirmationDialog.Ask(Window.GetWindow(this), "Record door close",
                    $"Record a lock status for \"{door.Name}\"? This does not send a physical re-lock command."))
            {
                return;
            }

            // On success this reads "Door \"Front\" recorded as locked." for a door named Front.
            await ExecuteDoorActionAsync(door, "recorded as locked", () => _accessClient.CloseDoorAsync(door.Id));
        }

        private async void DeleteDoorButton_Click(object sender, RoutedEventArgs e)
        {
            // Delete uses AskTyped with the door name as its last argument, as the unlock does,
            // rather than the plain Ask.
            if (sender is not Button { DataContext: AccessDoor door }
                || !ConfirmationDialog.AskTyped(Window.GetWindow(this), "Delete door",
                    $"Delete door \"{door.Name}\"?", door.Name))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _accessClient.DeleteDoorAsync(door.Id);
                    StatusText.Text = $"Door \"{door.Name}\" deleted.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = "Could not delete door: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Shared path for open and close: runs the operation, then reports the returned status, a
        /// network error, or a timeout; a refresh follows only on success.
        /// </summary>
        private async Task ExecuteDoorActionAsync(AccessDoor door, string action, Func<Task<DoorActionResult>> operation)
        {
            await RunBusyAsync(async () =>
            {
                try
                {
                    // The service can answer without an error while the action failed; only a
                    // Status of "failed" (any case) counts as that, and it is left on screen.
                    var result = await operation();
                    if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        StatusText.Text = $"Could not {action} \"{door.Name}\": the door service reported a failure.";
                        return;
                    }
                    // Success refreshes the lists, so the door's new state comes from the service
                    // rather than being assumed here.
                    StatusText.Text = $"Door \"{door.Name}\" {action}.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = $"Could not {action} \"{door.Name}\": {ex.Message}";
                }
                catch (TaskCanceledException)
                {
                    // An unlock/lock request that may have reached the device
                    // but whose response timed out must never read as a clean
                    // failure or a silent refresh that hides whether the action
                    // happened.
                    StatusText.Text = $"Response timed out for \"{door.Name}\" ({action}); outcome unknown -- "
                        + "the request may still have gone through. Refresh the Access Log and check the "
                        + "door before retrying.";
                }
            });
        }

        private async void CreatePersonButton_Click(object sender, RoutedEventArgs e)
        {
            var name = PersonNameBox.Text.Trim();
            // A blank name is checked first; otherwise the Site ID message comes from here and is
            // the same text TryOptionalId writes.
            if (string.IsNullOrEmpty(name) || !TryOptionalId(PersonSiteIdBox, "Site ID", out var siteId))
            {
                StatusText.Text = string.IsNullOrEmpty(name) ? "Enter a person name." : "Site ID must be a number.";
                return;
            }

            if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Create person",
                    $"Create access person \"{name}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    // A blank MAC or badge is sent as null, and a blank role becomes "guest"; any
                    // given values are trimmed.
                    await _accessClient.CreatePersonAsync(new PersonCreate(
                        name,
                        EmptyToNull(PersonMacBox.Text),
                        BadgeUid: EmptyToNull(PersonBadgeBox.Text),
                        Role: string.IsNullOrWhiteSpace(PersonRoleBox.Text) ? "guest" : PersonRoleBox.Text.Trim(),
                        SiteId: siteId));
                    // Only the name box is cleared on success.
                    PersonNameBox.Clear();
                    StatusText.Text = $"Person \"{name}\" created.";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = "Could not create person: " + ex.Message;
                }
            });
        }

        private async void GenerateQrButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: AccessPerson person }
                || !ConfirmationDialog.Ask(Window.GetWindow(this), "Generate access QR credential",
                    $"Generate a new QR credential for \"{person.Name}\"?"))
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                try
                {
                    var qr = await _accessClient.GenerateQrAsync(person.Id);
                    // The token stays in the QR panel after the refresh, because RefreshAsync does
                    // not touch that panel.
                    QrTokenBox.Text = qr.QrToken;
                    QrExpiryText.Text = $"Credential expires at {qr.ExpiresAt}. Copy it now before sharing it securely.";
                    QrResultPanel.Visibility = Visibility.Visible;
                    StatusText.Text = $"QR credential generated for \"{person.Name}\".";
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = "Could not generate QR credential: " + ex.Message;
                }
            });
        }

        private void CopyQrButton_Click(object sender, RoutedEventArgs e)
        {
            // With no token shown, the click does nothing, so the clipboard is never overwritten
            // with an empty string.
            if (string.IsNullOrEmpty(QrTokenBox.Text))
            {
                return;
            }

            Clipboard.SetText(QrTokenBox.Text);
            StatusText.Text = "QR credential copied to the clipboard.";
        }

        private async void ViewLogSnapshotButton_Click(object sender, RoutedEventArgs e)
        {
            // A log without a snapshot path, or with an empty one, makes the button do nothing.
            if (sender is Button { DataContext: AccessLog log } && log.SnapshotPath is { Length: > 0 } path)
            {
                await ShowSnapshotAsync(path);
            }
        }

        private async void ViewAlertSnapshotButton_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as for logs: only a non-empty path loads anything.
            if (sender is Button { DataContext: AccessAlert alert } && alert.SnapshotPath is { Length: > 0 } path)
            {
                await ShowSnapshotAsync(path);
            }
        }

        /// <summary>
        /// Fetches the snapshot bytes, decodes them, and lets SnapshotContentGate decide both
        /// whether the image is shown and what the status says.
        /// </summary>
        private async Task ShowSnapshotAsync(string snapshotPath)
        {
            await RunBusyAsync(async () =>
            {
                // The previous preview is cleared first, so an older image is never left on screen
                // while this one loads or if it fails.
                SnapshotPreviewImage.Source = null;
                SnapshotPreviewPanel.Visibility = Visibility.Collapsed;
                try
                {
                    var bytes = await _accessClient.GetSnapshotAsync(snapshotPath);
                    var image = WpfFrameDecoder.TryCreateDisplayImage(bytes);
                    // The gate inspects both the raw bytes and the decoded pixels, under a
                    // threshold labelled as uncalibrated with a door-evidence label and a fault
                    // message.
                    var gate = SnapshotContentGate.Inspect(bytes, WpfFrameDecoder.PixelsOf(image),
                        ContentThreshold.Uncalibrated(
                            "access-control door evidence",
                            "The camera or its image source is faulty -- nothing was captured."),
                        $"Door alarm evidence ({snapshotPath})");
                    // ShouldDisplayImage and ContentVerified are read separately, so whether the
                    // image appears and which status line is shown are decided independently.
                    if (gate.ShouldDisplayImage)
                    {
                        SnapshotPreviewImage.Source = image;
                        SnapshotPreviewPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        SnapshotPreviewImage.Source = null;
                        SnapshotPreviewPanel.Visibility = Visibility.Collapsed;
                    }

                    StatusText.Text = gate.ContentVerified
                        ? $"Loaded linked camera snapshot ({snapshotPath})."
                        : $"{gate.Message} [threshold provenance: {gate.Threshold.Source}]";
                }
                catch (HttpRequestException ex)
                {
                    StatusText.Text = "Could not load the linked camera snapshot: " + ex.Message;
                }
            });
        }

        private void CloseSnapshotButton_Click(object sender, RoutedEventArgs e)
        {
            SnapshotPreviewPanel.Visibility = Visibility.Collapsed;
            SnapshotPreviewImage.Source = null;
        }

        /// <summary>
        /// Returns true with null for a blank box and true with the number for valid text; for
        /// example, " 7 " gives 7, "-3" gives -3, and "12a" returns false and writes "&lt;field&gt;
        /// must be a number." to the status.
        /// </summary>
        private bool TryOptionalId(TextBox box, string fieldName, out int? value)
        {
            var text = box.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                value = null;
                return true;
            }

            if (int.TryParse(text, out var parsed))
            {
                value = parsed;
                return true;
            }

            value = null;
            StatusText.Text = $"{fieldName} must be a number.";
            return false;
        }

        private static string? EmptyToNull(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Only the Refresh button is disabled while busy; other buttons stay enabled, so calls can
        /// overlap. Nested calls, such as a refresh inside a create, hide the bar when the inner
        /// call ends.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            RefreshButton.IsEnabled = false;
            try
            {
                await action();
            }
            finally
            {
                BusyBar.Visibility = Visibility.Collapsed;
                RefreshButton.IsEnabled = true;
            }
        }
    }
}

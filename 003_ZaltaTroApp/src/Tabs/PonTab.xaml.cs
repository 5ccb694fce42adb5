/*
 * Manages ONU profiles and runs read-only diagnostics and live configuration changes against one
 * device, whose numeric id is typed into a shared box. Each button handler checks its inputs and,
 * for changes, asks for confirmation before calling the injected PON client or the speed-test
 * client. The call runs inside RunBusyAsync, which disables every action button and shows the busy
 * bar until the call ends. PonException, PonSpeedTestException and HttpRequestException are turned
 * into status text. The profile form doubles as an editor through _editingProfile, ONU traffic
 * readings are cached so the next load can show a delta, and a saved basic/advanced mode hides or
 * shows the diagnostic tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.App.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZaltaTro.App.Tabs;

public partial class PonTab : UserControl
{
    /// <summary>
    /// Serves both the stored profile records and every per-device call in this tab; handlers
    /// expect its failures as PonException or HttpRequestException.
    /// </summary>
    private readonly IPonClient _ponClient;
    /// <summary>
    /// Used only by the speed-test section; its service errors arrive as PonSpeedTestException
    /// rather than PonException.
    /// </summary>
    private readonly IPonSpeedTestClient _ponSpeedTestClient;
    /// <summary>
    /// Invoked as-is by the Discover Devices button; this tab passes no arguments and gets nothing
    /// back.
    /// </summary>
    private readonly Action _openDiscoveryWindow;
    /// <summary>
    /// Supplies the offline message, the numeric-device-id prompt and the create/edit form labels;
    /// most other status messages in this tab are built as literal English strings.
    /// </summary>
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Each profile refresh asks this guard for a token, and RefreshAsync drops its result if that
    /// token is cancelled by the time the server answers.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Mirrors the grid selection and is read by Edit, Delete and Assign; a successful delete sets
    /// it back to null.
    /// </summary>
    private OnuProfile? _selectedProfile;
    private OnuProfile? _editingProfile; // null while in create mode, the profile being edited while editing.
    /// <summary>
    /// Holds the key "tab.PonTab.mode" with the value "advanced" or "basic".
    /// </summary>
    private readonly UiPreferencesStore _uiPreferencesStore;
    // Previous ONU traffic-counter snapshot, keyed by "<device-id>:<pon-port>:<onu-id>",
    // so each refresh can compute a live-ish byte delta against the last one.
    private readonly Dictionary<string, OnuTrafficStat> _previousOnuTrafficByKey = new();

    /// <summary>
    /// The five dependencies are stored before anything runs, because both the mode load and the
    /// first refresh read them.
    /// </summary>
    public PonTab(IPonClient ponClient, IPonSpeedTestClient ponSpeedTestClient, Action openDiscoveryWindow, LocaleCatalog locale, UiPreferencesStore uiPreferencesStore)
    {
        InitializeComponent();
        _ponClient = ponClient;
        _ponSpeedTestClient = ponSpeedTestClient;
        _openDiscoveryWindow = openDiscoveryWindow;
        _locale = locale;
        _uiPreferencesStore = uiPreferencesStore;
        // Not awaited, so the constructor returns before the saved mode is read; until it
        // completes the toggle keeps its initial state.
        _ = InitializeModeAsync();
        // Loaded can fire again whenever the control is put back into a visual tree, so the
        // profile list reloads on each showing, each time with a fresh guard token.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Any stored value other than exactly "advanced", including a missing one, gives basic mode.
    /// </summary>
    private async Task InitializeModeAsync()
    {
        var savedMode = await _uiPreferencesStore.GetAsync("tab.PonTab.mode");
        ModeToggle.IsChecked = savedMode == "advanced";
        // ApplyMode is called directly rather than left to a toggle change, because for basic mode
        // the toggle's value may not change at all.
        ApplyMode(ModeToggle.IsChecked == true);
    }

    /// <summary>
    /// Applies the new mode at once and saves it without awaiting, so the tabs change even if the
    /// save is slow or fails.
    /// </summary>
    private void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var advanced = ModeToggle.IsChecked == true;
        ApplyMode(advanced);
        _ = _uiPreferencesStore.SetAsync("tab.PonTab.mode", advanced ? "advanced" : "basic");
    }

    /// <summary>
    /// Basic mode collapses the listed diagnostic and device-action tab items; advanced shows them.
    /// Tab items not in this array are never touched here.
    /// </summary>
    private void ApplyMode(bool advanced)
    {
        var diagnosticsTabs = new[] { MacTableTabItem, ArpTableTabItem, PonOpticalTabItem, GeOpticalTabItem,
            RunningConfigTabItem, AlarmsTabItem, DbaProfilesTabItem, SnmpInfoTabItem, VlanPortsTabItem, OnuActionsTabItem, WriteMemoryTabItem };
        foreach (var tab in diagnosticsTabs)
        {
            tab.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only fills the device box; nothing loads until a button is clicked, and each device handler
    /// parses the box again at that time.
    /// </summary>
    public void SelectDevice(int deviceId)
    {
        DeviceIdBox.Text = deviceId.ToString();
    }

    /// <summary>
    /// Switches the inner tab control to the profiles page without reloading it.
    /// </summary>
    public void SelectProfilesTab()
    {
        PonTabControl.SelectedItem = ProfilesTabItem;
    }

    private void DiscoverDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        _openDiscoveryWindow();
    }

    /// <summary>
    /// The refresh awaits inside an async void handler, so it runs on the UI thread and may update
    /// the grid directly.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    // Refreshes the whole ONU-profile list.
    private async Task RefreshAsync(CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var profiles = await _ponClient.GetProfilesAsync();
                // Once the guard has cancelled this token, the fetched list is thrown away and
                // neither the grid nor the status line changes.
                if (token.IsCancellationRequested) return;
                ProfilesGrid.ItemsSource = profiles;
                StatusText.Text = $"Last updated: {DateTime.Now:t}";
            }
            catch (PonException ex)
            {
                // The same cancellation check keeps an outdated failure from overwriting the
                // status of a newer refresh.
                if (token.IsCancellationRequested) return;
                StatusText.Text = "Failed to load ONU profiles: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                // The grid's ItemsSource is not touched on a network failure, so it still shows
                // the list from the last successful load, as the message says.
                StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
            }
        });
    }

    /// <summary>
    /// The as cast gives null when nothing is selected or the row is not an OnuProfile, and that
    /// null disables the actions that need a profile.
    /// </summary>
    private void ProfilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedProfile = ProfilesGrid.SelectedItem as OnuProfile;
        SelectedProfileText.Text = _selectedProfile is null
            ? "(none selected)"
            : $"{_selectedProfile.Name} (id {_selectedProfile.Id})";
    }

    /// <summary>
    /// Acts as Create or as Save depending on _editingProfile, and both paths reload the profile
    /// list after success.
    /// </summary>
    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a profile name.";
            return;
        }

        // Blank or non-numeric text gives null rather than an error, so "abc" in the VLAN box is
        // sent as no VLAN.
        int? vlanId = int.TryParse(NewVlanIdBox.Text, out var parsedVlan) ? parsedVlan : null;
        int? downstream = int.TryParse(NewDownstreamBox.Text, out var parsedDown) ? parsedDown : null;
        int? upstream = int.TryParse(NewUpstreamBox.Text, out var parsedUp) ? parsedUp : null;

        // A non-null _editingProfile means the form is in edit mode, so Create acts as Save for
        // that profile. An update carries every field, so those the form does not show keep the
        // profile's own values.
        if (_editingProfile is { } editing)
        {
            var updates = new OnuProfileUpdate(name, editing.Description, vlanId, downstream, upstream,
                editing.MulticastEnabled, editing.IgmpSnooping, editing.DhcpSnooping, editing.VoipPriority, editing.ConfigJson);
            await RunBusyAsync(async () =>
            {
                try
                {
                    await _ponClient.UpdateProfileAsync(editing.Id, updates);
                    StatusText.Text = $"Profile \"{name}\" updated at {DateTime.Now:t}.";
                    // Edit mode ends only after a successful update. On failure the form keeps the
                    // edited values so the user can retry.
                    ExitEditMode();
                    // This refresh runs its own RunBusyAsync inside the outer one; that is the
                    // last awaited step, so both busy scopes end together.
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (PonException ex)
                {
                    StatusText.Text = "Failed to update profile: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
            return;
        }

        // Fields the form does not collect are sent as fixed literals and a null description,
        // unlike the update path, which copies them from the edited profile.
        var requestBody = new OnuProfileCreate(name, null, vlanId, downstream, upstream, false, true, true, false, null);
        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.CreateProfileAsync(requestBody);
                StatusText.Text = $"Profile \"{name}\" created at {DateTime.Now:t}.";
                // The inputs are cleared only after the server accepts the create, so a failed
                // request leaves the typed values in place.
                NewNameBox.Text = string.Empty;
                NewVlanIdBox.Text = string.Empty;
                NewDownstreamBox.Text = string.Empty;
                NewUpstreamBox.Text = string.Empty;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PonException ex)
            {
                StatusText.Text = "Failed to create profile: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads the selected profile into the shared form and relabels it for editing. Null VLAN or
    /// bandwidth values show as empty boxes.
    /// </summary>
    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            StatusText.Text = "Select a profile to edit.";
            return;
        }
        // Enters edit mode. The profile is copied now, so changing the grid selection afterwards
        // does not change which profile gets saved.
        _editingProfile = _selectedProfile;
        NewNameBox.Text = _selectedProfile.Name;
        NewVlanIdBox.Text = _selectedProfile.VlanId?.ToString() ?? string.Empty;
        NewDownstreamBox.Text = _selectedProfile.DownstreamMbps?.ToString() ?? string.Empty;
        NewUpstreamBox.Text = _selectedProfile.UpstreamMbps?.ToString() ?? string.Empty;
        // Only labels change here; CreateButton_Click picks edit or create by checking
        // _editingProfile, not by these labels.
        CreateProfileGroupBox.Header = _locale.Get("ponTab.editProfileHeader");
        CreateButton.Content = _locale.Get("ponTab.saveButton");
        CancelEditButton.Visibility = Visibility.Visible;
    }

    private void CancelEditButton_Click(object sender, RoutedEventArgs e)
    {
        ExitEditMode();
    }

    /// <summary>
    /// Called by Cancel and after a successful save. It restores the create labels and empties the
    /// same four boxes that EditButton_Click filled.
    /// </summary>
    private void ExitEditMode()
    {
        _editingProfile = null;
        NewNameBox.Text = string.Empty;
        NewVlanIdBox.Text = string.Empty;
        NewDownstreamBox.Text = string.Empty;
        NewUpstreamBox.Text = string.Empty;
        CreateProfileGroupBox.Header = _locale.Get("ponTab.createProfileHeader");
        CreateButton.Content = _locale.Get("ponTab.createButton");
        CancelEditButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Deletes the selected profile after confirmation, then clears the selection and reloads the
    /// list.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            StatusText.Text = "Select a profile to delete.";
            return;
        }

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(window, "Confirm profile delete",
            $"Delete ONU profile \"{_selectedProfile.Name}\" (id {_selectedProfile.Id})? Any ONUs currently assigned this profile keep their last-pushed config, but the profile record itself will be gone."))
        {
            return;
        }

        // The id is read into a local before the request, so the call and its message use the
        // profile named in the dialog even if the grid selection changes while the call is in
        // flight.
        var deletedId = _selectedProfile.Id;

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.DeleteProfileAsync(deletedId);
                StatusText.Text = $"Profile {deletedId} deleted at {DateTime.Now:t}.";
                // The deleted profile must not stay selected, or Edit and Assign would act on a
                // record that no longer exists.
                _selectedProfile = null;
                SelectedProfileText.Text = "(none selected)";
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (PonException ex)
            {
                StatusText.Text = "Failed to delete profile: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Needs both a selected profile and a non-blank serial number, checked in that order, before
    /// it shows the confirmation.
    /// </summary>
    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfile is null)
        {
            StatusText.Text = "Select a profile to assign.";
            return;
        }

        var onuSn = OnuSnBox.Text.Trim();
        if (string.IsNullOrEmpty(onuSn))
        {
            StatusText.Text = "Enter an ONU serial number.";
            return;
        }

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(window, "Confirm profile assignment",
            $"Assign profile \"{_selectedProfile.Name}\" (id {_selectedProfile.Id}) to ONU {onuSn}?"))
        {
            return;
        }

        // Captured for the same reason as deletedId: the grid stays usable while the call runs.
        var profileId = _selectedProfile.Id;
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _ponClient.AssignProfileAsync(profileId, onuSn);
                // The server can store an assignment without pushing it to the OLT, and the two
                // outcomes are shown with different colours.
                if (result.Pushed)
                {
                    StatusText.Foreground = Brushes.Gray;
                    StatusText.Text = $"Profile assigned and pushed to OLT {result.OltSn} at {DateTime.Now:t}.";
                }
                else
                {
                    // The orange colour stays until the next RunBusyAsync resets the status
                    // foreground to gray.
                    StatusText.Foreground = Brushes.DarkOrange;
                    StatusText.Text = $"Profile assignment SAVED BUT NOT PUSHED to OLT {result.OltSn} at {DateTime.Now:t} -- the ONU has not received this config yet.";
                }
            }
            catch (PonException ex)
            {
                StatusText.Text = "Failed to assign profile: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadSpeedTestButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadSpeedTestDataAsync();
    }

    /// <summary>
    /// Either a single target is required or "all enabled targets" must be checked; the server
    /// choice may be empty.
    /// </summary>
    private async void RunSpeedTestButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedTarget = SpeedTestTargetCombo.SelectedItem as SpeedTestTargetOption;
        if (RunAllTargetsCheckBox.IsChecked != true && selectedTarget is null)
        {
            StatusText.Text = "Select a speed test target or choose all enabled targets.";
            return;
        }

        var selectedServer = SpeedTestServerCombo.SelectedItem as SpeedTestServerOption;
        await RunBusyAsync(async () =>
        {
            try
            {
                // With "all targets" checked, no target id list is sent and the flag is true;
                // otherwise the list holds the one selected id, which the guard above ensures
                // exists. Both the Auto-select entry and an empty server choice send a null server
                // id.
                var requestBody = new PonSpeedTestRunRequest(
                    RunAllTargetsCheckBox.IsChecked == true ? null : [selectedTarget!.Id],
                    selectedServer?.Id,
                    RunAllTargetsCheckBox.IsChecked == true);
                await _ponSpeedTestClient.RunAsync(requestBody);
                // The lists are reloaded before the queued message is written, so the message
                // replaces the count message that the reload writes.
                await LoadSpeedTestDataCoreAsync();
                StatusText.Text = $"Speed test run queued at {DateTime.Now:t}.";
            }
            catch (PonSpeedTestException ex)
            {
                StatusText.Text = "Failed to run speed test: " + ex.Message;
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Wraps the core loader in the busy scope. The core is kept separate so
    /// RunSpeedTestButton_Click can call it inside its own busy scope.
    /// </summary>
    private async Task LoadSpeedTestDataAsync()
    {
        await RunBusyAsync(LoadSpeedTestDataCoreAsync);
    }

    /// <summary>
    /// Fetches targets, servers and recent results in parallel, then rebuilds both combo boxes
    /// while keeping the user's earlier choices where possible.
    /// </summary>
    private async Task LoadSpeedTestDataCoreAsync()
    {
        try
        {
            // The earlier choices are read before ItemsSource is replaced, because replacing it
            // clears the current selection.
            var previousTargetId = (SpeedTestTargetCombo.SelectedItem as SpeedTestTargetOption)?.Id;
            var previousServerId = (SpeedTestServerCombo.SelectedItem as SpeedTestServerOption)?.Id;
            var targetsTask = _ponSpeedTestClient.GetTargetsAsync();
            var serversTask = _ponSpeedTestClient.GetServersAsync();
            var resultsTask = _ponSpeedTestClient.GetResultsAsync(limit: 20);
            // If any of the three requests fails, the await throws before any combo or grid is
            // touched, so the old lists stay on screen.
            await Task.WhenAll(targetsTask, serversTask, resultsTask);

            var targets = await targetsTask;
            var targetOptions = targets
                .Select(target => new SpeedTestTargetOption(target.Id, target.Label + " (" + target.Ip + ")"))
                .ToList();
            SpeedTestTargetCombo.ItemsSource = targetOptions;
            // The earlier target is found again by id. If there was none, or it is gone, the first
            // target is selected; an empty list leaves no selection.
            SpeedTestTargetCombo.SelectedItem = targetOptions.FirstOrDefault(option => option.Id == previousTargetId)
                ?? targetOptions.FirstOrDefault();

            // Auto-select is always at index 0 with a null id, which the run request sends as no
            // server preference.
            var serverOptions = new List<SpeedTestServerOption> { new(null, "Auto-select") };
            serverOptions.AddRange((await serversTask).Select(server => new SpeedTestServerOption(server.Id, BuildServerDisplay(server))));
            SpeedTestServerCombo.ItemsSource = serverOptions;
            SpeedTestServerCombo.SelectedItem = serverOptions.FirstOrDefault(option => option.Id == previousServerId)
                ?? serverOptions[0];

            var results = await resultsTask;
            // Only up to 20 results are asked for, and each becomes a row of preformatted strings.
            SpeedTestResultsGrid.ItemsSource = results.Select(ToSpeedTestRow).ToList();
            StatusText.Text = $"Loaded {targets.Count} speed test target(s) and {results.Count} result(s) at {DateTime.Now:t}.";
        }
        catch (PonSpeedTestException ex)
        {
            StatusText.Text = "Failed to load speed test data: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    internal static SpeedTestResultRow ToSpeedTestRow(PonSpeedTestResult result)
    {
        // The completion time is preferred; a run with no completion time shows its start time
        // instead.
        var measuredAt = FormatTimestamp(result.CompletedAt ?? result.StartedAt);
        // A blank label falls back to the IP, and a missing IP to "-".
        var target = string.IsNullOrWhiteSpace(result.TargetLabel) ? result.TargetIp ?? "-" : result.TargetLabel!;
        var server = string.IsNullOrWhiteSpace(result.ServerName) ? "-" : result.ServerName!;
        var download = FormatMetric(result.DownloadMbps, "Mbps");
        var upload = FormatMetric(result.UploadMbps, "Mbps");
        var ping = FormatMetric(result.PingMs, "ms");
        var deviceStatus = result.DeviceOnline switch
        {
            true => "Online",
            false => "Offline",
            null => "-",
        };
        // A missing source is shown as "device"; the fallback flag only appends a suffix to
        // whichever source is shown.
        var source = result.Fallback
            ? (result.Source ?? "device") + " (fallback)"
            : result.Source ?? "device";
        // Any non-blank error text replaces "OK", so the grid shows the server's message as the
        // status.
        var status = string.IsNullOrWhiteSpace(result.Error) ? "OK" : result.Error!;
        return new SpeedTestResultRow(measuredAt, target, server, download, upload, ping, deviceStatus, source, status);
    }

    /// <summary>
    /// Builds "title · location · distance", skipping missing parts. For example, a blank sponsor,
    /// name "Metro", location "North" and 12.34 km give "Metro · North · 12.3 km".
    /// </summary>
    private static string BuildServerDisplay(PonSpeedTestServer server)
    {
        var title = !string.IsNullOrWhiteSpace(server.Sponsor) ? server.Sponsor! : server.Name;
        var location = string.IsNullOrWhiteSpace(server.Location) ? string.Empty : " · " + server.Location;
        var distance = server.DistanceKm is null ? string.Empty : $" · {server.DistanceKm.Value:0.#} km";
        // Applied after the sponsor/name choice, so "Server" appears only when the sponsor is
        // blank and the name is null.
        title ??= "Server";
        return title + location + distance;
    }

    /// <summary>
    /// Null or unparseable text gives "-" instead of an exception.
    /// </summary>
    private static string FormatTimestamp(string? value)
    {
        if (!DateTime.TryParse(value, out var timestamp))
        {
            return "-";
        }

        // A parsed time without zone information has Kind Unspecified, and ToLocalTime treats it
        // as UTC; text with an offset or "Z" is already local after parsing. "g" gives short date
        // and time in the current culture.
        return timestamp.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 93.456 gives "93.46 Mbps" and 100.0 gives
    /// "100 Mbps".
    /// </summary>
    private static string FormatMetric(double? value, string suffix)
    {
        return value is null ? "-" : $"{value.Value:0.##} {suffix}";
    }

    /// <summary>
    /// Every device loader from here on follows one shape: parse the shared device box, stop with
    /// the localized prompt if it is not an integer, make one client call inside the busy scope,
    /// bind the result and report a count.
    /// </summary>
    private async void LoadMacTableButton_Click(object sender, RoutedEventArgs e)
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
                var entries = await _ponClient.GetOltMacTableAsync(deviceId);
                OltMacTableGrid.ItemsSource = entries;
                StatusText.Text = $"MAC table loaded for device {deviceId} ({entries.Count} entries) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load MAC table: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void LoadArpTableButton_Click(object sender, RoutedEventArgs e)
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
                var entries = await _ponClient.GetArpTableAsync(deviceId);
                ArpTableGrid.ItemsSource = entries;
                StatusText.Text = $"ARP table loaded for device {deviceId} ({entries.Count} entries) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load ARP table: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// One call fills two grids, the per-port readings and the per-ONU receive readings, and the
    /// status reports both counts.
    /// </summary>
    private async void LoadPonOpticalButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetPonOpticalAsync(deviceId);
                PonOpticalPortsGrid.ItemsSource = result.Ports;
                PonOpticalOnuGrid.ItemsSource = result.OnuRx;
                StatusText.Text = $"PON optical diagnostics loaded for device {deviceId} ({result.Ports.Count} ports, {result.OnuRx.Count} ONU readings) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load PON optical diagnostics: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Only the port list of the result is bound.
    /// </summary>
    private async void LoadPonRangeButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetPonRangeAsync(deviceId);
                PonRangeGrid.ItemsSource = result.Ports;
                StatusText.Text = $"PON range config loaded for device {deviceId} ({result.Ports.Count} port(s)) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load PON range config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The server can report that ONU-side readings are unavailable; the grid is bound anyway and a
    /// notice is shown.
    /// </summary>
    private async void LoadOnuOpticalInfoButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetOnuOpticalInfoAsync(deviceId);
                // The notice is hidden again on a later successful load, so it never outlives the
                // device it was about.
                OnuOpticalInfoUnavailableText.Visibility = result.Unavailable ? Visibility.Visible : Visibility.Collapsed;
                OnuOpticalInfoGrid.ItemsSource = result.OnuOptical;
                // A server-supplied reason is preferred; the localized text is used only when the
                // reason is null.
                StatusText.Text = result.Unavailable
                    ? $"ONU optical-info not available for device {deviceId}: {result.UnavailableReason ?? _locale.Get("ponTab.opticalOnuSideUnavailable")}"
                    : $"ONU optical-info loaded for device {deviceId} ({result.OnuOptical.Count} ONU readings) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load ONU optical-info: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Loads traffic counters and shows, for each ONU, how much they grew since the last load on
    /// this tab.
    /// </summary>
    private async void LoadOnuTrafficButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetOnuTrafficStatsAsync(deviceId);
                // Rows must be built before the cache below is replaced, because ToOnuTrafficRow
                // compares each reading with the previous one. Reversing the order would compare
                // every ONU with itself and always show +0.
                OnuTrafficGrid.ItemsSource = result.OnuStats.Select(onu => ToOnuTrafficRow(deviceId, onu)).ToList();
                // Clearing first means ONUs absent from this reading have no baseline next time,
                // and a device switch drops the other device's entries.
                _previousOnuTrafficByKey.Clear();
                foreach (var onu in result.OnuStats)
                {
                    // Same key format as ToOnuTrafficRow; the device id in the key keeps readings
                    // from different devices apart.
                    _previousOnuTrafficByKey[$"{deviceId}:{onu.PonPort}:{onu.OnuId}"] = onu;
                }
                // The fallback message still appears after the grid and cache have been updated
                // from whatever stats the server returned.
                StatusText.Text = result.IsFallback
                    ? $"ONU traffic counters unavailable for device {deviceId} (reason: {result.FallbackReason ?? "unknown"})."
                    : $"ONU traffic counters loaded for device {deviceId} ({result.OnuStats.Count} ONU(s)) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load ONU traffic counters: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // A row of the ONU traffic grid, derived from an OnuTrafficStat and
    // the cached previous reading rather than any Core model.
    internal sealed record OnuTrafficRow(
        string PonPort,
        string OnuId,
        string RxBytes,
        string RxPackets,
        string TxBytes,
        string TxPackets,
        string Delta);

    /// <summary>
    /// The delta needs a cached reading and non-null RX and TX byte counts in both readings;
    /// otherwise it shows "-". For example, RX 10,000 then 13,072 and TX 500 then 1,524 give "RX +3
    /// KB / TX +1 KB".
    /// </summary>
    private OnuTrafficRow ToOnuTrafficRow(int deviceId, OnuTrafficStat onu)
    {
        var key = $"{deviceId}:{onu.PonPort}:{onu.OnuId}";
        var delta = "-";
        if (_previousOnuTrafficByKey.TryGetValue(key, out var previous)
            && onu.RxBytes is not null && previous.RxBytes is not null
            && onu.TxBytes is not null && previous.TxBytes is not null)
        {
            var rxDelta = onu.RxBytes.Value - previous.RxBytes.Value;
            var txDelta = onu.TxBytes.Value - previous.TxBytes.Value;
            // A drop in either counter is shown as a reset instead of a negative growth, for
            // example after an ONU reboot.
            delta = rxDelta < 0 || txDelta < 0
                ? "counter reset"
                : $"RX +{FormatByteCount(rxDelta)} / TX +{FormatByteCount(txDelta)}";
        }

        return new OnuTrafficRow(
            onu.PonPort,
            onu.OnuId.ToString(),
            FormatByteCount(onu.RxBytes),
            FormatCount(onu.RxPackets),
            FormatByteCount(onu.TxBytes),
            FormatCount(onu.TxPackets),
            delta);
    }

    // Very compact byte-formatting (B/KB/MB/GB) since this is UI sugar, not wire format.
    private static string FormatByteCount(long? value)
    {
        if (value is null)
        {
            return "-";
        }

        // Converted to double so the divisions below keep fractions. For example, 1,536 becomes
        // "1.5 KB" and 5,368,709,120 becomes "5 GB".
        var bytes = (double)value.Value;
        if (bytes < 1024)
        {
            return $"{bytes:0} B";
        }
        // Each threshold is the next unit's size, so a value is shown in the largest unit that
        // keeps it at 1 or more.
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024:0.#} KB";
        }
        if (bytes < 1024 * 1024 * 1024)
        {
            return $"{bytes / (1024 * 1024):0.#} MB";
        }

        // The GB branch keeps two decimals, where KB and MB keep one.
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }

    /// <summary>
    /// Uses the current culture's group separator; in en-US, 1234567 becomes "1,234,567".
    /// </summary>
    private static string FormatCount(long? value) => value?.ToString("N0") ?? "-";

    /// <summary>
    /// Binds the returned entry list directly to the grid.
    /// </summary>
    private async void LoadGeOpticalButton_Click(object sender, RoutedEventArgs e)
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
                var entries = await _ponClient.GetGeOpticalAsync(deviceId);
                GeOpticalGrid.ItemsSource = entries;
                StatusText.Text = $"GE optical diagnostics loaded for device {deviceId} ({entries.Count} entries) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load GE optical diagnostics: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// The config is shown as raw text, and the status reports its length in characters.
    /// </summary>
    private async void LoadRunningConfigButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetRunningConfigAsync(deviceId);
                RunningConfigText.Text = result.Config;
                StatusText.Text = $"Running config loaded for device {deviceId} ({result.Config.Length} chars) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load running config: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Binds the alarm and event entries directly to the grid.
    /// </summary>
    private async void LoadAlarmsButton_Click(object sender, RoutedEventArgs e)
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
                var events = await _ponClient.GetAlarmsAsync(deviceId);
                AlarmsGrid.ItemsSource = events;
                StatusText.Text = $"Alarm/event log loaded for device {deviceId} ({events.Count} entries) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load alarm/event log: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Only the Dba list of the result is bound.
    /// </summary>
    private async void LoadDbaProfilesButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetDbaProfilesAsync(deviceId);
                DbaProfilesGrid.ItemsSource = result.Dba;
                StatusText.Text = $"DBA profiles loaded for device {deviceId} ({result.Dba.Count} entries) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load DBA profiles: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Fills three text fields rather than a grid, with "-" for any value the device did not
    /// report.
    /// </summary>
    private async void LoadSnmpInfoButton_Click(object sender, RoutedEventArgs e)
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
                var result = await _ponClient.GetSnmpInfoAsync(deviceId);
                SnmpPacketsInputText.Text = result.PacketsInput?.ToString() ?? "-";
                SnmpPacketsOutputText.Text = result.PacketsOutput?.ToString() ?? "-";
                SnmpAgentEnabledText.Text = result.AgentEnabled switch
                {
                    true => "Enabled",
                    false => "Disabled",
                    null => "-",
                };
                StatusText.Text = $"SNMP info loaded for device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to load SNMP info: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Both ids must parse, and a blank name is sent as null rather than an empty string.
    /// </summary>
    private async void CreateVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(CreateVlanIdBox.Text, out var vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }

        var vlanName = string.IsNullOrWhiteSpace(CreateVlanNameBox.Text) ? null : CreateVlanNameBox.Text.Trim();

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(window, "Confirm VLAN create",
            $"Create VLAN {vlanId}{(vlanName is null ? string.Empty : " (\"" + vlanName + "\")")} on device {deviceId}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.CreateVlanAsync(deviceId, new VlanCreate(vlanId, vlanName));
                StatusText.Text = $"VLAN {vlanId} created on device {deviceId} at {DateTime.Now:t}.";
                // Inputs are cleared only after success, so a failed create can be retried without
                // retyping.
                CreateVlanIdBox.Text = string.Empty;
                CreateVlanNameBox.Text = string.Empty;
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to create VLAN {vlanId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Uses AskTyped with the VLAN id as its extra argument, unlike the create path, which uses
    /// plain Ask.
    /// </summary>
    private async void DeleteVlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(DeleteVlanIdBox.Text, out var vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.AskTyped(window, "Confirm VLAN delete",
            $"Delete VLAN {vlanId} from device {deviceId}? Any ports currently tagged/untagged on this VLAN will need to be reassigned.",
            vlanId.ToString()))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.DeleteVlanAsync(deviceId, vlanId);
                StatusText.Text = $"VLAN {vlanId} deleted from device {deviceId} at {DateTime.Now:t}.";
                DeleteVlanIdBox.Text = string.Empty;
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to delete VLAN {vlanId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Replaces the tagged and untagged port sets of one VLAN. An empty box is valid and sends an
    /// empty list.
    /// </summary>
    private async void SaveVlanPortsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        if (!int.TryParse(VlanPortsVlanIdBox.Text, out var vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }

        if (!TryParsePortList(VlanTaggedPortsBox.Text, out var taggedPorts))
        {
            StatusText.Text = "Tagged ports must be a comma-separated list of numbers (e.g. 1,2,3).";
            return;
        }

        if (!TryParsePortList(VlanUntaggedPortsBox.Text, out var untaggedPorts))
        {
            StatusText.Text = "Untagged ports must be a comma-separated list of numbers (e.g. 1,2,3).";
            return;
        }

        var window = Window.GetWindow(this);
        // The confirmation shows the parsed lists, so the user confirms exactly the ports that
        // will be sent.
        if (!ConfirmationDialog.AskTyped(window, "Confirm VLAN port assignment",
            $"Assign tagged ports [{string.Join(", ", taggedPorts)}] and untagged ports [{string.Join(", ", untaggedPorts)}] to VLAN {vlanId} on device {deviceId}? This can change L2 connectivity for any device on these ports.",
            vlanId.ToString()))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.UpdateVlanPortsAsync(deviceId, vlanId, new VlanPortsUpdate(taggedPorts, untaggedPorts));
                StatusText.Text = $"Ports updated for VLAN {vlanId} on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to update VLAN {vlanId} ports: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Enables or disables one port by name after typed confirmation with the port name.
    /// </summary>
    private async void SavePortAdminButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var portName = PortAdminNameBox.Text.Trim();
        if (string.IsNullOrEmpty(portName))
        {
            StatusText.Text = "Enter a port name.";
            return;
        }

        // With no selection, or an item whose Tag is not a string, the type defaults to "gpon".
        var portType = (PortAdminTypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "gpon";
        // An indeterminate checkbox (null) counts as enable; only an explicit false disables.
        var enable = PortAdminEnableBox.IsChecked != false;
        var action = enable ? "enable" : "disable";

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.AskTyped(window, "Confirm port admin state",
            $"{(enable ? "Enable" : "Disable")} {portType} port \"{portName}\" on device {deviceId}? This can {(enable ? "restore" : "drop")} connectivity for any device attached to this port.",
            portName))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.SetPortAdminAsync(deviceId, new PortAdminUpdate(portName, portType, enable));
                // Appending "d" gives "enabled" or "disabled" in the message.
                StatusText.Text = $"Port \"{portName}\" {action}d on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to {action} port \"{portName}\": {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Requires device, PON port, ONU id, DBA profile name and VLAN, checked in that order; the
    /// first missing one stops the handler with its own prompt.
    /// </summary>
    private async void SaveOnuProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var ponPort = OnuProfilePonPortBox.Text.Trim();
        if (string.IsNullOrEmpty(ponPort))
        {
            StatusText.Text = "Enter a PON port (e.g. 0/1).";
            return;
        }

        if (!int.TryParse(OnuProfileOnuIdBox.Text, out var onuId))
        {
            StatusText.Text = "Enter a numeric ONU id.";
            return;
        }

        var profileName = OnuProfileNameBox.Text.Trim();
        if (string.IsNullOrEmpty(profileName))
        {
            StatusText.Text = "Enter a DBA profile name.";
            return;
        }

        if (!int.TryParse(OnuProfileVlanIdBox.Text, out var vlanId))
        {
            StatusText.Text = "Enter a numeric VLAN id.";
            return;
        }

        // Blank or non-numeric T-CONT and Ethernet port boxes default to 1 instead of failing.
        var tcontId = int.TryParse(OnuProfileTcontIdBox.Text, out var parsedTcont) ? parsedTcont : 1;
        var ethPort = int.TryParse(OnuProfileEthPortBox.Text, out var parsedEth) ? parsedEth : 1;
        // With no selection, or a non-string Tag, the VLAN mode defaults to "tag".
        var vlanMode = (OnuProfileVlanModeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "tag";

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.AskTyped(window, "Confirm ONU profile assignment",
            $"Assign DBA profile \"{profileName}\" and VLAN {vlanId} to ONU {onuId} on PON port {ponPort}, device {deviceId}? This changes the ONU's live traffic config on the OLT.",
            onuId.ToString()))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.SetOnuProfileAsync(deviceId, new OnuProfileSet(ponPort, onuId, profileName, vlanId, tcontId, ethPort, vlanMode));
                StatusText.Text = $"Profile \"{profileName}\" applied to ONU {onuId} on {ponPort} (device {deviceId}) at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to apply profile to ONU {onuId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Reboots one ONU after typed confirmation with its id.
    /// </summary>
    private async void RebootOnuButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var ponPort = RebootPonPortBox.Text.Trim();
        if (string.IsNullOrEmpty(ponPort))
        {
            StatusText.Text = "Enter a PON port (e.g. 0/1).";
            return;
        }

        if (!int.TryParse(RebootOnuIdBox.Text, out var onuId))
        {
            StatusText.Text = "Enter a numeric ONU id.";
            return;
        }

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.AskTyped(window, "Confirm ONU reboot",
            $"Reboot ONU {onuId} on PON port {ponPort}, device {deviceId}? Connectivity to this ONU will drop until it comes back up.",
            onuId.ToString()))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _ponClient.RebootOnuAsync(deviceId, new OnuReboot(ponPort, onuId));
                // A message from the server is shown as-is; the local text is used only when it is
                // null.
                StatusText.Text = result.Message ?? $"ONU {onuId} on {ponPort} (device {deviceId}) rebooting at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to reboot ONU {onuId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Uses plain Ask, like profile delete, rather than the typed confirmation.
    /// </summary>
    private async void WriteMemoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeviceIdBox.Text, out var deviceId))
        {
            StatusText.Text = _locale.Get("common.enterNumericDeviceId");
            return;
        }

        var window = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(window, "Confirm write memory",
            $"Persist the current running configuration to startup configuration on device {deviceId}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _ponClient.WriteMemoryAsync(deviceId);
                StatusText.Text = $"Configuration written to memory on device {deviceId} at {DateTime.Now:t}.";
            }
            catch (PonException ex)
            {
                StatusText.Text = $"Failed to write memory: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Parses a comma-separated list of integers. Blank text succeeds with an empty list, "1, 2,,3"
    /// gives [1, 2, 3] because blank entries are dropped, and any non-numeric entry such as "1,a"
    /// fails the whole list.
    /// </summary>
    private static bool TryParsePortList(string text, out IReadOnlyList<int> ports)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            ports = Array.Empty<int>();
            return true;
        }

        // TrimEntries together with RemoveEmptyEntries also drops entries that are only
        // whitespace.
        var parts = trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parsed = new List<int>(parts.Length);
        foreach (var part in parts)
        {
            if (!int.TryParse(part, out var port))
            {
                // An out parameter must be assigned on every path, so failure returns an empty
                // list that callers ignore.
                ports = Array.Empty<int>();
                return false;
            }
            parsed.Add(port);
        }

        ports = parsed;
        return true;
    }

    /// <summary>
    /// Wraps one operation so that at most one action is started from the buttons at a time. The
    /// profile grid and input boxes stay enabled.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        // Resetting the colour here clears the orange warning left by an earlier unpushed
        // assignment before any new message appears.
        StatusText.Foreground = Brushes.Gray;
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        CreateButton.IsEnabled = false;
        AssignButton.IsEnabled = false;
        LoadSpeedTestButton.IsEnabled = false;
        RunSpeedTestButton.IsEnabled = false;
        LoadOnuTrafficButton.IsEnabled = false;
        LoadMacTableButton.IsEnabled = false;
        LoadArpTableButton.IsEnabled = false;
        LoadPonOpticalButton.IsEnabled = false;
        LoadOnuOpticalInfoButton.IsEnabled = false;
        LoadPonRangeButton.IsEnabled = false;
        LoadGeOpticalButton.IsEnabled = false;
        LoadRunningConfigButton.IsEnabled = false;
        LoadAlarmsButton.IsEnabled = false;
        LoadDbaProfilesButton.IsEnabled = false;
        LoadSnmpInfoButton.IsEnabled = false;
        CreateVlanButton.IsEnabled = false;
        DeleteVlanButton.IsEnabled = false;
        SaveVlanPortsButton.IsEnabled = false;
        SavePortAdminButton.IsEnabled = false;
        SaveOnuProfileButton.IsEnabled = false;
        RebootOnuButton.IsEnabled = false;
        WriteMemoryButton.IsEnabled = false;
        // The finally block restores the bar and every button even when the action throws an
        // exception it did not catch. A nested call re-enables them when it ends, so the enable
        // list must match the disable list above.
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
            CreateButton.IsEnabled = true;
            AssignButton.IsEnabled = true;
            LoadSpeedTestButton.IsEnabled = true;
            RunSpeedTestButton.IsEnabled = true;
            LoadOnuTrafficButton.IsEnabled = true;
            LoadMacTableButton.IsEnabled = true;
            LoadArpTableButton.IsEnabled = true;
            LoadPonOpticalButton.IsEnabled = true;
            LoadOnuOpticalInfoButton.IsEnabled = true;
            LoadPonRangeButton.IsEnabled = true;
            LoadGeOpticalButton.IsEnabled = true;
            LoadRunningConfigButton.IsEnabled = true;
            LoadAlarmsButton.IsEnabled = true;
            LoadDbaProfilesButton.IsEnabled = true;
            LoadSnmpInfoButton.IsEnabled = true;
            CreateVlanButton.IsEnabled = true;
            DeleteVlanButton.IsEnabled = true;
            SaveVlanPortsButton.IsEnabled = true;
            SavePortAdminButton.IsEnabled = true;
            SaveOnuProfileButton.IsEnabled = true;
            RebootOnuButton.IsEnabled = true;
            WriteMemoryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Id is the value sent in a run request; DisplayName joins label and IP.
    /// </summary>
    private sealed record SpeedTestTargetOption(int Id, string DisplayName);
    /// <summary>
    /// Id is nullable so the Auto-select entry can stand for "no server preference".
    /// </summary>
    private sealed record SpeedTestServerOption(int? Id, string DisplayName);
    /// <summary>
    /// Every column is a preformatted string from ToSpeedTestRow, so missing values already appear
    /// as "-".
    /// </summary>
    internal sealed record SpeedTestResultRow(
        string MeasuredAt,
        string Target,
        string Server,
        string Download,
        string Upload,
        string Ping,
        string DeviceStatus,
        string Source,
        string Status);
}

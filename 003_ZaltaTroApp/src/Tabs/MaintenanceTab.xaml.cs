/*
 * Drives a tab that schedules and removes maintenance windows through an IMaintenanceClient and
 * shows the active and scheduled windows in two grids. Create and delete each validate input and
 * ask for confirmation. They then run the client call inside RunBusyAsync and reload the grids
 * with LoadWindowsAsync. Ids returned by creates are kept in a side list until deleted here. Every
 * load takes a token from the shared TabLoadGuard and discards its result once that token is
 * cancelled.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class MaintenanceTab : UserControl
{
    private readonly IMaintenanceClient _maintenanceClient;
    private readonly LocaleCatalog _locale;
    private readonly TabLoadGuard _loadGuard = new();

    public MaintenanceTab(IMaintenanceClient maintenanceClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _maintenanceClient = maintenanceClient;
        _locale = locale;
        // Loaded can fire again whenever the control re-enters the visual tree, and each time it
        // starts a fresh busy refresh.
        Loaded += async (_, _) => await RefreshWindowsAsync(_loadGuard.BeginLoad());
    }

    private async void CreateWindowButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text) ||
            string.IsNullOrWhiteSpace(StartTimeBox.Text) ||
            string.IsNullOrWhiteSpace(EndTimeBox.Text))
        {
            StatusText.Text = "Title, start time, and end time are required.";
            return;
        }

        // A blank or non-numeric device id such as "abc" is not an error: hasDeviceId is false and
        // the window is scoped to all devices.
        var hasDeviceId = int.TryParse(DeviceIdBox.Text, out var deviceId);

        var scopeSummary = hasDeviceId
            ? string.Format(_locale.Get("maintenanceTab.deviceScope"), deviceId)
            : _locale.Get("maintenanceTab.allDevicesScope");

        // The dialog shows the recurrence text as typed, even when blank, while the request below
        // sends "none" for a blank value; the last format argument is the suppress-alerts flag as
        // a bool.
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("maintenanceTab.confirmCreateTitle"),
                string.Format(
                    _locale.Get("maintenanceTab.confirmCreateMessage"),
                    TitleBox.Text.Trim(),
                    scopeSummary,
                    StartTimeBox.Text.Trim(),
                    EndTimeBox.Text.Trim(),
                    RecurrenceBox.Text.Trim(),
                    SuppressAlertsCheckBox.IsChecked == true));
        if (!confirmed)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // Field values are read again from the text boxes here; the scope is either a
                // numeric DeviceId or the DeviceName "All Devices", never both.
                var request = new MaintenanceWindowCreate(
                    Title: TitleBox.Text.Trim(),
                    StartTime: StartTimeBox.Text.Trim(),
                    EndTime: EndTimeBox.Text.Trim(),
                    DeviceId: hasDeviceId ? deviceId : null,
                    DeviceName: hasDeviceId ? null : "All Devices",
                    Recurrence: string.IsNullOrWhiteSpace(RecurrenceBox.Text) ? "none" : RecurrenceBox.Text.Trim(),
                    SuppressAlerts: SuppressAlertsCheckBox.IsChecked == true
                );

                var result = await _maintenanceClient.CreateAsync(request);

                // Returned ids are appended, so ids from earlier creates stay listed until a
                // delete of that id removes them.
                foreach (var id in result.WindowIds)
                {
                    CreatedWindowIdsList.Items.Add(id);
                }

                // Calls LoadWindowsAsync rather than RefreshWindowsAsync because this already runs
                // inside RunBusyAsync, whose nested finally would re-enable the buttons early; the
                // created message is set afterwards so it replaces the reload's status.
                await LoadWindowsAsync(_loadGuard.BeginLoad());

                StatusText.Text = $"Created {result.WindowIds.Count} window(s) at {DateTime.Now:t}: {string.Join(", ", result.WindowIds)}";
            }
            catch (MaintenanceException ex)
            {
                StatusText.Text = $"Failed to create maintenance window: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteWindowButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DeleteWindowIdBox.Text, out var windowId))
        {
            StatusText.Text = "Enter a numeric window id.";
            return;
        }

        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("maintenanceTab.confirmDeleteTitle"),
            string.Format(_locale.Get("maintenanceTab.confirmDeleteMessage"), windowId));
        if (!confirmed)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _maintenanceClient.DeleteAsync(windowId);
                StatusText.Text = $"Window {windowId} deleted at {DateTime.Now:t}.";

                // ToList copies the matches first because removing from Items while enumerating it
                // would fail; every entry equal to the id is removed, and only once DeleteAsync
                // has returned without throwing.
                foreach (var item in CreatedWindowIdsList.Items.Cast<int>().Where(id => id == windowId).ToList())
                {
                    CreatedWindowIdsList.Items.Remove(item);
                }

                await LoadWindowsAsync(_loadGuard.BeginLoad());
            }
            catch (MaintenanceException ex)
            {
                StatusText.Text = $"Failed to delete window {windowId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void RefreshWindowsButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshWindowsAsync(_loadGuard.BeginLoad());
    }

    private async Task RefreshWindowsAsync(CancellationToken token)
    {
        // Wraps a plain load in the busy state; LoadWindowsAsync sets no busy flags itself, so
        // code already inside RunBusyAsync calls it directly.
        await RunBusyAsync(() => LoadWindowsAsync(token));
    }

    private async Task LoadWindowsAsync(CancellationToken token)
    {
        try
        {
            var snapshot = await _maintenanceClient.GetWindowsAsync();
            // Checked after the await: if the token was cancelled while the request was in flight,
            // neither grids nor status change, and both error paths repeat this check.
            if (token.IsCancellationRequested)
            {
                return;
            }

            ActiveWindowsGrid.ItemsSource = snapshot.Active;
            AllWindowsGrid.ItemsSource = snapshot.Windows;

            StatusText.Text = $"Loaded {snapshot.Active.Count} active and {snapshot.Windows.Count} scheduled maintenance window(s) at {DateTime.Now:t}.";
        }
        catch (MaintenanceException ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = $"Failed to load maintenance windows: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// Disabling all three buttons keeps another create, delete or refresh from starting from them
    /// meanwhile; the finally restores them even when the action throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        CreateWindowButton.IsEnabled = false;
        DeleteWindowButton.IsEnabled = false;
        RefreshWindowsButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            CreateWindowButton.IsEnabled = true;
            DeleteWindowButton.IsEnabled = true;
            RefreshWindowsButton.IsEnabled = true;
        }
    }
}

/*
 * Shows the environmental-sensor fleet in a grid and lets the operator poll, add or delete sensors
 * through IEnvSensorClient. Each refresh gets a token from _loadGuard.BeginLoad(). After the fetch
 * returns, the refresh checks that token, and a cancelled token leaves the grid and summaries
 * untouched. The grid holds EnvSensorDisplay wrappers, which turn the sensor's nullable readings
 * into localized labels. Grid selection is stored in _selectedSensor, which Poll and Delete read.
 * Add and Delete each start a fresh refresh after the server call succeeds.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// WPF wrapper for <see cref="ZaltaTro.Core.Infra.EnvSensor"/>, kept inline rather
/// than forcing WPF bindings into the shared Core model.
/// </summary>
public sealed class EnvSensorDisplay
{
    public EnvSensorDisplay(EnvSensor sensor) { Sensor = sensor; }
    public EnvSensor Sensor { get; }

    public int Id => Sensor.Id;
    public string Name => Sensor.Name;
    public string Ip => Sensor.Ip;
    public string Vendor => Sensor.Vendor;

    public double? TemperatureC => Sensor.TemperatureC;
    public double? HumidityPct => Sensor.HumidityPct;

    public bool? WaterDetected => Sensor.WaterDetected;
    /// <summary>
    /// There are three outcomes: null gives the shared "unknown" text, true gives the alert text,
    /// and false gives "OK". Each text falls back to its English literal when the catalog is
    /// missing or has no entry for the key.
    /// </summary>
    public string WaterLabel => WaterDetected == null ? (LocKeyExtension.Catalog?.Get("unifiedDeviceTab.statusUnknown") ?? "Unknown") : (WaterDetected == true ? (LocKeyExtension.Catalog?.Get("envSensorsTab.waterDetectedValue") ?? "Water Detected") : (LocKeyExtension.Catalog?.Get("envSensorsTab.ok") ?? "OK"));

    public bool? SmokeDetected => Sensor.SmokeDetected;
    public string SmokeLabel => SmokeDetected == null ? (LocKeyExtension.Catalog?.Get("unifiedDeviceTab.statusUnknown") ?? "Unknown") : (SmokeDetected == true ? (LocKeyExtension.Catalog?.Get("envSensorsTab.smokeDetectedValue") ?? "Smoke Detected") : (LocKeyExtension.Catalog?.Get("envSensorsTab.ok") ?? "OK"));

    public bool? DoorOpen => Sensor.DoorOpen;
    /// <summary>
    /// Unlike the water and smoke labels, false here reads "Closed" rather than "OK".
    /// </summary>
    public string DoorLabel => DoorOpen == null ? (LocKeyExtension.Catalog?.Get("unifiedDeviceTab.statusUnknown") ?? "Unknown") : (DoorOpen == true ? (LocKeyExtension.Catalog?.Get("envSensorsTab.doorOpenValue") ?? "Open") : (LocKeyExtension.Catalog?.Get("envSensorsTab.doorClosedValue") ?? "Closed"));

    public bool IsOnline => Sensor.IsOnline;
    /// <summary>
    /// There are only two outcomes because IsOnline is not nullable.
    /// </summary>
    public string OnlineLabel => Sensor.IsOnline ? (LocKeyExtension.Catalog?.Get("envSensorsTab.statusOnline") ?? "Online") : (LocKeyExtension.Catalog?.Get("envSensorsTab.statusOffline") ?? "Offline");

    public string? LastPolled => Sensor.LastPolled;
}

/// <summary>
/// Environmental-sensors tab: a fleet list with on-demand polling and manual
/// add/remove. It surfaces the server-tracked online and last-polled fields
/// verbatim and offers a "Poll" button for an operator who wants a fresh reading.
/// </summary>
public partial class EnvSensorsTab : UserControl
{
    private readonly IEnvSensorClient _envSensorClient;
    private EnvSensor? _selectedSensor;

    public EnvSensorsTab(IEnvSensorClient envSensorClient)
    {
        InitializeComponent();
        _envSensorClient = envSensorClient;
        // Refresh on every Loaded so the tab re-fetches each time it is shown.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private readonly TabLoadGuard _loadGuard = new();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            StatusText.Text = "Loading...";
            IReadOnlyList<EnvSensor> sensors = await _envSensorClient.GetSensorsAsync();
            // A cancelled token makes this call return before any grid or summary update.
            // StatusText then keeps whatever text it was last given.
            if (token.IsCancellationRequested) return;

            // New wrappers are built on every refresh, so _selectedSensor may still point at an
            // EnvSensor from an earlier list.
            SensorsGrid.ItemsSource = sensors.Select(s => new EnvSensorDisplay(s)).ToList();

            SummaryTotalSensorsText.Text = sensors.Count.ToString();
            SummaryOnlineText.Text = sensors.Count(s => s.IsOnline).ToString();
            // One sensor can count in both totals. For example, water true with smoke null adds
            // one to alerting and one to unknown, so the text is "1  (+1 Unknown)".
            int alerting = sensors.Count(s => s.WaterDetected == true || s.SmokeDetected == true);
            int unknown = sensors.Count(s => s.WaterDetected == null || s.SmokeDetected == null);
            SummaryAlertsText.Text = unknown > 0
                ? $"{alerting}  (+{unknown} {LocKeyExtension.Catalog?.Get("unifiedDeviceTab.statusUnknown") ?? "Unknown"})"
                : alerting.ToString();

            // Only sensors that report a temperature are averaged. Readings of 20, 21 and 23 plus
            // one null average to 21.333, which shows as "21.3°C". With no readings the text is
            // "--".
            List<EnvSensor> withTemperature = sensors.Where(s => s.TemperatureC.HasValue).ToList();
            SummaryAvgTemperatureText.Text = withTemperature.Count > 0
                ? $"{withTemperature.Average(s => s.TemperatureC!.Value):0.#}°C"
                : "--";

            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (EnvSensorException ex)
        {
            // The failure paths also skip their message when cancelled. On a network error, the
            // grid keeps its previous ItemsSource, which is the "last known data" the status text
            // refers to.
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to load sensors: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    private void SensorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This is null when nothing is selected, which makes Poll and Delete show their "select a
        // sensor" prompt.
        _selectedSensor = (SensorsGrid.SelectedItem as EnvSensorDisplay)?.Sensor;
    }

    private async void PollButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSensor == null)
        {
            StatusText.Text = "Select a sensor to poll.";
            return;
        }

        // The id is captured before the await, so the status messages name the sensor that was
        // polled even if the selection changes meanwhile.
        int sensorId = _selectedSensor.Id;

        try
        {
            // The button stays disabled during the request and is re-enabled in finally, whether
            // the poll succeeds or fails.
            PollButton.IsEnabled = false;
            EnvSensorReading reading = await _envSensorClient.PollAsync(sensorId);
            // Only the request status is reported here. The grid is not refreshed, so the new
            // reading appears only after a later refresh.
            StatusText.Text = $"Poll requested for sensor {sensorId} ({reading.Status}) at {DateTime.Now:t}. Refresh shortly for the updated reading.";
        }
        catch (EnvSensorException ex)
        {
            StatusText.Text = $"Failed to poll sensor {sensorId}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = LocKeyExtension.Catalog?.Get("common.offlineError") ?? "Offline -- could not reach the server.";
        }
        finally
        {
            PollButton.IsEnabled = true;
        }
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NewNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a sensor name.";
            return;
        }

        string ip = NewIpBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            StatusText.Text = "Enter a sensor IP.";
            return;
        }

        // A blank vendor becomes "akcp" and a blank community becomes "public". The form is reset
        // to these same values after a successful add.
        string vendor = string.IsNullOrWhiteSpace(NewVendorBox.Text) ? "akcp" : NewVendorBox.Text.Trim();
        string community = string.IsNullOrWhiteSpace(NewSnmpCommunityBox.Text) ? "public" : NewSnmpCommunityBox.Text.Trim();
        // An empty topic after trimming is sent as null in the EnvSensorCreate below.
        string? topic = NewMqttTopicBox.Text.Trim();
        int? siteId = null;
        // The site id is optional. Text that does not parse, such as "abc", is dropped silently
        // and null is sent.
        if (!string.IsNullOrWhiteSpace(NewSiteIdBox.Text) && int.TryParse(NewSiteIdBox.Text.Trim(), out int parsedSite))
        {
            siteId = parsedSite;
        }

        var create = new EnvSensorCreate(name, ip, vendor, community, string.IsNullOrEmpty(topic) ? null : topic, siteId);

        try
        {
            AddButton.IsEnabled = false;
            await _envSensorClient.CreateAsync(create);
            StatusText.Text = $"Environmental sensor \"{name}\" added at {DateTime.Now:t}.";

            // The inputs are cleared only after CreateAsync succeeds, so a failed add keeps what
            // the operator typed.
            NewNameBox.Text = string.Empty;
            NewIpBox.Text = string.Empty;
            NewVendorBox.Text = "akcp";
            NewSnmpCommunityBox.Text = "public";
            NewMqttTopicBox.Text = string.Empty;
            NewSiteIdBox.Text = string.Empty;

            // A new token is requested here, so this refresh follows the same cancellation rule as
            // the Loaded and Refresh paths.
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (EnvSensorException ex)
        {
            StatusText.Text = "Failed to add environmental sensor: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = LocKeyExtension.Catalog?.Get("common.offlineError") ?? "Offline -- could not reach the server.";
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSensor == null)
        {
            StatusText.Text = "Select a sensor to delete.";
            return;
        }

        bool confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Confirm environmental sensor delete",
            $"Delete environmental sensor \"{_selectedSensor.Name}\" (id {_selectedSensor.Id})? This only removes the monitoring entry -- it does not change the physical sensor's own state.");
        // Cancelling the dialog returns before any request is made.
        if (!confirmed) return;

        // The id is captured before the await, so the messages below name the sensor that was
        // deleted.
        int deletedId = _selectedSensor.Id;

        try
        {
            DeleteButton.IsEnabled = false;
            await _envSensorClient.DeleteAsync(deletedId);
            StatusText.Text = $"Environmental sensor {deletedId} deleted at {DateTime.Now:t}.";

            // The selection is cleared before refreshing so that Poll and Delete cannot target the
            // removed sensor.
            _selectedSensor = null;
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (EnvSensorException ex)
        {
            StatusText.Text = $"Failed to delete environmental sensor {deletedId}: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = LocKeyExtension.Catalog?.Get("common.offlineError") ?? "Offline -- could not reach the server.";
        }
        finally
        {
            // The button is re-enabled in finally whether the delete succeeded, failed with a
            // server error or could not reach the server.
            DeleteButton.IsEnabled = true;
        }
    }
}

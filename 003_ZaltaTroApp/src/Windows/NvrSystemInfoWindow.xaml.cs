/*
 * Starts five independent reads from the NVR client together once the window has loaded. Each read
 * is awaited in its own try/catch, so a failed read leaves only its own rows empty and adds its
 * message to the status line. Device info, time and NTP, storage and capabilities fill their
 * panels as localized label/value rows, with a dash for any missing value. The NTP editor starts
 * from the last NTP settings read or saved. Saving validates the input, falls back to the last
 * known sync interval when the box does not parse, sends the settings and keeps them as the new
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Shows a surveillance NVR's device info, time, NTP configuration, storage and system
/// capabilities, and lets NTP settings be edited and saved. Every read section is independently
/// fail-soft; the NTP save button surfaces the error message.
/// </summary>
public partial class NvrSystemInfoWindow : Window
{
    /// <summary>A two-column key/value row.</summary>
    public sealed record KeyValueRow(string Label, string Value);

    private readonly INvrClient _nvrClient;
    private readonly NvrDevice _nvr;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Last NTP settings known to be on the device. It is set by each load, including to null when
    /// the NTP read fails, and replaced after a successful save; its sync interval is the fallback
    /// for an unparseable interval box.
    /// </summary>
    private NvrNtp? _lastNtp;

    /// <summary>Initialises the system-info window for an NVR.</summary>
    public NvrSystemInfoWindow(INvrClient nvrClient, NvrDevice nvr, LocaleCatalog locale)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _nvr = nvr;
        _locale = locale;
        TitleText.Text = string.Format(_locale.Get("nvrSystemInfo.title"), nvr.Name, nvr.Id);
        // Loading waits for the Loaded event, so the named panels exist when their item sources
        // are assigned.
        Loaded += async (_, _) => await LoadAllAsync();
    }

    private async System.Threading.Tasks.Task LoadAllAsync()
    {
        StatusText.Text = _locale.Get("nvrSystemInfo.loading");

        // All five requests start before any is awaited, so they run concurrently. Awaiting them
        // one by one afterwards still lets each fail without affecting the others.
        var deviceInfoTask = _nvrClient.GetDeviceInfoAsync(_nvr.Id);
        var timeTask = _nvrClient.GetTimeAsync(_nvr.Id);
        var ntpTask = _nvrClient.GetNtpAsync(_nvr.Id);
        var storageTask = _nvrClient.GetStorageAsync(_nvr.Id);
        var capsTask = _nvrClient.GetSystemCapabilitiesAsync(_nvr.Id);

        // Collects the messages of failed reads. Only NvrException and HttpRequestException are
        // caught; any other exception leaves the method before the panels are filled.
        var errors = new List<string>();

        NvrDeviceInfo? info = null;
        try { info = await deviceInfoTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException) { errors.Add(ex.Message); }

        NvrTime? time = null;
        try { time = await timeTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException) { errors.Add(ex.Message); }

        NvrNtp? ntp = null;
        try { ntp = await ntpTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException) { errors.Add(ex.Message); }

        NvrStorage? storage = null;
        try { storage = await storageTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException) { errors.Add(ex.Message); }

        NvrCapabilities? caps = null;
        try { caps = await capsTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException) { errors.Add(ex.Message); }

        InfoPanel.ItemsSource = new[]
        {
            Row("deviceName", info?.DeviceName),
            Row("model", info?.Model),
            Row("serialNumber", info?.SerialNumber),
            Row("firmwareVersion", info?.FirmwareVersion),
            Row("hardwareVersion", info?.HardwareVersion),
            Row("videoInputChannels", info?.VideoInputChannelCount?.ToString()),
            Row("macAddress", info?.Mac),
        };

        TimePanel.ItemsSource = new[]
        {
            Row("localTime", time?.LocalTime),
            Row("timeZone", time?.TimeZone),
            Row("dstEnabled", Bool(time?.DstEnabled)),
            Row("ntpEnabled", Bool(ntp?.NtpEnabled)),
            Row("ntpServer", ntp?.NtpServer),
            Row("syncInterval", ntp?.SyncInterval?.ToString()),
        };

        _lastNtp = ntp;
        NtpEnabledCheckBox.IsChecked = ntp?.NtpEnabled ?? false;
        NtpServerBox.Text = ntp?.NtpServer ?? "";
        NtpSyncIntervalBox.Text = ntp?.SyncInterval?.ToString() ?? "";
        // Saving is disabled when the NTP read failed, because there is no baseline to edit.
        SaveNtpButton.IsEnabled = ntp is not null;

        PopulateStorage(storage);

        CapsPanel.ItemsSource = new[]
        {
            Row("snapshot", Bool(caps?.Snapshot)),
            Row("cloudUpgrade", Bool(caps?.CloudUpgrade)),
            Row("redundancy", Bool(caps?.Redundancy)),
            Row("autoH265", Bool(caps?.AutoH265)),
            Row("autoAddDevice", Bool(caps?.AutoAddDevice)),
            Row("shieldLinkage", Bool(caps?.ShieldLinkage)),
            Row("diskCount", caps?.DiskCount?.ToString()),
            Row("audioChannels", caps?.AudioChannels?.ToString()),
        };

        StatusText.Text = errors.Count == 0
            ? string.Format(_locale.Get("nvrSystemInfo.loadedAt"), DateTime.Now.ToShortTimeString())
            : string.Format(_locale.Get("nvrSystemInfo.partialLoad"), string.Join("; ", errors));
    }

    /// <summary>A disk row bindable to the UI — name, status, size string and gauge metrics.</summary>
    public sealed record DiskRow(
        string Name,
        string StatusLabel,
        string SizeLabel,
        double UsedPercent,
        Brush BarColor,
        Brush StatusColor);

    private void PopulateStorage(NvrStorage? storage)
    {
        // A null storage result or an empty disk list shows a single placeholder row with zero
        // usage and gray brushes instead of an empty panel.
        if (storage is null || storage.Disks.Count == 0)
        {
            StoragePanel.ItemsSource = new[]
            {
                new DiskRow(
                    _locale.Get("nvrSystemInfo.noDisks"), "",
                    "", 0, Brushes.Gray, Brushes.Gray),
            };
            return;
        }

        StoragePanel.ItemsSource = storage.Disks.Select(d =>
        {
            double pct = d.UsedPercent;
            // Only a status equal to "Fault", ignoring case, counts as faulted. Any other text,
            // including null, shows as normal in green.
            bool fault = string.Equals(d.Status, "Fault", StringComparison.OrdinalIgnoreCase);
            // Both thresholds are strict: 96% is red, exactly 95% is orange, and exactly 85% stays
            // steel blue.
            Brush bar = pct > 95 ? Brushes.Red : pct > 85 ? Brushes.Orange : (Brush)Brushes.SteelBlue;
            return new DiskRow(
                d.Name ?? _locale.Get("nvrSystemInfo.disk"),
                fault ? _locale.Get("nvrSystemInfo.fault") : _locale.Get("nvrSystemInfo.normal"),
                string.Format(_locale.Get("nvrSystemInfo.diskUsage"), d.UsedGb, d.TotalGb, pct),
                pct, bar,
                fault ? Brushes.Red : Brushes.Green);
        }).ToList();
    }

    /// <summary>
    /// The label key gets the "nvrSystemInfo." prefix, and a null value shows as an em dash. For
    /// example, Row("model", null) gives the localized model label with "—".
    /// </summary>
    private KeyValueRow Row(string labelKey, string? value) => new(_locale.Get("nvrSystemInfo." + labelKey), value ?? "—");

    /// <summary>
    /// Maps a nullable flag to localized yes or no. Null, from a failed read or an unreported
    /// field, shows as a dash.
    /// </summary>
    private string Bool(bool? value) => value switch
    {
        true => _locale.Get("nvrSystemInfo.yes"),
        false => _locale.Get("nvrSystemInfo.no"),
        _ => "—",
    };

    private async void SaveNtpButton_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = NtpEnabledCheckBox.IsChecked ?? false;
        string server = NtpServerBox.Text.Trim();
        // Box text such as "abc" or an empty box falls back to the last known interval. If there
        // is none, the interval stays null and validation rejects it.
        int? interval = int.TryParse(NtpSyncIntervalBox.Text.Trim(), out int parsed)
            ? parsed : _lastNtp?.SyncInterval;

        if (!TryValidateNtpInput(server, interval, out string? failure))
        {
            // The failure key is always set when validation returns false, so the null-forgiving
            // operator holds here.
            NtpStatusText.Text = _locale.Get(failure!);
            return;
        }

        try
        {
            // Disabling the button blocks a second save while this one is in flight; finally
            // re-enables it whether the save succeeds or fails.
            SaveNtpButton.IsEnabled = false;
            NtpStatusText.Text = _locale.Get("nvrSystemInfo.loading");
            var toSend = new NvrNtp(enabled, server, interval);
            await _nvrClient.SetNtpAsync(_nvr.Id, toSend);
            // The settings become the new baseline only after the device has accepted them.
            _lastNtp = toSend;
            NtpStatusText.Text = _locale.Get("nvrSystemInfo.ntpUpdated");
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            NtpStatusText.Text = ex.Message;
        }
        finally
        {
            SaveNtpButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Whether the NTP editor's inputs are usable before submitting: a non-blank server
    /// address and a positive sync interval.
    /// </summary>
    internal static bool TryValidateNtpInput(string? server, int? syncInterval, out string? localeKeyOnFailure)
    {
        // A blank or whitespace-only server fails, and so does a missing, zero or negative
        // interval. For example, (" ", 60) fails, ("pool", 0) fails, and ("pool", 60) passes.
        if (string.IsNullOrWhiteSpace(server) || syncInterval is null or <= 0)
        {
            localeKeyOnFailure = "nvrSystemInfo.ntpInvalidInput";
            return false;
        }

        localeKeyOnFailure = null;
        return true;
    }

    private void ViewUsersButton_Click(object sender, RoutedEventArgs e)
    {
        // With this window as Owner, the users dialog stays above it; ShowDialog blocks until the
        // dialog is closed.
        var win = new NvrUsersWindow(_nvrClient, _nvr, _locale) { Owner = this };
        win.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

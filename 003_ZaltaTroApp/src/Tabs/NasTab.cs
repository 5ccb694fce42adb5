/*
 * Loads NAS devices, alerts and backup jobs from an INasClient into the tab's grids, summary
 * counters and device cards, and handles adding a device through a modal overlay and starting
 * discovery for a site. Every refresh goes through RefreshAsync with a token taken from
 * _loadGuard.BeginLoad(). That token is only checked before results are written; the client calls
 * never receive it. A successful add or discovery triggers a fresh refresh, so the status text
 * shown after either comes from that reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class NasTab : UserControl
{
    private readonly INasClient _nasClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Each load asks this guard for a token, and RefreshAsync checks that token after its awaits
    /// to decide whether it may still touch the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public NasTab(INasClient nasClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _nasClient = nasClient;
        _locale = locale;
        // WPF raises Loaded each time the control enters the visual tree, so each raise starts
        // another refresh.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            RefreshButton.IsEnabled = false;
            BusyBar.Visibility = Visibility.Visible;
            StatusText.Text = "Loading...";

            // All three requests are started before any await, so they run concurrently rather
            // than one after another.
            var devicesTask = _nasClient.GetDevicesAsync();
            var alertsTask = _nasClient.GetAlertsAsync();
            var jobsTask = _nasClient.GetBackupJobsAsync();

            // If any request fails, awaiting WhenAll rethrows one of the failures. A NasException
            // or HttpRequestException lands in the catches below, and the grids keep whatever they
            // showed before.
            await Task.WhenAll(devicesTask, alertsTask, jobsTask);
            // Cancellation is only checked once all three requests have finished; a canceled load
            // skips binding entirely.
            if (token.IsCancellationRequested)
                return;

            // The tasks have already completed here, so these awaits just unwrap their results.
            var devices = await devicesTask;
            DevicesGrid.ItemsSource = devices;
            DeviceCardsItemsControl.ItemsSource = BuildDeviceCards(devices);
            AlertsGrid.ItemsSource = await alertsTask;
            BackupJobsGrid.ItemsSource = await jobsTask;

            TotalText.Text = devices.Count.ToString();
            // Matches ignore case, so "ONLINE" and "Online" both count, while any other status is
            // left out.
            OnlineText.Text = devices.Count(device => string.Equals(device.Status, "online", StringComparison.OrdinalIgnoreCase)).ToString();
            QnapText.Text = devices.Count(device => string.Equals(device.Vendor, "qnap", StringComparison.OrdinalIgnoreCase)).ToString();
            SynologyText.Text = devices.Count(device => string.Equals(device.Vendor, "synology", StringComparison.OrdinalIgnoreCase)).ToString();
            // "t" is the current culture's short time pattern.
            StatusText.Text = string.Format(_locale.Get("nasTab.lastUpdated"), DateTime.Now.ToString("t"));
        }
        catch (NasException ex)
        {
            // A canceled load leaves the status text alone so it cannot overwrite a newer load's
            // message.
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = string.Format(_locale.Get("nasTab.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = _locale.Get("nasTab.loadNetworkError");
        }
        finally
        {
            // This runs on every exit, including the early returns for cancellation.
            RefreshButton.IsEnabled = true;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Maps each device to display-ready text, using "—" for missing values. The first volume's
    /// name is the primary volume, and every volume becomes its own nested card.
    /// </summary>
    public static IReadOnlyList<DeviceCardViewModel> BuildDeviceCards(IEnumerable<NasDevice> devices) =>
        devices.Select(device => new DeviceCardViewModel(
            device.Name,
            string.IsNullOrWhiteSpace(device.Model) ? "—" : device.Model!,
            FormatVendor(device.Vendor),
            FormatStatus(device.Status),
            FormatPercent(device.CpuUsage),
            FormatPercent(device.MemoryUsage),
            FormatStatus(device.DiskHealth),
            device.Temperature is { } temp ? $"{temp} C" : "—",
            device.DiskCount?.ToString() ?? "—",
            FormatUptime(device.UptimeHours),
            device.Volumes.Count > 0 ? device.Volumes[0].Name : "—",
            device.Volumes.Select(volume => new VolumeCardViewModel(
                volume.Name,
                FormatStatus(volume.Status),
                volume.UsedPercent is { } pct ? $"{Math.Round(pct)}%" : "—")).ToList())).ToList();

    /// <summary>
    /// The text is lowered before title-casing because ToTitleCase leaves all-uppercase words
    /// untouched; "SYNOLOGY" becomes "Synology", any casing of "qnap" becomes "QNAP", and a blank
    /// vendor becomes "NAS".
    /// </summary>
    private static string FormatVendor(string vendor) =>
        string.IsNullOrWhiteSpace(vendor)
            ? "NAS"
            : vendor.Equals("qnap", StringComparison.OrdinalIgnoreCase)
                ? "QNAP"
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(vendor.ToLowerInvariant());

    /// <summary>
    /// Underscores become spaces before title-casing, so "DEGRADED_ARRAY" gives "Degraded Array";
    /// null or blank gives "Unknown".
    /// </summary>
    private static string FormatStatus(string? status) =>
        string.IsNullOrWhiteSpace(status)
            ? "Unknown"
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status.Replace('_', ' ').ToLowerInvariant());

    /// <summary>
    /// One decimal in the current culture, e.g. 42.36 becomes "42.4%".
    /// </summary>
    private static string FormatPercent(double? value) =>
        value is null ? "—" : $"{value.Value:F1}%";

    /// <summary>
    /// Whole days plus remaining hours from 24 up: 50 gives "2d 2h" and 24 gives "1d 0h", while 23
    /// stays "23h".
    /// </summary>
    private static string FormatUptime(int? uptimeHours) =>
        uptimeHours is null
            ? "—"
            : uptimeHours.Value >= 24
                ? $"{uptimeHours.Value / 24}d {uptimeHours.Value % 24}h"
                : $"{uptimeHours.Value}h";

    /// <summary>
    /// Clears any previous entry and error before opening, so a cancelled or failed attempt does
    /// not carry over.
    /// </summary>
    private void AddNasButton_Click(object sender, RoutedEventArgs e)
    {
        AddNasErrorText.Visibility = Visibility.Collapsed;
        AddNasErrorText.Text = string.Empty;
        AddNasNameBox.Text = string.Empty;
        AddNasModelBox.Text = string.Empty;
        AddNasIpBox.Text = string.Empty;
        AddNasVendorCombo.SelectedIndex = 0;
        AddNasModalOverlay.Visibility = Visibility.Visible;
    }

    private void CancelAddNasButton_Click(object sender, RoutedEventArgs e) =>
        AddNasModalOverlay.Visibility = Visibility.Collapsed;

    private async void ConfirmAddNasButton_Click(object sender, RoutedEventArgs e)
    {
        var name = AddNasNameBox.Text.Trim();
        // A whitespace-only name trims to empty and is rejected here, keeping the modal open with
        // its error.
        if (string.IsNullOrEmpty(name))
        {
            AddNasErrorText.Text = _locale.Get("nasTab.nameRequired");
            AddNasErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The vendor key comes from the selected item's Tag; it falls back to "qnap" when nothing
        // is selected or the Tag is not a string.
        var vendor = (AddNasVendorCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "qnap";
        // Blank optional fields are sent as null rather than as empty strings.
        var model = string.IsNullOrWhiteSpace(AddNasModelBox.Text) ? null : AddNasModelBox.Text.Trim();
        var ip = string.IsNullOrWhiteSpace(AddNasIpBox.Text) ? null : AddNasIpBox.Text.Trim();

        try
        {
            // Both buttons stay disabled while the request is pending, so the modal can neither be
            // resubmitted nor dismissed mid-call.
            ConfirmAddNasButton.IsEnabled = false;
            CancelAddNasButton.IsEnabled = false;

            await _nasClient.AddDeviceAsync(new NasDeviceCreate(name, vendor, model, ip));
            AddNasModalOverlay.Visibility = Visibility.Collapsed;
            // This message is soon replaced, because the refresh below writes its own loading and
            // result text.
            StatusText.Text = string.Format(_locale.Get("nasTab.added"), name);
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (NasException ex)
        {
            // On failure the modal stays open with the server's message, so the user can correct
            // the entry and retry.
            AddNasErrorText.Text = string.Format(_locale.Get("nasTab.addFailed"), ex.Message);
            AddNasErrorText.Visibility = Visibility.Visible;
        }
        catch (HttpRequestException)
        {
            AddNasErrorText.Text = _locale.Get("nasTab.addNetworkError");
            AddNasErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            ConfirmAddNasButton.IsEnabled = true;
            CancelAddNasButton.IsEnabled = true;
        }
    }

    private async void DiscoverButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation happens before the confirmation dialog and before any network call.
        if (!TryParseSiteId(SiteIdTextBox.Text, out var siteId))
        {
            StatusText.Text = _locale.Get("nasTab.invalidSiteId");
            SiteIdErrorText.Visibility = Visibility.Visible;
            return;
        }

        SiteIdErrorText.Visibility = Visibility.Collapsed;

        var owner = Window.GetWindow(this);
        // Declining the dialog returns without changing any state.
        if (!ConfirmationDialog.Ask(owner, _locale.Get("nasTab.confirmDiscoverTitle"), string.Format(_locale.Get("nasTab.confirmDiscoverMessage"), siteId)))
            return;

        try
        {
            DiscoverButton.IsEnabled = false;
            StatusText.Text = string.Format(_locale.Get("nasTab.discovering"), siteId);

            var result = await _nasClient.DiscoverAsync(siteId);
            // A note from the server takes precedence over the found-count message, and the
            // refresh that follows then replaces either one.
            StatusText.Text = result.Note ?? string.Format(_locale.Get("nasTab.discoveryCompleted"), result.Found);
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (NasException ex)
        {
            StatusText.Text = string.Format(_locale.Get("nasTab.discoveryFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("nasTab.discoveryNetworkError");
        }
        finally
        {
            DiscoverButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Parses a Site ID: empty, non-numeric, zero or negative values all fail,
    /// so an invalid value is caught here before any network call.
    /// </summary>
    public static bool TryParseSiteId(string? text, out int siteId) =>
        int.TryParse((text ?? string.Empty).Trim(), out siteId) && siteId > 0;

    /// <summary>
    /// Every field is preformatted text, so the card template can bind directly without converters.
    /// </summary>
    public sealed record DeviceCardViewModel(
        string Name,
        string Model,
        string VendorLabel,
        string StatusLabel,
        string CpuUsageText,
        string MemoryUsageText,
        string DiskHealthText,
        string TemperatureText,
        string DiskCountText,
        string UptimeText,
        string PrimaryVolumeText,
        IReadOnlyList<VolumeCardViewModel> Volumes);

    /// <summary>
    /// Math.Round rounds midpoints to even, so 73.5% shows "74%" and 72.5% shows "72%".
    /// </summary>
    public sealed record VolumeCardViewModel(
        string Name,
        string StatusLabel,
        string UsedPercentText);
}

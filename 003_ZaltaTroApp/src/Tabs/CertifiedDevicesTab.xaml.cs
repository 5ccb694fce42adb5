/*
 * Fetches the certified device catalog and shows it as grid rows of model, vendor and
 * certification date. A load runs on every Loaded event and every refresh click. Each load takes a
 * token from the shared load guard, and results that arrive after that token is cancelled are
 * dropped. Empty results, client errors and HTTP failures each show their own localized status
 * message instead of rows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

/// <summary>Public catalog of certified devices.</summary>
public partial class CertifiedDevicesTab : UserControl
{
    private readonly ICertifiedDevicesClient _client;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Supplies each load's cancellation token, which is checked after the fetch to decide whether
    /// its result may still be shown.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    public CertifiedDevicesTab(ICertifiedDevicesClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;

        // Runs on each Loaded event, which WPF can raise again when the control re-enters the
        // visual tree.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(_loadGuard.BeginLoad());

    private async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken token)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "";
        // Clearing rows and status first means an empty or failed load never leaves earlier rows
        // on screen.
        DevicesGrid.ItemsSource = null;

        try
        {
            // The token is not passed to the client, so a cancelled load still waits for the
            // request; only its result is discarded.
            var items = await _client.GetCertifiedDevicesAsync();
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (items.Count == 0)
            {
                StatusText.Text = _locale.Get("certifiedDevices.empty");
                return;
            }

            // Render as a DataGrid table with 3 columns
            // (Device | Vendor | Certified Date).
            DevicesGrid.ItemsSource = items.Select(d => new DeviceRow(
                d.DeviceModel,
                d.VendorCompanyName,
                FormatCertifiedAt(d.CertifiedAt)
            )).ToList();
        }
        catch (CertifiedDevicesException ex)
        {
            // A cancelled load also stays silent when its fetch fails.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The localized text is used as a format string, with the exception message as
            // argument {0}.
            StatusText.Text = string.Format(_locale.Get("certifiedDevices.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // HTTP failures show the offline message without the exception detail.
            StatusText.Text = _locale.Get("certifiedDevices.offline");
        }
        finally
        {
            // Runs even on the cancelled early returns, so the busy bar and button are restored by
            // whichever load finishes.
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
        }
    }

    private static string FormatCertifiedAt(string certifiedAt)
    {
        // When the wire time cannot be parsed, the raw string is shown instead of a blank cell.
        var parsed = DeviceOnline.WireTimeToLocal(certifiedAt);
        if (!parsed.HasValue)
        {
            return certifiedAt;
        }

        // Keeps only the local date in invariant culture, so the time of day is dropped and the UI
        // culture has no effect.
        return parsed.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The grid binds these property names; the date column receives the already formatted string.
    /// </summary>
    private sealed record DeviceRow(
        string DeviceModel,
        string VendorCompanyName,
        string CertifiedSinceDisplay
    );
}

/*
 * Vendor application review tab that reads and writes through the vendor admin client and reports
 * each outcome in a status line using localized strings. Every load takes a fresh token from the
 * load guard and drops a fetched result if that token is cancelled by the time the call returns.
 * Approving or rejecting a selected application asks for confirmation and then reloads the list.
 * Viewing devices records the vendor id, so saving a device's public display names can reload that
 * same vendor's device list afterwards.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Vendor;

namespace ZaltaTro.App.Tabs;

public partial class VendorAdminTab : UserControl
{
    private readonly IVendorAdminClient _client;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Supplies the cancellation token each refresh checks after its fetch completes.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Remembered by LoadDevicesAsync; SavePublicDisplayButton_Click reloads this vendor's devices
    /// after a save.
    /// </summary>
    private string? _currentVendorId;

    public VendorAdminTab(IVendorAdminClient client, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // tree, and each time starts a new refresh.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            // The button stays disabled while the fetch runs; the finally block re-enables it even
            // when the result is dropped or an unhandled exception escapes.
            RefreshButton.IsEnabled = false;
            var apps = await _client.GetApplicationsAsync();
            // A cancelled token means the result is discarded, so neither the grid nor the status
            // text changes.
            if (token.IsCancellationRequested)
            {
                return;
            }
            ApplicationsGrid.ItemsSource = apps;
            StatusText.Text = _locale.Get("vendorAdmin.loaded");
        }
        catch (VendorAdminException ex)
        {
            // Failure messages are suppressed for a cancelled load as well.
            if (!token.IsCancellationRequested)
            {
                StatusText.Text = string.Format(_locale.Get("vendor.loadFailed"), ex.Message);
            }
        }
        catch (HttpRequestException)
        {
            if (!token.IsCancellationRequested)
            {
                StatusText.Text = _locale.Get("vendor.networkError");
            }
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 18 random bytes encode to exactly 24 Base64 characters, and swapping '+' and '/' for letters
    /// leaves only letters and digits.
    /// </summary>
    private void GeneratePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Generate a 24-character random password using RNG
        PasswordBox.Text = Convert.ToBase64String(
            RandomNumberGenerator.GetBytes(18))
            .Replace("+", "A")
            .Replace("/", "B")
            .TrimEnd('=');
    }

    private async void ApproveButton_Click(object sender, RoutedEventArgs e)
    {
        if (ApplicationsGrid.SelectedItem is not VendorApplication app)
        {
            StatusText.Text = _locale.Get("vendorAdmin.selectApplication");
            return;
        }

        // Only applications whose status is "pending", in any letter case, can be approved.
        if (!string.Equals(app.Status, "pending", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = _locale.Get("vendorAdmin.pendingOnly");
            return;
        }

        if (string.IsNullOrWhiteSpace(PasswordBox.Text))
        {
            StatusText.Text = _locale.Get("vendorAdmin.passwordRequired");
            return;
        }

        // The user must type the company name to confirm; a null name makes the required text
        // empty.
        var confirmed = ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            _locale.Get("vendorAdmin.approve"),
            string.Format(_locale.Get("vendorAdmin.approveConfirm"), app.CompanyName),
            requiredText: app.CompanyName ?? string.Empty);
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _client.ApproveApplicationAsync(app.Id, PasswordBox.Text);
            // The password is cleared only after the server accepts the approval, so a failed call
            // keeps it for a retry.
            PasswordBox.Clear();
            StatusText.Text = _locale.Get("vendorAdmin.approved");
            // A new token is taken here, so this reload goes through the same checks as a manual
            // refresh.
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (VendorAdminException ex)
        {
            StatusText.Text = string.Format(_locale.Get("vendor.actionFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("vendor.networkError");
        }
    }

    private async void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        if (ApplicationsGrid.SelectedItem is not VendorApplication app)
        {
            StatusText.Text = _locale.Get("vendorAdmin.selectApplication");
            return;
        }

        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            _locale.Get("vendorAdmin.reject"),
            string.Format(_locale.Get("vendorAdmin.rejectConfirm"), app.CompanyName));
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _client.RejectApplicationAsync(app.Id);
            StatusText.Text = _locale.Get("vendorAdmin.rejected");
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (VendorAdminException ex)
        {
            StatusText.Text = string.Format(_locale.Get("vendor.actionFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("vendor.networkError");
        }
    }

    private async void ViewDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // An application with no vendor id counts as not approved, so its devices cannot be
        // listed.
        if (ApplicationsGrid.SelectedItem is not VendorApplication app
            || string.IsNullOrEmpty(app.VendorId))
        {
            StatusText.Text = _locale.Get("vendorAdmin.selectApproved");
            return;
        }

        try
        {
            await LoadDevicesAsync(app.VendorId);
        }
        catch (VendorAdminException ex)
        {
            StatusText.Text = string.Format(_locale.Get("vendor.loadFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("vendor.networkError");
        }
    }

    private async Task LoadDevicesAsync(string vendorId)
    {
        // Set before the fetch, so a failed fetch still leaves this vendor as the one reloaded
        // after a later save.
        _currentVendorId = vendorId;
        DevicesGrid.ItemsSource = (await _client.GetDevicesAsync(vendorId))
            .Select(device => new VendorAdminDeviceRow(device))
            .ToList();
        StatusText.Text = string.Format(_locale.Get("vendorAdmin.devicesLoaded"), vendorId);
    }

    private async void SavePublicDisplayButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the device row; a mismatch returns before the button is
        // disabled.
        if (sender is not Button { Tag: VendorAdminDeviceRow row })
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(row.MacAddress))
        {
            StatusText.Text = _locale.Get("vendorAdmin.deviceMissingMac");
            return;
        }

        try
        {
            var saveButton = (Button)sender;
            saveButton.IsEnabled = false;
            await _client.UpdatePublicDisplayAsync(
                row.MacAddress,
                NullIfWhiteSpace(row.PublicVendorName),
                NullIfWhiteSpace(row.PublicModelName));
            if (!string.IsNullOrWhiteSpace(_currentVendorId))
            {
                await LoadDevicesAsync(_currentVendorId);
            }
            StatusText.Text = string.Format(_locale.Get("vendorAdmin.publicDisplaySaved"), row.MacAddress);
        }
        catch (VendorAdminException ex)
        {
            StatusText.Text = string.Format(_locale.Get("vendor.actionFailed"), ex.Message);
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("vendor.networkError");
        }
        finally
        {
            ((Button)sender).IsEnabled = true;
        }
    }

    /// <summary>
    /// For example, "  " and "" both become null, while " Acme " is passed on unchanged.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Row copy with settable properties, so public name edits in the grid stay on this row and are
    /// read back at save time.
    /// </summary>
    private sealed class VendorAdminDeviceRow
    {
        public VendorAdminDeviceRow(VendorAdminDevice device)
        {
            MacAddress = device.MacAddress;
            DeviceName = device.DeviceName;
            DeviceModel = device.DeviceModel;
            Status = device.Status;
            ExpiresAt = device.ExpiresAt;
            PublicVendorName = device.PublicVendorName;
            PublicModelName = device.PublicModelName;
        }

        public string? MacAddress { get; set; }
        public string? DeviceName { get; set; }
        public string? DeviceModel { get; set; }
        public string? Status { get; set; }
        public string? ExpiresAt { get; set; }
        public string? PublicVendorName { get; set; }
        public string? PublicModelName { get; set; }
    }
}

public sealed class ProgressBarVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an int from 1 through 84 shows the bar: 0, 85 or a non-int value gives Hidden,
        // which still keeps its layout space.
        return value is int progress && progress > 0 && progress < 85
            ? Visibility.Visible
            : Visibility.Hidden;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

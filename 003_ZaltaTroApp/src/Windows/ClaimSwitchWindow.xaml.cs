/*
 * Collects a device's MAC, security code, optional model, site and baseline profile, and submits
 * them as one device claim. Changing the site reloads that site's baseline profiles. An optional
 * label scan reads an image file and prefills the MAC and model, and fills the security code only
 * if it is empty. A successful claim sets Claimed and ClaimedDeviceId before DialogResult becomes
 * true, so the caller can read them once the dialog closes; cancelling sets DialogResult to false.
 */
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Sites;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Windows;

public partial class ClaimSwitchWindow : System.Windows.Window
{
    private readonly IDeviceClaimClient _claimClient;
    private readonly IBaselineClient _baselineClient;
    private readonly ScanLabelClient _scanLabelClient;
    private readonly LocaleCatalog _locale;

    public ClaimSwitchWindow(
        IDeviceClaimClient claimClient,
        IBaselineClient baselineClient,
        ScanLabelClient scanLabelClient,
        LocaleCatalog locale,
        IReadOnlyList<Site> sites,
        int? currentSiteId)
    {
        InitializeComponent();
        _claimClient = claimClient;
        _baselineClient = baselineClient;
        _scanLabelClient = scanLabelClient;
        _locale = locale;
        ModelBox.Text = "";
        SiteCombo.ItemsSource = sites;
        // A known current site is selected by its id. Otherwise the first site is selected, so a
        // site is chosen whenever the list has any.
        if (currentSiteId.HasValue)
        {
            SiteCombo.SelectedValue = currentSiteId.Value;
        }
        else if (sites.Count > 0)
        {
            SiteCombo.SelectedIndex = 0;
        }

        // Without a scan client the button stays disabled, and the status text says why.
        ScanLabelButton.IsEnabled = _scanLabelClient is not null;
        if (_scanLabelClient is null)
        {
            ScanLabelStatusText.Text = _locale.Get("claimSwitchWindow.scanLabelUnavailable");
        }

        // The initial profile load is not awaited; its failures are swallowed inside the method,
        // so the constructor cannot fault.
        _ = ReloadBaselineProfilesAsync();
    }

    public bool Claimed { get; private set; }
    public string ClaimedDeviceId { get; private set; }

    private async void SiteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        await ReloadBaselineProfilesAsync();

    private async Task ReloadBaselineProfilesAsync()
    {
        // Clearing the list first means a previous site's profiles can't be picked while the new
        // list loads, or after a load fails.
        BaselineCombo.ItemsSource = null;
        if (_baselineClient is null || SiteCombo.SelectedValue is not int siteId)
        {
            return;
        }

        try
        {
            IReadOnlyList<BaselineListItem> profiles = await _baselineClient.ListAsync(siteId);
            // The selection is read again after the await, so an older response can't overwrite a
            // newer site's list. For example, pick site 1, then site 2 before site 1's list
            // returns: that reply finds 2 selected and is dropped.
            if (SiteCombo.SelectedValue is not int selectedSiteId || selectedSiteId != siteId)
            {
                return;
            }

            // A profile without a name is shown as its id, so id 7 appears as "#7".
            BaselineCombo.ItemsSource = profiles
                .Select(p => new BaselineOption(p.Id, p.Name ?? $"#{p.Id}"))
                .ToList();
        }
        catch (Exception)
        {
        }
    }

    private async void ScanLabelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scanLabelClient is null)
        {
            return;
        }

        OpenFileDialog dialog = new()
        {
            Filter = "Images|*.jpg;*.jpeg;*.png",
            Title = _locale.Get("claimSwitchWindow.scanLabelButton"),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The button stays disabled while a scan runs, so scans can't overlap; the finally block
        // turns it back on.
        ScanLabelButton.IsEnabled = false;
        ScanLabelStatusText.Text = _locale.Get("claimSwitchWindow.scanLabelScanning");
        try
        {
            byte[] imageBytes = await File.ReadAllBytesAsync(dialog.FileName);
            // Only a .png extension is sent as image/png. Any other chosen file, .jpg and .jpeg
            // included, is sent as image/jpeg.
            string mimeType = Path.GetExtension(dialog.FileName).ToLowerInvariant() == ".png"
                ? "image/png"
                : "image/jpeg";
            ScanLabelResult result = await _scanLabelClient.ScanAsync(imageBytes, mimeType);
            if (!result.Success)
            {
                ScanLabelStatusText.Text = result.ErrorMessage ?? _locale.Get("claimSwitchWindow.scanLabelFailed");
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Mac))
            {
                MacBox.Text = result.Mac;
            }

            if (!string.IsNullOrWhiteSpace(result.Model))
            {
                ModelBox.Text = result.Model;
            }

            // A scanned S/N fills the security code only when the box is empty, so a code the user
            // typed is kept.
            if (!string.IsNullOrWhiteSpace(result.Sn) &&
                string.IsNullOrWhiteSpace(SecurityCodeBox.Text))
            {
                SecurityCodeBox.Text = result.Sn;
            }

            // A field counts as found when the result has it non-null. For example, a result with
            // Mac and Model gives "MAC, model".
            List<string> filled = [];
            if (result.Mac is not null) filled.Add("MAC");
            if (result.Sn is not null) filled.Add("S/N");
            if (result.Model is not null) filled.Add("model");
            ScanLabelStatusText.Text = filled.Count > 0
                ? string.Format(_locale.Get("claimSwitchWindow.scanLabelFilled"), string.Join(", ", filled))
                : _locale.Get("claimSwitchWindow.scanLabelNoFields");
        }
        catch (Exception ex)
        {
            ScanLabelStatusText.Text = ex.Message;
        }
        finally
        {
            ScanLabelButton.IsEnabled = true;
        }
    }

    private async void ClaimButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        // MAC and security code are trimmed and required. The model is optional and becomes null
        // when blank.
        string mac = MacBox.Text.Trim();
        string securityCode = SecurityCodeBox.Text.Trim();
        if (string.IsNullOrEmpty(mac))
        {
            ShowError(_locale.Get("claimSwitchWindow.macRequired"));
            return;
        }

        if (string.IsNullOrEmpty(securityCode))
        {
            ShowError(_locale.Get("claimSwitchWindow.securityCodeRequired"));
            return;
        }

        // A site or profile that is not selected, or whose value is not an int, is sent as null.
        int? siteId = SiteCombo.SelectedValue is int siteValue ? siteValue : null;
        int? baselineProfileId = BaselineCombo.SelectedValue is int profileValue ? profileValue : null;
        string model = string.IsNullOrWhiteSpace(ModelBox.Text) ? null : ModelBox.Text.Trim();

        ClaimButton.IsEnabled = false;
        try
        {
            DeviceClaimResult result = await _claimClient.ClaimAsync(
                new DeviceClaimRequest(mac, securityCode, model, baselineProfileId, siteId));
            if (!result.Success)
            {
                ShowError(result.ErrorMessage ?? _locale.Get("claimSwitchWindow.claimFailed"));
                return;
            }

            Claimed = true;
            ClaimedDeviceId = result.DeviceId;
            SuccessText.Text = string.Format(_locale.Get("claimSwitchWindow.claimSuccess"), mac);
            SuccessText.Visibility = Visibility.Visible;
            ClaimButton.IsEnabled = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // The button is turned back on only after a failed or thrown claim, so a claimed
            // device can't be sent twice.
            if (!Claimed)
            {
                ClaimButton.IsEnabled = true;
            }
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Item type for the baseline list; it pairs a profile id with the name shown for it.
    /// </summary>
    private sealed record BaselineOption(int Id, string Name);
}

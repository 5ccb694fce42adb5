/*
 * Shows a modal dialog for viewing and editing one camera's settings through two clients, using
 * one set of credentials. The ONVIF device client reads device identity and reads or writes the
 * system clock against the device service URL. The XAI client reads and writes OSD, motion and
 * privacy-mask settings against the host taken from that URL. LoadAsync fills the identity and
 * clock section and must run before Save, because Save builds on the clock snapshot it stores. The
 * OSD, motion and mask tabs are each fetched once, the first time the tab is selected. Each tab's
 * Reload button clears its flag and fetches again, and each tab's Save posts its form and reports
 * the outcome in that tab's own text blocks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class DeviceConfigWindow : Window
{
    private readonly IOnvifDeviceClient _onvifDeviceClient;
    private readonly ICameraXaiConfigClient _cameraConfigClient;
    private readonly LocaleCatalog _locale;
    private readonly string _deviceServiceUrl;
    /// <summary>
    /// Holds only the host part of the service URL, with no scheme, port or path; it is passed to
    /// every XAI call.
    /// </summary>
    private readonly string _deviceIp;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Clock snapshot taken by LoadAsync; Save copies it and replaces only the type and UTC time,
    /// so the other fields go back to the device as they were read.
    /// </summary>
    private OnvifSystemDateTime _lastLoadedDateTime;

    // Phase K-B.6.a.4: 탭별 lazy-load 플래그 — 첫 진입 시에만 fetch.
    private readonly List<MaskAreaRow> _maskAreaRows = new();
    /// <summary>
    /// Each flag becomes true only after a successful fetch, so a failed load is retried on the
    /// next tab visit. The Reload handlers clear it before fetching again.
    /// </summary>
    private bool _osdLoaded;
    private bool _motionLoaded;
    private bool _maskLoaded;

    /// <summary>
    /// deviceServiceUrl must be an absolute URI, because the Host extraction below throws on
    /// anything else before the window is usable.
    /// </summary>
    public DeviceConfigWindow(IOnvifDeviceClient onvifDeviceClient, ICameraXaiConfigClient cameraConfigClient, LocaleCatalog locale, string deviceServiceUrl, string username, string password)
    {
        InitializeComponent();
        _onvifDeviceClient = onvifDeviceClient;
        _cameraConfigClient = cameraConfigClient;
        _locale = locale;
        _deviceServiceUrl = deviceServiceUrl;
        // OSD/Motion/Mask CGI는 device_service가 아니라 XAI REST(장비 IP 직결)이므로 호스트만 추출.
        _deviceIp = new Uri(deviceServiceUrl).Host;
        _username = username;
        _password = password;
    }

    /// <summary>초기 데이터 loading - tab 열기 전에 호출. Device 정보 + 현재 System Date/Time을 fetch해 표시.</summary>
    public async Task LoadAsync()
    {
        // There is no try/catch here, so a failed identity or clock call reaches whoever awaits
        // LoadAsync. Null fields are shown as "-".
        var info = await _onvifDeviceClient.GetDeviceInformationAsync(_deviceServiceUrl, _username, _password);
        ManufacturerText.Text = info.Manufacturer ?? "-";
        ModelText.Text = info.Model ?? "-";
        FirmwareText.Text = info.FirmwareVersion ?? "-";
        SerialText.Text = info.SerialNumber ?? "-";

        // Unlike the other device calls, the clock is read without credentials.
        var dt = await _onvifDeviceClient.GetSystemDateAndTimeAsync(_deviceServiceUrl);
        _lastLoadedDateTime = dt;
        CurrentDeviceTimeText.Text = dt.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

        // 새 Date/Time 입력 default = 현재 시각 (편집 시작점)
        NewDatePicker.SelectedDate = dt.UtcDateTime.Date;
        NewHourBox.Text = dt.UtcDateTime.Hour.ToString();
        NewMinuteBox.Text = dt.UtcDateTime.Minute.ToString();
        NewSecondBox.Text = dt.UtcDateTime.Second.ToString();
    }

    private void SyncWithPcButton_Click(object sender, RoutedEventArgs e)
    {
        // Only fills the editor with the PC's current UTC time; nothing reaches the device until
        // Save is clicked.
        var nowUtc = DateTime.UtcNow;
        NewDatePicker.SelectedDate = nowUtc.Date;
        NewHourBox.Text = nowUtc.Hour.ToString();
        NewMinuteBox.Text = nowUtc.Minute.ToString();
        NewSecondBox.Text = nowUtc.Second.ToString();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog, and its caller sees false.
        DialogResult = false;
    }

    /// <summary>편집한 UTC Date/Time을 장비에 기록 - 성공 시 창을 닫음.</summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // All four inputs must parse and fall in range, or nothing is sent. For example, an hour
        // of 24 or a minute of "x" fails, while 7:05:00 passes. The warning echoes the raw text as
        // hour:minute:second.
        if (NewDatePicker.SelectedDate is not DateTime date
            || !int.TryParse(NewHourBox.Text, out var hour) || hour is < 0 or > 23
            || !int.TryParse(NewMinuteBox.Text, out var minute) || minute is < 0 or > 59
            || !int.TryParse(NewSecondBox.Text, out var second) || second is < 0 or > 59)
        {
            MessageBox.Show(this, string.Format(_locale.Get("deviceConfig.invalidValue"), $"{NewHourBox.Text}:{NewMinuteBox.Text}:{NewSecondBox.Text}"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 장비의 DST/TZ 설정은 그대로 두고, 직접 입력한 시각이므로 Manual로 기록.
        var newDateTime = _lastLoadedDateTime with
        {
            DateTimeType = "Manual",
            UtcDateTime = new DateTime(date.Year, date.Month, date.Day, hour, minute, second, DateTimeKind.Utc),
        };

        // Disabled while the write is pending so a second click cannot start a second write;
        // finally turns it back on after success or failure.
        SaveButton.IsEnabled = false;
        try
        {
            await _onvifDeviceClient.SetSystemDateAndTimeAsync(_deviceServiceUrl, _username, _password, newDateTime);
            // DialogResult is set only after the device accepts the write, so the dialog stays
            // open with a warning when the call fails.
            DialogResult = true;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            MessageBox.Show(this, string.Format(_locale.Get("deviceConfig.saveFailed"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Loads each tab lazily. Once a tab's flag is true, selecting it again keeps the fields as
    /// they are, including unsaved edits.
    /// </summary>
    private async void ConfigTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 내부 ComboBox/ItemsControl 선택값 변경 이벤트가 버블링되어 탭의 데이터 로드 로직까지 건드는 것을 방지
        if (ReferenceEquals(e.Source, ConfigTabs) == false)
        {
            return;
        }

        if (ReferenceEquals(ConfigTabs.SelectedItem, OsdTab) && !_osdLoaded)
        {
            await LoadOsdAsync();
        }
        else if (ReferenceEquals(ConfigTabs.SelectedItem, MotionTab) && !_motionLoaded)
        {
            await LoadMotionAsync();
        }
        else if (ReferenceEquals(ConfigTabs.SelectedItem, MaskTab) && !_maskLoaded)
        {
            await LoadMaskAsync();
        }
    }

    /// <summary><see cref="OsdTab"/>의 fetch/표시 - 첫 진입 및 Reload 시 호출</summary>
    private async Task LoadOsdAsync()
    {
        // The error and "saved" notices from the previous attempt are hidden before the fetch, so
        // only the result of this attempt shows.
        OsdErrorText.Visibility = Visibility.Collapsed;
        OsdSavedText.Visibility = Visibility.Collapsed;
        OsdLoadingText.Visibility = Visibility.Visible;

        try
        {
            var osd = await _cameraConfigClient.GetOsdAsync(_deviceIp, _username, _password);
            OsdTitleBox.Text = osd.Title;
            OsdTitleEnabledCheckBox.IsChecked = osd.TitleEnabled;
            OsdDateEnabledCheckBox.IsChecked = osd.DateEnabled;
            // Any font size outside 0–3 falls back to the first combo entry; for example, 5 shows
            // as index 0.
            OsdFontSizeCombo.SelectedIndex = osd.FontSize is >= 0 and <= 3 ? osd.FontSize : 0;
            // Keeps the slider within 0–100; for example, 150 is shown as 100.
            OsdTransparencySlider.Value = Math.Clamp(osd.Transparency, 0, 100);

            _osdLoaded = true;
            // The form and its Save button are enabled only after a successful fetch, so a failed
            // load gives nothing to post.
            OsdFormPanel.IsEnabled = true;
            OsdSaveButton.IsEnabled = true;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(OsdErrorText, "deviceConfig.loadFailed", ex.Message);
        }
        finally
        {
            OsdLoadingText.Visibility = Visibility.Collapsed;
        }
    }

    private async void OsdReloadButton_Click(object sender, RoutedEventArgs e)
    {
        _osdLoaded = false;
        await LoadOsdAsync();
    }

    private async void OsdSaveButton_Click(object sender, RoutedEventArgs e)
    {
        OsdErrorText.Visibility = Visibility.Collapsed;
        OsdSavedText.Visibility = Visibility.Collapsed;
        OsdSaveButton.IsEnabled = false;

        try
        {
            var title = OsdTitleBox.Text.Trim();
            // The same 0–3 guard is applied on the way out; with no selection (index -1), 0 is
            // sent.
            var fontSize = OsdFontSizeCombo.SelectedIndex is >= 0 and <= 3 ? OsdFontSizeCombo.SelectedIndex : 0;
            await _cameraConfigClient.SetOsdAsync(
                _deviceIp,
                _username,
                _password,
                new CameraXaiOsd(
                    title,
                    OsdTitleEnabledCheckBox.IsChecked == true,
                    OsdDateEnabledCheckBox.IsChecked == true,
                    fontSize,
                    (int)OsdTransparencySlider.Value));
            OsdSavedText.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(OsdErrorText, "deviceConfig.saveFailed", ex.Message);
        }
        finally
        {
            OsdSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// ValueChanged can fire while the XAML is still loading, before the Run field is connected;
    /// the null check skips the label update then.
    /// </summary>
    private void OsdTransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (OsdTransparencyValueRun is not null)
        {
            OsdTransparencyValueRun.Text = ((int)e.NewValue).ToString();
        }
    }

    /// <summary><see cref="MotionTab"/>의 fetch/표시 - 첫 진입 및 Reload 시 호출</summary>
    private async Task LoadMotionAsync()
    {
        MotionErrorText.Visibility = Visibility.Collapsed;
        MotionSavedText.Visibility = Visibility.Collapsed;
        MotionLoadingText.Visibility = Visibility.Visible;

        try
        {
            var motion = await _cameraConfigClient.GetMotionAsync(_deviceIp, _username, _password);
            MotionEnabledCheckBox.IsChecked = motion.Enabled;
            MotionSensitivitySlider.Value = Math.Clamp(motion.Sensitivity, 0, 100);
            MotionThresholdSlider.Value = Math.Clamp(motion.Threshold, 0, 100);
            // Only the two sliders are clamped; the persistent value is shown as a number exactly
            // as received.
            MotionPersistentBox.Text = motion.PersistentMs.ToString();

            _motionLoaded = true;
            MotionFormPanel.IsEnabled = true;
            MotionSaveButton.IsEnabled = true;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(MotionErrorText, "deviceConfig.loadFailed", ex.Message);
        }
        finally
        {
            MotionLoadingText.Visibility = Visibility.Collapsed;
        }
    }

    private async void MotionReloadButton_Click(object sender, RoutedEventArgs e)
    {
        _motionLoaded = false;
        await LoadMotionAsync();
    }

    private async void MotionSaveButton_Click(object sender, RoutedEventArgs e)
    {
        MotionErrorText.Visibility = Visibility.Collapsed;
        MotionSavedText.Visibility = Visibility.Collapsed;

        // Checked before the button is disabled, so invalid input returns at once. For example,
        // "abc" or "-5" is rejected, while "0" is accepted.
        if (!int.TryParse(MotionPersistentBox.Text, out var persistentMs) || persistentMs < 0)
        {
            ShowTabError(MotionErrorText, "deviceConfig.invalidValue", MotionPersistentBox.Text);
            return;
        }

        MotionSaveButton.IsEnabled = false;

        try
        {
            await _cameraConfigClient.SetMotionAsync(
                _deviceIp,
                _username,
                _password,
                new CameraXaiMotion(
                    MotionEnabledCheckBox.IsChecked == true,
                    (int)MotionSensitivitySlider.Value,
                    (int)MotionThresholdSlider.Value,
                    persistentMs));
            MotionSavedText.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(MotionErrorText, "deviceConfig.saveFailed", ex.Message);
        }
        finally
        {
            MotionSaveButton.IsEnabled = true;
        }
    }

    private void MotionSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MotionSensitivityValueRun is not null)
        {
            MotionSensitivityValueRun.Text = ((int)e.NewValue).ToString();
        }
    }

    private void MotionThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MotionThresholdValueRun is not null)
        {
            MotionThresholdValueRun.Text = ((int)e.NewValue).ToString();
        }
    }

    /// <summary><see cref="MaskTab"/>의 fetch/표시 - 첫 진입 및 Reload 시 호출</summary>
    private async Task LoadMaskAsync()
    {
        MaskErrorText.Visibility = Visibility.Collapsed;
        MaskSavedText.Visibility = Visibility.Collapsed;
        MaskLoadingText.Visibility = Visibility.Visible;

        try
        {
            var mask = await _cameraConfigClient.GetMaskAsync(_deviceIp, _username, _password);
            MaskEnabledCheckBox.IsChecked = mask.Enabled;
            // The visual rows and _maskAreaRows are cleared together, so the boxes that Save reads
            // always match the rows on screen.
            MaskAreasItems.Items.Clear();
            _maskAreaRows.Clear();

            // One row is built for each area the device reports. No control adds or removes areas,
            // so Save always sends as many areas as were loaded. An empty list gives no rows.
            for (var i = 0; i < mask.Areas.Count; i++)
            {
                var area = mask.Areas[i];
                // {X,Y,Width,Height} 텍스트박스 4칸으로 구성한 마스킹 영역입니다.
                var row = new MaskAreaRow(MakeCoordBox(area.X), MakeCoordBox(area.Y), MakeCoordBox(area.Width), MakeCoordBox(area.Height));
                // The row keeps direct references to its four boxes, so Save reads them without
                // walking the visual tree.
                _maskAreaRows.Add(row);

                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                panel.Children.Add(new TextBlock
                {
                    Text = string.Format(_locale.Get("deviceConfig.maskAreaLabel"), i + 1),
                    Width = 70,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                });

                AddCoordPair(panel, "deviceConfig.maskXLabel", row.X);
                AddCoordPair(panel, "deviceConfig.maskYLabel", row.Y);
                AddCoordPair(panel, "deviceConfig.maskWidthLabel", row.Width);
                AddCoordPair(panel, "deviceConfig.maskHeightLabel", row.Height);

                MaskAreasItems.Items.Add(panel);
            }

            _maskLoaded = true;
            MaskFormPanel.IsEnabled = true;
            MaskSaveButton.IsEnabled = true;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(MaskErrorText, "deviceConfig.loadFailed", ex.Message);
        }
        finally
        {
            MaskLoadingText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Adds a localized caption followed by its text box to the row panel, keeping the X, Y, Width
    /// and Height order set by the caller.
    /// </summary>
    private void AddCoordPair(StackPanel panel, string labelKey, TextBox box)
    {
        panel.Children.Add(new TextBlock
        {
            Text = _locale.Get(labelKey),
            Margin = new Thickness(6, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
        });
        panel.Children.Add(box);
    }

    /// <summary>
    /// Builds one narrow text box that starts with the coordinate value from the device.
    /// </summary>
    private static TextBox MakeCoordBox(int value) => new()
    {
        Text = value.ToString(),
        Width = 42,
        Padding = new Thickness(4, 2, 4, 2),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private async void MaskReloadButton_Click(object sender, RoutedEventArgs e)
    {
        _maskLoaded = false;
        await LoadMaskAsync();
    }

    private async void MaskSaveButton_Click(object sender, RoutedEventArgs e)
    {
        MaskErrorText.Visibility = Visibility.Collapsed;
        MaskSavedText.Visibility = Visibility.Collapsed;

        var areas = new List<CameraXaiMaskArea>();
        // Every row must pass before any request is made. The first bad row stops the whole save,
        // and its four raw values are shown comma-separated.
        foreach (var row in _maskAreaRows)
        {
            if (!TryParseCoord(row.X, out var x)
                || !TryParseCoord(row.Y, out var y)
                || !TryParseCoord(row.Width, out var width)
                || !TryParseCoord(row.Height, out var height))
            {
                ShowTabError(MaskErrorText, "deviceConfig.invalidValue", $"{row.X.Text},{row.Y.Text},{row.Width.Text},{row.Height.Text}");
                return;
            }

            areas.Add(new CameraXaiMaskArea(x, y, width, height));
        }

        MaskSaveButton.IsEnabled = false;

        try
        {
            await _cameraConfigClient.SetMaskAsync(
                _deviceIp,
                _username,
                _password,
                new CameraXaiMask(MaskEnabledCheckBox.IsChecked == true, areas));
            MaskSavedText.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (IsDeviceCallFailure(ex))
        {
            ShowTabError(MaskErrorText, "deviceConfig.saveFailed", ex.Message);
        }
        finally
        {
            MaskSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Accepts only integers from 0 to 100 inclusive; for example, "100" passes, while "101", "-1"
    /// and "" fail.
    /// </summary>
    private static bool TryParseCoord(TextBox box, out int value) =>
        int.TryParse(box.Text, out value) && value is >= 0 and <= 100;

    /// <summary>
    /// The localized message must contain a {0} placeholder, which receives the detail text: an
    /// exception message or the rejected input.
    /// </summary>
    private void ShowTabError(TextBlock target, string messageKey, string detail)
    {
        target.Text = string.Format(_locale.Get(messageKey), detail);
        target.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only these four exception types are turned into on-screen messages by the handlers' filters.
    /// Any other exception passes through those catch blocks.
    /// </summary>
    private static bool IsDeviceCallFailure(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException or InvalidOperationException;

    /// <summary>
    /// Holds the four text boxes of one mask area, in the order that CameraXaiMaskArea takes them.
    /// </summary>
    private sealed record MaskAreaRow(TextBox X, TextBox Y, TextBox Width, TextBox Height);
}

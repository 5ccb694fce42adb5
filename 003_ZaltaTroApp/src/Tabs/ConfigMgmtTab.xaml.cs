using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ZaltaTro.App.Imaging;
using Microsoft.Win32;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Configuration management over the server's config-management endpoints: per-device config
/// backup, history and restore, import and export of every config, QR transfer of one device's
/// config, and the firmware catalog, deployment tasks and zero-touch provisioning entries. The
/// three surfaces a quick entry can land on (<see cref="ConfigMgmtQuickEntryTarget"/>) are its
/// sub-tabs.
/// </summary>
public partial class ConfigMgmtTab : UserControl
{
    private readonly IConfigMgmtClient _configMgmtClient;
    private readonly IDeviceListClient _deviceListClient;
    private ConfigBackupEntry? _selectedBackup;
    private ZtpConfigEntry? _selectedZtp;
    private string? _firmwareFilePath;

    public ConfigMgmtTab(IConfigMgmtClient configMgmtClient, IDeviceListClient deviceListClient)
    {
        InitializeComponent();
        _configMgmtClient = configMgmtClient;
        _deviceListClient = deviceListClient;
        // The tab starts on the backup and restore surface before any device data has loaded.
        ShowSurface(ConfigMgmtQuickEntryTarget.BackupRestore);
        // WPF can raise Loaded more than once, for example when the tab is re-attached to the
        // visual tree, and the device list is fetched again each time.
        Loaded += async (_, _) => await RunBusyAsync(LoadDevicesAsync);
    }

    /// <summary>Shows one of the tab's surfaces and checks its sub-tab button.</summary>
    private void ShowSurface(ConfigMgmtQuickEntryTarget target)
    {
        BackupRestorePanel.Visibility = target == ConfigMgmtQuickEntryTarget.BackupRestore ? Visibility.Visible : Visibility.Collapsed;
        QrTransferPanel.Visibility = target == ConfigMgmtQuickEntryTarget.QrTransfer ? Visibility.Visible : Visibility.Collapsed;
        FirmwarePanel.Visibility = target == ConfigMgmtQuickEntryTarget.FirmwareUpdate ? Visibility.Visible : Visibility.Collapsed;
        // An enum value not listed here still checks the backup button, while the panels above all
        // collapse for it.
        var button = target switch
        {
            ConfigMgmtQuickEntryTarget.QrTransfer => QrTransferSubTabButton,
            ConfigMgmtQuickEntryTarget.FirmwareUpdate => FirmwareSubTabButton,
            _ => BackupRestoreSubTabButton,
        };
        button.IsChecked = true;
    }

    private void SubTabButton_Checked(object sender, RoutedEventArgs e)
    {
        // Tag must hold an enum member name. A missing or unparseable tag leaves the shown surface
        // unchanged. Enum.TryParse also accepts numeric strings.
        if (sender is RadioButton { Tag: string tag } && Enum.TryParse(tag, out ConfigMgmtQuickEntryTarget target))
        {
            ShowSurface(target);
        }
    }

    // ------------------------------------------------------------------ devices

    private async void LoadDevicesButton_Click(object sender, RoutedEventArgs e) => await RunBusyAsync(LoadDevicesAsync);

    /// <summary>
    /// Unlike the other loaders, this one reports its own errors. Exceptions other than these two
    /// pass through RunBusyAsync, which unlocks the tab and rethrows.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        try
        {
            var devices = await _deviceListClient.GetAllDevicesAsync();
            // Only the displayed list is sorted by name; the count covers every device returned.
            DevicesListBox.ItemsSource = devices.OrderBy(d => d.Name).ToList();
            StatusText.Text = $"Loaded {devices.Count} device(s) at {DateTime.Now:t}.";
        }
        catch (DeviceListException ex)
        {
            StatusText.Text = "Could not load the device list: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Offline -- could not load the device list.";
        }
    }

    private void DevicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The first selected device is the one the per-device actions use; a firmware deployment
        // goes to every selected device.
        if (DevicesListBox.SelectedItem is FleetDevice device)
        {
            // Only the first selected device fills the id box. With nothing selected, the box
            // keeps whatever it held.
            DeviceIdBox.Text = device.Id.ToString();
        }
        // Overwrites any ids typed into the deploy box with the current selection, so an empty
        // selection clears them.
        DeployDeviceIdsBox.Text = string.Join(",", DevicesListBox.SelectedItems.Cast<FleetDevice>().Select(d => d.Id));
    }

    private bool TryGetDeviceId(out int deviceId)
    {
        // Per-device actions read the id from the text box, not the list, so a typed id works for
        // devices that are not loaded.
        if (int.TryParse(DeviceIdBox.Text.Trim(), out deviceId))
        {
            return true;
        }
        StatusText.Text = "Enter a numeric device id, or pick a device.";
        return false;
    }

    // ------------------------------------------------------------------ backup / restore

    private async void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetDeviceId(out var deviceId)) return;
        // A blank label is sent as null.
        var label = BackupLabelBox.Text.Trim();
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _configMgmtClient.BackupAsync(deviceId,
                    new ConfigBackupRequest(VersionLabel: label.Length == 0 ? null : label));
                // A null result still counts as success, because the request itself did not throw.
                StatusText.Text = result is null
                    ? $"Backup requested for device {deviceId}."
                    : $"Backed up device {deviceId} as version {result.Version} ({result.Source}): {result.Message}"
                      + (result.Warning is null ? string.Empty : $" Warning: {result.Warning}");
                // The reload overwrites the status just set with the backup count. If the reload
                // throws, the catches below report a backup failure even though the backup was
                // taken.
                await LoadBackupHistoryAsync(deviceId);
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Backup failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- backup not taken."; }
        });
    }

    private async void LoadHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetDeviceId(out var deviceId)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                await LoadBackupHistoryAsync(deviceId);
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Failed to load backup history: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- could not load backup history."; }
        });
    }

    /// <summary>
    /// Does not catch client exceptions; every caller wraps it.
    /// </summary>
    private async Task LoadBackupHistoryAsync(int deviceId)
    {
        var history = await _configMgmtClient.BackupHistoryAsync(deviceId);
        BackupHistoryGrid.ItemsSource = history;
        StatusText.Text = $"{history.Count} backup(s) for device {deviceId}.";
    }

    private async void BackupHistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // RestoreButton_Click acts on this field. Clearing the grid selection leaves nothing to
        // restore until another row is picked.
        _selectedBackup = BackupHistoryGrid.SelectedItem as ConfigBackupEntry;
        if (_selectedBackup is null)
        {
            return;
        }

        // Copied so the async load keeps this entry even if the selection changes while it runs.
        var entry = _selectedBackup;
        await RunBusyAsync(async () =>
        {
            try
            {
                var saved = await _configMgmtClient.GetConfigVersionAsync(entry.DeviceId, entry.Version);
                // The history row carries only a preview; the full text comes from the version.
                ConfigTextBox.Text = saved?.ConfigText ?? entry.ConfigPreview;
            }
            catch (ConfigMgmtException ex) { StatusText.Text = $"Failed to load version {entry.Version}: {ex.Message}"; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- could not load the saved version."; }
        });
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBackup is not { } entry)
        {
            StatusText.Text = "Pick a version in the backup history first.";
            return;
        }

        // The checkbox drives both the confirmation wording and the request flag, so what the user
        // confirms is what is sent.
        var apply = ApplyToDeviceCheck.IsChecked == true;
        var message = apply
            ? $"Restore version {entry.Version} of device {entry.DeviceId} and push it to the device? The device's running config is replaced."
            : $"Restore version {entry.Version} of device {entry.DeviceId} as the current saved version, without pushing it to the device?";
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Restore config", message))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // HttpClient raises TaskCanceledException on timeout. Only restore catches it, and
                // then the outcome is unknown rather than failed.
                var result = await _configMgmtClient.RestoreAsync(entry.DeviceId, entry.Version, new ConfigRestoreRequest(apply));
                StatusText.Text = result is null
                    ? $"Restore of version {entry.Version} requested."
                    : $"{result.Message} New version {result.NewVersion}; applied to device: {(result.Applied ? "yes" : "no")}"
                      + (result.PushResultStatus is null ? string.Empty : $"; push result: {result.PushResultStatus}")
                      + (result.RollbackVerification is null ? string.Empty : $"; rollback check: {result.RollbackVerification}");
                // Reloads by the entry's device id, not the id box, which may have changed since
                // the version was picked.
                await LoadBackupHistoryAsync(entry.DeviceId);
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Restore failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- restore not sent."; }
            catch (TaskCanceledException) { StatusText.Text = "The restore did not finish in time; check the device and the backup history."; }
        });
    }

    private async void ExportAllButton_Click(object sender, RoutedEventArgs e)
    {
        // The default name uses local time to the minute, so two exports in the same minute
        // propose the same name. SaveFileDialog prompts before overwriting by default.
        var dialog = new SaveFileDialog { FileName = $"configs-{DateTime.Now:yyyyMMdd-HHmm}.json", Filter = "JSON (*.json)|*.json" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // The file is chosen before any request, so cancelling the dialog sends nothing.
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _configMgmtClient.ExportAllConfigsAsync();
                // No file is created when the server returns no export.
                if (result is null)
                {
                    StatusText.Text = "The server returned no export.";
                    return;
                }
                // Replaces any existing file with the export JSON, written as UTF-8 without a BOM.
                await File.WriteAllTextAsync(dialog.FileName, result.Json);
                StatusText.Text = $"Exported {result.Count} config(s) to {dialog.FileName}.";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Export failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- nothing exported."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "Could not write the export file: " + ex.Message; }
        });
    }

    private async void ImportFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Config exports (*.json;*.csv)|*.json;*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Import configs",
                $"Import the configs in {Path.GetFileName(dialog.FileName)}? Imported configs are saved as new versions."))
        {
            return;
        }

        // The content type depends only on the extension; the file's contents are never inspected.
        var contentType = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".csv" => "text/csv",
            _ => "application/octet-stream",
        };
        await RunBusyAsync(async () =>
        {
            try
            {
                // The whole file is read into memory before it is sent.
                var bytes = await File.ReadAllBytesAsync(dialog.FileName);
                var result = await _configMgmtClient.ImportConfigsAsync(Path.GetFileName(dialog.FileName), bytes, contentType);
                StatusText.Text = result is null ? "Import sent." : $"{result.Message} ({result.Count} config(s)).";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Import failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- nothing imported."; }
            catch (IOException ex) { StatusText.Text = "Could not read the file: " + ex.Message; }
        });
    }

    // ------------------------------------------------------------------ QR transfer

    private async void ExportQrButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetDeviceId(out var deviceId)) return;
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _configMgmtClient.ExportQrAsync(deviceId);
                if (result is null)
                {
                    StatusText.Text = $"No QR code for device {deviceId}.";
                    return;
                }
                // Bad base64 raises FormatException, caught below. DecodePng can also return null,
                // which blanks the image while the info text is still set.
                QrImage.Source = DecodePng(result.QrBase64);
                QrInfoText.Text = $"Device {result.DeviceId}, version {result.Version}"
                    + (result.Truncated ? " -- the config was too long for one code and is truncated." : ".");
                StatusText.Text = $"QR code ready for device {deviceId}.";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "QR export failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- no QR code."; }
            catch (FormatException) { StatusText.Text = "The server's QR image could not be read."; }
        });
    }

    private static BitmapSource? DecodePng(string base64)
    {
        // A data-URI prefix, when present, is dropped before decoding.
        var comma = base64.IndexOf(',');
        // Example: "data:image/png;base64,AAAA" is decoded from "AAAA", the text after the first
        // comma. Commas are not in the base64 alphabet, so plain base64 has none and is decoded
        // whole.
        return WpfFrameDecoder.TryCreateDisplayImage(Convert.FromBase64String(comma >= 0 ? base64[(comma + 1)..] : base64));
    }

    private async void ImportJsonButton_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty.
        var json = ImportJsonBox.Text.Trim();
        if (json.Length == 0)
        {
            StatusText.Text = "Paste the config JSON (from a scanned QR code) first.";
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Import config", "Import the pasted config? It is saved as a new version."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _configMgmtClient.ImportConfigJsonAsync(json);
                StatusText.Text = result?.Message ?? "Import sent.";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Import failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- nothing imported."; }
        });
    }

    // ------------------------------------------------------------------ firmware

    private async void LoadFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // The two requests run in sequence. If the task request fails, the catalog grid is
                // already filled while the status shows the failure.
                var catalog = await _configMgmtClient.GetFirmwareCatalogAsync();
                FirmwareGrid.ItemsSource = catalog;
                var tasks = await _configMgmtClient.GetFirmwareTasksAsync();
                FirmwareTasksGrid.ItemsSource = tasks;
                StatusText.Text = $"{catalog.Count} firmware image(s), {tasks.Count} task(s).";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Failed to load firmware: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- could not load firmware."; }
        });
    }

    private void PickFirmwareFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Firmware images (*.bin;*.img;*.tar;*.gz)|*.bin;*.img;*.tar;*.gz|All files (*.*)|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Cancelling the dialog keeps the previously picked file.
            _firmwareFilePath = dialog.FileName;
            FirmwareFileText.Text = Path.GetFileName(dialog.FileName);
        }
    }

    private async void UploadFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        var model = FirmwareModelBox.Text.Trim();
        var version = FirmwareVersionBox.Text.Trim();
        // File, model and version are required. Notes and checksum are optional and go out as null
        // when blank.
        if (_firmwareFilePath is null || model.Length == 0 || version.Length == 0)
        {
            StatusText.Text = "Pick a firmware file and enter its model and version.";
            return;
        }

        var path = _firmwareFilePath;
        var notes = FirmwareNotesBox.Text.Trim();
        var checksum = FirmwareChecksumBox.Text.Trim();
        await RunBusyAsync(async () =>
        {
            try
            {
                // A file moved or deleted since it was picked fails here with
                // FileNotFoundException, which the IOException catch handles.
                var bytes = await File.ReadAllBytesAsync(path);
                var result = await _configMgmtClient.UploadFirmwareAsync(new FirmwareUploadRequest(
                    model, version, Path.GetFileName(path), bytes,
                    ReleaseNotes: notes.Length == 0 ? null : notes,
                    ExpectedChecksum: checksum.Length == 0 ? null : checksum));
                StatusText.Text = result is null
                    ? "Firmware uploaded."
                    : $"Uploaded {result.Filename} ({result.Model} {result.Version}, {result.FileSize} bytes); checksum verified: {(result.ChecksumVerified ? "yes" : "no")}.";
                // If the catalog reload fails after a successful upload, it is reported as an
                // upload failure.
                FirmwareGrid.ItemsSource = await _configMgmtClient.GetFirmwareCatalogAsync();
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Upload failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- firmware not uploaded."; }
            catch (IOException ex) { StatusText.Text = "Could not read the firmware file: " + ex.Message; }
        });
    }

    private async void DeployFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        if (FirmwareGrid.SelectedItem is not FirmwareCatalogEntry firmware)
        {
            StatusText.Text = "Pick a firmware image in the catalog first.";
            return;
        }

        var ids = new List<int>();
        // Empty and whitespace parts are dropped: "3, ,5," gives [3, 5]. A single non-numeric part
        // aborts the whole deploy. Duplicates are kept and sent.
        foreach (var part in DeployDeviceIdsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(part, out var id))
            {
                StatusText.Text = $"\"{part}\" is not a device id.";
                return;
            }
            ids.Add(id);
        }
        if (ids.Count == 0)
        {
            StatusText.Text = "Pick the devices to upgrade, or enter their ids.";
            return;
        }

        DateTimeOffset? scheduledAt = null;
        // Parsed in the current culture, and text without an offset takes the local zone's offset.
        // An empty box leaves scheduledAt null.
        if (DeployScheduleBox.Text.Trim() is { Length: > 0 } scheduleText)
        {
            if (!DateTimeOffset.TryParse(scheduleText, out var parsed))
            {
                StatusText.Text = "Enter the schedule as a date and time, or leave it empty to deploy now.";
                return;
            }
            scheduledAt = parsed;
        }

        // Deployment alone uses AskTyped, with the firmware version as its third argument.
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Deploy firmware",
                $"Upgrade {ids.Count} device(s) ({string.Join(", ", ids)}) to {firmware.Model} {firmware.Version}? Devices reboot during the upgrade.",
                firmware.Version))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _configMgmtClient.DeployFirmwareAsync(new FirmwareDeployRequest(firmware.Id, ids, scheduledAt));
                StatusText.Text = result is null
                    ? "Deployment requested."
                    : $"{result.Message} ({result.DeviceIds.Count} device(s), scheduled {result.ScheduledAt}).";
                // A failed task refresh is reported as a deployment failure, even though the
                // request already went through.
                FirmwareTasksGrid.ItemsSource = await _configMgmtClient.GetFirmwareTasksAsync();
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Deployment failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- deployment not sent."; }
        });
    }

    private async void DeleteFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        if (FirmwareGrid.SelectedItem is not FirmwareCatalogEntry firmware)
        {
            StatusText.Text = "Pick a firmware image in the catalog first.";
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Delete firmware",
                $"Delete {firmware.Filename} ({firmware.Model} {firmware.Version}) from the catalog?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // The delete runs before the reload, so a failed reload leaves a deleted image
                // still listed.
                await _configMgmtClient.DeleteFirmwareAsync(firmware.Id);
                FirmwareGrid.ItemsSource = await _configMgmtClient.GetFirmwareCatalogAsync();
                StatusText.Text = $"Deleted {firmware.Filename}.";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Delete failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- firmware not deleted."; }
        });
    }

    private async void CancelFirmwareTaskButton_Click(object sender, RoutedEventArgs e)
    {
        if (FirmwareTasksGrid.SelectedItem is not FirmwareTaskEntry task)
        {
            StatusText.Text = "Pick a firmware task first.";
            return;
        }
        // A task with no device name is shown by its device id.
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Cancel firmware task",
                $"Cancel the upgrade of {task.DeviceName ?? $"device {task.DeviceId}"} to {task.FirmwareVersion}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _configMgmtClient.CancelFirmwareTaskAsync(task.Id);
                FirmwareTasksGrid.ItemsSource = await _configMgmtClient.GetFirmwareTasksAsync();
                StatusText.Text = $"Task {task.Id} cancelled.";
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Cancel failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- task not cancelled."; }
        });
    }

    // ------------------------------------------------------------------ zero-touch provisioning

    private async void LoadZtpButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                await LoadZtpAsync();
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Failed to load ZTP entries: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- could not load ZTP entries."; }
        });
    }

    private async Task LoadZtpAsync()
    {
        var entries = await _configMgmtClient.GetZtpConfigsAsync();
        ZtpGrid.ItemsSource = entries;
        // Example: 1 gives "1 ZTP entry."; 0 or 2 give "entries".
        StatusText.Text = $"{entries.Count} ZTP entr{(entries.Count == 1 ? "y" : "ies")}.";
    }

    private void ZtpGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a row loads it into the editor, and Save then updates that entry instead of
        // creating one.
        _selectedZtp = ZtpGrid.SelectedItem as ZtpConfigEntry;
        if (_selectedZtp is null)
        {
            return;
        }
        ZtpMacBox.Text = _selectedZtp.MacAddress;
        ZtpModelBox.Text = _selectedZtp.Model ?? string.Empty;
        ZtpFirmwareIdBox.Text = _selectedZtp.FirmwareId?.ToString() ?? string.Empty;
        ZtpActiveCheck.IsChecked = _selectedZtp.IsActive;
        // The full config text is preferred over the preview. When only the preview exists, saving
        // sends that preview as the whole config.
        ZtpConfigBox.Text = _selectedZtp.ConfigText ?? _selectedZtp.ConfigPreview ?? string.Empty;
    }

    private void NewZtpButton_Click(object sender, RoutedEventArgs e)
    {
        // With no selected entry, Save creates a new one. Setting SelectedItem to null raises
        // SelectionChanged, which returns on null.
        _selectedZtp = null;
        ZtpGrid.SelectedItem = null;
        ZtpMacBox.Text = string.Empty;
        ZtpModelBox.Text = string.Empty;
        ZtpFirmwareIdBox.Text = string.Empty;
        ZtpActiveCheck.IsChecked = true;
        ZtpConfigBox.Text = string.Empty;
    }

    private async void SaveZtpButton_Click(object sender, RoutedEventArgs e)
    {
        var model = ZtpModelBox.Text.Trim();
        int? firmwareId = null;
        // An empty box means no firmware id; any other text must parse as an int.
        if (ZtpFirmwareIdBox.Text.Trim() is { Length: > 0 } firmwareText)
        {
            if (!int.TryParse(firmwareText, out var parsed))
            {
                StatusText.Text = "The firmware id must be a number, or empty.";
                return;
            }
            firmwareId = parsed;
        }
        // The config is taken untrimmed, exactly as typed.
        var configText = ZtpConfigBox.Text;
        var selected = _selectedZtp;

        // MAC and config are required only when creating; an update can send blank config text.
        if (selected is null)
        {
            var mac = ZtpMacBox.Text.Trim();
            if (mac.Length == 0 || string.IsNullOrWhiteSpace(configText))
            {
                StatusText.Text = "Enter the device MAC address and the config to provision.";
                return;
            }
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                if (selected is null)
                {
                    var id = await _configMgmtClient.CreateZtpConfigAsync(new ZtpConfigCreate(
                        ZtpMacBox.Text.Trim(), configText, model.Length == 0 ? null : model, firmwareId));
                    StatusText.Text = $"ZTP entry {id} created.";
                }
                else
                {
                    // Emptying a box clears that field on the server instead of leaving it as it was.
                    await _configMgmtClient.UpdateZtpConfigAsync(selected.Id, new ZtpConfigUpdate(
                        ConfigText: configText,
                        Model: model.Length == 0 ? null : model,
                        FirmwareId: firmwareId,
                        IsActive: ZtpActiveCheck.IsChecked == true,
                        ClearModel: model.Length == 0,
                        ClearFirmwareId: firmwareId is null));
                    StatusText.Text = $"ZTP entry {selected.Id} updated.";
                }
                // On success, the reload replaces the created or updated message with the entry
                // count.
                await LoadZtpAsync();
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Saving the ZTP entry failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- ZTP entry not saved."; }
        });
    }

    private async void DeleteZtpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedZtp is not { } entry)
        {
            StatusText.Text = "Pick a ZTP entry first.";
            return;
        }
        if (!ConfirmationDialog.Ask(Window.GetWindow(this), "Delete ZTP entry",
                $"Delete the provisioning entry for {entry.MacAddress}?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _configMgmtClient.DeleteZtpConfigAsync(entry.Id);
                // Cleared only after the server delete succeeds, so a failed delete keeps the
                // entry selected.
                _selectedZtp = null;
                await LoadZtpAsync();
            }
            catch (ConfigMgmtException ex) { StatusText.Text = "Delete failed: " + ex.Message; }
            catch (HttpRequestException) { StatusText.Text = "Offline -- ZTP entry not deleted."; }
        });
    }

    /// <summary>
    /// Shows the busy bar and locks the tab's content while an action runs; finally unlocks it
    /// even when the action throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        ContentPanel.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            ContentPanel.IsEnabled = true;
        }
    }
}

/*
 * Shows one work order, fetched by id when the window loads, and offers actions on it. Every
 * action runs inside RunBusyAsync, which disables the whole window, then calls the client. Most
 * actions store the returned work order in _current and call RenderCurrent, while an upload
 * re-fetches the order first. RenderCurrent fills the fields and grids, and
 * UpdateButtonAvailability enables buttons from the status string. Failures go to SetStatus as red
 * text. Attachment previews use a request counter so that only the most recent double-click can
 * show its result.
 */
using System.IO;
using System;
using System.Windows;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Imaging;
using ZaltaTro.Core.Dispatch;
using ZaltaTro.Core.Surveillance;
using Microsoft.Win32;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Full work-order detail view + actions: assign, check-in/-out, status transitions, attachments, and
/// a read-only status-history table. Reuses <see cref="IWorkOrdersClient"/> only.
/// </summary>
public partial class WorkOrderDetailWindow : Window
{
    private readonly IWorkOrdersClient _workOrdersClient;
    private readonly int _workOrderId;
    /// <summary>
    /// Used only when the server's work order has an empty device or site name.
    /// </summary>
    private readonly string? _deviceNameFallback;
    private readonly string? _siteNameFallback;
    /// <summary>
    /// Latest server copy of the work order; it stays null until the first load succeeds, and
    /// RenderCurrent does nothing while it is null.
    /// </summary>
    private WorkOrder? _current;
    /// <summary>
    /// Bumped on each preview double-click. A download whose captured number no longer matches has
    /// been superseded and drops its result.
    /// </summary>
    private int _attachmentPreviewRequest;

    /// <summary>
    /// Returns the localized text, or the key itself when the catalog is unset or has no entry.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public WorkOrderDetailWindow(
        IWorkOrdersClient workOrdersClient,
        int workOrderId,
        string? deviceNameFallback = null,
        string? siteNameFallback = null)
    {
        InitializeComponent();
        _workOrdersClient = workOrdersClient;
        _workOrderId = workOrderId;
        _deviceNameFallback = deviceNameFallback;
        _siteNameFallback = siteNameFallback;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // If loading fails, _current stays null, so the fields stay unfilled and only the status
        // line shows the error.
        await ReloadAsync();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                _current = await _workOrdersClient.GetWorkOrderAsync(_workOrderId);
                RenderCurrent();
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to load work order: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    private void RenderCurrent()
    {
        var wo = _current;
        if (wo is null)
        {
            return;
        }

        // Device label precedence is server name, then caller fallback, then a synthetic label.
        // For example, an empty name with no fallback and DeviceId 42 gives "Device 42".
        var deviceName = !string.IsNullOrEmpty(wo.DeviceName)
            ? wo.DeviceName
            : !string.IsNullOrEmpty(_deviceNameFallback)
                ? _deviceNameFallback
                : $"Device {wo.DeviceId}";
        // The site has no synthetic last resort; a null result blanks the sub-header entirely.
        var siteName = !string.IsNullOrEmpty(wo.SiteName)
            ? wo.SiteName
            : !string.IsNullOrEmpty(_siteNameFallback)
                ? _siteNameFallback
                : null;

        HeaderText.Text = $"Work Order #{wo.Id} -- {deviceName}";
        SubHeaderText.Text = siteName is null ? "" : $"Site: {siteName}";

        StatusValueText.Text = wo.Status;
        PriorityValueText.Text = wo.Priority;
        // The technician's name comes first, then "User #id" when only the id is known, otherwise
        // "Unassigned".
        TechnicianValueText.Text = wo.AssignedTechnicianName
            ?? (wo.AssignedTechnicianId is { } id ? $"User #{id}" : "Unassigned");
        CheckinValueText.Text = wo.CheckinAt ?? "--";
        CheckoutValueText.Text = wo.CheckoutAt ?? "--";
        DescriptionValueText.Text = string.IsNullOrEmpty(wo.Description) ? "(no description)" : wo.Description;

        // Both grids are rebound to the server's lists on every render, so they always reflect the
        // latest response.
        AttachmentsGrid.ItemsSource = wo.Attachments;
        HistoryGrid.ItemsSource = wo.StatusHistory;
        UpdateButtonAvailability(wo.Status);
    }

    /// <summary>Disables transition buttons that wouldn't be valid for the current server-side state.</summary>
    private void UpdateButtonAvailability(string status)
    {
        // Forward transitions follow the chain open, assigned, in_progress, completed, closed.
        // Each Mark button is enabled only in the state just before its target; for example
        // "assigned" enables only Mark In Progress. An unrecognised status enables none of them,
        // but Cancel and Assign stay on.
        var terminal = status is "closed" or "cancelled";
        MarkAssignedButton.IsEnabled = !terminal && status == "open";
        MarkInProgressButton.IsEnabled = !terminal && status == "assigned";
        MarkCompletedButton.IsEnabled = !terminal && status == "in_progress";
        MarkClosedButton.IsEnabled = !terminal && status == "completed";

        CancelWorkOrderButton.IsEnabled = !terminal;
        AssignButton.IsEnabled = !terminal;
        // The pattern "open" or "assigned" belongs to the is-test, so check-in is allowed in
        // either of those two states.
        CheckinButton.IsEnabled = !terminal && status is "open" or "assigned";
        CheckoutButton.IsEnabled = !terminal && status == "in_progress";
        // Uploads stay available in every status, including closed and cancelled.
        UploadPhotoButton.IsEnabled = true;
        UploadSignatureButton.IsEnabled = true;
    }

    // ----- assign -----

    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked before the busy state, so non-numeric input never reaches the client; null text
        // also fails TryParse.
        if (!int.TryParse(TechnicianIdBox.Text?.Trim(), out var technicianId))
        {
            SetStatus("Enter a numeric technician user ID.", isError: true);
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                _current = await _workOrdersClient.AssignTechnicianAsync(_workOrderId, technicianId);
                RenderCurrent();
                SetStatus($"Assigned to user #{technicianId} at {DateTime.Now:t}.");
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to assign technician: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    // ----- status transitions -----

    private async void MarkAssignedButton_Click(object sender, RoutedEventArgs e) => await TransitionStatusAsync("assigned");

    private async void MarkInProgressButton_Click(object sender, RoutedEventArgs e) => await TransitionStatusAsync("in_progress");

    private async void MarkCompletedButton_Click(object sender, RoutedEventArgs e) => await TransitionStatusAsync("completed");

    private async void MarkClosedButton_Click(object sender, RoutedEventArgs e) => await TransitionStatusAsync("closed");

    private async void CancelWorkOrderButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling is the one action that asks first, because a cancelled order is terminal and
        // UpdateButtonAvailability then disables every transition, Assign and check-in/out.
        var confirmed = Controls.ConfirmationDialog.Ask(
            this,
            $"Cancel work order #{_workOrderId}?",
            "This will mark the work order as cancelled.");
        if (!confirmed)
        {
            return;
        }

        await TransitionStatusAsync("cancelled");
    }

    /// <summary>
    /// Shared by all five transition buttons; the status string is sent as given, and the returned
    /// work order replaces _current.
    /// </summary>
    private async System.Threading.Tasks.Task TransitionStatusAsync(string status)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                _current = await _workOrdersClient.UpdateStatusAsync(_workOrderId, status);
                RenderCurrent();
                SetStatus($"Status updated to '{status}' at {DateTime.Now:t}.");
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to update status: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    // ----- check-in / check-out -----

    private async void CheckinButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                _current = await _workOrdersClient.CheckinAsync(_workOrderId);
                RenderCurrent();
                SetStatus($"Checked in at {DateTime.Now:t}.");
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to check in: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    private async void CheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                _current = await _workOrdersClient.CheckoutAsync(_workOrderId);
                RenderCurrent();
                SetStatus($"Checked out at {DateTime.Now:t}.");
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to check out: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    // ----- attachments -----

    private async void UploadPhotoButton_Click(object sender, RoutedEventArgs e) => await UploadAsync("photo");

    private async void UploadSignatureButton_Click(object sender, RoutedEventArgs e) => await UploadAsync("signature");

    private async System.Threading.Tasks.Task UploadAsync(string kind)
    {
        // The picker runs before RunBusyAsync, so the window is disabled only while reading and
        // uploading, not while the user browses.
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
        };
        var picked = dialog.ShowDialog();
        // ShowDialog returns a nullable bool; cancel or close gives false or null and ends the
        // upload.
        if (picked != true)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var bytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName);
                await _workOrdersClient.UploadAttachmentAsync(_workOrderId, kind, bytes, Path.GetFileName(dialog.FileName));
                // The upload's return value is not used; the order is fetched again so the
                // attachments grid includes the new file.
                _current = await _workOrdersClient.GetWorkOrderAsync(_workOrderId);
                RenderCurrent();
                SetStatus($"{(kind == "photo" ? "Photo" : "Signature")} uploaded at {DateTime.Now:t}.");
            }
            catch (WorkOrderException ex)
            {
                SetStatus($"Failed to upload {kind}: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    private async void AttachmentsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Incremented before the selection check, so a double-click on an empty area also
        // invalidates any preview still downloading.
        var requestId = ++_attachmentPreviewRequest;
        if (AttachmentsGrid.SelectedItem is not WorkOrderAttachment attachment)
        {
            return;
        }

        // The old preview is hidden immediately, so a stale image is not shown while the new one
        // loads.
        AttachmentPreviewImage.Source = null;
        AttachmentPreviewPanel.Visibility = Visibility.Collapsed;
        await RunBusyAsync(async () =>
        {
            try
            {
                var bytes = await _workOrdersClient.DownloadAttachmentAsync(_workOrderId, attachment.Id);
                // TryCreateDisplayImage may return null for bytes it cannot decode; that case is
                // coloured as an error below.
                var image = WpfFrameDecoder.TryCreateDisplayImage(bytes);
                // Checks the raw bytes and decoded pixels against an uncalibrated threshold, and
                // the subject labels the gate's message.
                var gate = SnapshotContentGate.Inspect(
                    bytes,
                    WpfFrameDecoder.PixelsOf(image),
                    ContentThreshold.Uncalibrated("work-order attachment preview"),
                    subject: $"Attachment #{attachment.Id} ({attachment.Kind})");
                // Another double-click happened during the download, so this result is discarded
                // and the newer request owns the panel.
                if (requestId != _attachmentPreviewRequest)
                {
                    return;
                }

                AttachmentPreviewImage.Source = image;
                AttachmentPreviewPanel.Visibility = Visibility.Visible;
                // The gate's message is appended only when content is not verified; a verified
                // image just gets a full stop.
                var suffix = gate.ContentVerified ? "." : $". {gate.Message}";
                SetStatus(
                    $"Previewing {attachment.Kind} (id #{attachment.Id}){suffix}",
                    gate.Verdict == SnapshotContentVerdict.NoContent || image is null);
            }
            catch (WorkOrderException ex)
            {
                // Errors from superseded requests are dropped as well, so they cannot overwrite
                // the status of the newer preview.
                if (requestId != _attachmentPreviewRequest)
                {
                    return;
                }

                SetStatus($"Failed to load attachment: {ex.Message}", isError: true);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                if (requestId != _attachmentPreviewRequest)
                {
                    return;
                }

                SetStatus(L("common.offlineError"), isError: true);
            }
        });
    }

    private void ClosePreviewButton_Click(object sender, RoutedEventArgs e)
    {
        AttachmentPreviewPanel.Visibility = Visibility.Collapsed;
        AttachmentPreviewImage.Source = null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Errors are shown in red; other messages use the TextMutedBrush resource, which FindResource
    /// must be able to resolve.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = isError
            ? System.Windows.Media.Brushes.IndianRed
            : (System.Windows.Media.Brush)FindResource("TextMutedBrush");
    }

    /// <summary>
    /// Disabling the whole window blocks any second action while one is in flight. The finally
    /// block restores the window even if the action throws an exception it does not catch.
    /// </summary>
    private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            IsEnabled = true;
        }
    }
}

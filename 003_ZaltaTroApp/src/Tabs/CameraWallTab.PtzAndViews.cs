/*
 * Supports the camera wall tab: dragging cameras from the list onto tiles, moving PTZ cameras
 * while a button is held, saving and loading named wall views with optional video-wall screen
 * assignments, applying alarm layout presets, and building search result rows with thumbnails. A
 * drag is recorded on mouse-down and started only after the pointer moves past the system drag
 * threshold. A PTZ press arms `_holdTimer`; its tick sends the move and sets `_moving`, and
 * release or leave sends "stop" only when `_moving` is set. Loading a view sets `_activeViewOrder`
 * and the split mode before `StartLiveWallAsync`, which then uses that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZaltaTro.App.Imaging;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.WindowLayout;
using Button = System.Windows.Controls.Button;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataFormats = System.Windows.DataFormats;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataObject = System.Windows.DataObject;
using DependencyObject = System.Windows.DependencyObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using LogicalTreeHelper = System.Windows.LogicalTreeHelper;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SystemParameters = System.Windows.SystemParameters;
using UserControl = System.Windows.Controls.UserControl;
using Visual = System.Windows.Media.Visual;
using Visual3D = System.Windows.Media.Media3D.Visual3D;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using Window = System.Windows.Window;

namespace ZaltaTro.App.Tabs;

public partial class CameraWallTab : UserControl, IDisposable
{
    /// <summary>
    /// Returns a new list with `cameraId` placed at `slot`. Example with order [1,2,3]: slot 0 and
    /// camera 3 swaps to [3,2,1]; the same call with `duplicate` gives [3,2,3]; slot 5 and camera 1
    /// moves it to the end, giving [2,3,1]. A camera not already in the order overwrites whatever
    /// was at the slot.
    /// </summary>
    internal static IReadOnlyList<int> ApplyTileAssignment(IReadOnlyList<int> order, int slot, int cameraId, bool duplicate = false)
    {
        // A negative slot hands back the caller's own list, not a copy.
        if (slot < 0)
        {
            return order;
        }

        List<int> result = order.ToList();
        int currentIndex = result.IndexOf(cameraId);
        // A slot past the end appends. Without `duplicate`, the camera's earlier occurrence is
        // removed first, so it moves rather than repeats.
        if (slot >= result.Count)
        {
            if (currentIndex >= 0 && !duplicate)
            {
                result.RemoveAt(currentIndex);
            }

            result.Add(cameraId);
            return result;
        }

        // The camera is already in this slot, so the copy is returned unchanged.
        if (currentIndex == slot)
        {
            return result;
        }

        // In duplicate mode the slot is overwritten and any other occurrence of the camera stays
        // where it is.
        if (duplicate)
        {
            result[slot] = cameraId;
            return result;
        }

        // Swap: the displaced camera moves to the position the dragged camera left.
        if (currentIndex >= 0)
        {
            result[currentIndex] = result[slot];
        }

        result[slot] = cameraId;
        return result;
    }

    #region Sticky notes, WAN, lists and menus

    /// <summary>
    /// Clearing first means a press outside any camera row cannot start a drag left over from an
    /// earlier press.
    /// </summary>
    private void CamerasGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _cameraDragStart = null;
        int? cameraId = FindRowCameraId(e.OriginalSource);
        if (cameraId is { } id)
        {
            _cameraDragStart = e.GetPosition(CamerasGrid);
            _cameraDragId = id;
        }
    }

    private void CamerasGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Returns unless a row press was recorded and the left button is still down.
        if (_cameraDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point position = e.GetPosition(CamerasGrid);
        // The drag starts only once movement reaches the system minimum drag distance on either
        // axis, so ordinary clicks stay clicks.
        if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The start point is cleared before `DoDragDrop` so that later moves from the same press
        // do not begin a second drag. The payload is Unicode text made of the prefix followed by
        // the camera id.
        _cameraDragStart = null;
        DragDrop.DoDragDrop(CamerasGrid, new DataObject(DataFormats.UnicodeText, CameraDragPayloadPrefix + _cameraDragId.ToString()), DragDropEffects.Copy);
    }

    /// <summary>
    /// Walks up from the clicked element until it reaches a `DataGridRow`. It returns null when
    /// there is no row or when the row's item is not a `CameraListRow`.
    /// </summary>
    private static int? FindRowCameraId(object source)
    {
        DependencyObject? current = source as DependencyObject;
        while (current is not null && current is not DataGridRow)
        {
            // Visual parents are used for visual elements and logical parents for other elements,
            // which have no visual parent.
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return (current as DataGridRow)?.Item is CameraListRow row ? row.Id : null;
    }

    /// <summary>
    /// Right-clicking a row selects it, so `StickyNotesMenuItem_Click`, which reads `SelectedItem`,
    /// acts on the row that was clicked.
    /// </summary>
    private void CamerasGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindRowCameraId(e.OriginalSource) is not { } cameraId)
        {
            return;
        }

        // Nothing is selected if `ItemsSource` is not an `IReadOnlyList<CameraListRow>` or the id
        // is not found in it.
        CameraListRow? row = (CamerasGrid.ItemsSource as IReadOnlyList<CameraListRow>)?.FirstOrDefault(r => r.Id == cameraId);
        if (row is not null)
        {
            CamerasGrid.SelectedItem = row;
        }
    }

    private void StickyNotesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CamerasGrid.SelectedItem is not CameraListRow row)
        {
            StatusText.Text = _locale.Get("cameraWallTab.selectCameraFirst");
            return;
        }

        // Opens a modeless window owned by the tab's window, so more than one can be open at once.
        var window = new StickyNotesWindow(_stickyNotesClient, _locale, row.Id, row.Name) { Owner = Window.GetWindow(this) };
        window.Show();
    }

    private void RtspWanButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new RtspWanWindow(_cameraClient, _locale);
        // The owner is set only when the tab is hosted in a window; the dialog opens either way.
        if (Window.GetWindow(this) is { } owner)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }

    private void FullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCamera is null)
        {
            StatusText.Text = _locale.Get("cameraWallTab.selectCameraFirst");
            return;
        }

        // `LiveViewWindow` needs a `FleetDevice`, so one is built from the selected camera. Only
        // the id, name, IP, status (defaulting to "unknown"), model and device type are filled;
        // every other field is null, false or empty.
        var device = new FleetDevice(
            _selectedCamera.Id, _selectedCamera.Name, string.Empty, _selectedCamera.Ip, _selectedCamera.Status ?? "unknown",
            _selectedCamera.Model, _selectedCamera.DeviceType,
            null, null, null, null, null, null, null, null, null, false, null, null, null,
            null, null, null, null, null, null, false, false, null, null, null, null);
        var window = new LiveViewWindow(_liveViewClient, device, _locale);

        if (Window.GetWindow(this) is { } owner)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
    }
    #endregion

    #region PTZ strip (hold-to-move)
    private void DirectionButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanUsePtz(_selectedCamera))
        {
            StatusText.Text = _locale.Get("cameraWallTab.ptzUnavailable");
            return;
        }

        // The button's `Tag` carries the PTZ action string. Stopping before starting restarts the
        // interval, so each press waits the full hold time.
        if (sender is Button button && button.Tag is string action)
        {
            _pendingPtzAction = action;
            _holdTimer.Stop();
            _holdTimer.Start();
        }
    }

    private void DirectionButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        StopHoldAndStopPtz();
    }

    private void DirectionButton_MouseLeave(object sender, MouseEventArgs e)
    {
        StopHoldAndStopPtz();
    }

    /// <summary>
    /// The tick fires once. A press released before it fires sends nothing, because `_moving` is
    /// still false.
    /// </summary>
    private void HoldTimer_Tick(object? sender, EventArgs e)
    {
        _holdTimer.Stop();
        if (_pendingPtzAction is null)
        {
            return;
        }

        // `_moving` is set before the send so that a release during the request still sends
        // "stop".
        _moving = true;
        _ = SendPtzAsync(_pendingPtzAction);
    }

    private void StopHoldAndStopPtz()
    {
        // A "stop" is sent only if a move actually began.
        _holdTimer.Stop();
        _pendingPtzAction = null;
        if (_moving)
        {
            _moving = false;
            _ = SendPtzAsync("stop");
        }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike release, the Stop button always sends "stop", whether or not a move is in
        // progress.
        _moving = false;
        _pendingPtzAction = null;
        _holdTimer.Stop();
        _ = SendPtzAsync("stop");
    }

    /// <summary>
    /// Callers discard the returned task; NVR and HTTP errors are reported in the status text
    /// instead of being thrown.
    /// </summary>
    private async Task SendPtzAsync(string action)
    {
        // Returns without a status message when the selected camera has no NVR channel.
        if (_selectedCamera?.NvrChannel is not { } channel)
        {
            return;
        }

        try
        {
            // The move uses the channel's parent NVR id and channel id, with a fixed speed of 5.
            await _nvrClient.PtzMoveAsync(channel.ParentNvrId, channel.ChannelId, action, speed: 5);
            StatusText.Text = string.Format(_locale.Get("cameraWallTab.ptzStatus"), action, _selectedCamera.Name);
        }
        catch (NvrException exception)
        {
            StatusText.Text = "PTZ command failed: " + exception.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    /// <summary>
    /// PTZ requires an NVR channel whose parent NVR id and channel id are both positive.
    /// </summary>
    internal static bool CanUsePtz(Camera? camera) =>
        camera?.NvrChannel is { ParentNvrId: > 0, ChannelId: > 0 };

    private void PtzPresetsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUsePtz(_selectedCamera))
        {
            StatusText.Text = _locale.Get("cameraWallTab.ptzUnavailable");
            return;
        }

        // `CanUsePtz` has already confirmed that the camera and its channel are non-null.
        Camera camera = _selectedCamera!;
        CameraNvrChannel channel = camera.NvrChannel!;
        var window = new NvrPtzListWindow(_nvrClient, _locale, channel.ParentNvrId, channel.ChannelId, camera.Name, false)
        {
            Owner = Window.GetWindow(this),
        };
        window.ShowDialog();
    }

    private void PtzPatrolButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUsePtz(_selectedCamera))
        {
            StatusText.Text = _locale.Get("cameraWallTab.ptzUnavailable");
            return;
        }

        Camera camera = _selectedCamera!;
        CameraNvrChannel channel = camera.NvrChannel!;
        // Same as the presets handler except that the last argument passed to `NvrPtzListWindow`
        // is true.
        var window = new NvrPtzListWindow(_nvrClient, _locale, channel.ParentNvrId, channel.ChannelId, camera.Name, true)
        {
            Owner = Window.GetWindow(this),
        };
        window.ShowDialog();
    }
    #endregion

    /// <summary>
    /// Used when no saved order is active. With an NVR id, cameras without a channel or on another
    /// NVR are dropped. The rest are sorted by name, ignoring case, under the current culture, and
    /// cut to `tileCount`.
    /// </summary>
    internal static IReadOnlyList<Camera> BuildVisibleLiveWallCameras(
        IEnumerable<Camera> cameras,
        int tileCount,
        int? nvrId = null) =>
        cameras
            .Where(camera => nvrId is null || camera.NvrChannel?.ParentNvrId == nvrId.Value)
            .OrderBy(camera => camera.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(tileCount)
            .ToList();

    /// <summary>
    /// Example: slots [A online, empty, A online, B offline] yield just [A]. Empty slots,
    /// non-online cameras and repeated ids are dropped.
    /// </summary>
    internal static IReadOnlyList<Camera> SelectCamerasToStart(IReadOnlyList<CameraSlot> arrangement) =>
        arrangement
            .Select(slot => slot.Camera)
            .Where(camera => camera is not null && string.Equals(camera.Status, "online", StringComparison.OrdinalIgnoreCase))
            .Select(camera => camera!)
            .DistinctBy(camera => camera.Id)
            .ToList();

    /// <summary>
    /// Without a saved order, the filtered, name-sorted list fills the tiles. With one, `nvrId` is
    /// ignored and ids stay in saved order. An id with no matching camera becomes a slot with a
    /// null camera, so the tile keeps its position.
    /// </summary>
    internal static IReadOnlyList<CameraSlot> BuildWallArrangement(
        IReadOnlyList<Camera> cameras,
        int cap,
        int? nvrId,
        IReadOnlyList<int>? savedOrder)
    {
        if (savedOrder is null)
        {
            return BuildVisibleLiveWallCameras(cameras, cap, nvrId).Select(camera => new CameraSlot(camera.Id, camera)).ToList();
        }

        // Repeated ids in `cameras` resolve to their first occurrence.
        var byId = cameras.GroupBy(camera => camera.Id).ToDictionary(group => group.Key, group => group.First());
        // A negative cap is clamped to zero, giving an empty arrangement.
        return savedOrder.Take(Math.Max(0, cap))
            .Select(id => new CameraSlot(id, byId.TryGetValue(id, out Camera? camera) ? camera : null))
            .ToList();
    }

    private IReadOnlyList<int> CurrentArrangementIds()
    {
        int? nvrId = (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId;
        // When `_activeViewOrder` is set, it decides the ids; otherwise the combo's NVR filter and
        // the name sort do.
        return BuildWallArrangement(_cameras, MaxWallCameras, nvrId, _activeViewOrder)
            .Select(slot => slot.CameraId)
            .ToList();
    }

    // --- Saved views ---

    private void RefreshViewsCombo(string? selectName = null)
    {
        // Reads the store again on every refresh. A requested name is selected if present;
        // otherwise the current selection is kept, or the first name is chosen when nothing is
        // selected.
        var names = _viewStore.Load().Views.Select(view => view.Name).ToList();
        ViewsCombo.ItemsSource = names;
        if (selectName is not null && names.Contains(selectName))
        {
            ViewsCombo.SelectedItem = selectName;
        }
        else if (names.Count > 0 && ViewsCombo.SelectedItem is null)
        {
            ViewsCombo.SelectedIndex = 0;
        }
    }

    private void SaveViewButton_Click(object sender, RoutedEventArgs e)
    {
        string? name = (ViewNameBox.Text ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewNameRequired");
            return;
        }

        SavedCameraViewSet document = _viewStore.Load();
        // Screen assignments already saved under this name are carried over. When a screen is
        // chosen, the current arrangement is merged in for that zero-based screen index.
        IReadOnlyList<VideoWallPaneRequest>? assignments = SavedCameraViewOperations.Find(document, name)?.ScreenAssignments;
        int? selectedScreen = SelectedVideoWallScreenIndex();
        if (selectedScreen is { } screenIndex)
        {
            assignments = SavedCameraViewOperations.MergeScreenAssignment(
                assignments,
                new VideoWallPaneRequest(name, CurrentArrangementIds(), screenIndex));
        }

        SavedCameraView view = new(
            name,
            CurrentArrangementIds(),
            GetSelectedSplitMode(),
            (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId,
            assignments);
        // The whole view set is loaded, updated with this view and written back. The combo is then
        // refreshed with the saved name selected.
        SavedCameraViewSet updated = SavedCameraViewOperations.Upsert(document, view);
        _viewStore.Save(updated);
        RefreshViewsCombo(name);
        // The status text shows the screen as one-based, so index 0 reads as screen 1.
        StatusText.Text = selectedScreen is { } savedScreen
            ? string.Format(_locale.Get("cameraWallTab.viewSavedToScreen"), name, savedScreen + 1)
            : string.Format(_locale.Get("cameraWallTab.viewSaved"), name);
    }

    private async void LoadViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewsCombo.SelectedItem is not string name)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewSelectFirst");
            return;
        }

        SavedCameraView? view = SavedCameraViewOperations.Find(_viewStore.Load(), name);
        if (view is null)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewSelectFirst");
            return;
        }

        // Set before the wall starts, so the arrangement follows the view's saved camera order.
        _activeViewOrder = view.CameraIds;

        // `_suppressSplitRestart` is true only while the split mode is being selected, and the
        // `finally` block clears it even if selection throws. The wall is then started once,
        // explicitly, below.
        _suppressSplitRestart = true;
        try
        {
            SelectSplitMode(view.SplitMode);
        }
        finally
        {
            _suppressSplitRestart = false;
        }

        ViewNameBox.Text = view.Name;

        await StartLiveWallAsync();

        // Screen assignments are pushed only after the wall has started. If any pane is unplaced,
        // the status shows the placed count against the requested count.
        if (view.ScreenAssignments is { Count: > 0 } assignments)
        {
            VideoWallPlan plan = _videoWallController.Push(assignments);
            StatusText.Text = plan.Unplaced.Count == 0
                ? string.Format(_locale.Get("cameraWallTab.viewLoadedWithWall"), view.Name, plan.Placements.Count)
                : string.Format(_locale.Get("cameraWallTab.viewLoadedWithWallPartial"), view.Name, plan.Placements.Count, assignments.Count);
            return;
        }

        StatusText.Text = string.Format(_locale.Get("cameraWallTab.viewLoaded"), view.Name);
    }

    private int? SelectedVideoWallScreenIndex()
    {
        int selectedIndex = VideoWallScreenCombo.SelectedIndex;
        // Index 0 is the "none" entry, so combo index N maps to screen N-1. For example, index 2
        // means the second screen; index 0 or -1 gives null.
        return selectedIndex <= 0 ? null : selectedIndex - 1;
    }

    private void RefreshVideoWallScreenCombo()
    {
        int selectedIndex = VideoWallScreenCombo.SelectedIndex;
        // The list is rebuilt from the screens currently connected. A previous index that is now
        // out of range falls back to 0, "none": for example, index 3 with only one screen left.
        int screenCount = ZaltaTro.App.WindowLayout.WindowLayoutController.CurrentScreens().Count;
        List<string> options = [_locale.Get("cameraWallTab.videoWallScreenNone")];
        for (int index = 0; index < screenCount; index++)
        {
            options.Add(string.Format(_locale.Get("cameraWallTab.videoWallScreenN"), index + 1));
        }

        VideoWallScreenCombo.ItemsSource = options;
        VideoWallScreenCombo.SelectedIndex = selectedIndex >= 0 && selectedIndex < options.Count ? selectedIndex : 0;
    }

    private void VideoWallScreenCombo_DropDownOpened(object? sender, EventArgs e)
    {
        RefreshVideoWallScreenCombo();
    }

    private void DeleteViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewsCombo.SelectedItem is not string name)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewSelectFirst");
            return;
        }

        // After a delete, the refresh has no preferred name, so the selection falls back as
        // `RefreshViewsCombo` describes.
        SavedCameraViewSet updated = SavedCameraViewOperations.Delete(_viewStore.Load(), name);
        _viewStore.Save(updated);
        RefreshViewsCombo();
        StatusText.Text = string.Format(_locale.Get("cameraWallTab.viewDeleted"), name);
    }

    private void VideoWallSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new VideoWallSettingsWindow(_locale, null, _videoWallController) { Owner = Window.GetWindow(this) };
        window.Show();
    }

    private void RenameViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewsCombo.SelectedItem is not string oldName)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewSelectFirst");
            return;
        }

        string? newName = (ViewNameBox.Text ?? string.Empty).Trim();
        if (newName.Length == 0)
        {
            StatusText.Text = _locale.Get("cameraWallTab.viewNameRequired");
            return;
        }

        // Loading, renaming and saving all sit inside the `try`. An `InvalidOperationException`
        // from `Rename` leaves the store unchanged and shows its message.
        try
        {
            SavedCameraViewSet updated = SavedCameraViewOperations.Rename(_viewStore.Load(), oldName, newName);
            _viewStore.Save(updated);
            RefreshViewsCombo(newName);
            StatusText.Text = string.Format(_locale.Get("cameraWallTab.viewRenamed"), newName);
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void SelectSplitMode(int mode)
    {
        foreach (object? item in SplitModeCombo.Items)
        {
            // Split modes are matched by the `ComboBoxItem` tag parsed as an integer. With no
            // match, the current selection stays.
            if (item is ComboBoxItem ci && ci.Tag is string tag && int.TryParse(tag, out int m) && m == mode)
            {
                SplitModeCombo.SelectedItem = ci;
                break;
            }
        }
    }

    public async Task ApplyAlarmLayoutPresetAsync(int deviceId, int presetSplitMode)
    {
        // Disposal is checked before and again after the await, because the tab can be disposed
        // while the wall is starting.
        if (_disposed) return;
        _suppressSplitRestart = true;
        try { SelectSplitMode(presetSplitMode); }
        finally { _suppressSplitRestart = false; }
        await StartLiveWallAsync();
        if (_disposed || !_liveWallActive || !_browserInitialized) return;

        try
        {
            // Spotlights the alarming device in the wall page for the configured number of
            // seconds. Both numbers use the invariant culture so the script gets plain digits.
            await LiveWallBrowser.CoreWebView2.ExecuteScriptAsync(
                $"window.__spotlightCamera({deviceId.ToString(CultureInfo.InvariantCulture)}, {_preferenceStore.LoadWallSpotlightSeconds().ToString(CultureInfo.InvariantCulture)})");
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The score is treated as a fraction and shown as a rounded percentage: 0.873 becomes "87%".
    /// `Math.Round` uses banker's rounding, so 0.125 gives "12%". No labels shows a dash.
    /// </summary>
    internal static IReadOnlyList<SearchResultRow> BuildSearchResultRows(IEnumerable<CameraSearchHit> hits) =>
        hits.Select(hit => new SearchResultRow(
            hit.DeviceId,
            $"{Math.Round(hit.Score * 100)}%",
            hit.Labels.Count == 0 ? "—" : string.Join(", ", hit.Labels),
            FormatTime(hit.Timestamp),
            $"Camera #{hit.DeviceId}")
        {
            SnapshotPath = hit.SnapshotPath,
        }).ToList();

    internal static async Task LoadSearchResultThumbnailsAsync(
        IReadOnlyList<SearchResultRow> rows,
        ICameraClient cameraClient,
        CancellationToken cancellationToken = default)
    {
        // Snapshots for rows with a path are fetched in parallel, and each thumbnail is set on its
        // row in place.
        await Task.WhenAll(rows
            .Where(row => !string.IsNullOrEmpty(row.SnapshotPath))
            .Select(async row =>
            {
                try
                {
                    byte[] bytes = await cameraClient.GetSnapshotAsync(row.SnapshotPath, cancellationToken);
                    row.Thumbnail = WpfFrameDecoder.TryCreateDisplayImage(bytes);
                }
                catch (Exception exception) when (exception is CameraException or HttpRequestException or OperationCanceledException)
                {
                    row.Thumbnail = null;
                }
            }));
    }
}

/*
 * Runs the camera wall's AI frame search, AI event sidebar, automatic spotlight polling and the
 * live wall shown in a WebView2 control. StartLiveWallAsync first stops any previous sessions. It
 * then builds a camera arrangement, starts sub-stream LiveView sessions, turns the result into
 * tiles and navigates the browser to generated HTML. The page posts JSON messages back to
 * OnLiveWallWebMessage, which swaps a single tile's stream, requests a codec switch, or reassigns
 * a tile and restarts the whole wall. The handlers share _liveSessions, _liveWallActive,
 * _browserInitialized, _disposed and _activeViewOrder, and they recheck these flags after each
 * await because the wall can be stopped or the tab disposed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Surveillance;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;

namespace ZaltaTro.App.Tabs;

public partial class CameraWallTab : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// An empty or null message collapses the text block, so passing string.Empty both clears the
    /// text and hides it.
    /// </summary>
    private void SetSearchState(string message)
    {
        SearchStateText.Text = message;
        SearchStateText.Visibility = string.IsNullOrEmpty(message)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught here. A null box text trims
    /// to null and is treated like a blank query. The button stays disabled for the whole search so
    /// that searches cannot overlap.
    /// </summary>
    private async void SearchButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? query = SearchQueryBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            SearchResultsGrid.ItemsSource = System.Array.Empty<SearchResultRow>();
            SetSearchState("Enter a search term (e.g. \"person\") and click AI Search.");
            return;
        }

        try
        {
            SearchButton.IsEnabled = false;
            SearchResultsGrid.ItemsSource = System.Array.Empty<SearchResultRow>();
            SetSearchState($"Searching for \"{query}\"…");
            // Requests at most 20 frames. ConfigureAwait(true) keeps the continuation on the UI
            // thread, which the control updates below need.
            var results = await _cameraClient.SearchFramesAsync(query, 20).ConfigureAwait(true);
            var rows = BuildSearchResultRows(results);
            // Thumbnails are loaded before the rows are bound, so the grid receives the rows with
            // their thumbnails already filled in.
            await LoadSearchResultThumbnailsAsync(rows, _cameraClient).ConfigureAwait(true);
            SearchResultsGrid.ItemsSource = rows;
            // With at least one row, the state text is set to empty, which hides it; with no rows,
            // a no-match message is shown.
            SetSearchState(rows.Count == 0 ? $"No matches for \"{query}\"." : string.Empty);
            // The status count uses the number of results returned by the client, not the number
            // of rows built from them.
            StatusText.Text = string.Format(_locale.Get("cameraWallTab.searchStatus"), results.Count, query);
        }
        catch (CameraException ex)
        {
            // Each failure branch leaves the grid empty and shows the error in both the search
            // state and the status bar. A network failure shows the localized offline text instead
            // of an exception message.
            SearchResultsGrid.ItemsSource = System.Array.Empty<SearchResultRow>();
            SetSearchState($"AI search failed: {ex.Message}");
            StatusText.Text = $"AI search failed: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            SearchResultsGrid.ItemsSource = System.Array.Empty<SearchResultRow>();
            SetSearchState(_locale.Get("common.offlineError"));
            StatusText.Text = _locale.Get("common.offlineError");
        }
        catch (Exception ex)
        {
            SearchResultsGrid.ItemsSource = System.Array.Empty<SearchResultRow>();
            SetSearchState($"AI search could not complete: {ex.Message}");
            StatusText.Text = $"AI search could not complete: {ex.Message}";
        }
        finally
        {
            // Runs in finally, so the button becomes usable again after success or after any kind
            // of failure.
            SearchButton.IsEnabled = true;
        }
    }

    private void SearchResultsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Picking a result row selects that row's camera; a cleared selection or an item of
        // another type is ignored.
        if (SearchResultsGrid.SelectedItem is SearchResultRow row)
        {
            SelectCamera(row.DeviceId);
        }
    }

    // The sidebar has its own guard, so an events load never cancels a camera refresh or the reverse.
    private readonly ZaltaTro.Core.Async.TabLoadGuard _eventSidebarGuard = new();

    /// <summary>
    /// The panel is shown or hidden on every toggle, but events are loaded only when the toggle
    /// becomes checked, and each load gets a fresh token from the sidebar guard.
    /// </summary>
    private async void EventSidebarToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        EventSidebarPanel.Visibility = EventSidebarToggle.IsChecked == true
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        if (EventSidebarToggle.IsChecked == true)
            await LoadEventSidebarAsync(_eventSidebarGuard.BeginLoad());
    }

    private async void RefreshEventsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await LoadEventSidebarAsync(_eventSidebarGuard.BeginLoad());
    }

    /// <summary>
    /// The token is not passed to the client, so cancellation is checked only after the fetch
    /// returns. A superseded load then drops its rows or its error message instead of overwriting
    /// the output of a newer load. Exceptions other than the two caught types escape to the async
    /// void caller.
    /// </summary>
    private async Task LoadEventSidebarAsync(CancellationToken token)
    {
        try
        {
            var events = await _aiEventsClient.GetEventsAsync(100, null, 24).ConfigureAwait(true);
            if (token.IsCancellationRequested)
                return;

            EventSidebarGrid.ItemsSource = BuildEventSidebarRows(events);
        }
        catch (AiEventsException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Failed to load AI events: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = _locale.Get("common.offlineError");
        }
    }

    private void AutoSpotlightCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Changes made while the suppress flag is set are not saved.
        if (_suppressSpotlightSave) return;
        _preferenceStore.SaveWallSpotlightOnAiEvent(AutoSpotlightCheckBox.IsChecked == true);
    }

    private void AutoSpotlightSecondsBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_suppressSpotlightSave) return;

        // Invariant parsing with NumberStyles.Integer accepts surrounding whitespace and a sign.
        // Text that does not parse falls back to the stored value. The result is clamped to 2..300
        // and written back to the box, so "1" becomes 2, "-5" becomes 2, "999" becomes 300, and
        // "abc" with 10 stored stays 10.
        if (!int.TryParse(AutoSpotlightSecondsBox.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            seconds = _preferenceStore.LoadWallSpotlightSeconds();
        }

        seconds = System.Math.Clamp(seconds, 2, 300);
        AutoSpotlightSecondsBox.Text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _preferenceStore.SaveWallSpotlightSeconds(seconds);
    }

    private async Task RunSpotlightPollAsync()
    {
        // The busy flag keeps polls from overlapping when one takes longer than the polling
        // interval; the wall must be active and the browser initialized before any script can be
        // run.
        if (_disposed || _spotlightPollBusy || !_liveWallActive || !_browserInitialized) return;
        if (AutoSpotlightCheckBox.IsChecked != true) return;

        _spotlightPollBusy = true;
        try
        {
            // The wall state is checked again after the fetch, because the wall may have stopped
            // or the tab been disposed while the request was in flight.
            var events = await _aiEventsClient.GetEventsAsync(limit: 50, hours: 1).ConfigureAwait(true);

            if (_disposed || !_liveWallActive) return;

            // A rule is built fresh on each poll with no device or event-type filter, using the
            // currently saved spotlight duration.
            var settings = new WallSpotlightRule(
                Enabled: true,
                DeviceId: null,
                EventTypeContains: null,
                SpotlightSeconds: _preferenceStore.LoadWallSpotlightSeconds());

            // The high-water mark is carried from one poll to the next through the outcome, and it
            // is replaced even when there is no decision.
            var outcome = WallSpotlightDecider.Decide(events, settings, _spotlightHighWaterMark);
            _spotlightHighWaterMark = outcome.NewHighWaterMark;

            var decision = outcome.Decision;
            if (decision is null) return;

            // ExecuteScriptAsync returns the script result as JSON, so a page reply of the string
            // ok arrives as "\"ok\"", with the quotes. Any other reply is reported as the camera
            // not being on the wall. The numbers are formatted with the invariant culture so the
            // script receives plain integer literals.
            var result = await LiveWallBrowser.CoreWebView2.ExecuteScriptAsync(
                $"window.__spotlightCamera({decision.DeviceId.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {decision.SpotlightSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)})");

            StatusText.Text = string.Format(
                _locale.Get(result == "\"ok\"" ? "cameraWallTab.autoSpotlightFired" : "cameraWallTab.autoSpotlightCameraNotOnWall"),
                decision.DeviceId);
        }
        catch (AiEventsException) { }
        catch (HttpRequestException) { }
        catch (InvalidOperationException) { }
        finally
        {
            // Event, network and InvalidOperationException failures are swallowed silently. The
            // busy flag is reset in finally so that the next poll can run.
            _spotlightPollBusy = false;
        }
    }

    private async void LiveWallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_liveWallActive)
            await StopLiveWallAsync();
        else
            await StartLiveWallAsync();
    }

    private async Task StartLiveWallAsync()
    {
        // Stopping first closes the previous wall's sessions. Because of this, drops and
        // ShowCamerasAsync can rebuild the wall simply by calling this method again.
        await StopLiveWallAsync();

        // The arrangement is built from the loaded cameras, the camera cap, the selected NVR
        // filter and any explicit view order. It is materialized because it is enumerated more
        // than once below.
        var arrangement = BuildWallArrangement(
            _cameras,
            MaxWallCameras,
            (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId,
            _activeViewOrder).ToList();

        if (arrangement.Count == 0)
        {
            StatusText.Text = _locale.Get("cameraWallTab.noLiveCameras");
            return;
        }

        // Only the selected subset gets a session; the other cameras are drawn as tiles without a
        // stream.
        var startSet = SelectCamerasToStart(arrangement);

        try
        {
            LiveWallButton.IsEnabled = false;
            // At most 8 StartAsync calls are in flight at once. The lambda's awaits resume on the
            // UI context, so writes to _liveSessions happen there. A LiveViewException for one
            // camera only leaves that camera out, while the others still start.
            using var startGate = new SemaphoreSlim(8);
            await Task.WhenAll(startSet.Select(async camera =>
            {
                await startGate.WaitAsync();
                try
                {
                    var session = await _liveViewClient.StartAsync(camera.Id, LiveStreamKind.Sub);
                    if (session.Success && !string.IsNullOrWhiteSpace(session.HlsUrl))
                    {
                        _liveSessions[camera.Id] = session;
                    }
                }
                catch (LiveViewException) { }
                finally
                {
                    startGate.Release();
                }
            }));

            // There is one tile per slot. A slot whose camera no longer exists becomes a "removed"
            // placeholder. A camera with a session gets an authenticated playlist URL. Any other
            // camera shows "Stream unavailable" when its status is online in any casing, and
            // "Offline" otherwise.
            var tiles = arrangement.Select(slot =>
            {
                var camera = slot.Camera;
                if (camera is null)
                    return new LiveWallTile(
                        slot.CameraId, $"Camera #{slot.CameraId}", string.Empty,
                        "removed", false, "Camera removed");

                if (_liveSessions.TryGetValue(camera.Id, out var session))
                {
                    var playlistUrl = _liveViewClient.GetAuthenticatedPlaylistUrl(session.HlsUrl!).ToString();
                    return new LiveWallTile(camera.Id, camera.Name, playlistUrl, camera.Status ?? "unknown", true);
                }

                var isOnline = string.Equals(camera.Status, "online", StringComparison.OrdinalIgnoreCase);
                return new LiveWallTile(
                    camera.Id, camera.Name, string.Empty, camera.Status ?? "offline", false,
                    isOnline ? "Stream unavailable" : "Offline");
            }).ToList();

            if (tiles.Count == 0)
            {
                StatusText.Text = _locale.Get("cameraWallTab.noLiveCameras");
                return;
            }

            // The browser is initialized before navigation, so the virtual host mapping and the
            // message handler are in place when the page loads.
            await EnsureBrowserReadyAsync();

            LiveWallBrowser.NavigateToString(BuildLiveWallHtml(tiles, GetSelectedSplitMode()));
            LiveWallBrowser.Visibility = System.Windows.Visibility.Visible;
            SnapshotPanel.Visibility = System.Windows.Visibility.Collapsed;
            // The active flag is set only after navigation; the message handler and the spotlight
            // poll both ignore work until it is true.
            _liveWallActive = true;
            UpdateLiveWallButton();
            StatusText.Text = string.Format(_locale.Get("cameraWallTab.liveWallStatus"), tiles.Count);

            // Force a re-measure + re-arrange after Navigate so the WebView2
            // surface paints on initial render.
            InvalidateVisual();
            UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(300).ConfigureAwait(true);
            InvalidateVisual();
            LiveWallBrowser.InvalidateVisual();
            UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Render);
        }
        catch (LiveViewException ex)
        {
            StatusText.Text = $"Failed to start live wall: {ex.Message}";
            // On a failure, any sessions already started are stopped and the snapshot panel is
            // restored; the finally block then re-enables the button.
            await StopLiveWallAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Failed to start live wall (unexpected: {ex.GetType().Name}): {ex.Message}";
            await StopLiveWallAsync();
        }
        finally
        {
            LiveWallButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The keys are copied first because other UI handlers can run during each awaited stop and
    /// change the dictionary. A LiveViewException for one camera is ignored so that the rest still
    /// stop, but other exceptions propagate.
    /// </summary>
    private async Task StopLiveWallAsync()
    {
        foreach (var cameraId in _liveSessions.Keys.ToList())
        {
            try { await _liveViewClient.StopAsync(cameraId); }
            catch (LiveViewException) { }
        }

        _liveSessions.Clear();
        _liveWallActive = false;
        LiveWallBrowser.Visibility = System.Windows.Visibility.Collapsed;
        SnapshotPanel.Visibility = System.Windows.Visibility.Visible;
        UpdateLiveWallButton();
    }

    private void UpdateLiveWallButton()
    {
        LiveWallButton.Content = _locale.Get(_liveWallActive ? "cameraWallTab.stopLiveWall" : "cameraWallTab.startLiveWall");
    }

    /// <summary>
    /// The split mode is the selected item's Tag parsed as an integer. It falls back to 4 when
    /// nothing is selected, the tag is not a string, or the tag is not numeric.
    /// </summary>
    private int GetSelectedSplitMode()
    {
        if (SplitModeCombo.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag &&
            int.TryParse(tag, out var value))
        {
            return value;
        }
        return 4;
    }

    private void SelectSplitModeForOnlineCount()
    {
        // Counts only the online cameras among those the wall would show, using the same cap and
        // NVR filter.
        var onlineCount = BuildVisibleLiveWallCameras(
            _cameras,
            MaxWallCameras,
            (NvrFilterCombo.SelectedItem as NvrFilterOption)?.NvrId)
            .Count(camera => string.Equals(camera.Status, "online", StringComparison.OrdinalIgnoreCase));
        SelectSplitModeForCount(onlineCount);
    }

    /// <summary>
    /// Chooses the first item, in list order, whose numeric tag is at least the count. With tags 1,
    /// 4, 9 and 16, a count of 5 selects 9 and a count of 20 falls back to the last item. A count
    /// of zero or less leaves the selection unchanged.
    /// </summary>
    private void SelectSplitModeForCount(int count)
    {
        if (count <= 0)
        {
            return;
        }

        var items = SplitModeCombo.Items.OfType<ComboBoxItem>().ToList();
        var match = items.FirstOrDefault(item =>
        {
            var tag = item.Tag as string;
            return tag != null && int.TryParse(tag, out var value) && value >= count;
        });
        SplitModeCombo.SelectedItem = match
            ?? items.LastOrDefault()
            ?? SplitModeCombo.SelectedItem;
    }

    public void CycleSplitMode()
    {
        var items = SplitModeCombo.Items.OfType<ComboBoxItem>().ToList();
        if (items.Count == 0) return;

        // With nothing selected, IndexOf returns -1, so the cycle starts at the first item and
        // wraps after the last.
        var currentIndex = items.IndexOf(SplitModeCombo.SelectedItem as ComboBoxItem);
        var nextIndex = (currentIndex + 1) % items.Count;
        SplitModeCombo.SelectedItem = items[nextIndex];
    }

    /// <summary>
    /// Shows the wall with the given cameras in the given order.
    /// </summary>
    public async Task ShowCamerasAsync(IReadOnlyList<int> cameraIds)
    {
        // Null or empty input is ignored. The camera list is reloaded under a fresh load token,
        // and a load superseded by a newer one stops here.
        if (cameraIds is null || cameraIds.Count == 0) return;

        var token = _loadGuard.BeginLoad();
        await RefreshAsync(token);
        if (token.IsCancellationRequested) return;

        // Duplicates are removed and first occurrences keep their order, so [3, 5, 3] becomes [3,
        // 5] and the split is chosen for 2 cameras.
        var order = cameraIds.Distinct().ToList();
        _activeViewOrder = order;

        // The flag is true only while the split is changed, and try/finally clears it even if
        // selection throws; the wall is then started once, explicitly.
        _suppressSplitRestart = true;
        try
        {
            SelectSplitModeForCount(order.Count);
        }
        finally
        {
            _suppressSplitRestart = false;
        }

        await StartLiveWallAsync();
    }

    private async Task EnsureBrowserReadyAsync()
    {
        // Initialization happens once. The flag also prevents the message handler from being
        // subscribed a second time when the wall is restarted.
        if (_browserInitialized) return;
        var webView = LiveWallBrowser;
        var environment = await SharedWebView2Environment.GetAsync().ConfigureAwait(true);
        await webView.EnsureCoreWebView2Async(environment);

        // Maps a virtual host name onto the application's Assets folder, so the generated page can
        // load local files through that host.
        LiveWallBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "appassets.local",
            Path.Combine(AppContext.BaseDirectory, "Assets"),
            Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        LiveWallBrowser.CoreWebView2.WebMessageReceived += OnLiveWallWebMessage;
        _browserInitialized = true;
    }

    /// <summary>
    /// Handles messages posted back by the wall page. "wall-drop" assigns a camera
    /// to a tile slot and restarts the wall; "fullscreen-stream" hands a main / sub
    /// LiveView URL to a single tile via JS rather than re-rendering the whole wall;
    /// "h264-fallback" switches the camera's stream codec on its NVR.
    /// </summary>
    private async void OnLiveWallWebMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Any missing, wrongly typed or unknown field drops the message silently. The values are
        // copied into locals because the JsonDocument is disposed at the end of the try block.
        if (_disposed || !_liveWallActive) return;

        string type;
        int slot = 0, cameraId = 0, idx = 0, deviceId = 0, tileId = 0;
        bool entering = false, duplicate = false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("type", out var typeProperty))
                return;
            type = typeProperty.GetString() ?? string.Empty;
            if (type == "wall-drop")
            {
                if (!root.TryGetProperty("slot", out var slotProperty) || !slotProperty.TryGetInt32(out slot) ||
                    !root.TryGetProperty("cameraId", out var cameraIdProperty) || !cameraIdProperty.TryGetInt32(out cameraId))
                    return;
                // Duplicate is true only for a JSON true literal; a missing property or any other
                // value counts as false.
                duplicate = root.TryGetProperty("duplicate", out var dupProperty)
                    && dupProperty.ValueKind == System.Text.Json.JsonValueKind.True;
            }
            else if (type == "fullscreen-stream")
            {
                if (!root.TryGetProperty("idx", out var idxProperty) || !idxProperty.TryGetInt32(out idx) ||
                    !root.TryGetProperty("deviceId", out var deviceProperty) || !deviceProperty.TryGetInt32(out deviceId) ||
                    !root.TryGetProperty("entering", out var enteringProperty) || (enteringProperty.ValueKind != System.Text.Json.JsonValueKind.True && enteringProperty.ValueKind != System.Text.Json.JsonValueKind.False))
                    return;
                entering = enteringProperty.ValueKind == System.Text.Json.JsonValueKind.True;
            }
            else if (type == "h264-fallback")
            {
                if (!root.TryGetProperty("deviceId", out var deviceProperty) || !deviceProperty.TryGetInt32(out tileId))
                    return;
            }
            else
            {
                return;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return;
        }

        if (type == "fullscreen-stream")
        {
            await HandleFullscreenStreamSwapAsync(idx, deviceId, entering);
            return;
        }

        if (type == "h264-fallback")
        {
            await HandleH264FallbackRequestAsync(tileId);
            return;
        }

        // A drop naming an unknown camera is ignored. An assignment that leaves the arrangement
        // unchanged skips the full restart, which would otherwise stop and restart every session.
        if (_cameras.All(camera => camera.Id != cameraId))
            return;

        var current = CurrentArrangementIds();
        var updated = ApplyTileAssignment(current, slot, cameraId, duplicate);
        if (updated.SequenceEqual(current))
            return;

        _activeViewOrder = updated;
        await StartLiveWallAsync();
    }

    /// <summary>
    /// Handles a tile's Fullscreen toggle: re-starts the camera's LiveView session
    /// with the requested quality and hands the new playlist URL to that tile via JS
    /// so its &lt;video&gt; swaps its source without disrupting the rest of the wall.
    /// </summary>
    private async Task HandleFullscreenStreamSwapAsync(int idx, int deviceId, bool entering)
    {
        // Entering fullscreen asks for the main stream and leaving asks for the sub stream. The
        // new session replaces the camera's entry in _liveSessions.
        if (_disposed || !_liveWallActive || !_browserInitialized) return;

        if (_cameras.All(c => c.Id != deviceId)) return;

        var quality = entering ? LiveStreamKind.Main : LiveStreamKind.Sub;

        LiveViewStartResult session;
        try
        {
            session = await _liveViewClient.StartAsync(deviceId, quality).ConfigureAwait(true);
        }
        catch (LiveViewException)
        {
            return;
        }

        // The flags are rechecked after the await, because the wall may have been stopped while
        // the session was starting.
        if (!session.Success || string.IsNullOrWhiteSpace(session.HlsUrl) || _disposed || !_liveWallActive)
            return;

        _liveSessions[deviceId] = session;
        var playlistUrl = _liveViewClient.GetAuthenticatedPlaylistUrl(session.HlsUrl!).ToString();

        try
        {
            // Serializing the URL produces a quoted, escaped JavaScript string literal.
            // InvalidOperationException from the browser is ignored.
            await LiveWallBrowser.CoreWebView2.ExecuteScriptAsync(
                $"window.__setTileStreamUrl({idx.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {(entering ? "true" : "false")}, {System.Text.Json.JsonSerializer.Serialize(playlistUrl)})");
        }
        catch (System.InvalidOperationException) { }
    }

    /// <summary>
    /// Switches the camera's stream on its NVR to H.264, then restarts its LiveView
    /// session and reports the outcome to the wall page.
    /// </summary>
    private async Task HandleH264FallbackRequestAsync(int deviceId)
    {
        if (_disposed || !_liveWallActive || !_browserInitialized) return;

        // An unknown camera is ignored. A camera without an NVR channel is reported to the page as
        // a failure, because there is no NVR to switch.
        var camera = _cameras.FirstOrDefault(c => c.Id == deviceId);
        if (camera is null)
            return;

        var nvrChannel = camera.NvrChannel;
        if (nvrChannel is null)
        {
            await ReportH264FallbackResultAsync(
                deviceId,
                false,
                url: null,
                message: "This camera is not behind an NVR — codec cannot be switched here.");
            return;
        }

        string playlistUrl;
        try
        {
            var streams = await _nvrClient.GetVideoEncodingAsync(nvrChannel.ParentNvrId, nvrChannel.ChannelId);
            // Prefers the stream with Id 1 and falls back to Id 0; an NVR error is reported to the
            // page with its message.
            var stream = streams.FirstOrDefault(s => s.Id == 1) ?? streams.FirstOrDefault(s => s.Id == 0);
            if (stream is null)
            {
                await ReportH264FallbackResultAsync(deviceId, false, url: null, message: "NVR reported no stream to switch.");
                return;
            }
            await _nvrClient.SetVideoEncodeFormatAsync(nvrChannel.ParentNvrId, nvrChannel.ChannelId, stream.Id, 1);
        }
        catch (NvrException ex)
        {
            await ReportH264FallbackResultAsync(deviceId, false, url: null, message: ex.Message);
            return;
        }

        LiveViewStartResult session;
        try
        {
            session = await _liveViewClient.StartAsync(deviceId, LiveStreamKind.Sub).ConfigureAwait(true);
        }
        catch (LiveViewException ex)
        {
            await ReportH264FallbackResultAsync(deviceId, false, url: null, message: $"Switched to H.264, but could not restart the stream: {ex.Message}");
            return;
        }

        if (!session.Success || string.IsNullOrWhiteSpace(session.HlsUrl))
        {
            await ReportH264FallbackResultAsync(deviceId, false, url: null, message: "Switched to H.264, but the stream did not restart. Press Retry.");
            return;
        }
        // The failure reports above are already guarded inside ReportH264FallbackResultAsync; this
        // check keeps the session map from being updated after the wall has stopped.
        if (_disposed || !_liveWallActive) return;

        _liveSessions[deviceId] = session;
        playlistUrl = _liveViewClient.GetAuthenticatedPlaylistUrl(session.HlsUrl!).ToString();
        await ReportH264FallbackResultAsync(deviceId, true, playlistUrl, message: null);
    }

    /// <summary>
    /// A null URL or message serializes to the JavaScript null literal. The report is skipped once
    /// the wall is inactive or the tab is disposed.
    /// </summary>
    private async Task ReportH264FallbackResultAsync(int deviceId, bool success, string? url, string? message)
    {
        if (_disposed || !_liveWallActive) return;
        try
        {
            await LiveWallBrowser.CoreWebView2.ExecuteScriptAsync(
                $"window.__applyH264Fallback({deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {(success ? "true" : "false")}, {System.Text.Json.JsonSerializer.Serialize(url)}, {System.Text.Json.JsonSerializer.Serialize(message)})");
        }
        catch (System.InvalidOperationException) { }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZaltaTro.App.Imaging;
using ZaltaTro.App.Windows;
using ZaltaTro.Core;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Controls;

/// <summary>
/// Video CMS: the NVR device tree (cached locally, then refreshed from the backend) beside a
/// multi-view of snapshot tiles. Double-clicking a channel puts it on the focused tile (or the
/// first free one); a tile shows the channel's frame, or why there is none. From here a tile's
/// channel opens its recordings, records locally, goes full screen, and the tiles open together
/// on the camera wall; the e-map opens with the same wall hand-off.
/// </summary>
public partial class VideoCmsView : UserControl
{
    private readonly INvrClient _nvrClient;
    private readonly IOnvifMediaClient _onvifMediaClient;
    private readonly IFfmpegLocator? _ffmpegLocator;
    private readonly LocaleCatalog _locale;
    private readonly FenvoRixApiClient _api;
    private readonly ICredentialStore _credentialStore;
    private readonly IDeviceTreeCache _treeCache;
    private readonly Action<IReadOnlyList<int>> _openCameraWall;
    private readonly CameraRecordingCoordinator? _recordingCoordinator;
    private readonly ILocalDeviceCredentialStore _deviceCredentialStore = new SqliteLocalDeviceCredentialStore();
    private readonly VideoCmsFrameService _frameService;
    private readonly TabLoadGuard _loadGuard = new();

    private readonly List<WallTile> _tiles = [];
    private readonly List<TileChannel?> _tileChannels = [];
    private int _focusedTile;
    private CancellationTokenSource _framesCts = new();

    public VideoCmsView(
        INvrClient nvrClient,
        IOnvifMediaClient onvifMediaClient,
        IFfmpegLocator? ffmpegLocator,
        LocaleCatalog locale,
        ICameraClient cameraClient,
        FenvoRixApiClient api,
        ICredentialStore credentialStore,
        IDeviceTreeCache treeCache,
        Action<IReadOnlyList<int>> openCameraWall,
        CameraRecordingCoordinator? recordingCoordinator = null)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _onvifMediaClient = onvifMediaClient;
        _ffmpegLocator = ffmpegLocator;
        _locale = locale;
        _api = api;
        _credentialStore = credentialStore;
        _treeCache = treeCache;
        _openCameraWall = openCameraWall;
        _recordingCoordinator = recordingCoordinator;
        // Frames are the cameras' snapshots, decoded and held to the VideoCMS content threshold,
        // so a blank frame is reported as such instead of shown as video.
        _frameService = new VideoCmsFrameService(
            (deviceId, ct) => cameraClient.CaptureSnapshotAsync(deviceId, ct),
            WpfFrameDecoder.DecodeFrame,
            ContentThreshold.VideoCmsSpec.MinStdDev);

        BuildTiles(SelectedLayout());

        // The cached tree shows at once; the backend refresh replaces it when it answers.
        Loaded += async (_, _) =>
        {
            // No cache yet (first run) reads as null: the tree waits for the backend.
            if (_treeCache.LoadTree() is { } cachedTree) ShowTree(cachedTree);
            await RefreshTreeAsync(_loadGuard.BeginLoad());
        };
        Unloaded += (_, _) => _framesCts.Cancel();
    }

    /// <summary>One channel on a tile: the camera device, its NVR and its channel number there.</summary>
    private sealed record TileChannel(FleetDevice Device, int NvrId, int ChannelNumber, string Label);

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshTreeAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// Saves the NVR list, then each NVR's channels, to the cache (the NVR rows must exist
    /// before their channels). An NVR whose channels can't be read keeps its cached ones.
    /// </summary>
    private async Task RefreshTreeAsync(CancellationToken token)
    {
        StatusText.Text = _locale.Get("videoCms.loadingDevices");
        try
        {
            var nvrs = await _nvrClient.GetNvrListAsync();
            if (token.IsCancellationRequested) return;
            _treeCache.SaveNvrList(nvrs);

            // The NVR list was just saved, so the cache holds a tree.
            var cached = _treeCache.LoadTree()!.ChannelsByNvrId;
            var channelsByNvr = new Dictionary<int, IReadOnlyList<FleetDevice>>();
            var failed = 0;
            foreach (var nvr in nvrs)
            {
                try
                {
                    var channels = await _nvrClient.GetChildCamerasAsync(nvr.Id);
                    _treeCache.SaveChannels(nvr.Id, channels);
                    channelsByNvr[nvr.Id] = channels;
                }
                catch (Exception ex) when (ex is NvrException or HttpRequestException)
                {
                    failed++;
                    channelsByNvr[nvr.Id] = cached.TryGetValue(nvr.Id, out var kept) ? kept : [];
                }
                if (token.IsCancellationRequested) return;
            }

            ShowTree(new CachedNvrTree(nvrs, channelsByNvr, DateTime.UtcNow));
            StatusText.Text = failed == 0
                ? string.Empty
                : string.Format(_locale.Get("videoCms.channelsFailed"), failed);
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = string.Format(_locale.Get("videoCms.loadFailed"), ex.Message);
        }
    }

    private void ShowTree(CachedNvrTree tree)
    {
        DeviceTree.Items.Clear();
        foreach (var nvr in tree.Nvrs)
        {
            var nvrItem = new TreeViewItem
            {
                Header = string.IsNullOrWhiteSpace(nvr.Status) ? nvr.Name : $"{nvr.Name} ({nvr.Status})",
                Tag = nvr,
                IsExpanded = true,
            };
            if (tree.ChannelsByNvrId.TryGetValue(nvr.Id, out var channels))
            {
                for (var i = 0; i < channels.Count; i++)
                {
                    var camera = channels[i];
                    var label = NvrChannelLabel.For(i, camera.Name, camera.NvrChannelNumber);
                    nvrItem.Items.Add(new TreeViewItem
                    {
                        Header = label,
                        Tag = new TileChannel(camera, nvr.Id, NvrChannelLabel.NumberFor(i, camera.Name, camera.NvrChannelNumber), $"{nvr.Name} · {label}"),
                    });
                }
            }
            DeviceTree.Items.Add(nvrItem);
        }
    }

    private int SelectedLayout()
        => LayoutCombo.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var count) ? count : 4;

    private void LayoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo raises this while InitializeComponent sets its first selection, before the
        // tiles exist.
        if (TilesGrid is null) return;
        BuildTiles(SelectedLayout());
    }

    /// <summary>
    /// Rebuilds the grid for <paramref name="count"/> tiles; the channels of the first tiles
    /// carry over, and their frames are fetched again.
    /// </summary>
    private void BuildTiles(int count)
    {
        var kept = _tileChannels.Take(count).ToList();
        _tiles.Clear();
        _tileChannels.Clear();
        TilesGrid.Children.Clear();
        TilesGrid.Columns = (int)Math.Ceiling(Math.Sqrt(count));
        var template = (DataTemplate)FindResource("TileTemplate");
        for (var i = 0; i < count; i++)
        {
            var tile = new WallTile();
            _tiles.Add(tile);
            _tileChannels.Add(null);
            var index = i;
            var host = new ContentControl { Content = tile, ContentTemplate = template };
            host.MouseLeftButtonDown += (_, args) => Tile_MouseLeftButtonDown(index, args);
            TilesGrid.Children.Add(host);
        }
        _focusedTile = Math.Min(_focusedTile, count - 1);
        _tiles[_focusedTile].IsFocused = true;

        for (var i = 0; i < kept.Count; i++)
        {
            if (kept[i] is { } channel) AssignTile(i, channel);
        }
    }

    private void Tile_MouseLeftButtonDown(int index, MouseButtonEventArgs e)
    {
        _tiles[_focusedTile].IsFocused = false;
        _focusedTile = index;
        _tiles[index].IsFocused = true;

        // A double-click on a tile with a frame shows that frame full screen.
        if (e.ClickCount == 2 && _tiles[index].ImageSource is { } frame && _tileChannels[index] is { } channel)
        {
            new VideoCmsFullscreenWindow(frame, channel.Label) { Owner = Window.GetWindow(this) }.Show();
        }
    }

    private void DeviceTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DeviceTree.SelectedItem is not TreeViewItem { Tag: TileChannel channel }) return;

        // The focused tile takes the channel when it is free; otherwise the first free tile does,
        // and with every tile taken the focused one is replaced.
        var index = _tileChannels[_focusedTile] is null ? _focusedTile : _tileChannels.IndexOf(null);
        if (index < 0) index = _focusedTile;
        AssignTile(index, channel);
        e.Handled = true;
    }

    private void AssignTile(int index, TileChannel channel)
    {
        _tileChannels[index] = channel;
        var tile = _tiles[index];
        tile.ChannelLabel = channel.Label;
        tile.HasChannel = true;
        _ = LoadTileFrameAsync(index, _framesCts.Token);
    }

    private void ClearTileButton_Click(object sender, RoutedEventArgs e)
    {
        _tileChannels[_focusedTile] = null;
        var tile = _tiles[_focusedTile];
        tile.ImageSource = null;
        tile.StatusText = string.Empty;
        tile.ChannelLabel = string.Empty;
        tile.HasChannel = false;
    }

    private void RefreshFramesButton_Click(object sender, RoutedEventArgs e)
    {
        // Fetches still running are dropped, so a slow old answer can't overwrite a newer frame.
        _framesCts.Cancel();
        _framesCts = new CancellationTokenSource();
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (_tileChannels[i] is not null) _ = LoadTileFrameAsync(i, _framesCts.Token);
        }
    }

    private async Task LoadTileFrameAsync(int index, CancellationToken token)
    {
        var tile = _tiles[index];
        var channel = _tileChannels[index];
        if (channel is null) return;
        tile.ImageSource = null;
        tile.StatusText = _locale.Get("videoCms.loadingFrame");
        VideoCmsFrameOutcome outcome;
        try
        {
            outcome = await _frameService.GetSnapshotFrameAsync(index, channel.Device.Id, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The tile may have been given another channel, or the grid rebuilt, while this ran.
        if (token.IsCancellationRequested || index >= _tiles.Count || !ReferenceEquals(_tiles[index], tile)
            || !ReferenceEquals(_tileChannels[index], channel)) return;

        BitmapSource? image = outcome.IsSuccess ? WpfFrameDecoder.TryCreateDisplayImage(outcome.Jpeg) : null;
        tile.ImageSource = image;
        tile.StatusText = image is null
            ? (string.IsNullOrEmpty(outcome.Message) ? _locale.Get("videoCms.frameUnavailable") : outcome.Message)
            : string.Empty;
    }

    private void OpenOnWallButton_Click(object sender, RoutedEventArgs e)
    {
        var ids = _tileChannels.Where(c => c is not null).Select(c => c!.Device.Id).Distinct().ToList();
        if (ids.Count == 0)
        {
            StatusText.Text = _locale.Get("videoCms.noTiles");
            return;
        }
        _openCameraWall(ids);
    }

    private void RecordingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_tileChannels[_focusedTile] is not { } channel)
        {
            StatusText.Text = _locale.Get("videoCms.selectTileFirst");
            return;
        }
        new NvrChannelRecordingsWindow(_nvrClient, _locale, channel.NvrId, channel.ChannelNumber, channel.Device.Name, _ffmpegLocator)
        {
            Owner = Window.GetWindow(this),
        }.Show();
    }

    /// <summary>
    /// Starts or stops local recording of the focused tile's camera, keyed by its MAC as the
    /// coordinator keys cameras. The stream is resolved from the backend URL, then ONVIF, with the
    /// camera's stored credential (asked for once when none is stored).
    /// </summary>
    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_recordingCoordinator is null)
        {
            StatusText.Text = _locale.Get("videoCms.recordingUnavailable");
            return;
        }
        if (_tileChannels[_focusedTile] is not { } channel)
        {
            StatusText.Text = _locale.Get("videoCms.selectTileFirst");
            return;
        }

        var device = channel.Device;
        try
        {
            if (_recordingCoordinator.GetStatus(device.Mac).IsRecording)
            {
                await _recordingCoordinator.StopCameraAsync(device.Mac);
            }
            else
            {
                var credential = new NvrPlaybackCredentials(_deviceCredentialStore, _locale, device.Id, device.Name)
                    .GetOrPrompt(Window.GetWindow(this));
                if (credential is null) return;
                var resolved = await NvrRecordingRtspResolver.ResolveAsync(
                    _onvifMediaClient, device.RtspUrl, device.Ip, credential.Username, credential.Password);
                await _recordingCoordinator.StartCameraAsync(device.Mac, resolved.Url);
                StatusText.Text = string.Format(_locale.Get("videoCms.recordingStarted"), channel.Label, resolved.MaskedUrl);
            }
        }
        catch (FfmpegProvisioningException ex)
        {
            StatusText.Text = string.Format(_locale.Get("videoCms.recordingFailed"), ex.Message);
        }

        RecordButton.Content = _locale.Get(_recordingCoordinator.GetStatus(device.Mac).IsRecording
            ? "videoCms.stopRecording"
            : "videoCms.startRecording");
    }

    private void ElectronicMapButton_Click(object sender, RoutedEventArgs e)
    {
        new ElectronicMapWindow(_api, _credentialStore, _locale, _openCameraWall, _recordingCoordinator)
        {
            Owner = Window.GetWindow(this),
        }.Show();
    }
}

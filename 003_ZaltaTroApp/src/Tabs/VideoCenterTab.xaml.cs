/*
 * Lists tutorial videos in a featured list and a searchable category grid, plays the chosen one in
 * a media element, and regularly records how far the viewer got. On load, featured videos are
 * fetched first and then the "all" category, both under one token from the load guard; each load
 * checks that token after every await and drops its results and messages once it is cancelled.
 * Each fetched video becomes a list item carrying localized text, a resolved thumbnail URL and its
 * stored progress. A two-second timer runs from media open until pause, stop or end and saves the
 * position through the progress store, and selecting another video first saves the one being left.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Content;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class VideoCenterTab : UserControl, IDisposable
{
    private readonly IVideoCenterClient _client;
    private readonly string _apiBaseUrl;
    private readonly LocaleCatalog _locale;
    private readonly VideoWatchProgressStore _progressStore;
    /// <summary>
    /// Issues the cancellation tokens that the refresh methods check after each await before
    /// touching the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();

    /// <summary>
    /// The search filter always works from this full list, not from the grid contents, so clearing
    /// the search brings back every video in the category.
    /// </summary>
    private List<VideoListItem> _currentCategoryVideos = [];
    /// <summary>
    /// The video whose position SaveCurrentProgress records; SelectVideo replaces it only after
    /// saving the previous one.
    /// </summary>
    private VideoListItem? _selectedVideo;
    private DispatcherTimer? _progressTimer;
    private bool _disposed;

    public VideoCenterTab(IVideoCenterClient client, string apiBaseUrl, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _locale = locale;
        _progressStore = new VideoWatchProgressStore();

        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _progressTimer.Tick += ProgressTimer_Tick;
        // The timer starts only after media has opened, so ticks do not arrive before the player
        // has a source.
        Player.MediaOpened += (_, _) => _progressTimer.Start();
        Player.MediaEnded += (_, _) =>
        {
            _progressTimer.Stop();
            // Saving on end records the final position, because the stopped timer will not tick
            // again.
            SaveCurrentProgress();
        };

        Loaded += async (_, _) =>
        {
            var token = _loadGuard.BeginLoad();
            await RefreshFeaturedAsync(token);
            // The category load is skipped if the token was cancelled while the featured load was
            // running.
            if (token.IsCancellationRequested) return;
            await RefreshCategoryAsync("all", token);
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _progressTimer?.Stop();
    }

    private VideoListItem ToListItem(TutorialVideo video)
    {
        // An empty or null thumbnail stays null instead of resolving to the bare base URL.
        var thumbUrl = string.IsNullOrEmpty(video.Thumbnail) ? null : ResolveUrl(video.Thumbnail);
        var progress = _progressStore.GetProgress(video.Id);
        return new VideoListItem(video, _locale.Get(video.TitleKey), _locale.Get(video.DescKey), thumbUrl)
        {
            Progress = progress
        };
    }

    private async void CategoryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryTabs.SelectedItem is TabItem tab && tab.Tag is string category)
        {
            // Each tab change starts a new guarded load; tabs whose Tag is not a string are
            // ignored.
            await RefreshCategoryAsync(category, _loadGuard.BeginLoad());
        }
    }

    private async Task RefreshFeaturedAsync(CancellationToken token)
    {
        try
        {
            var all = await _client.GetAllVideosAsync();
            if (token.IsCancellationRequested) return;
            // Videos with no SeriesIndex sort as int.MaxValue, after all indexed ones: indexes 2,
            // null, 1 come out as 1, 2, null.
            var featured = all.Where(v => v.Featured).OrderBy(v => v.SeriesIndex ?? int.MaxValue).Select(ToListItem).ToList();
            FeaturedList.ItemsSource = featured;
        }
        catch (VideoCenterException ex)
        {
            if (token.IsCancellationRequested) return;
            // If the featured list already shows items, they are left in place and the status
            // notes that older data is shown; otherwise a plain failure message appears.
            StatusText.Text = FeaturedList.ItemsSource is IReadOnlyCollection<object> featInShown && featInShown.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t}) -- {ex.Message}"
                : $"Failed to load featured videos: {ex.Message}";
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = FeaturedList.ItemsSource is IReadOnlyCollection<object> featInShown && featInShown.Count > 0
                ? $"Offline -- showing last known data ({DateTime.Now:t})."
                : _locale.Get("common.offlineError");
        }
    }

    private async Task RefreshCategoryAsync(string category, CancellationToken token)
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                // "all" is matched case-insensitively and fetches the full list instead of one
                // category.
                var videos = string.Equals(category, "all", StringComparison.OrdinalIgnoreCase)
                    ? await _client.GetAllVideosAsync()
                    : await _client.GetVideosByCategoryAsync(category);

                if (token.IsCancellationRequested) return;
                _currentCategoryVideos = videos.Select(ToListItem).ToList();
                ApplySearchFilter();
                // The count is the number fetched, not the number left after the search filter.
                StatusText.Text = $"Loaded {videos.Count} video(s) for \"{category}\" at {DateTime.Now:t}.";
            }
            catch (VideoCenterException ex)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to load videos: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplySearchFilter();

    private void ApplySearchFilter()
    {
        // A null or whitespace-only query shows the whole category.
        var query = SearchBox.Text?.Trim();
        VideosGrid.ItemsSource = string.IsNullOrEmpty(query)
            ? _currentCategoryVideos
            : _currentCategoryVideos.Where(v =>
                v.DisplayTitle.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                v.Category.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void FeaturedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FeaturedList.SelectedItem is VideoListItem item)
        {
            SelectVideo(item);
        }
    }

    private void VideosGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VideosGrid.SelectedItem is VideoListItem item)
        {
            SelectVideo(item);
        }
    }

    private void SelectVideo(VideoListItem video)
    {
        SaveCurrentProgress();
        _selectedVideo = video;
        Player.Stop();
        // The En URL wins unless it is null; an empty En string is not replaced by Zh and falls
        // through to the YouTube branch.
        var url = video.Video.SelfHostedUrlEn ?? video.Video.SelfHostedUrlZh;
        if (!string.IsNullOrEmpty(url))
        {
            PlayerInfoText.Text = $"{video.DisplayTitle} ({video.Duration}, {video.Difficulty})";
            try
            {
                Player.Source = new Uri(ResolveUrl(url), UriKind.Absolute);
                // Playback resumes only for partly watched videos, so a completed video starts
                // from the beginning.
                if (video.Progress.Seconds > 0 && !video.Progress.Completed)
                {
                    Player.Position = TimeSpan.FromSeconds(video.Progress.Seconds);
                }
                Player.Play();
            }
            catch (UriFormatException)
            {
                PlayerInfoText.Text = $"{video.DisplayTitle}: invalid video URL.";
            }
        }
        else if (!string.IsNullOrEmpty(video.Video.YoutubeId))
        {
            PlayerInfoText.Text = $"{video.DisplayTitle}: YouTube-hosted -- use \"Open in Browser\".";
        }
        else
        {
            PlayerInfoText.Text = $"{video.DisplayTitle}: no playable source available.";
        }
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedVideo is null) return;
        if (Player.Source is not null)
        {
            // The progress timer runs only while media is playing, so it doubles as the play state.
            if (_progressTimer?.IsEnabled == true)
            {
                _progressTimer.Stop();
                // The position is saved before pausing so that it is stored at the point where
                // playback stopped.
                SaveCurrentProgress();
                Player.Pause();
            }
            else
            {
                Player.Play();
                _progressTimer?.Start();
            }
        }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // The position is saved before Stop, because Stop returns the media element to the start.
        _progressTimer?.Stop();
        SaveCurrentProgress();
        Player.Stop();
    }

    private void OpenInBrowserButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedVideo is null) return;
        string? url = null;
        // For the browser, YouTube takes precedence, which is the reverse of in-app playback,
        // where a self-hosted URL wins.
        if (!string.IsNullOrEmpty(_selectedVideo.Video.YoutubeId))
        {
            url = $"https://www.youtube.com/watch?v={_selectedVideo.Video.YoutubeId}";
        }
        else
        {
            var selfHosted = _selectedVideo.Video.SelfHostedUrlEn ?? _selectedVideo.Video.SelfHostedUrlZh;
            if (!string.IsNullOrEmpty(selfHosted))
            {
                url = ResolveUrl(selfHosted);
            }
        }

        if (url is not null)
        {
            // UseShellExecute is needed so that the URL opens in the default browser rather than
            // being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Any string starting with "http" (including "https") is returned unchanged; anything else is
    /// appended to the base with exactly one slash, so "/v/1.mp4" and "v/1.mp4" both give base +
    /// "/v/1.mp4".
    /// </summary>
    private string ResolveUrl(string urlOrPath) =>
        urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? urlOrPath
            : _apiBaseUrl + (urlOrPath.StartsWith('/') ? urlOrPath : "/" + urlOrPath);

    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        // The finally block hides the bar even when the action throws.
        try { await action(); }
        finally { BusyBar.Visibility = Visibility.Collapsed; }
    }

    private void ProgressTimer_Tick(object? sender, EventArgs e) => SaveCurrentProgress();

    private void SaveCurrentProgress()
    {
        // Nothing is saved until media has opened and reports a duration, or when no video is
        // selected.
        if (_selectedVideo is null || Player.Source is null || !Player.NaturalDuration.HasTimeSpan) return;
        var total = Player.NaturalDuration.TimeSpan;
        var position = Player.Position;
        var progress = _progressStore.SaveProgress(_selectedVideo.Video.Id, position, total);
        // The store's result is written back to the item, so reselecting that video resumes from
        // this position.
        _selectedVideo.Progress = progress;
    }
}

using ZaltaTro.Core.Content;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Represents a single video entry in the grid, binding metadata from a
/// <see cref="TutorialVideo"/>.
/// </summary>
public sealed class VideoListItem
{
    /// <summary>
    /// Progress always starts as None. The caller is expected to set it after construction.
    /// </summary>
    public VideoListItem(TutorialVideo video, string displayTitle, string displayDesc, string thumbnailUrl)
    {
        Video = video;
        DisplayTitle = displayTitle;
        DisplayDesc = displayDesc;
        ThumbnailUrl = thumbnailUrl;
        Progress = VideoWatchProgress.None;
    }

    public TutorialVideo Video { get; }
    public string DisplayTitle { get; }
    public string DisplayDesc { get; }
    /// <summary>
    /// Duration, difficulty and category are read live from the wrapped video, not copied at
    /// construction.
    /// </summary>
    public string? Duration => Video.Duration;
    public string Difficulty => Video.Difficulty;
    public string Category => Video.Category;
    public string? ThumbnailUrl { get; }

    public VideoWatchProgress Progress { get; set; }
}

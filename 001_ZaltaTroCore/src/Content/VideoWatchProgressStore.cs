/*
 * Keeps per-video watch progress in a dictionary that is loaded once from a JSON file at
 * construction and written back in full on every save. The calculator turns a playback position
 * and duration into whole seconds, a rounded percent from 0 to 100 and a completed flag at 85
 * percent or more. SaveProgress updates the cache before writing, so GetProgress returns the new
 * value even if the write fails. A missing or unreadable file starts an empty cache, and write
 * failures of the caught kinds are ignored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Content;

/// <summary>
/// Watch-progress for tutorial videos: whole seconds watched, percent of the
/// duration, and a completed flag. Persisted locally in video_progress.json
/// under the user data folder.
///
/// Every SaveProgress call rewrites the whole file from the in-memory cache.
/// </summary>
public sealed record VideoWatchProgress(
    [property: JsonPropertyName("seconds")] int Seconds,
    [property: JsonPropertyName("percent")] int Percent,
    [property: JsonPropertyName("completed")] bool Completed)
{
    /// <summary>
    /// Returned by GetProgress for ids with no saved entry.
    /// </summary>
    public static readonly VideoWatchProgress None = new(0, 0, false);
}

public static class VideoWatchProgressCalculator
{
    public const int CompletedThresholdPercent = 85;

    public static VideoWatchProgress Compute(TimeSpan currentTime, TimeSpan duration)
    {
        // Negative positions count as 0 seconds, and 12.9 seconds floors to 12.
        var seconds = (int)Math.Floor(Math.Max(0, currentTime.TotalSeconds));
        // Worked case: 51 s of 60 s gives 85, which is completed, and 42.5 percent rounds away
        // from zero to 43. A zero or negative duration gives 0, and positions past the end clamp
        // to 100.
        var percent = duration <= TimeSpan.Zero
            ? 0
            : Math.Clamp((int)Math.Round(currentTime.TotalSeconds / duration.TotalSeconds * 100,
                MidpointRounding.AwayFromZero), 0, 100);
        return new VideoWatchProgress(seconds, percent, percent >= CompletedThresholdPercent);
    }
}

public sealed class VideoWatchProgressStore
{
    private readonly string _filePath;
    /// <summary>
    /// Keyed by video id; all reads come from here, not from the file.
    /// </summary>
    private Dictionary<string, VideoWatchProgress> _cache;

    public VideoWatchProgressStore() : this(DefaultFilePath()) { }

    public VideoWatchProgressStore(string filePath)
    {
        _filePath = filePath;
        _cache = Load(_filePath);
    }

    private static string DefaultFilePath()
    {
        return UserDataPaths.Combine("video_progress.json");
    }

    private static Dictionary<string, VideoWatchProgress> Load(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return new Dictionary<string, VideoWatchProgress>();

            var json = File.ReadAllText(filePath);
            // A file whose content is the JSON literal null deserializes to null and is replaced
            // by an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, VideoWatchProgress>>(json)
                ?? new Dictionary<string, VideoWatchProgress>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, VideoWatchProgress>();
        }
    }

    public VideoWatchProgress GetProgress(string videoId) =>
        _cache.TryGetValue(videoId, out var p) ? p : VideoWatchProgress.None;

    public VideoWatchProgress SaveProgress(string videoId, TimeSpan currentTime, TimeSpan duration)
    {
        var next = VideoWatchProgressCalculator.Compute(currentTime, duration);
        _cache[videoId] = next;
        Persist();
        return next;
    }

    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var serialized = JsonSerializer.Serialize(_cache, SerializerOptions);
            File.WriteAllText(_filePath, serialized);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort persistence: UI still has progress from the in-memory cache.
        }
    }

    /// <summary>
    /// Indented output only; the property names come from the JsonPropertyName attributes, giving
    /// "seconds", "percent" and "completed" per entry.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
}

namespace ZaltaTro.Core.Content;

/// <summary>
/// One tutorial video from the server's {@code videos} array.
/// Id, keys, category, difficulty and duration fall back to empty strings
/// when missing; the self-hosted URLs, YouTube id, thumbnail and series index
/// stay null when absent.
///
/// <para>
/// <list type="bullet">
///   <item><description>title_key / desc_key — server-side i18n keys</description></item>
///   <item><description>self_hosted_url — bilingual paths ({"en": ..., "zh": ...})</description></item>
///   <item><description>featured — bool</description></item>
///   <item><description>series_index — nullable int</description></item>
/// </list>
/// </para>
/// </summary>
public record TutorialVideo(
    string Id,
    string TitleKey,
    string DescKey,
    string? SelfHostedUrlEn,
    string? SelfHostedUrlZh,
    string? YoutubeId,
    string? Thumbnail,
    string Category,
    string Difficulty,
    string Duration,
    bool Featured = false,
    int? SeriesIndex = null);

/// <summary>
/// Raised by <see cref="VideoCenterClient"/> when the server returns a non-2xx
/// response. StatusCode lets the caller distinguish 401/403 (auth issue) from
/// 404 / 500 (server-side). Message is the user-facing string.
/// </summary>
public class VideoCenterException : Exception
{
    /// <summary>
    /// statusCode is the raw HTTP status; message is already resolved from the body or the
    /// fallback.
    /// </summary>
    public VideoCenterException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

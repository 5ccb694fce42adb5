/*
 * Fetches the tutorial video catalogue, either whole or for one category, and turns the JSON reply
 * into TutorialVideo records. Both public methods only build a relative path and hand it to
 * FetchAsync, which sends a GET through the injected api client. A non-success status becomes a
 * VideoCenterException carrying the status code and a message taken from the error body. A
 * successful body is read leniently: missing or wrongly typed fields become null, empty strings or
 * false, and a malformed body or a missing array gives an empty list instead of an error.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Content;

/// <summary>
/// Typed client for the tutorial video endpoint (GET /api/help/videos).
/// Requests go through the inner <see cref="FenvoRixApiClient"/>.
/// </summary>
public class VideoCenterClient : IVideoCenterClient
{
    private readonly FenvoRixApiClient _api;

    public VideoCenterClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>Fetch the entire tutorial catalogue.</summary>
    public async Task<IReadOnlyList<TutorialVideo>> GetAllVideosAsync()
    {
        return await FetchAsync("/api/help/videos");
    }

    /// <summary>Fetch the tutorial catalogue pre-filtered to a single category.</summary>
    public async Task<IReadOnlyList<TutorialVideo>> GetVideosByCategoryAsync(string category)
    {
        // The category is escaped, so "getting started" is sent as "getting%20started"; spaces,
        // '&' or '=' in it cannot break or extend the query string.
        var path = "/api/help/videos?category=" + Uri.EscapeDataString(category);
        return await FetchAsync(path);
    }

    private async Task<IReadOnlyList<TutorialVideo>> FetchAsync(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);
        // The body is read before the status check because both the error path and the success
        // path need it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // When the body has no usable detail, the fallback carries the numeric status, for
            // example "Failed to fetch tutorial videos (500)".
            var detail = ExtractDetailMessage(body, $"Failed to fetch tutorial videos ({(int)response.StatusCode})");
            throw new VideoCenterException((int)response.StatusCode, detail);
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // An object root that lacks "videos", or whose "videos" is not an array, counts as an
            // empty catalogue rather than a failure.
            if (!root.TryGetProperty("videos", out var videosProp) || videosProp.ValueKind != JsonValueKind.Array)
                return Array.Empty<TutorialVideo>();

            var videos = new List<TutorialVideo>();
            foreach (var v in videosProp.EnumerateArray())
            {
                // Entries that are not objects are skipped, so the result can be shorter than the
                // JSON array.
                if (v.ValueKind != JsonValueKind.Object) continue;

                string? selfHostedEn = null;
                string? selfHostedZh = null;
                // self_hosted_url must be an object with "en" and "zh" keys; a plain string there
                // leaves both URLs null.
                if (v.TryGetProperty("self_hosted_url", out var shUrl) &&
                    shUrl.ValueKind == JsonValueKind.Object)
                {
                    selfHostedEn = TryGetString(shUrl, "en");
                    selfHostedZh = TryGetString(shUrl, "zh");
                }

                // Id, keys, category, difficulty and duration fall back to empty strings, while
                // the YouTube id and thumbnail stay null when absent.
                videos.Add(new TutorialVideo(
                    Id: TryGetString(v, "id") ?? string.Empty,
                    TitleKey: TryGetString(v, "title_key") ?? string.Empty,
                    DescKey: TryGetString(v, "desc_key") ?? string.Empty,
                    SelfHostedUrlEn: selfHostedEn,
                    SelfHostedUrlZh: selfHostedZh,
                    YoutubeId: TryGetString(v, "youtube_id"),
                    Thumbnail: TryGetString(v, "thumbnail"),
                    Category: TryGetString(v, "category") ?? string.Empty,
                    Difficulty: TryGetString(v, "difficulty") ?? string.Empty,
                    Duration: TryGetString(v, "duration") ?? string.Empty,
                    Featured: TryGetBool(v, "featured"),
                    SeriesIndex: TryGetInt(v, "series_index")));
            }

            return videos;
        }
        catch (JsonException)
        {
            // A success response with an unparseable body also yields an empty list, so callers
            // see it the same way as an empty catalogue.
            return Array.Empty<TutorialVideo>();
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Only JSON strings count; a number such as 42 under "id" gives null, not "42".
        if (!obj.TryGetProperty(propertyName, out var p) || p.ValueKind != JsonValueKind.String)
            return null;
        return p.GetString();
    }

    private static bool TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var p))
            return false;
        // Any value other than JSON true, including the string "true" or the number 1, reads as
        // false.
        return p.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => false
        };
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var p) || p.ValueKind != JsonValueKind.Number)
            return null;
        // Numbers that do not fit an Int32 or are fractional, such as 2.5, give null instead of
        // throwing.
        return p.TryGetInt32(out var value) ? value : null;
    }

    /// <summary>
    /// Extracts the error message from an error body. Three shapes to handle:
    ///   { detail: { code, message } }   — structured detail object
    ///   { detail: "string" }            — plain string
    ///   { detail: [{msg, loc, type}] }  — validation error list
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // For a validation list such as [{"msg":"a"},{"msg":"b"},{"loc":1}], entries
                // without a string msg are dropped and the result is "a; b".
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                // An empty result, such as a list whose entries all lack msg, falls through to the
                // fallback.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException)
        {
            // Non-JSON body — return fallback
        }

        return fallback;
    }
}

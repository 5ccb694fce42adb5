using System.Net.Http.Json;
using System.Text.Json;
using ZaltaTro.Core.Diagnostics;

namespace ZaltaTro.Core.Content;

/// <summary>
/// Thin client for the <c>/api/help/*</c> + <c>/docs/help/{lang}/{slug}.md</c>
/// surface of the help back end.
/// <para>
/// Endpoint contract:
/// <list type="bullet">
///   <item><c>GET /api/help/products?search=…</c> → envelope <c>{ success, products[] }</c></item>
///   <item><c>GET /api/help/downloads?category=…&amp;goods_id=…</c> → envelope <c>{ success, items[] }</c></item>
///   <item><c>GET /docs/help/{lang}/{slug}.md</c> → raw markdown; when the
///         response is not markdown the request is retried with the lang segment
///         replaced by <c>en</c> (returns an empty string if both lookups miss)</item>
/// </list>
/// API errors are raised as <see cref="HelpCentreException"/> with the
/// HTTP status code attached.
/// </para>
/// </summary>
public class HelpCentreClient : IHelpCentreClient
{
    /// <summary>
    /// All requests go through this client with relative paths, so it must already supply the base
    /// address.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>Locale used as the article-level fallback when the caller's
    /// locale has no markdown body for a given slug.</summary>
    private const string FallbackLocale = "en";

    public HelpCentreClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>Fetches the Help Centre product list. Pass an empty
    /// <paramref name="query"/> to retrieve the unfiltered index.</summary>
    public async Task<IReadOnlyList<HelpProduct>> SearchProductsAsync(
        string? query = null)
    {
        var path = "/api/help/products";
        // An empty or null query sends no search parameter and fetches the full index.
        if (!string.IsNullOrEmpty(query))
            path += $"?search={Uri.EscapeDataString(query)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request).ConfigureAwait(false);
        // The body is read before the status check so an error response can supply its own detail
        // message.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var prefix = $"Failed to fetch help products ({(int)response.StatusCode})";
            throw new HelpCentreException((int)response.StatusCode, ExtractDetailMessage(body, prefix));
        }

        try
        {
            // Parse errors fall into the catch below. A body that parses but has no "products"
            // array, or a non-object root, is not a JsonException and behaves differently.
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("products", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<HelpProduct>();

            var result = new List<HelpProduct>();
            foreach (var item in arr.EnumerateArray())
            {
                // Non-object entries are skipped, so a partially malformed array still yields its
                // valid products.
                if (item.ValueKind != JsonValueKind.Object) continue;
                var downloads = new List<HelpProductDownload>();
                if (item.TryGetProperty("downloads", out var downloadsEl) && downloadsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var d in downloadsEl.EnumerateArray())
                    {
                        if (d.ValueKind != JsonValueKind.Object) continue;
                        // Missing ids become 0 and missing titles become empty. The other fields
                        // stay null so callers can tell absent from blank.
                        downloads.Add(new HelpProductDownload(
                            DownloadId:   TryGetInt(d, "download_id") ?? 0,
                            Title:        TryGetString(d, "title") ?? string.Empty,
                            Brief:        TryGetString(d, "brief"),
                            FileUrl:      TryGetString(d, "file_url"),
                            CategoryName: TryGetString(d, "category_name"),
                            CatId:        TryGetInt(d, "cat_id")));
                    }
                }
                result.Add(new HelpProduct(
                    Id:              TryGetInt(item, "id") ?? 0,
                    GoodsName:       TryGetString(item, "goods_name") ?? string.Empty,
                    GoodsBrief:      TryGetString(item, "goods_brief"),
                    GoodsSummary:    TryGetString(item, "goods_summary"),
                    CoverUrl:        TryGetString(item, "cover_url"),
                    CategoryName:    TryGetString(item, "category_name"),
                    CatId:           TryGetInt(item, "cat_id"),
                    Slug:            TryGetString(item, "slug"),
                    SortOrder:        TryGetInt(item, "sort_order"),
                    GroupName:       TryGetString(item, "group_name"),
                    DownloadCount:   TryGetInt(item, "download_count") ?? 0,
                    Downloads:       downloads));
            }
            return result;

        }
        catch (JsonException)
        {
            // Body parsing failed — return an empty list so the UI can show a graceful empty
            // state rather than crashing.
            return Array.Empty<HelpProduct>();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<HelpDownload>> GetDownloadsAsync(
        string? category = null,
        string? product = null)
    {
        var qs = new List<string>();
        if (!string.IsNullOrEmpty(category))
            qs.Add("category=" + Uri.EscapeDataString(category));
        if (!string.IsNullOrEmpty(product))
        {
            // Only numeric ids are passed on to the API; any other value is dropped.
            if (int.TryParse(product, out var id))
                qs.Add($"goods_id={id}");
        }
        var path = "/api/help/downloads";
        // Parameters are joined only when present, so no filters gives the bare path with no "?".
        if (qs.Count > 0) path += "?" + string.Join("&", qs);

        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var prefix = $"Failed to fetch help downloads ({(int)response.StatusCode})";
            throw new HelpCentreException((int)response.StatusCode, ExtractDetailMessage(body, prefix));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<HelpDownload>();

            var result = new List<HelpDownload>();
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                result.Add(new HelpDownload(
                    Id:           TryGetInt(item, "id") ?? 0,
                    Title:        TryGetString(item, "title") ?? string.Empty,
                    Brief:        TryGetString(item, "brief"),
                    FileUrl:      TryGetString(item, "file_url"),
                    CategoryName: TryGetString(item, "category_name"),
                    CatId:        TryGetInt(item, "cat_id"),
                    ReleaseTime:  TryGetString(item, "release_time")));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<HelpDownload>();
        }
    }

    /// <summary>Reads the article markdown body for the given slug + locale. When
    /// the server returns no markdown for the locale variant, the client
    /// transparently retries against the <see cref="FallbackLocale"/> variant.
    /// Returns an empty string only if both lookups miss, so the UI can
    /// distinguish a real "no body" from a transport error.</summary>
    public async Task<string> GetArticleMarkdownAsync(string slug, string lang)
    {
        var primary = await TryFetchMarkdownAsync(slug, lang).ConfigureAwait(false);
        if (primary is not null)
            return primary;

        // The fallback is skipped when lang is already the fallback locale, so at most two
        // requests are sent. The comparison ignores case, so "EN" does not retry.
        if (!string.Equals(lang, FallbackLocale, StringComparison.OrdinalIgnoreCase))
        {
            var fallback = await TryFetchMarkdownAsync(slug, FallbackLocale).ConfigureAwait(false);
            if (fallback is not null)
                return fallback;
        }
        // The empty string means both locales answered successfully but with non-markdown content.
        // Transport and HTTP errors throw instead.
        return string.Empty;
    }

    /// <summary>Returns the markdown body for <c>/docs/help/{lang}/{slug}.md</c>
    /// only when the response Content-Type is <c>text/markdown</c>; otherwise
    /// returns <c>null</c> so the caller can fall through to an alternative
    /// lookup. Unsuccessful responses raise <see cref="HelpCentreException"/>.</summary>
    private async Task<string?> TryFetchMarkdownAsync(string slug, string lang)
    {
        // Slug and lang are inserted into the path unescaped, so callers must pass path-safe
        // values.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/docs/help/{lang}/{slug}.md");
        using var response = await _api.SendAsync(request).ConfigureAwait(false);
        // A non-success status throws before the fallback locale can be tried. A 404 for the
        // primary locale therefore never reaches the English retry.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var fallback = $"Failed to fetch help article \"{slug}\" ({(int)response.StatusCode})";
            throw new HelpCentreException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var contentType = response.Content.Headers.ContentType?.MediaType;
        // Only the media type is checked, so a missing Content-Type counts as a miss.
        // "text/markdown; charset=…" passes because parameters are stripped.
        if (contentType is null || !contentType.StartsWith("text/markdown", StringComparison.OrdinalIgnoreCase))
            return null;

        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    // ------------------------------------------------------------
    // JSON helpers
    // ------------------------------------------------------------

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        // Accepts numbers and numeric strings, such as 5 or "5". Fractional or out-of-range values
        // and other kinds give null.
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
            _ => null
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        // Non-string values, including numbers and JSON null, give null rather than their text.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }

    /// <summary>Reads the human-readable error message out of an error body.
    /// Handles these shapes:
    /// <list type="bullet">
    ///   <item><c>{"detail": "..."}</c></item>
    ///   <item><c>{"detail": [{"msg": "...", "loc": [...], "type": "..."}]}</c></item>
    ///   <item><c>{"detail": {"message": "..."}}</c></item>
    /// </list>
    /// Falls back to <paramref name="fallback"/> when the body
    /// is empty or doesn't follow any of the known shapes.</summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty or non-JSON body throws JsonException, which is caught below and yields the
            // fallback.
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                switch (detail.ValueKind)
                {
                    case JsonValueKind.Object:
                        if (detail.TryGetProperty("message", out var msg))
                        {
                            // GetString throws InvalidOperationException for a non-string,
                            // non-null "message", which this catch does not handle.
                            var s = msg.GetString();
                            if (!string.IsNullOrEmpty(s)) return s;
                        }
                        break;
                    case JsonValueKind.String:
                    {
                        var s = detail.GetString();
                        if (!string.IsNullOrEmpty(s)) return s;
                        break;
                    }
                    case JsonValueKind.Array:
                    {
                        // Validation list. Join every "msg" field with
                        // "; " so the caller sees every failed field at once.
                        var msgs = detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var m)
                                && m.ValueKind == JsonValueKind.String
                                    ? m.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s));
                        // Validation entries without a string "msg" are dropped. If none remain,
                        // the join is empty and the fallback is used.
                        var joined = string.Join("; ", msgs!);
                        if (!string.IsNullOrEmpty(joined)) return joined;
                        break;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — fall through to the caller-supplied fallback.
        }
        // The fallback already includes the HTTP status, so a message is always available.
        return fallback;
    }
}

/*
 * Runs a global search as a GET to /api/search through the shared API client and flattens the
 * categorized JSON reply into SearchResult rows. SearchAsync builds the URL, sends the request and
 * parses the body. It then calls AddCategory once per known category, in a fixed order. Each call
 * names the JSON fields that become the title and the subtitle.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// HTTP/API-backed implementation of <see cref="ISearchClient"/>.
/// Queries the global /api/search endpoint and maps the categorized response
/// into a flat list of <see cref="SearchResult"/> items.
/// </summary>
public class SearchClient : ISearchClient
{
    private readonly FenvoRixApiClient _api;

    public SearchClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<SearchResult>> SearchAsync(string query, string? type = null)
    {
        // Both values are percent-escaped, so "a b&c" becomes "a%20b%26c" and cannot break the
        // query string.
        var url = $"/api/search?q={Uri.EscapeDataString(query)}";
        if (!string.IsNullOrEmpty(type))
        {
            url += $"&type={Uri.EscapeDataString(type)}";
        }

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await _api.SendAsync(request);
        // A non-success status throws here, before the body is read.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var root = JsonDocument.Parse(json).RootElement;

        var results = new List<SearchResult>();
        // A reply with no "results" property yields an empty list rather than an error.
        if (!root.TryGetProperty("results", out var categories))
        {
            return results;
        }

        // The order of these calls fixes the order of the output. Category keys not listed here
        // are ignored.
        AddCategory(categories, "devices", results, "name", "ip");
        AddCategory(categories, "alerts", results, "message", "severity");
        AddCategory(categories, "audit", results, "path", "method");
        AddCategory(categories, "config", results, "summary", "version_tag");
        AddCategory(categories, "knowledge", results, "title", "category");

        return results;
    }

    private static void AddCategory(
        JsonElement categories,
        string categoryKey,
        List<SearchResult> results,
        string titleField,
        string subtitleField)
    {
        // A missing category adds nothing. A category that is present must be a JSON array, or
        // EnumerateArray throws.
        if (!categories.TryGetProperty(categoryKey, out var items))
        {
            return;
        }

        foreach (var item in items.EnumerateArray())
        {
            // A missing id becomes 0, a missing or null title becomes "", and a missing subtitle
            // stays null. A present id must be a JSON number that fits an int, or GetInt32 throws.
            var id = item.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
            var title = item.TryGetProperty(titleField, out var titleProp) ? titleProp.GetString() ?? "" : "";
            var subtitle = item.TryGetProperty(subtitleField, out var subProp) ? subProp.GetString() : null;

            results.Add(new SearchResult(categoryKey, id, title, subtitle));
        }
    }
}

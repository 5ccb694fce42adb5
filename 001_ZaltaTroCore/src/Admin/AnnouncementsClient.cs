/*
 * Fetches announcements through the shared FenvoRixApiClient and maps each element of the returned
 * JSON array to an AnnouncementItem. A non-success status or a non-array root yields an empty
 * list, so a failed call looks the same to callers as having no announcements.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>Reads admin announcements (`GET /api/announcements`). Read-only.</summary>
public class AnnouncementsClient : IAnnouncementsClient
{
    private readonly FenvoRixApiClient _api;

    public AnnouncementsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<AnnouncementItem>> GetActiveAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/announcements");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return Array.Empty<AnnouncementItem>();
        }
        var body = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AnnouncementItem>();
        }
        var result = new List<AnnouncementItem>();
        foreach (var item in root.EnumerateArray())
        {
            // Absent fields take defaults: a missing or non-integer id becomes 0, title becomes
            // empty, and severity becomes "info". Pinned is true only for the JSON literal true,
            // so "true" as a string or 1 reads as false.
            result.Add(new AnnouncementItem(
                Id: item.TryGetProperty("id", out var id) && id.TryGetInt32(out var idVal) ? idVal : 0,
                Title: item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                Body: item.TryGetProperty("body", out var b) ? b.GetString() : null,
                Severity: item.TryGetProperty("severity", out var s) ? s.GetString() ?? "info" : "info",
                Pinned: item.TryGetProperty("pinned", out var p) && p.ValueKind == JsonValueKind.True,
                CreatedAt: item.TryGetProperty("created_at", out var c) ? c.GetString() : null));
        }
        return result;
    }
}

/*
 * Fetches the site list with a GET through the shared API client and maps each element of the JSON
 * array to a Site. The id and name fields are read strictly. Other fields fall back to null or
 * false when they are missing or JSON null, and the health counts fall back to zero.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Sites;

public class SitesClient : ISitesClient
{
    private readonly FenvoRixApiClient _api;

    public SitesClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<Site>> GetSitesAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/sites");
        var resp = await _api.SendAsync(req);
        // A non-success status throws HttpRequestException before the body is read.
        resp.EnsureSuccessStatusCode();
        string json = await resp.Content.ReadAsStringAsync();

        using JsonDocument doc = JsonDocument.Parse(json);
        var sites = new List<Site>();
        // The root must be a JSON array, or EnumerateArray throws InvalidOperationException.
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            int deviceCount = 0, onlineCount = 0, onlinePct = 0;
            // The health counts stay zero when health is absent or not an object, and each count
            // also needs a numeric value.
            if (el.TryGetProperty("health", out JsonElement h) && h.ValueKind == JsonValueKind.Object)
            {
                deviceCount = h.TryGetProperty("device_count", out JsonElement dc) && dc.ValueKind == JsonValueKind.Number ? dc.GetInt32() : 0;
                onlineCount = h.TryGetProperty("online_count", out JsonElement oc) && oc.ValueKind == JsonValueKind.Number ? oc.GetInt32() : 0;
                onlinePct = h.TryGetProperty("online_pct", out JsonElement op) && op.ValueKind == JsonValueKind.Number ? op.GetInt32() : 0;
            }
            // If id or name is missing, GetProperty throws KeyNotFoundException. Online is true
            // only for JSON true. IsSynced has three states: true, false for any other non-null
            // value, and null when the field is missing or null.
            sites.Add(new Site(
                Id: el.GetProperty("id").GetInt32(),
                Name: el.GetProperty("name").GetString()!,
                Location: el.TryGetProperty("location", out JsonElement loc) && loc.ValueKind != JsonValueKind.Null ? loc.GetString() : null,
                Status: el.TryGetProperty("status", out JsonElement stat) && stat.ValueKind != JsonValueKind.Null ? stat.GetString() : null,
                Online: el.TryGetProperty("online", out JsonElement onl) && onl.ValueKind == JsonValueKind.True,
                UpdatedAt: el.TryGetProperty("updated_at", out JsonElement ua) && ua.ValueKind != JsonValueKind.Null ? ua.GetDateTime() : null,
                TemplateId: el.TryGetProperty("template_id", out JsonElement tpl) && tpl.ValueKind != JsonValueKind.Null ? tpl.GetString() : null,
                IsSynced: el.TryGetProperty("is_synced", out JsonElement syn) && syn.ValueKind != JsonValueKind.Null ? syn.ValueKind == JsonValueKind.True : null,
                DeviceCount: deviceCount,
                OnlineCount: onlineCount,
                OnlinePct: onlinePct
            ));
        }
        return sites;
    }
}

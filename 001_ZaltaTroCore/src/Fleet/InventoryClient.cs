/*
 * Fetches one page of the tenant-wide asset list, chosen by limit and offset, and maps each
 * element of the response's "assets" array to an InventoryAsset. A non-success status throws from
 * EnsureSuccessStatusCode before the body is read. Only id, name and mac are read as required
 * keys; every other field becomes null when it is absent.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>GET /api/inventory/assets — tenant-wide asset list, including warranty
/// and licence status.</summary>
public class InventoryClient : IInventoryClient
{
    private readonly FenvoRixApiClient _api;

    public InventoryClient(FenvoRixApiClient api) => _api = api;

    public async Task<IReadOnlyList<InventoryAsset>> GetAssetsAsync(
        int limit = 100, int offset = 0)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get, $"/api/inventory/assets?limit={limit}&offset={offset}");
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        // The root must be a JSON object holding "assets", or GetProperty throws.
        var root = JsonDocument.Parse(json).RootElement;

        var assets = new List<InventoryAsset>();
        // An empty "assets" array yields an empty list. A missing key, or a value that is not an
        // array, throws.
        foreach (var item in root.GetProperty("assets").EnumerateArray())
        {
            // For the optional fields, a key that is present with a JSON null value also gives
            // null through GetString, so absent and null look the same.
            assets.Add(new InventoryAsset(
                item.GetProperty("id").GetInt32(),
                item.GetProperty("name").GetString(),
                item.GetProperty("mac").GetString(),
                item.TryGetProperty("ip", out var ip) ? ip.GetString() : null,
                item.TryGetProperty("model", out var model) ? model.GetString() : null,
                item.TryGetProperty("device_type", out var dt) ? dt.GetString() : null,
                item.TryGetProperty("status", out var st) ? st.GetString() : null,
                item.TryGetProperty("serial_number", out var sn) ? sn.GetString() : null,
                item.TryGetProperty("site_name", out var sn2) ? sn2.GetString() : null,
                item.TryGetProperty("warranty_status", out var ws) ? ws.GetString() : null,
                item.TryGetProperty("license_status", out var ls) ? ls.GetString() : null));
        }
        return assets;
    }
}

/*
 * Wraps the VLAN list, create and delete calls for one device behind a per-device cache keyed by
 * device id. Reads go through the cache, which calls FetchVlansAsync on a miss and keeps results
 * for twelve seconds. A successful create or delete drops that device's entry, and any event from
 * an optional realtime client clears every entry. Failed responses become VlanConfigException with
 * a message pulled from the error body by ExtractDetailMessage.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZaltaTro.Core.Async;

namespace ZaltaTro.Core.Config;

/// <summary>
/// VLAN management over the FenvoRix API's /api/vlan-config/* endpoints.
/// </summary>
public class VlanConfigClient : IVlanConfigClient
{
    /// <summary>
    /// Without an events client, cached lists go stale only until the TTL ends or a create or
    /// delete on this instance invalidates them.
    /// </summary>
    public VlanConfigClient(FenvoRixApiClient api)
        : this(api, null)
    {
    }

    // Cache VLAN list lookups so repeat callers never hammer the API. Create / Delete
    // invalidate the per-device entry on success.
    private readonly TtlMemoryCache<int, IReadOnlyList<Vlan>> _vlansCache = new(VlansCacheTtl);

    /// <summary>VLAN list cache TTL.</summary>
    private static readonly TimeSpan VlansCacheTtl = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Optionally subscribes to <paramref name="eventsClient"/> so that any received event
    /// clears the VLAN cache and the next consumer re-fetches fresh data.
    /// </summary>
    public VlanConfigClient(FenvoRixApiClient api, ZaltaTro.Core.Realtime.IEventsWebSocketClient? eventsClient)
    {
        _api = api;
        if (eventsClient is not null)
        {
            // The event payload is ignored: one event of any kind empties the cache for all
            // devices, not just the one it concerns.
            eventsClient.EventReceived += _ => _vlansCache.Clear();
        }
    }

    /// <summary>
    /// Each device id has its own cache entry, so a fetch for device 3 never serves or evicts
    /// device 7's list.
    /// </summary>
    public Task<IReadOnlyList<Vlan>> GetVlansAsync(int deviceId) =>
        _vlansCache.GetOrAddAsync(deviceId, () => FetchVlansAsync(deviceId));

    private async Task<IReadOnlyList<Vlan>> FetchVlansAsync(int deviceId)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/vlan-config/{deviceId}/vlans");
        var response = await _api.SendAsync(req);
        // The body is read before the status check so the error path can draw its detail from it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch VLANs ({(int)response.StatusCode})";
            throw new VlanConfigException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var rootEl = JsonDocument.Parse(body).RootElement;
            if (!rootEl.TryGetProperty("vlans", out var listEl) ||
                listEl.ValueKind != JsonValueKind.Array)
            {
                // A body lacking a "vlans" array is treated as a device with no VLANs, not as an
                // error.
                return Array.Empty<Vlan>();
            }

            var vlans = new List<Vlan>();
            foreach (var el in listEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Keys are tried in this order and the first usable integer wins; for
                // {"vid":"30","name":"lab"} the first two keys are absent, "vid" parses from its
                // string to 30, and the entry becomes VLAN 30 named "lab".
                var id = TryGetInt(el, "vlan_id") ?? TryGetInt(el, "vlan") ?? TryGetInt(el, "vid") ?? TryGetInt(el, "id");
                if (id is null) continue;
                var name = TryGetString(el, "vlan_name") ?? TryGetString(el, "name") ?? string.Empty;
                vlans.Add(new Vlan(id.Value, name));
            }
            return vlans;
        }
        catch (JsonException)
        {
            // Unparseable JSON on a success status yields an empty list, whereas a failure status
            // throws.
            return Array.Empty<Vlan>();
        }
    }

    public async Task CreateVlanAsync(int deviceId, VlanCreate vlan)
    {
        // The anonymous type's snake_case member names are serialized unchanged, so they set the
        // JSON field names the endpoint receives.
        var body = new
        {
            vlan_id = vlan.VlanId,
            name = vlan.Name,
        };
        var json = JsonSerializer.Serialize(body);
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/vlan-config/{deviceId}/vlans")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is only read when it is needed for an error message.
            var responseBody = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to create VLAN ({(int)response.StatusCode})";
            throw new VlanConfigException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        // Drop the cached list so the next GetVlansAsync refetches off the device's committed
        // state rather than handing the panel a pre-create snapshot.
        _vlansCache.Invalidate(deviceId);
    }

    public async Task DeleteVlanAsync(int deviceId, int vlanId)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/vlan-config/{deviceId}/vlans/{vlanId}");

        var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete VLAN {vlanId} ({(int)response.StatusCode})";
            throw new VlanConfigException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        // A failed delete throws before this line, so the cached list is kept when nothing
        // changed.
        _vlansCache.Invalidate(deviceId);
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        // Numbers outside Int32 or with a fraction, such as 4094.5, and strings such as "abc" give
        // null, letting the caller try its next key.
        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(v.GetString(), out var parsed) => parsed,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Extracts a human-readable message from a FastAPI-style error envelope. Recognises
    /// object, string and validation-array detail shapes and falls back to the supplied
    /// <paramref name="fallback"/> otherwise.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Shapes are checked in order: detail.message, then a plain string, then a list whose
            // "msg" texts are joined, so [{"msg":"a"},{"msg":"b"}] becomes "a; b".
            if (root.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.Object &&
                    detail.TryGetProperty("message", out var message))
                {
                    var text = message.GetString();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
                if (detail.ValueKind == JsonValueKind.String)
                {
                    var text = detail.GetString();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
                if (detail.ValueKind == JsonValueKind.Array)
                {
                    var parts = detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object &&
                                        item.TryGetProperty("msg", out var m) &&
                                        m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToArray();
                    if (parts.Length > 0) return string.Join("; ", parts);
                }
            }
        }
        catch (JsonException) { /* swallowed */ }
        // Reached for non-JSON bodies, a missing detail, or detail shapes that yield only empty
        // text.
        return fallback;
    }

    private readonly FenvoRixApiClient _api;
}

/*
 * Wraps a JSON HTTP API for sites, WireGuard configs and intersite routing rules. Each public
 * method builds a relative path and, where needed, a serialized body, then sends it through the
 * shared API client. ReadJsonAsync turns failure statuses into exceptions and success bodies into
 * a cloned JsonElement. Small static readers then map that element into records, treating missing
 * or mistyped fields as null, false, 0 or an empty list; only String throws when a value is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Gateway;

public sealed class GatewayClient : IGatewayClient
{
    /// <summary>
    /// Every request in this class is sent through this one instance, with a path relative to the
    /// site root.
    /// </summary>
    private readonly FenvoRixApiClient _api;
    public GatewayClient(FenvoRixApiClient api) => _api = api;

    public async Task<IReadOnlyList<GatewaySite>> GetSitesAsync()
    { var j = await GetJsonAsync("/api/sites"); return j.EnumerateArray().Select(ParseSite).ToList(); }
    public async Task<GatewaySite> CreateSiteAsync(string name, string location)
        => ParseSite(await SendJsonAsync(HttpMethod.Post, "/api/sites", new { name, location }));
    public async Task<GatewaySite> UpdateSiteAsync(int siteId, GatewaySiteWrite update)
        => ParseSite(await SendJsonAsync(HttpMethod.Put, $"/api/sites/{siteId}",
            new { name = update.Name, location = update.Location, lan_subnet = update.LanSubnet, lan_gateway = update.LanGateway }));
    public async Task DeleteSiteAsync(int siteId) => await SendNoContentAsync(HttpMethod.Delete, $"/api/sites/{siteId}");
    public async Task<WireGuardConfig> GetWireGuardConfigAsync(int siteId, string? excludeSubnet = null)
    {
        var path = $"/api/sites/{siteId}/wg-config" + (string.IsNullOrWhiteSpace(excludeSubnet) ? string.Empty : "?exclude_subnet=" + Uri.EscapeDataString(excludeSubnet));
        var j = await GetJsonAsync(path);
        // config, filename and site_name are required and raise JsonException when absent, while
        // every other field falls back to null, false or an empty list.
        return new(String(j, "config"), String(j, "filename"), String(j, "site_name"), NullableString(j, "vpn_address"), NullableString(j, "server_endpoint"), NullableString(j, "server_public_key"), Strings(j, "allowed_ips"), Bool(j, "intersite_enabled"), NullableString(j, "config_mode"), NullableString(j, "excluded_subnet"), Array(j, "warnings").Select(w => new GatewayWarning(NullableString(w, "type"), NullableString(w, "message"), w.TryGetProperty("details", out var d) ? d.Clone() : null)).ToList());
    }
    public async Task RequestRescanAsync(int siteId) => await SendNoContentAsync(HttpMethod.Post, $"/api/sites/{siteId}/rescan");
    public async Task<IntersiteStatus> GetIntersiteStatusAsync()
    { var j = await GetJsonAsync("/api/vpn/intersite"); return new(Bool(j, "enabled"), Int(j, "total_sites"), Int(j, "sites_with_lan"), Conflicts(j), Array(j, "routing_rules").Select(ParseRule).ToList()); }
    public async Task<IntersiteUpdateResult> UpdateIntersiteAsync(bool enabled)
    {
        try { var j = await SendJsonAsync(HttpMethod.Put, "/api/vpn/intersite", new { enabled }); return new(Bool(j, "ok"), Bool(j, "enabled")); }
        catch (GatewayException ex) when (ex.StatusCode == 409) { throw; }
    }
    public async Task RefreshIntersiteAsync() => await SendNoContentAsync(HttpMethod.Post, "/api/vpn/intersite/refresh");
    public async Task<IReadOnlyList<RoutingRule>> GetRoutingRulesAsync()
    { var j = await GetJsonAsync("/api/vpn/intersite/rules"); return Array(j, "rules").Select(ParseRule).ToList(); }
    /// <summary>
    /// Rules are sent as a bare JSON array, and each rule's id and site names are left out of the
    /// body.
    /// </summary>
    public async Task UpdateRoutingRulesAsync(IReadOnlyList<RoutingRule> rules)
        => await SendNoContentAsync(HttpMethod.Put, "/api/vpn/intersite/rules", rules.Select(r => new { source_site_id = r.SourceSiteId, dest_site_id = r.DestSiteId, action = r.Action }).ToList());

    private async Task<JsonElement> GetJsonAsync(string path) => await ReadJsonAsync(await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path)));
    private async Task<JsonElement> SendJsonAsync(HttpMethod method, string path, object body)
    {
        // Anonymous objects serialize with their property names exactly as written, so callers
        // spell snake_case names to match the wire format.
        var req = new HttpRequestMessage(method, path) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        return await ReadJsonAsync(await _api.SendAsync(req));
    }
    /// <summary>
    /// Without a body, no content is attached. The response is still read so that failure statuses
    /// raise exceptions, but any success body is thrown away.
    /// </summary>
    private async Task SendNoContentAsync(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        await ReadJsonAsync(await _api.SendAsync(req));
    }
    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        // The body is read before the status is checked, so a failure message can use the body's
        // detail field.
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = Detail(text, $"Gateway request failed ({(int)response.StatusCode})");
            // A 409 body's detail may be an object holding message and conflicts; when it is not
            // an object, those keys are looked up on the root instead. Without a message, the
            // generic failure text is used.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                using var doc = JsonDocument.Parse(text);
                var detail = doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.Object ? d : doc.RootElement;
                throw new IntersiteConflictException(NullableString(detail, "message") ?? msg, Conflicts(detail));
            }
            throw new GatewayException((int)response.StatusCode, msg);
        }
        // An empty or whitespace success body, such as a 204 reply, parses as an empty object, so
        // the readers see every field as missing. Cloning makes the element independent of its
        // document.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone();
    }
    /// <summary>
    /// lan_devices stays null when it is absent or not an array, so a missing list can be told
    /// apart from an empty one.
    /// </summary>
    private static GatewaySite ParseSite(JsonElement j) => new(Int(j, "id"), String(j, "name"), NullableString(j, "location"), Bool(j, "online"), NullableString(j, "last_seen"), NullableString(j, "wg_public_key"), NullableString(j, "wg_address"), NullableString(j, "wg_endpoint"), NullableString(j, "lan_subnet"), NullableString(j, "lan_gateway"), j.TryGetProperty("lan_devices", out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray().Select(x => (object)x.Clone()).ToList() : null, NullableString(j, "agent_version"), NullableString(j, "created_at"));
    /// <summary>
    /// A rule with no id gets null, but an id that is present and not an integer gets 0.
    /// </summary>
    private static RoutingRule ParseRule(JsonElement j) => new(j.TryGetProperty("id", out var id) ? Int(id) : null, Int(j, "source_site_id"), Int(j, "dest_site_id"), String(j, "action"), NullableString(j, "source_site_name"), NullableString(j, "dest_site_name"));
    private static IReadOnlyList<IntersiteConflict> Conflicts(JsonElement j) => Array(j, "conflicts").Select(x => new IntersiteConflict(NullableString(x, "site_a"), NullableString(x, "site_a_subnet"), NullableString(x, "site_b"), NullableString(x, "site_b_subnet"))).ToList();
    /// <summary>
    /// A missing key or a non-array value yields an empty list, so callers can enumerate the result
    /// without a null check.
    /// </summary>
    private static IReadOnlyList<JsonElement> Array(JsonElement j, string key) => j.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(x => x.Clone()).ToList() : new List<JsonElement>();
    /// <summary>
    /// Entries that are not strings are skipped, so ["a", 1, null] gives ["a"].
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement j, string key) => Array(j, key).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
    private static string String(JsonElement j, string key) => NullableString(j, key) ?? throw new JsonException("Missing " + key);
    private static string? NullableString(JsonElement j, string key) => j.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// <summary>
    /// Only a literal JSON true counts; "true", 1 or a missing key all give false.
    /// </summary>
    private static bool Bool(JsonElement j, string key) => j.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.True;
    private static int Int(JsonElement j, string key) => j.TryGetProperty(key, out var p) ? Int(p) : 0;
    /// <summary>
    /// Fractions and numbers outside the Int32 range give 0, for example 3.5 or 3000000000.
    /// </summary>
    private static int Int(JsonElement p) => p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 0;
    /// <summary>
    /// A body that is not JSON, or whose detail is not a string (such as an object or array), gives
    /// the fallback text.
    /// </summary>
    private static string Detail(string body, string fallback) { try { using var doc = JsonDocument.Parse(body); return NullableString(doc.RootElement, "detail") ?? fallback; } catch (JsonException) { return fallback; } }
}
/// <summary>
/// Timestamps and keys stay as the strings received, and LanDevices holds cloned JsonElement values
/// boxed as object.
/// </summary>
public record GatewaySite(int Id, string Name, string? Location, bool Online, string? LastSeen, string? WgPublicKey, string? WgAddress, string? WgEndpoint, string? LanSubnet, string? LanGateway, IReadOnlyList<object>? LanDevices, string? AgentVersion, string? CreatedAt);
public record GatewaySiteWrite(string? Name = null, string? Location = null, string? LanSubnet = null, string? LanGateway = null);

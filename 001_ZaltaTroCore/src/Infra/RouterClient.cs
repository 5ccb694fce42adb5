/*
 * Lists, adds, polls, deletes and configures routers through the shared FenvoRixApiClient. Each
 * public method builds an HttpRequestMessage and serializes any payload with Json. The private
 * SendAsync returns the body on success; otherwise it throws a RouterException with the server's
 * detail or error text, or a fallback carrying the status code. Replies are parsed with
 * JsonDocument and read through helpers that treat missing, JSON-null or mistyped fields as null,
 * leaving each caller to choose its default. A success body that is not valid JSON, or a list
 * without its items array, is raised with code 200, which tells such failures apart from HTTP
 * errors.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Router inventory and configuration client over <c>/api/routers</c>. Every call goes through
/// the shared FenvoRixApiClient; a non-success status becomes a RouterException carrying the HTTP
/// status code.
/// </summary>
public class RouterClient : IRouterClient
{
    /// <summary>
    /// Every request goes through this shared client with a relative path; the class keeps no other
    /// state.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public RouterClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Expects a JSON object with an "items" array. Total comes from "total" when the server sends
    /// it, else the item count; Online and Offline are counted here from each router's is_online,
    /// so a router never polled (null) is in neither.
    /// </summary>
    public async Task<RouterList> GetRoutersAsync()
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/routers"), "Failed to fetch router list");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var itemsElement)
                || itemsElement.ValueKind != JsonValueKind.Array)
            {
                // This is raised as a RouterException, not a JsonException, so it passes the catch
                // below unchanged, still with code 200.
                throw new RouterException(200, "Router list response is missing the 'items' envelope");
            }

            var routers = new List<Router>();
            foreach (var item in itemsElement.EnumerateArray())
            {
                // Non-object entries are skipped, so the router list can be shorter than the items
                // array.
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Name and Ip default to empty text. Polled state such as IsOnline, CPU, memory
                // and uptime stays null when the server has not reported it.
                routers.Add(new Router(
                    Id: TryGetInt(item, "id") ?? 0,
                    Name: TryGetString(item, "name") ?? "",
                    Ip: TryGetString(item, "ip") ?? "",
                    SnmpCommunity: TryGetString(item, "snmp_community"),
                    SnmpVersion: TryGetString(item, "snmp_version"),
                    Vendor: TryGetString(item, "vendor"),
                    Model: TryGetString(item, "model"),
                    SiteId: TryGetInt(item, "site_id"),
                    OrgId: TryGetInt(item, "org_id"),
                    CreatedAt: TryGetString(item, "created_at"),
                    IsOnline: TryGetBool(item, "is_online"),
                    CpuPercent: TryGetDouble(item, "cpu_percent"),
                    MemPercent: TryGetDouble(item, "mem_percent"),
                    UptimeSeconds: TryGetInt(item, "uptime_seconds"),
                    Hostname: TryGetString(item, "hostname"),
                    FirmwareVersion: TryGetString(item, "firmware_version"),
                    LastPolled: TryGetString(item, "last_polled")));
            }

            // Example: 3 items with is_online true, false and null, and no total field, give Total
            // 3, Online 1 and Offline 1; the null router counts in neither. A server total such as
            // 40 is kept even when only 3 items came back.
            var total = TryGetInt(root, "total") ?? routers.Count;
            return new RouterList(
                routers,
                total,
                routers.Count(r => r.IsOnline == true),
                routers.Count(r => r.IsOnline == false));
        }
        catch (JsonException jse)
        {
            throw new RouterException(200, $"Failed to parse router list response: {jse.Message}");
        }
    }

    public async Task AddRouterAsync(RouterCreate router)
    {
        // Unlike PushConfigAsync, every field is sent here, and null values go out as JSON null.
        var payload = new Dictionary<string, object?>
        {
            ["name"] = router.Name,
            ["ip"] = router.Ip,
            ["snmp_community"] = router.SnmpCommunity,
            ["snmp_version"] = router.SnmpVersion,
            ["vendor"] = router.Vendor,
            ["model"] = router.Model,
            ["site_id"] = router.SiteId,
        };
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/routers") { Content = Json(payload) };
        // The reply body is discarded; success is judged by the status alone.
        await SendAsync(req, "Failed to add router");
    }

    /// <summary>
    /// The poll result is read from the root object; the requested id stands in when the reply
    /// carries no router_id.
    /// </summary>
    public async Task<RouterPollResult> PollAsync(int id)
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/routers/{id}/poll"), $"Failed to poll router {id}");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // IsOnline here is a plain bool, so a missing or JSON-null is_online reads as offline.
            // The list's nullable IsOnline would report the same reply as unknown.
            return new RouterPollResult(
                RouterId: TryGetInt(root, "router_id") ?? id,
                Hostname: TryGetString(root, "hostname"),
                UptimeSeconds: TryGetInt(root, "uptime_seconds"),
                CpuPercent: TryGetDouble(root, "cpu_percent"),
                MemPercent: TryGetDouble(root, "mem_percent"),
                InterfaceCount: TryGetInt(root, "interface_count"),
                FirmwareVersion: TryGetString(root, "firmware_version"),
                IsOnline: root.TryGetProperty("is_online", out var on) && on.ValueKind == JsonValueKind.True);
        }
        catch (JsonException jse)
        {
            throw new RouterException(200, $"Failed to parse router poll response: {jse.Message}");
        }
    }

    public async Task DeleteAsync(int id)
    {
        // The reply body is ignored; only a non-success status throws.
        await SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/routers/{id}"), $"Failed to delete router {id}");
    }

    public async Task<RouterConfig> GetConfigAsync(int id)
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/api/routers/{id}/config"), $"Failed to fetch config for router {id}");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var dns = root.TryGetProperty("dns_servers", out var dnsEl) && dnsEl.ValueKind == JsonValueKind.Array
                ? dnsEl.EnumerateArray().Where(d => d.ValueKind == JsonValueKind.String).Select(d => d.GetString()!).ToArray()
                : Array.Empty<string>();
            // Required text fields default to empty text. WAN address, WAN gateway, DMZ and the
            // DHCP and UPnP toggles stay null when absent, so callers can tell unset from empty.
            return new RouterConfig(
                RouterId: TryGetInt(root, "router_id") ?? id,
                Name: TryGetString(root, "name") ?? "",
                Ip: TryGetString(root, "ip") ?? "",
                Vendor: TryGetString(root, "vendor") ?? "",
                Model: TryGetString(root, "model") ?? "",
                Hostname: TryGetString(root, "hostname") ?? "",
                LanIp: TryGetString(root, "lan_ip") ?? "",
                LanSubnet: TryGetString(root, "lan_subnet") ?? "",
                WanMode: TryGetString(root, "wan_mode") ?? "",
                WanIp: TryGetString(root, "wan_ip"),
                WanGateway: TryGetString(root, "wan_gateway"),
                DnsServers: dns,
                FirewallZone: TryGetString(root, "firewall_zone") ?? "",
                DhcpEnabled: TryGetBool(root, "dhcp_enabled"),
                UpnpEnabled: TryGetBool(root, "upnp_enabled"),
                DmzIp: TryGetString(root, "dmz_ip"));
        }
        catch (JsonException jse)
        {
            throw new RouterException(200, $"Failed to parse router config response: {jse.Message}");
        }
    }

    /// <summary>
    /// Only the fields set on <paramref name="config"/> are sent; a null field stays unchanged on
    /// the router.
    /// </summary>
    public async Task PushConfigAsync(int id, RouterConfigPush config)
    {
        // Keys are added only for non-null fields, so an all-null config sends the empty object
        // {}.
        var payload = new Dictionary<string, object?>();
        if (config.Hostname is not null) payload["hostname"] = config.Hostname;
        if (config.LanIp is not null) payload["lan_ip"] = config.LanIp;
        if (config.LanSubnet is not null) payload["lan_subnet"] = config.LanSubnet;
        if (config.WanMode is not null) payload["wan_mode"] = config.WanMode;
        if (config.WanIp is not null) payload["wan_ip"] = config.WanIp;
        if (config.WanGateway is not null) payload["wan_gateway"] = config.WanGateway;
        if (config.DnsServers is not null) payload["dns_servers"] = config.DnsServers;
        if (config.FirewallZone is not null) payload["firewall_zone"] = config.FirewallZone;
        // The toggles are nullable, so false is sent as JSON false; only null leaves the key out.
        if (config.DhcpEnabled is not null) payload["dhcp_enabled"] = config.DhcpEnabled;
        if (config.UpnpEnabled is not null) payload["upnp_enabled"] = config.UpnpEnabled;
        if (config.DmzIp is not null) payload["dmz_ip"] = config.DmzIp;

        // The partial body is sent with PUT to the config path, and the reply body is ignored.
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/routers/{id}/config") { Content = Json(payload) };
        await SendAsync(req, $"Failed to push config to router {id}");
    }

    private async Task<string> SendAsync(HttpRequestMessage request, string failure)
    {
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that the failure path can look for detail or
        // error in it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"{failure} ({(int)response.StatusCode})";
            // Example: a 422 whose body is {"detail":"bad ip"} throws with the message bad ip. An
            // empty 500 body throws Failed to add router (500).
            throw new RouterException((int)response.StatusCode, ExtractDetailMessage(body) ?? fallback);
        }
        return body;
    }

    /// <summary>
    /// Default serializer options leave dictionary keys as written, so the snake_case names reach
    /// the server unchanged.
    /// </summary>
    private static StringContent Json(object payload) =>
        new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

    private static int? TryGetInt(JsonElement el, string prop)
    {
        // Missing and JSON-null fields both give null. Numeric strings such as "30" are accepted,
        // while fractional or out-of-range numbers give null.
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var asInt))
            return asInt;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;
        return null;
    }

    private static double? TryGetDouble(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        // Strings are parsed with invariant culture, so 12.5 reads the same on every locale, and a
        // comma decimal gives null.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var asDouble))
            return asDouble;
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetDouble();
        return null;
    }

    /// <summary>
    /// Only JSON true or false; anything else, including a missing field, is null (not reported).
    /// </summary>
    private static bool? TryGetBool(JsonElement el, string prop)
    {
        // JSON null, strings such as "true" and numbers all give null, not false.
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement el, string prop)
    {
        // JSON null and non-string values, such as numbers, give null.
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static string? ExtractDetailMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-object body, such as a bare string or an array, yields null, so the caller's
            // fallback is used.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // detail is tried before error. A detail that is not a string, such as a validation
            // array, falls through to error.
            if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                return detail.GetString();
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
        }
        catch (JsonException)
        {
            // body is not JSON — caller falls back to a generic message.
        }
        return null;
    }
}

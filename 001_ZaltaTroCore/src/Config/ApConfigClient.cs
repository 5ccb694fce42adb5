/*
 * Reads and writes device configuration by numeric device ID: named config tabs, NAT rules, VPN
 * entries and the device password. Each public method builds an HttpRequestMessage under
 * /api/device-config/{deviceId}, passes it to the shared API client's SendAsync and checks the
 * status code. A non-success status becomes an ApConfigException carrying the numeric status and a
 * message that ExtractDetailMessage pulls from the body, or a fallback naming the operation and
 * status. The class holds no state besides the injected client.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Direct AP config API calls addressed by device ID.
/// All requests go through FenvoRixApiClient.SendAsync.
/// </summary>
public class ApConfigClient : IApConfigClient
{
    /// <summary>
    /// Every request goes through this client; it is set once in the constructor.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ApConfigClient(FenvoRixApiClient api) { _api = api; }

    // ──── Push (PUT /api/device-config/{id}/{tab}) ────────────────

    public async Task PushConfigAsync(int deviceId, string tab,
        JsonElement config)
    {
        // GET and PUT of a tab share this path, e.g. device 7 and tab "dhcp" give
        // /api/device-config/7/dhcp.
        var url = $"/api/device-config/{deviceId}/{tab}";
        // The content is nullable because the upnp branch below drops the body; every other tab
        // sends config's raw JSON text unchanged.
        HttpContent? content = new StringContent(
            config.GetRawText(),
            System.Text.Encoding.UTF8,
            "application/json");

        // UPnP on/off goes via query param, not body
        if (string.Equals(tab, "upnp", StringComparison.Ordinal)
            && config.TryGetProperty("enabled", out var enabled))
        {
            // A string value is sent bare and anything else as its JSON text: {"enabled": true}
            // gives "true", {"enabled": "on"} gives "on", and {"enabled": null} gives "null".
            // Device 7 then gets PUT /api/device-config/7/upnp?enabled=true. For the upnp tab,
            // config must be a JSON object, because TryGetProperty throws on other kinds. An upnp
            // config without enabled is sent as a normal body.
            var v = enabled.ValueKind == JsonValueKind.String
                ? enabled.GetString() : enabled.GetRawText();
            // Escaping keeps a value containing & or spaces from breaking the query string.
            url += "?enabled=" + Uri.EscapeDataString(v ?? string.Empty);
            content = null;
        }

        var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = content,
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, because a successful push returns nothing to the
            // caller.
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to push {tab} config ({(int)response.StatusCode})";
            // The caller gets the status as a number, e.g. 422, plus either the server's detail
            // text or "Failed to push dhcp config (422)".
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    // ──── Get (GET /api/device-config/{id}/{tab}) ────────────────

    public async Task<JsonElement> GetConfigAsync(int deviceId, string tab)
    {
        var request = new HttpRequestMessage(HttpMethod.Get,
            $"/api/device-config/{deviceId}/{tab}");

        var response = await _api.SendAsync(request);
        // The body is read before the status check so the same text serves both the error message
        // and the parsed result.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to load {tab} config ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        // A success body that is not valid JSON makes Parse throw JsonException out of this
        // method, whereas PushConfigAndGetResponseAsync returns an empty object instead.
        return JsonDocument.Parse(body).RootElement;
    }

    // ──── Push and return response body ─────────────────────────

    /// <summary>
    /// PUT a config and return the parsed JSON response body.
    /// </summary>
    public async Task<JsonElement> PushConfigAndGetResponseAsync(
        int deviceId, string tab, JsonElement config)
    {
        // The request is built exactly as in PushConfigAsync, including the upnp query-string
        // rule; this method differs only in returning the body.
        var url = $"/api/device-config/{deviceId}/{tab}";
        HttpContent? content = new StringContent(
            config.GetRawText(),
            System.Text.Encoding.UTF8,
            "application/json");

        if (string.Equals(tab, "upnp", StringComparison.Ordinal)
            && config.TryGetProperty("enabled", out var enabled))
        {
            var v = enabled.ValueKind == JsonValueKind.String
                ? enabled.GetString() : enabled.GetRawText();
            url += "?enabled=" + Uri.EscapeDataString(v ?? string.Empty);
            content = null;
        }

        var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = content,
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to push {tab} config ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        // Parse the response body as JSON; if it isn't JSON, return an empty object.
        try
        {
            return JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            // An empty success body, for instance, is not JSON, so the caller receives {} and can
            // probe it with TryGetProperty without a null check.
            return JsonDocument.Parse("{}").RootElement;
        }
    }

    // ──── NAT mutations ──────────────────────────────────────────

    public async Task CreateNatRuleAsync(int deviceId, JsonElement rule)
    {
        // The rule's raw JSON is posted unchanged to the nat collection; nothing is checked
        // locally, so shape errors show up only through the server's status and detail.
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"/api/device-config/{deviceId}/nat")
        {
            Content = new StringContent(
                rule.GetRawText(),
                System.Text.Encoding.UTF8,
                "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to create NAT rule ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    public async Task DeleteNatRuleAsync(int deviceId, string ruleName)
    {
        // The rule name is a path segment and is escaped: "web rule/2" becomes web%20rule%2F2, so
        // a slash cannot add a segment. The fallback message quotes the unescaped name.
        var request = new HttpRequestMessage(HttpMethod.Delete,
            $"/api/device-config/{deviceId}/nat/{Uri.EscapeDataString(ruleName)}");

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete NAT rule \"{ruleName}\" ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    // ──── VPN mutations ──────────────────────────────────────────

    public async Task CreateVpnEntryAsync(int deviceId, JsonElement entry)
    {
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"/api/device-config/{deviceId}/vpn")
        {
            Content = new StringContent(
                entry.GetRawText(),
                System.Text.Encoding.UTF8,
                "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to create VPN entry ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    // ──── Password ────────────────────────────────────────────────

    public async Task ChangeDevicePasswordAsync(int deviceId, string newPassword)
    {
        // The payload serializes to {"new_password":"..."}; a null password is sent as JSON null
        // rather than left out.
        var payload = new Dictionary<string, object?> { ["new_password"] = newPassword };
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"/api/device-config/{deviceId}/change-password")
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to change device password ({(int)response.StatusCode})";
            throw new ApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    // ──── Helpers ────────────────────────────────────────────────

    /// <summary>
    /// Extract a human-readable error message from a failure response.
    /// Returns detail.message, a string detail, or the joined detail[].msg
    /// entries when available, otherwise falls back to the caller-supplied message.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // Worked cases: {"detail":{"message":"Busy"}} gives Busy, and {"detail":"Not found"}
            // gives Not found. {"detail":[{"msg":"a"},{"loc":1},{"msg":"b"}]} gives "a; b",
            // because entries without a string msg are dropped. An empty or HTML body fails to
            // parse and lands in the catch.
            var json = JsonDocument.Parse(body).RootElement;
            if (json.TryGetProperty("detail", out var detail))
            {
                var errorDetail = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var msg)
                        => msg.GetString(),
                    JsonValueKind.String
                        => detail.GetString(),
                    JsonValueKind.Array
                        => string.Join("; ", detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var m)
                                && m.ValueKind == JsonValueKind.String
                                    ? m.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as an empty string detail or an array with no usable msg,
                // falls back rather than giving a blank message.
                if (!string.IsNullOrEmpty(errorDetail))
                {
                    return errorDetail;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // body wasn't JSON — caller's fallback stands
        }
        return fallback;
    }
}

/*
 * Wraps the WLC endpoints of the management API for listing, adding, polling and deleting
 * controllers, sending each request through one shared FenvoRixApiClient. Every method turns a
 * non-success status into a WlcException that carries the HTTP status code and, when the error
 * body has one, the server's "detail" or "error" text. Successful list and poll responses are read
 * with JsonDocument, and the TryGet helpers map absent, null or odd-typed optional fields to null
 * instead of failing. A body that is not valid JSON surfaces as a WlcException with status 200,
 * since the HTTP call itself succeeded.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;

namespace ZaltaTro.Core.Infra;

public class WlcClient : IWlcClient
{
    /// <summary>
    /// Every request from this class goes through this client.
    /// </summary>
    private FenvoRixApiClient _api;

    public WlcClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<Wlc>> GetWlcAsync()
    {
        // The path is relative, so the request works only against the base address the shared
        // client is configured with.
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/wlc");

        var response = await _api.SendAsync(req);
        // The body is read before the status check because both the error path and the parse path
        // need it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch WLC list ({(int)response.StatusCode})";
            var detail = ExtractDetailMessage(body) ?? fallback;
            throw new WlcException((int)response.StatusCode, detail);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Only an object envelope such as {"items":[...]} is accepted, so a bare top-level
            // array is reported as missing the envelope.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var itemsElement))
            {
                throw new WlcException(200, "WLC list response is missing the 'items' envelope");
            }

            var wlcs = new List<Wlc>();
            foreach (var item in itemsElement.EnumerateArray())
            {
                // The id, name, ip and vendor fields are read with GetProperty, so each item must
                // carry them; a JSON null name, ip or vendor becomes an empty string.
                var id = item.GetProperty("id").GetInt32();
                var name = item.GetProperty("name").GetString() ?? "";
                var ip = item.GetProperty("ip").GetString() ?? "";
                var vendor = item.GetProperty("vendor").GetString() ?? "";
                var site_name = TryGetString(item, "site_name");
                var site_id = TryGetInt(item, "site_id");
                var managed_ap_count = TryGetInt(item, "managed_ap_count");
                var online_ap_count = TryGetInt(item, "online_ap_count");
                var client_count = TryGetInt(item, "client_count");
                var rogue_ap_count = TryGetInt(item, "rogue_ap_count");
                var rf_util_2g = TryGetDouble(item, "rf_util_2g");
                var rf_util_5g = TryGetDouble(item, "rf_util_5g");
                // Only a literal JSON true counts as online, so a missing field, null or the
                // string "true" all give false.
                var is_online = item.TryGetProperty("is_online", out var on) && on.ValueKind == JsonValueKind.True;
                var last_polled = TryGetString(item, "last_polled");

                var wlc = new Wlc(
                    id, name, ip, vendor, 
                    site_name, site_id,
                    managed_ap_count, online_ap_count, client_count, rogue_ap_count,
                    rf_util_2g, rf_util_5g, 
                    is_online, last_polled);

                wlcs.Add(wlc);
            }
            return wlcs;
        }
        catch (JsonException jse)
        {
            throw new WlcException(200, $"Failed to parse WLC list response: {jse.Message}");
        }
    }

    public async Task AddWlcAsync(WlcCreate wlc)
    {
        var jsonContent = new StringContent(
            JsonSerializer.Serialize(new { name = wlc.Name, ip = wlc.Ip, vendor = wlc.Vendor, username = wlc.Username, password = wlc.Password, api_token = wlc.ApiToken, site_id = wlc.SiteId }),
            Encoding.UTF8,
            "application/json");

        var req = new HttpRequestMessage(HttpMethod.Post, "/api/wlc")
        {
            Content = jsonContent
        };

        var response = await _api.SendAsync(req);

        // The response body is read only on failure, so whatever a successful add returns is
        // ignored.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to add WLC ({(int)response.StatusCode})";
            var detail = ExtractDetailMessage(body) ?? fallback;
            throw new WlcException((int)response.StatusCode, detail);
        }
    }

    public async Task<WlcPollResult> PollAsync(int id)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/wlc/{id}/poll");

        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to poll WLC {id} ({(int)response.StatusCode})";
            var detail = ExtractDetailMessage(body) ?? fallback;
            throw new WlcException((int)response.StatusCode, detail);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // These fields are read straight off the root object, not from an items envelope as in
            // the list call.
            var managed_ap_count = TryGetInt(root, "managed_ap_count");
            var online_ap_count = TryGetInt(root, "online_ap_count");
            var client_count = TryGetInt(root, "client_count");
            var rogue_ap_count = TryGetInt(root, "rogue_ap_count");
            var rf_util_2g = TryGetDouble(root, "rf_util_2g");
            var rf_util_5g = TryGetDouble(root, "rf_util_5g");
            var is_online = root.TryGetProperty("is_online", out var on) && on.ValueKind == JsonValueKind.True;

            return new WlcPollResult(
                id,
                managed_ap_count, online_ap_count, client_count, rogue_ap_count,
                rf_util_2g, rf_util_5g, is_online);
        }
        catch (JsonException jse)
        {
            throw new WlcException(200, $"Failed to parse Poll WLC response: {jse.Message}");
        }
    }

    public async Task DeleteAsync(int id)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/wlc/{id}");

        var response = await _api.SendAsync(req);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete WLC {id} ({(int)response.StatusCode})";
            var detail = ExtractDetailMessage(body) ?? fallback;
            throw new WlcException((int)response.StatusCode, detail);
        }
    }

    private static int? TryGetInt(JsonElement el, string prop)
    {
        // Both an absent property and an explicit JSON null give null.
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        // Numeric strings are accepted, so "42" gives 42, while "4.2" fails int.TryParse, falls
        // through the Number check and ends as null.
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var asInt))
            return asInt;
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetInt32();
        return null;
    }
    private static double? TryGetDouble(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        // Parsing uses the invariant culture, so "12.5" gives 12.5 on any machine locale, while
        // "12,5" fails to parse and yields null.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var asInt))
            return asInt;
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetDouble();
        return null;
    }

    private static string? TryGetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        return v.GetString();
    }

    private static string? ExtractDetailMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // If "detail" is a JSON null, GetString returns null and the caller uses its fallback;
            // a non-string value throws, the catch below swallows it, and null is returned as
            // well.
            if (doc.RootElement.TryGetProperty("detail", out var detail))
                return detail.GetString();
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
        }
        catch
        {
            // body is not JSON — caller falls back to a generic message.
        }
        // Reached when the body is empty, not JSON, or has neither key, for example
        // {"message":"x"}.
        return null;
    }
}

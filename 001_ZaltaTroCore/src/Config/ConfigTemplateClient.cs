/*
 * Wraps the config-template endpoints in typed async calls to list, fetch, create-or-update,
 * delete and apply templates to devices. Each method builds an HttpRequestMessage under BasePath,
 * sends it through the injected FenvoRixApiClient and reads the whole body as a string. A
 * non-success status throws ConfigTemplateException with the numeric status and a message from
 * ExtractDetailMessage. Successful bodies are read with JsonDocument: ParseTemplate turns one JSON
 * object into a ConfigTemplate, and BuildPayload maps a ConfigTemplateCreate back to the
 * snake_case keys for writes. The class keeps no state besides the client, so calls need no set
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Client for /api/config-templates.
/// </summary>
public class ConfigTemplateClient : IConfigTemplateClient
{
    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// Relative route prefix. Model names are appended only after Uri.EscapeDataString, so a model
    /// "AX 10/B" becomes /api/config-templates/AX%2010%2FB and cannot add path segments.
    /// </summary>
    private const string BasePath = "/api/config-templates";

    public ConfigTemplateClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// A root that is not a JSON array yields an empty list, and a body that is not JSON at all
    /// yields an empty array. To the caller, both look the same as a server holding no templates.
    /// </summary>
    public async Task<IReadOnlyList<ConfigTemplate>> ListAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BasePath);
        using var response = await _api.SendAsync(request);
        // The body is read before the status check so that the error branch can pull a detail
        // message out of it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to list config templates ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var list = new List<ConfigTemplate>();
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    list.Add(ParseTemplate(item));
                }
            }
            return list;
        }
        catch (JsonException)
        {
            return System.Array.Empty<ConfigTemplate>();
        }
    }

    /// <summary>
    /// Unlike ListAsync, an unparseable success body here throws instead of returning an empty
    /// result.
    /// </summary>
    public async Task<ConfigTemplate> GetAsync(string model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{BasePath}/{System.Uri.EscapeDataString(model)}");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to get config template '{model}' ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            return ParseTemplate(doc.RootElement);
        }
        catch (JsonException)
        {
            // The status passed here is the success code (for example 200). Handlers that switch
            // on the code must not read it as an HTTP failure.
            throw new ConfigTemplateException((int)response.StatusCode,
                $"Config template '{model}' response was not valid JSON.");
        }
    }

    /// <summary>
    /// Posts the full template to the collection path itself, not to a per-model path, for both
    /// creating and updating.
    /// </summary>
    public async Task<ConfigTemplate> CreateOrUpdateAsync(ConfigTemplateCreate request)
    {
        var payload = BuildPayload(request);
        // With default serializer options, null dictionary values are written as explicit JSON
        // nulls, not left out. Every key from BuildPayload is therefore always present in the
        // request.
        var json = JsonSerializer.Serialize(payload);

        using var req = new HttpRequestMessage(HttpMethod.Post, BasePath)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to create/update config template '{request.Model}' ({(int)response.StatusCode})"));
        }

        try
        {
            return ParseTemplate(JsonDocument.Parse(body).RootElement);
        }
        catch (JsonException)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                $"Response for create/update config template '{request.Model}' was not valid JSON.");
        }
    }

    /// <summary>
    /// On success the body is read but ignored. It matters only as the source of the error message.
    /// </summary>
    public async Task DeleteAsync(string model)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete,
            $"{BasePath}/{System.Uri.EscapeDataString(model)}");
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to delete config template '{model}' ({(int)response.StatusCode})"));
        }
    }

    /// <summary>
    /// A null sections argument becomes the single section "wifi", while an empty list is sent as
    /// is. For ids 3 and 7 with no sections, the body is {"device_ids":[3,7],"sections":["wifi"]}.
    /// </summary>
    public async Task<ConfigTemplateApplyResponse> ApplyAsync(
        string model,
        IReadOnlyList<int> deviceIds,
        IReadOnlyList<string>? sections = null)
    {
        var payloadObj = new Dictionary<string, object?>
        {
            ["device_ids"] = deviceIds,
            ["sections"] = sections ?? new[] { "wifi" },
        };
        var json = JsonSerializer.Serialize(payloadObj);

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}/{System.Uri.EscapeDataString(model)}/apply")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new ConfigTemplateException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to apply config template '{model}' ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var results = new List<ConfigTemplateApplyResult>();
            // A missing or non-array "results" leaves the list empty. Per-item fields that are
            // absent fall back to 0 or "", and Detail stays null unless it is a JSON string.
            if (root.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    results.Add(new ConfigTemplateApplyResult(
                        DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                        Name: item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Status: item.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
                        Detail: item.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null));
                }
            }
            // Counts sent by the server win, and each one is computed from results only when its
            // key is absent. For example, statuses ok, error and ok with no count keys give Total
            // 3, Ok 2 and Failed 1. Any status other than exactly "ok", including "", counts as
            // failed.
            return new ConfigTemplateApplyResponse(
                Template: root.TryGetProperty("template", out var t) ? t.GetString() ?? model : model,
                Total: root.TryGetProperty("total", out var total) ? total.GetInt32() : results.Count,
                Ok: root.TryGetProperty("ok", out var okp) ? okp.GetInt32() : results.Count(r => r.Status == "ok"),
                Failed: root.TryGetProperty("failed", out var failed) ? failed.GetInt32() : results.Count(r => r.Status != "ok"),
                Results: results);
        }
        catch (JsonException)
        {
            // A success response whose body is not JSON is reported as every requested device
            // failing. Four ids give Total 4, Ok 0, Failed 4 and no per-device results.
            return new ConfigTemplateApplyResponse(model, deviceIds.Count, 0, deviceIds.Count, System.Array.Empty<ConfigTemplateApplyResult>());
        }
    }

    /// <summary>
    /// The keys here must match the ones ParseTemplate reads back. Vendor, OwnerId and CanEdit are
    /// read by ParseTemplate but never sent.
    /// </summary>
    private static Dictionary<string, object?> BuildPayload(ConfigTemplateCreate request)
    {
        return new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["device_type"] = request.DeviceType,
            ["default_port"] = request.DefaultPort,
            ["default_username"] = request.DefaultUsername,
            ["default_password"] = request.DefaultPassword,
            ["login_protocol"] = request.LoginProtocol,
            ["config_capabilities"] = request.ConfigCapabilities,
            ["notes"] = request.Notes,
            ["auto_apply"] = request.AutoApply,
            // WiFi
            ["wifi_2g_ssid"] = request.Wifi2gSsid,
            ["wifi_2g_password"] = request.Wifi2gPassword,
            ["wifi_2g_channel"] = request.Wifi2gChannel,
            ["wifi_2g_encryption"] = request.Wifi2gEncryption,
            ["wifi_2g_hidden"] = request.Wifi2gHidden,
            ["wifi_2g_bandwidth"] = request.Wifi2gBandwidth,
            ["wifi_2g_radio"] = request.Wifi2gRadio,
            ["wifi_5g_ssid"] = request.Wifi5gSsid,
            ["wifi_5g_password"] = request.Wifi5gPassword,
            ["wifi_5g_channel"] = request.Wifi5gChannel,
            ["wifi_5g_encryption"] = request.Wifi5gEncryption,
            ["wifi_5g_hidden"] = request.Wifi5gHidden,
            ["wifi_5g_bandwidth"] = request.Wifi5gBandwidth,
            ["wifi_5g_radio"] = request.Wifi5gRadio,
            ["wifi_2g_txpower"] = request.Wifi2gTxPower,
            ["wifi_5g_txpower"] = request.Wifi5gTxPower,
            ["wifi_2g_beacon"] = request.Wifi2gBeacon,
            ["wifi_5g_beacon"] = request.Wifi5gBeacon,
            ["wifi_2g_max_clients"] = request.Wifi2gMaxClients,
            ["wifi_5g_max_clients"] = request.Wifi5gMaxClients,
            // System
            ["time_reboot_enabled"] = request.TimeRebootEnabled,
            ["time_reboot_cron"] = request.TimeRebootCron,
            ["device_password"] = request.DevicePassword,
        };
    }

    /// <summary>
    /// Core fields fall back to defaults when their key is absent: 0 for id, "" for model, type,
    /// username and password, 80 for the port, and "http" for the protocol. These fields call
    /// GetString or GetInt32 without checking the value kind. A JSON number where a string is
    /// expected, or the reverse, throws InvalidOperationException, and the callers' JsonException
    /// handlers do not catch it.
    /// </summary>
    private static ConfigTemplate ParseTemplate(JsonElement doc)
    {
        // Str returns null for absent keys and for any value that is not a JSON string. A channel
        // sent as the number 6 therefore comes back as null, not "6".
        string? Str(string name) => doc.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        IReadOnlyList<string>? caps = null;
        if (doc.TryGetProperty("config_capabilities", out var capsEl) && capsEl.ValueKind == JsonValueKind.Array)
        {
            // A missing or non-array key gives null caps, while an empty array gives an empty
            // list. Null entries inside the array become "".
            caps = capsEl.EnumerateArray().Select(c => c.GetString() ?? "").ToList();
        }
        return new ConfigTemplate(
            Id: doc.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
            Model: doc.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "",
            DeviceType: doc.TryGetProperty("device_type", out var dt) ? dt.GetString() ?? "" : "",
            DefaultPort: doc.TryGetProperty("default_port", out var port) ? port.GetInt32() : 80,
            DefaultUsername: doc.TryGetProperty("default_username", out var u) ? u.GetString() ?? "" : "",
            DefaultPassword: doc.TryGetProperty("default_password", out var pw) ? pw.GetString() ?? "" : "",
            LoginProtocol: doc.TryGetProperty("login_protocol", out var proto) ? proto.GetString() ?? "http" : "http",
            Vendor: Str("vendor"),
            ConfigCapabilities: caps,
            Notes: Str("notes"),
            AutoApply: doc.TryGetProperty("auto_apply", out var aa) && aa.ValueKind == JsonValueKind.True,
            OwnerId: doc.TryGetProperty("owner_id", out var own) && own.ValueKind == JsonValueKind.Number ? own.GetInt32() : null,
            CanEdit: doc.TryGetProperty("can_edit", out var ce) && ce.ValueKind == JsonValueKind.True,
            Wifi2gSsid: Str("wifi_2g_ssid"),
            Wifi2gPassword: Str("wifi_2g_password"),
            Wifi2gChannel: Str("wifi_2g_channel"),
            Wifi2gEncryption: Str("wifi_2g_encryption"),
            Wifi2gHidden: Str("wifi_2g_hidden"),
            Wifi2gBandwidth: Str("wifi_2g_bandwidth"),
            Wifi2gRadio: Str("wifi_2g_radio"),
            Wifi5gSsid: Str("wifi_5g_ssid"),
            Wifi5gPassword: Str("wifi_5g_password"),
            Wifi5gChannel: Str("wifi_5g_channel"),
            Wifi5gEncryption: Str("wifi_5g_encryption"),
            Wifi5gHidden: Str("wifi_5g_hidden"),
            Wifi5gBandwidth: Str("wifi_5g_bandwidth"),
            Wifi5gRadio: Str("wifi_5g_radio"),
            Wifi2gTxPower: Str("wifi_2g_txpower"),
            Wifi5gTxPower: Str("wifi_5g_txpower"),
            Wifi2gBeacon: Str("wifi_2g_beacon"),
            Wifi5gBeacon: Str("wifi_5g_beacon"),
            Wifi2gMaxClients: Str("wifi_2g_max_clients"),
            Wifi5gMaxClients: Str("wifi_5g_max_clients"),
            TimeRebootEnabled: Str("time_reboot_enabled"),
            TimeRebootCron: Str("time_reboot_cron"),
            DevicePassword: Str("device_password"));
    }

    /// <summary>
    /// Recognizes three shapes of a "detail" field. {"detail":"Not found"} gives "Not found", and
    /// {"detail":{"message":"x"}} gives "x". {"detail":[{"msg":"a"},{"loc":1},{"msg":"b"}]} gives
    /// "a; b", because array items without a string msg are dropped. Any other shape, an empty
    /// result, or a body that is not JSON returns the fallback, which carries the operation name
    /// and status code.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                var extracted = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var em) && em.ValueKind == JsonValueKind.String
                                ? em.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An array whose items all lack msg joins to "", so it also falls through to the
                // fallback.
                if (!string.IsNullOrEmpty(extracted))
                {
                    return extracted!;
                }
            }
        }
        catch (JsonException)
        {
            // Fall back below if the body was not JSON or had an unexpected shape.
        }

        return fallback;
    }
}

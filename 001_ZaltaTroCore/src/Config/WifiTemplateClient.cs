/*
 * Wraps a REST resource of WiFi templates: list, fetch, create, update, delete, apply a template
 * to devices behind an access controller, and list a template's device bindings. Each public
 * method builds an HttpRequestMessage, sends it through the injected API client, reads the body as
 * a string and checks the status before parsing anything. The ParseTemplate, ParseContent and
 * ParseRadio chain turns response JSON into records, and the BuildContent, BuildRadio, BuildVap
 * and BuildSystem chain turns records back into dictionaries for JsonSerializer.
 * ExtractDetailMessage is shared by every error path to pull a server message out of a failed
 * response.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Client for the WiFi template endpoints under BasePath. Every call goes through the shared
/// FenvoRixApiClient. A non-success status always becomes a WifiTemplateException carrying the HTTP
/// status code. Parse failures are handled per method: list, apply and devices fall back to a
/// result, while get, create and update throw.
/// </summary>
public class WifiTemplateClient : IWifiTemplateClient
{
    /// <summary>
    /// Set once in the constructor and used for every request; the client holds no other mutable
    /// state.
    /// </summary>
    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// Routes are built by appending "/", "/{id}", "/{id}/devices" or "/{id}/apply/{acSn}" to this
    /// prefix. For example, template 7 resolves to "/api/wifi-templates/7".
    /// </summary>
    private const string BasePath = "/api/wifi-templates";

    public WifiTemplateClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<WifiTemplateInfo>> ListTemplatesAsync()
    {
        // The list and create routes end in a slash, while the single-item routes do not.
        var request = new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that a failed response's body can still be
        // searched for a detail message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to list WiFi templates ({(int)response.StatusCode})"));
        }

        try
        {
            // A root that is valid JSON but not an array, such as an object, yields an empty list
            // rather than an error.
            var root = JsonDocument.Parse(body).RootElement;
            var templates = new List<WifiTemplateInfo>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var doc in root.EnumerateArray())
                {
                    templates.Add(ParseTemplate(doc));
                }
            }
            return templates;
        }
        catch (JsonException)
        {
            // Malformed JSON returns an empty list, so callers cannot tell it apart from a server
            // that has no templates.
            return Array.Empty<WifiTemplateInfo>();
        }
    }

    public async Task<WifiTemplateInfo> GetTemplateAsync(int templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/{templateId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to get WiFi template {templateId} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseTemplate(doc);
        }
        catch (JsonException)
        {
            // The exception carries the response's own status code, so a 200 reply with a broken
            // body surfaces as a WifiTemplateException with code 200.
            throw new WifiTemplateException((int)response.StatusCode, $"WiFi template {templateId} response was not valid JSON.");
        }
    }

    public Task<WifiTemplateInfo> CreateTemplateAsync(WifiTemplateCreateRequest request)
    {
        // Create always sends all three keys, so a null Description is serialized as JSON null
        // rather than being left out.
        var payload = new Dictionary<string, object?>
        {
            ["name"] = request.Name,
            ["description"] = request.Description,
            ["content"] = BuildContent(request.Content),
        };
        return PostForTemplateAsync($"{BasePath}/", payload, "create WiFi template");
    }

    public Task<WifiTemplateInfo> UpdateTemplateAsync(int templateId, WifiTemplateUpdateRequest request)
    {
        // Only non-null fields are added, so this works as a partial update. A request with every
        // field null sends "{}".
        var payload = new Dictionary<string, object?>();
        if (request.Name is not null)
        {
            payload["name"] = request.Name;
        }
        if (request.Description is not null)
        {
            payload["description"] = request.Description;
        }
        if (request.Content is not null)
        {
            // Content is replaced as a whole: BuildContent sends the full radio list, not a merge
            // into the stored content.
            payload["content"] = BuildContent(request.Content);
        }
        return PutForTemplateAsync($"{BasePath}/{templateId}", payload, $"update WiFi template {templateId}");
    }

    public async Task DeleteTemplateAsync(int templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"{BasePath}/{templateId}");
        var response = await _api.SendAsync(request);
        // The body is read only to build the error message; a successful delete returns nothing.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to delete WiFi template {templateId} ({(int)response.StatusCode})"));
        }
    }

    public async Task<TemplateApplyResponse> ApplyTemplateAsync(int templateId, string acSn, IReadOnlyList<string> deviceMacs)
    {
        // The MAC list is serialized as a JSON array under "device_macs". The access controller is
        // named by acSn in the route, not in the body.
        var payload = new Dictionary<string, object?>
        {
            ["device_macs"] = deviceMacs,
        };
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}/{templateId}/apply/{acSn}")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to apply template {templateId} to {acSn} ({(int)response.StatusCode})"));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var results = new List<TemplateApplyResult>();
            // Without a "results" array the list stays empty, and the counts below then fall back
            // to zero unless the server sends them.
            if (root.TryGetProperty("results", out var resultsEl) && resultsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in resultsEl.EnumerateArray())
                {
                    results.Add(new TemplateApplyResult(
                        Mac: item.TryGetProperty("mac", out var macEl) ? macEl.GetString() ?? "" : "",
                        Success: item.TryGetProperty("success", out var succEl) && succEl.ValueKind == JsonValueKind.True,
                        CommId: item.TryGetProperty("comm_id", out var cidEl) ? cidEl.GetString() ?? "" : "",
                        Message: item.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : ""
                    ));
                }
            }
            // Server totals take priority, and each missing count is derived from the parsed
            // results. For example, with three results (two successes) and no "total", "ok" or
            // "failed" keys, the values are total 3, ok 2, failed 1. Server values are not checked
            // against the results.
            var total = root.TryGetProperty("total", out var totalEl) ? totalEl.GetInt32() : results.Count;
            var ok = root.TryGetProperty("ok", out var okEl) ? okEl.GetInt32() : results.Count(r => r.Success);
            var failed = root.TryGetProperty("failed", out var failEl) ? failEl.GetInt32() : results.Count(r => !r.Success);
            return new TemplateApplyResponse(
                TemplateId: root.TryGetProperty("template_id", out var idEl) ? idEl.GetInt32() : templateId,
                TemplateName: root.TryGetProperty("template_name", out var nameEl) ? nameEl.GetString() ?? "" : "",
                Total: total,
                Ok: ok,
                Failed: failed,
                Results: results
            );
        }
        catch (JsonException)
        {
            // An unparsable success body is reported as a full failure rather than an exception.
            // For example, four MACs become total 4, ok 0, failed 4, with no per-device results
            // and an empty template name.
            return new TemplateApplyResponse(templateId, "", deviceMacs.Count, 0, deviceMacs.Count, Array.Empty<TemplateApplyResult>());
        }
    }

    public async Task<TemplateDevicesResult> GetTemplateDevicesAsync(int templateId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/{templateId}/devices");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to list devices for template {templateId} ({(int)response.StatusCode})"));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var devices = new List<TemplateDeviceBinding>();
            // Without a "devices" array the result is an empty binding list carrying the template
            // id.
            if (root.TryGetProperty("devices", out var devicesEl) && devicesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in devicesEl.EnumerateArray())
                {
                    devices.Add(new TemplateDeviceBinding(
                        Mac: item.TryGetProperty("mac", out var macEl) ? macEl.GetString() ?? "" : "",
                        IsApplied: item.TryGetProperty("is_applied", out var appliedEl) && appliedEl.ValueKind == JsonValueKind.True,
                        AppliedAt: item.TryGetProperty("applied_at", out var atEl) && atEl.ValueKind == JsonValueKind.String && DateTime.TryParse(atEl.GetString(), out var at) ? at : null,
                        ErrorMsg: item.TryGetProperty("error_msg", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() : null
                    ));
                }
            }
            return new TemplateDevicesResult(
                TemplateId: root.TryGetProperty("template_id", out var idEl) ? idEl.GetInt32() : templateId,
                Devices: devices
            );
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty device list for the requested id, the same shape as a
            // template with no bindings.
            return new TemplateDevicesResult(templateId, Array.Empty<TemplateDeviceBinding>());
        }
    }

    /// <summary>
    /// Serializes the payload as a UTF-8 JSON body, then hands off to SendForTemplateAsync, which
    /// holds the status and parse handling shared with updates.
    /// </summary>
    private async Task<WifiTemplateInfo> PostForTemplateAsync(string route, Dictionary<string, object?> payload, string actionDescription)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, route)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        return await SendForTemplateAsync(request, actionDescription);
    }

    /// <summary>
    /// Same as PostForTemplateAsync except for the PUT verb; both expect the saved template to come
    /// back in the response.
    /// </summary>
    private async Task<WifiTemplateInfo> PutForTemplateAsync(string route, Dictionary<string, object?> payload, string actionDescription)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, route)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        return await SendForTemplateAsync(request, actionDescription);
    }

    /// <summary>
    /// Shared tail for create and update. A non-success status throws with the server detail or
    /// with a fallback built from actionDescription, such as "Failed to update WiFi template 5
    /// (404)". Invalid JSON in a success response also throws.
    /// </summary>
    private async Task<WifiTemplateInfo> SendForTemplateAsync(HttpRequestMessage request, string actionDescription)
    {
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new WifiTemplateException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to {actionDescription} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseTemplate(doc);
        }
        catch (JsonException)
        {
            // As in GetTemplateAsync, the code attached here is the success status of the response
            // that failed to parse.
            throw new WifiTemplateException((int)response.StatusCode, $"Response for '{actionDescription}' was not valid JSON.");
        }
    }

    private static WifiTemplateInfo ParseTemplate(JsonElement doc)
    {
        // A missing or non-object "content" becomes an empty radio list with no system block, so
        // WifiTemplateInfo.Content is never null.
        WifiTemplateContent content = doc.TryGetProperty("content", out var contentEl)
            && contentEl.ValueKind == JsonValueKind.Object
            ? ParseContent(contentEl)
            : new WifiTemplateContent(Array.Empty<RadioConfig>(), null);

        // Missing numeric fields default to 0 and missing strings default to "". A JSON null
        // string also becomes "" through the ?? fallback.
        int id = doc.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
        string name = doc.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        string description = doc.TryGetProperty("description", out var descEl) ? descEl.GetString() ?? "" : "";
        string created_by = doc.TryGetProperty("created_by", out var cbEl) ? cbEl.GetString() ?? "" : "";
        // Timestamps are kept only when present as strings that parse as dates. Anything else,
        // including an unparsable string, becomes null without raising an error.
        DateTime? created_at = doc.TryGetProperty("created_at", out var caEl) && caEl.ValueKind == JsonValueKind.String && DateTime.TryParse(caEl.GetString(), out var ca) ? ca : null;
        DateTime? updated_at = doc.TryGetProperty("updated_at", out var uaEl) && uaEl.ValueKind == JsonValueKind.String && DateTime.TryParse(uaEl.GetString(), out var ua) ? ua : null;
        int device_count = doc.TryGetProperty("device_count", out var dcEl) ? dcEl.GetInt32() : 0;

        return new WifiTemplateInfo(id, name, description, content, created_by, created_at, updated_at, device_count);
    }

    private static WifiTemplateContent ParseContent(JsonElement content)
    {
        var radios = new List<RadioConfig>();
        // Radios are parsed in array order. A missing or non-array "radios" gives an empty list.
        if (content.TryGetProperty("radios", out var radiosEl) && radiosEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var radioEl in radiosEl.EnumerateArray())
            {
                radios.Add(ParseRadio(radioEl));
            }
        }

        // System settings stay null unless "system" is a JSON object. Inside it, each field is
        // null unless it is a JSON string, so a numeric value is dropped.
        DeviceSystemConfig? system = null;
        if (content.TryGetProperty("system", out var sysEl) && sysEl.ValueKind == JsonValueKind.Object)
        {
            system = new DeviceSystemConfig(
                RebootEnable: sysEl.TryGetProperty("reboot_enable", out var reEl) && reEl.ValueKind == JsonValueKind.String ? reEl.GetString() : null,
                RebootSchedule: sysEl.TryGetProperty("reboot_schedule", out var rsEl) && rsEl.ValueKind == JsonValueKind.String ? rsEl.GetString() : null,
                WebPassword: sysEl.TryGetProperty("web_password", out var pwEl) && pwEl.ValueKind == JsonValueKind.String ? pwEl.GetString() : null
            );
        }

        return new WifiTemplateContent(radios, system);
    }

    private static RadioConfig ParseRadio(JsonElement r)
    {
        var vaps = new List<VapConfig>();
        // VAPs keep the order of the "vap" array. A radio without that array gets an empty VAP
        // list.
        if (r.TryGetProperty("vap", out var vapEl) && vapEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in vapEl.EnumerateArray())
            {
                vaps.Add(new VapConfig(
                    v.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "",
                    v.TryGetProperty("ssid", out var ssidEl) ? ssidEl.GetString() ?? "" : "",
                    v.TryGetProperty("encode", out var encEl) ? encEl.GetString() ?? "" : "",
                    v.TryGetProperty("password", out var pwEl) ? pwEl.GetString() ?? "" : "",
                    v.TryGetProperty("vlan_id", out var vlanEl) ? vlanEl.GetString() ?? "0" : "0",
                    v.TryGetProperty("enable", out var enEl) ? enEl.GetString() ?? "1" : "1",
                    v.TryGetProperty("ssid_hide", out var hideEl) ? hideEl.GetString() ?? "0" : "0",
                    v.TryGetProperty("bssid", out var bssidEl) && bssidEl.ValueKind == JsonValueKind.String ? bssidEl.GetString() : null
                ));
            }
        }

        return new RadioConfig(
            Radioid: r.TryGetProperty("radioid", out var ridEl) ? ridEl.GetString() ?? "" : "",
            Channel: r.TryGetProperty("channel", out var chEl) ? chEl.GetString() ?? "auto" : "auto",
            Power: r.TryGetProperty("power", out var pwrEl) ? pwrEl.GetString() ?? "20" : "20",
            Vap: vaps,
            Phymode: r.TryGetProperty("phymode", out var phyEl) && phyEl.ValueKind == JsonValueKind.String ? phyEl.GetString() : null,
            TxpowerPercent: r.TryGetProperty("txpower_percent", out var txEl) && txEl.ValueKind == JsonValueKind.String ? txEl.GetString() : null,
            CountryCode: r.TryGetProperty("country_code", out var ccEl) && ccEl.ValueKind == JsonValueKind.String ? ccEl.GetString() : null,
            MaxSta: r.TryGetProperty("max_sta", out var mxEl) && mxEl.ValueKind == JsonValueKind.String ? mxEl.GetString() : null,
            UserIsolate: r.TryGetProperty("user_isolate", out var uiEl) && uiEl.ValueKind == JsonValueKind.String ? uiEl.GetString() : null,
            ShortGi: r.TryGetProperty("short_gi", out var sgEl) && sgEl.ValueKind == JsonValueKind.String ? sgEl.GetString() : null,
            BeaconInterval: r.TryGetProperty("beacon_interval", out var biEl) && biEl.ValueKind == JsonValueKind.String ? biEl.GetString() : null,
            CoverageThreshold: r.TryGetProperty("coverage_threshold", out var ctEl) && ctEl.ValueKind == JsonValueKind.String ? ctEl.GetString() : null,
            FragmentThreshold: r.TryGetProperty("fragment_threshold", out var ftEl) && ftEl.ValueKind == JsonValueKind.String ? ftEl.GetString() : null,
            RtsThreshold: r.TryGetProperty("rts_threshold", out var rtEl) && rtEl.ValueKind == JsonValueKind.String ? rtEl.GetString() : null,
            Bandwidth: r.TryGetProperty("bandwidth", out var bwEl) && bwEl.ValueKind == JsonValueKind.String ? bwEl.GetString() : null
        );
    }

    /// <summary>
    /// Mirrors ParseContent for outgoing requests. "radios" is always present, even as an empty
    /// array, while "system" is left out when System is null.
    /// </summary>
    private static Dictionary<string, object?> BuildContent(WifiTemplateContent content)
    {
        var contentDict = new Dictionary<string, object?>
        {
            ["radios"] = content.Radios.Select(BuildRadio).ToList(),
        };
        if (content.System is not null)
        {
            contentDict["system"] = BuildSystem(content.System);
        }
        return contentDict;
    }

    private static Dictionary<string, object?> BuildRadio(RadioConfig radio)
    {
        // The four base keys are always sent. Each optional setting after them is added only when
        // it is non-null, so unset fields are omitted rather than sent as JSON null.
        var dict = new Dictionary<string, object?>
        {
            ["radioid"] = radio.Radioid,
            ["channel"] = radio.Channel,
            ["power"] = radio.Power,
            ["vap"] = radio.Vap.Select(BuildVap).ToList(),
        };
        // The same null-means-omit rule applies to each of the eleven optional radio keys. A
        // template parsed by ParseRadio and sent back therefore carries only the optional fields
        // that arrived as strings.
        if (radio.Phymode is not null)
        {
            dict["phymode"] = radio.Phymode;
        }
        if (radio.TxpowerPercent is not null)
        {
            dict["txpower_percent"] = radio.TxpowerPercent;
        }
        if (radio.CountryCode is not null)
        {
            dict["country_code"] = radio.CountryCode;
        }
        if (radio.MaxSta is not null)
        {
            dict["max_sta"] = radio.MaxSta;
        }
        if (radio.UserIsolate is not null)
        {
            dict["user_isolate"] = radio.UserIsolate;
        }
        if (radio.ShortGi is not null)
        {
            dict["short_gi"] = radio.ShortGi;
        }
        if (radio.BeaconInterval is not null)
        {
            dict["beacon_interval"] = radio.BeaconInterval;
        }
        if (radio.CoverageThreshold is not null)
        {
            dict["coverage_threshold"] = radio.CoverageThreshold;
        }
        if (radio.FragmentThreshold is not null)
        {
            dict["fragment_threshold"] = radio.FragmentThreshold;
        }
        if (radio.RtsThreshold is not null)
        {
            dict["rts_threshold"] = radio.RtsThreshold;
        }
        if (radio.Bandwidth is not null)
        {
            dict["bandwidth"] = radio.Bandwidth;
        }
        return dict;
    }

    private static Dictionary<string, object?> BuildVap(VapConfig vap)
    {
        // All seven base VAP keys are always written, including password; only bssid is optional.
        var dict = new Dictionary<string, object?>
        {
            ["id"] = vap.Id,
            ["ssid"] = vap.Ssid,
            ["encode"] = vap.Encode,
            ["password"] = vap.Password,
            ["vlan_id"] = vap.VlanId,
            ["enable"] = vap.Enable,
            ["ssid_hide"] = vap.SsidHide,
        };
        if (vap.Bssid is not null)
        {
            dict["bssid"] = vap.Bssid;
        }
        return dict;
    }

    private static Dictionary<string, object?> BuildSystem(DeviceSystemConfig system)
    {
        // Can return an empty dictionary: a non-null System with every field null is sent as
        // "system": {}.
        var dict = new Dictionary<string, object?>();
        if (system.RebootEnable is not null)
        {
            dict["reboot_enable"] = system.RebootEnable;
        }
        if (system.RebootSchedule is not null)
        {
            dict["reboot_schedule"] = system.RebootSchedule;
        }
        if (system.WebPassword is not null)
        {
            dict["web_password"] = system.WebPassword;
        }
        return dict;
    }

    /// <summary>
    /// Returns the server's error text when it can find one, and otherwise the caller's fallback. A
    /// body that is not JSON, such as an empty or HTML page, throws JsonException inside and ends
    /// at the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // Three shapes of "detail" are understood: an object with "message", a plain
                // string, or an array of objects with string "msg" fields. For example,
                // [{"msg":"a"},{"msg":"b"},{"x":1}] yields "a; b", because entries without a
                // string msg are skipped.
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty join result or a blank message falls through to the fallback, so the
                // exception text is never empty.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            // ignore
        }
        return fallback;
    }
}

/// <summary>
/// Shared by ParseContent and BuildContent. System is optional and defaults to null, which omits
/// the "system" key when the content is serialized.
/// </summary>
public record WifiTemplateContent(
    IReadOnlyList<RadioConfig> Radios,
    DeviceSystemConfig? System = null
);

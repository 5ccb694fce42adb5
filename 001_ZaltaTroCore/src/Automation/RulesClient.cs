/*
 * Maps rule operations and rule templates onto HTTP requests sent through the shared API client.
 * The pattern matches the runbook client: send, read the body, and on a non-success status throw
 * `RulesException` with the status and a message from `ExtractDetailMessage`. List reads still
 * degrade to empty lists on bad JSON. Reading, creating or editing a single rule throws instead,
 * since there is no sensible default rule to return. Trigger responses are handed back as raw
 * text.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Wraps the `/api/rules` CRUD, toggle/trigger, and `/api/rules/templates`
/// endpoints on the FenvoRix backend.
/// </summary>
public class RulesClient : IRulesClient
{
    /// <summary>
    /// The only state in the class, shared by every request method.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public RulesClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Returns an empty list for a non-array or non-JSON body, and skips entries that are not
    /// objects.
    /// </summary>
    public async Task<IReadOnlyList<Rule>> ListAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/rules");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch rules ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<Rule>();
            }

            var result = new List<Rule>();
            foreach (var item in doc.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                result.Add(ParseRule(item));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<Rule>();
        }
    }

    /// <summary>
    /// A success body that is not JSON still throws, carrying the success status code. The code on
    /// a `RulesException` therefore does not by itself mean the HTTP call failed.
    /// </summary>
    public async Task<Rule> GetAsync(int ruleId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/rules/{ruleId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch rule {ruleId} ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseRule(doc);
        }
        catch (JsonException)
        {
            throw new RulesException((int)response.StatusCode, "Rule response was not valid JSON");
        }
    }

    /// <summary>
    /// Returns the rule as parsed from the response, so its id and fields come from the server
    /// rather than from `rule`.
    /// </summary>
    public async Task<Rule> CreateAsync(RuleUpsert rule)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/rules")
        {
            Content = new StringContent(JsonSerializer.Serialize(ToPayload(rule)), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create rule ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseRule(doc);
        }
        catch (JsonException)
        {
            throw new RulesException((int)response.StatusCode, "Rule response was not valid JSON");
        }
    }

    /// <summary>
    /// Sends the full payload from `ToPayload`. Optional fields that are unset are left out of the
    /// body rather than sent as null.
    /// </summary>
    public async Task<Rule> EditAsync(int ruleId, RuleUpsert rule)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/rules/{ruleId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(ToPayload(rule)), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to edit rule {ruleId} ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseRule(doc);
        }
        catch (JsonException)
        {
            throw new RulesException((int)response.StatusCode, "Rule response was not valid JSON");
        }
    }

    public async Task DeleteAsync(int ruleId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/rules/{ruleId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete rule {ruleId} ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// The body is returned unparsed. A blank body becomes "{}", so callers always receive some
    /// JSON text.
    /// </summary>
    public async Task<string> TriggerAsync(int ruleId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/rules/{ruleId}/trigger");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to trigger rule {ruleId} ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        return string.IsNullOrWhiteSpace(body) ? "{}" : body;
    }

    /// <summary>
    /// Returns an empty list for a non-array or non-JSON body, and skips entries that are not
    /// objects.
    /// </summary>
    public async Task<IReadOnlyList<RuleTemplate>> GetTemplatesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/rules/templates");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch rule templates ({(int)response.StatusCode})";
            throw new RulesException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<RuleTemplate>();
            }

            var result = new List<RuleTemplate>();
            foreach (var item in doc.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                result.Add(ParseTemplate(item));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<RuleTemplate>();
        }
    }

    /// <summary>
    /// The four core keys are always sent and the four optional ones only when set. For example,
    /// with no trigger device and only action params given, the payload holds name, enabled,
    /// trigger_type, action_type and action_params.
    /// </summary>
    private static Dictionary<string, object?> ToPayload(RuleUpsert rule)
    {
        var payload = new Dictionary<string, object?>
        {
            ["name"] = rule.Name,
            ["enabled"] = rule.Enabled,
            ["trigger_type"] = rule.TriggerType,
            ["action_type"] = rule.ActionType
        };
        if (rule.TriggerDeviceId.HasValue)
        {
            payload["trigger_device_id"] = rule.TriggerDeviceId;
        }
        if (rule.TriggerParams != null)
        {
            payload["trigger_params"] = rule.TriggerParams;
        }
        if (rule.ActionDeviceId.HasValue)
        {
            payload["action_device_id"] = rule.ActionDeviceId;
        }
        if (rule.ActionParams != null)
        {
            payload["action_params"] = rule.ActionParams;
        }
        return payload;
    }

    /// <summary>
    /// Missing values fall back to 0, empty strings or null. Enabled is true only for a JSON
    /// `true`, and params are read by `TryGetObject`.
    /// </summary>
    private static Rule ParseRule(JsonElement doc) => new(
        TryGetInt(doc, "id") ?? 0,
        TryGetString(doc, "name") ?? string.Empty,
        doc.TryGetProperty("enabled", out var enabledProp) && enabledProp.ValueKind == JsonValueKind.True,
        TryGetString(doc, "trigger_type") ?? string.Empty,
        TryGetString(doc, "action_type") ?? string.Empty,
        TryGetInt(doc, "trigger_device_id"),
        TryGetInt(doc, "action_device_id"),
        TryGetObject(doc, "trigger_params"),
        TryGetObject(doc, "action_params"));

    /// <summary>
    /// Template ids are read as strings, so a numeric "id" becomes an empty string.
    /// </summary>
    private static RuleTemplate ParseTemplate(JsonElement doc) => new(
        TryGetString(doc, "id") ?? string.Empty,
        TryGetString(doc, "name") ?? string.Empty,
        TryGetString(doc, "trigger_type") ?? string.Empty,
        TryGetString(doc, "action_type") ?? string.Empty,
        TryGetString(doc, "description"));

    /// <summary>
    /// Accepts a number that fits in Int32 or a string that parses as one, such as "42"; anything
    /// else gives null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var n) => n,
            _ => null
        };
    }

    /// <summary>
    /// Only JSON strings count; any other kind gives null.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Each value is a cloned `JsonElement`, so it stays usable after the parsed document is gone.
    /// Values keep their JSON kind instead of being flattened to strings as runbook params are. A
    /// missing key or a non-object value gives null.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? TryGetObject(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var dict = new Dictionary<string, object?>();
        foreach (var kv in prop.EnumerateObject())
        {
            dict[kv.Name] = kv.Value.Clone();
        }
        return dict;
    }

    /// <summary>
    /// Takes "detail" as an object with "message", a plain string, or an array of objects whose
    /// "msg" texts are joined with "; ". Anything else, an empty join or a non-JSON body returns
    /// the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("detail", out var detailEl))
            {
                string? message = detailEl.ValueKind switch
                {
                    JsonValueKind.Object when detailEl.TryGetProperty("message", out var msgEl) => msgEl.GetString(),
                    JsonValueKind.String => detailEl.GetString(),
                    JsonValueKind.Array => string.Join("; ", detailEl.EnumerateArray().Select(item =>
                        item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                            ? msgEl.GetString()
                            : null).Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            // swallowed — fall through to fallback
        }
        return fallback;
    }
}

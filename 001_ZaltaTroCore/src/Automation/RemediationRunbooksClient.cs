/*
 * Sends remediation runbook requests through the shared API client and turns the JSON replies into
 * runbook, dry-run and execution records. Each network method builds one request, sends it through
 * `_api` and reads the body. On a non-success status it throws `RemediationException` with the
 * status code and a message taken from `ExtractDetailMessage`. On success it parses the body with
 * lenient helpers that turn missing or mistyped fields into defaults. A success body that is not
 * valid JSON gives empty or placeholder results rather than an exception. `ExecuteAsync` sends
 * nothing and only throws.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Wraps the remediation runbook CRUD, dry-run, and execution-history endpoints on
/// the FenvoRix backend.
/// </summary>
public class RemediationRunbooksClient : IRemediationRunbooksClient
{
    /// <summary>
    /// The only state in the class, shared by every request method.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public RemediationRunbooksClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Returns an empty list when the success body is not a JSON array or not valid JSON. Array
    /// entries that are not objects are skipped, so the list can be shorter than what the server
    /// sent.
    /// </summary>
    public async Task<IReadOnlyList<Runbook>> GetAllAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/remediation/runbooks");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so the error path can pull a detail message
        // from it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch remediation runbooks ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<Runbook>();
            }

            var result = new List<Runbook>();
            foreach (var item in doc.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                result.Add(ParseRunbook(item));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<Runbook>();
        }
    }

    /// <summary>
    /// Returns the new id only when "id" is a JSON number that fits in an int, so `{"id":"7"}`
    /// gives 0. A missing id or a non-JSON body also gives 0.
    /// </summary>
    public async Task<int> CreateAsync(RunbookUpsert runbook)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/remediation/runbooks")
        {
            Content = new StringContent(JsonSerializer.Serialize(ToPayload(runbook)), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create remediation runbook ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return doc.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number && idProp.TryGetInt32(out var id)
                ? id
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The body is read only on failure; a successful response is not inspected.
    /// </summary>
    public async Task UpdateAsync(int runbookId, RunbookUpsert runbook)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/remediation/runbooks/{runbookId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(ToPayload(runbook)), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update remediation runbook {runbookId} ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task DeleteAsync(int runbookId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/remediation/runbooks/{runbookId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete remediation runbook {runbookId} ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// A success body that is not valid JSON gives a result with no execution id, status "unknown",
    /// no action results and an explanatory message, instead of throwing.
    /// </summary>
    public async Task<DryRunResult> TestAsync(int runbookId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/remediation/test/{runbookId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to dry-run remediation runbook {runbookId} ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseDryRunResult(doc);
        }
        catch (JsonException)
        {
            return new DryRunResult(null, "unknown", Array.Empty<RemediationActionResult>(), "Dry-run response was not valid JSON");
        }
    }

    /// <summary>
    /// This method is not async, so the exception is thrown at the call itself rather than from the
    /// returned task. It never sends a request, and its status code of 0 is not a real HTTP status.
    /// </summary>
    public Task ExecuteAsync(int runbookId)
    {
        throw new RemediationException(
            0,
            $"Cannot execute runbook {runbookId}: the FenvoRix backend has no on-demand real-execution endpoint for remediation runbooks. " +
            "POST /api/remediation/test/{id} always runs in dry-run mode (hardcoded server-side); real execution is triggered only automatically by anomaly detection, not by any HTTP call a client can make. Use TestAsync to preview this runbook instead.");
    }

    /// <summary>
    /// `limit` goes into the query string as given. Missing ids become 0, missing strings become
    /// empty or "unknown", and "result" keeps its raw JSON text of any kind, so a JSON null arrives
    /// as the text "null".
    /// </summary>
    public async Task<IReadOnlyList<RemediationExecution>> GetExecutionsAsync(int limit = 100)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/remediation/executions?limit={limit}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch remediation execution history ({(int)response.StatusCode})";
            throw new RemediationException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<RemediationExecution>();
            }

            var result = new List<RemediationExecution>();
            foreach (var item in doc.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                result.Add(new RemediationExecution(
                    TryGetInt(item, "id") ?? 0,
                    TryGetInt(item, "runbook_id") ?? 0,
                    TryGetString(item, "runbook_name"),
                    TryGetString(item, "device_id") ?? string.Empty,
                    TryGetString(item, "device_type") ?? string.Empty,
                    TryGetString(item, "alert_type") ?? string.Empty,
                    TryGetString(item, "status") ?? "unknown",
                    TryGetString(item, "executed_at"),
                    TryGetString(item, "completed_at"),
                    item.TryGetProperty("result", out var resultProp) ? resultProp.GetRawText() : null));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<RemediationExecution>();
        }
    }

    /// <summary>
    /// Maps the upsert onto the snake_case keys the endpoints take. Null `Description` or
    /// `TriggerThreshold` values stay in the dictionary as nulls, while an action with null
    /// `Params` is sent with an empty params object.
    /// </summary>
    private static Dictionary<string, object?> ToPayload(RunbookUpsert runbook) => new()
    {
        ["name"] = runbook.Name,
        ["description"] = runbook.Description,
        ["trigger_device_type"] = runbook.TriggerDeviceType,
        ["trigger_alert_type"] = runbook.TriggerAlertType,
        ["trigger_threshold"] = runbook.TriggerThreshold,
        ["actions"] = runbook.Actions.Select(a => new Dictionary<string, object?>
        {
            ["type"] = a.Type,
            ["params"] = a.Params ?? new Dictionary<string, object?>()
        }).ToList(),
        ["enabled"] = runbook.Enabled,
        ["cooldown_minutes"] = runbook.CooldownMinutes
    };

    /// <summary>
    /// Builds a runbook from one JSON object with defaults for missing fields. "actions" may be a
    /// real array or a string holding an array, such as `"[{\"type\":\"restart\"}]"`. Action
    /// entries that are not objects or have no "type" are dropped. Every param value is flattened
    /// with `ToString`, so `{"retries":3,"mode":"soft"}` becomes "3" and "soft".
    /// </summary>
    private static Runbook ParseRunbook(JsonElement item)
    {
        var actions = new List<RemediationAction>();
        if (item.TryGetProperty("actions", out var actionsProp))
        {
            // The actions value may also arrive as a JSON-encoded string; parse it in that case.
            JsonElement actionsArray = actionsProp;
            if (actionsProp.ValueKind == JsonValueKind.String)
            {
                try
                {
                    actionsArray = JsonDocument.Parse(actionsProp.GetString() ?? "[]").RootElement;
                }
                catch (JsonException)
                {
                    // A default `JsonElement` has kind Undefined, so the array check below fails
                    // and the runbook ends up with no actions.
                    actionsArray = default;
                }
            }

            if (actionsArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var actionElement in actionsArray.EnumerateArray())
                {
                    if (actionElement.ValueKind != JsonValueKind.Object
                        || !actionElement.TryGetProperty("type", out var typeProp))
                    {
                        continue;
                    }

                    IReadOnlyDictionary<string, object?>? parsedParams = null;
                    if (actionElement.TryGetProperty("params", out var paramsProp) && paramsProp.ValueKind == JsonValueKind.Object)
                    {
                        var dict = new Dictionary<string, object?>();
                        foreach (var kv in paramsProp.EnumerateObject())
                        {
                            dict[kv.Name] = kv.Value.ToString();
                        }
                        parsedParams = dict;
                    }

                    actions.Add(new RemediationAction(typeProp.GetString() ?? string.Empty, parsedParams));
                }
            }
        }

        // Unset fields fall back to device type "any" and a 60-minute cooldown. Enabled is true
        // only for a JSON `true`, so the string "true" reads as disabled.
        return new Runbook(
            TryGetInt(item, "id") ?? 0,
            TryGetString(item, "name") ?? string.Empty,
            TryGetString(item, "description"),
            TryGetString(item, "trigger_device_type") ?? "any",
            TryGetString(item, "trigger_alert_type") ?? string.Empty,
            TryGetDouble(item, "trigger_threshold"),
            actions,
            item.TryGetProperty("enabled", out var enabledProp) && enabledProp.ValueKind == JsonValueKind.True,
            TryGetInt(item, "cooldown_minutes") ?? 60,
            TryGetInt(item, "owner_id"),
            TryGetString(item, "last_run_at"),
            TryGetString(item, "last_run_status"));
    }

    /// <summary>
    /// Keeps each action result object whole as raw text with its "type" alongside, defaulting to
    /// "unknown". The message prefers "reason" and falls back to "error".
    /// </summary>
    private static DryRunResult ParseDryRunResult(JsonElement doc)
    {
        var actionResults = new List<RemediationActionResult>();
        if (doc.TryGetProperty("action_results", out var resultsProp) && resultsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in resultsProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var type = TryGetString(item, "type") ?? "unknown";
                // Action results vary by action type, so the whole object is kept as raw JSON.
                actionResults.Add(new RemediationActionResult(type, item.GetRawText()));
            }
        }

        return new DryRunResult(
            TryGetInt(doc, "execution_id"),
            TryGetString(doc, "status") ?? "unknown",
            actionResults,
            TryGetString(doc, "reason") ?? TryGetString(doc, "error"));
    }

    /// <summary>
    /// Accepts a number that fits in Int32 or a string that parses as one. For example "42" gives
    /// 42, while 3.5 and 3000000000 give null.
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
    /// Numeric strings are parsed with the invariant culture, so "1.5" reads as 1.5 whatever the
    /// machine's locale.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
            _ => null
        };
    }

    /// <summary>
    /// Only JSON strings count; a number or boolean under the name gives null, not its text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Reads "detail" in three shapes: an object with "message", a plain string, or an array of
    /// objects whose "msg" texts are joined with "; ". For example `[{"msg":"a"},{"msg":"b"}]`
    /// gives "a; b". An empty or non-JSON body throws `JsonException` inside, which leads to the
    /// fallback.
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
                // An empty result, such as an array with no "msg" entries, also falls back.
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

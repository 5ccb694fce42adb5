/*
 * Wraps calls to an AI configuration command service: free text is parsed into a command, a
 * command is confirmed or rejected by id, and history and suggestion lists are fetched. Each
 * public method builds a request, sends it through the shared api client and reads the body as a
 * string. On a non-success status it throws AiConfigAssistantException with the status code and a
 * message taken from the body's "detail" field. Success bodies are read with the TryGet helpers,
 * which return null for missing or mistyped properties, so absent fields fall back to defaults.
 * Unreadable JSON makes parse, confirm and reject throw, while history and suggestions return an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Ai;

public class AiConfigAssistantClient : IAiConfigAssistantClient
{
    private readonly FenvoRixApiClient _api;

    public AiConfigAssistantClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<AiConfigCommand> ParseAsync(string text)
    {
        // Whitespace-only text is rejected before any request is sent, and status 0 marks an error
        // raised here rather than one taken from a response.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new AiConfigAssistantException(0, "Command text cannot be empty.");
        }

        const string path = "/api/ai/config/parse";
        // The body is a one-property JSON object, for example {"text":"turn off port 3"}.
        var body = JsonSerializer.Serialize(new Dictionary<string, object?> { ["text"] = text });
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);
        // The body is read before the status check so that error responses can supply their detail
        // message.
        var resultjson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // For example, a 422 response with no usable detail gives "Failed to parse command
            // (422)".
            var fallback = $"Failed to parse command ({(int)response.StatusCode})";
            throw new AiConfigAssistantException(
                (int)response.StatusCode,
                ExtractDetailMessage(resultjson, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(resultjson);
            return ParseCommand(doc.RootElement);
        }
        catch (JsonException)
        {
            // The status code passed here is the successful one, because only reading the body
            // failed.
            throw new AiConfigAssistantException((int)response.StatusCode, "Parse succeeded but the response could not be read.");
        }
    }

    public async Task<AiConfigConfirmResult> ConfirmAsync(int commandId)
    {
        // The command id goes only into the path, and the request has no body.
        var path = $"/api/ai/config/confirm/{commandId}";
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        using var response = await _api.SendAsync(request);
        var resultjson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to confirm command {commandId} ({(int)response.StatusCode})";
            throw new AiConfigAssistantException(
                (int)response.StatusCode,
                ExtractDetailMessage(resultjson, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(resultjson);
            var root = doc.RootElement;
            // A missing "result" leaves a default element of Undefined kind, which
            // ParseExecutionResult turns into an empty result with zero counts.
            var execution = root.TryGetProperty("result", out var resp)
                ? resp
                : default;

            // The server's id and status take priority, and the requested id and "unknown" are
            // used when they are missing or of the wrong type.
            return new AiConfigConfirmResult(
                TryGetInt(root, "id") ?? commandId,
                TryGetString(root, "status") ?? "unknown",
                ParseExecutionResult(execution));
        }
        catch (JsonException)
        {
            throw new AiConfigAssistantException((int)response.StatusCode, "Confirm succeeded but the response could not be read.");
        }
    }

    public async Task<AiConfigRejectResult> RejectAsync(int commandId)
    {
        var path = $"/api/ai/config/reject/{commandId}";
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        using var response = await _api.SendAsync(request);
        var resultjson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to reject command {commandId} ({(int)response.StatusCode})";
            throw new AiConfigAssistantException(
                (int)response.StatusCode,
                ExtractDetailMessage(resultjson, fallback));
        }

        try
        {
            using var doc = JsonDocument.Parse(resultjson);
            var root = doc.RootElement;
            // A missing status defaults to "rejected" because the request itself succeeded.
            return new AiConfigRejectResult(
                TryGetInt(root, "id") ?? commandId,
                TryGetString(root, "status") ?? "rejected");
        }
        catch (JsonException)
        {
            throw new AiConfigAssistantException((int)response.StatusCode, "Reject succeeded but the response could not be read.");
        }
    }

    public async Task<IReadOnlyList<AiConfigCommand>> GetHistoryAsync()
    {
        const string path = "/api/ai/config/history";
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request);
        var resultjson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to load command history ({(int)response.StatusCode})";
            throw new AiConfigAssistantException(
                (int)response.StatusCode,
                ExtractDetailMessage(resultjson, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(resultjson);
            var root = doc.RootElement;
            // A body that is not an array, such as an object, gives an empty list rather than an
            // error.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AiConfigCommand>();
            }

            var commands = new List<AiConfigCommand>();
            foreach (var entry in root.EnumerateArray())
            {
                // Entries that are not objects are skipped, so the list can be shorter than the
                // JSON array.
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    commands.Add(ParseCommand(entry));
                }
            }

            return commands;
        }
        catch (JsonException)
        {
            // Unlike parse, confirm and reject, an unreadable history body gives an empty list
            // instead of an exception.
            return Array.Empty<AiConfigCommand>();
        }
    }

    public async Task<IReadOnlyList<string>> GetSuggestionsAsync()
    {
        const string path = "/api/ai/config/suggestions";
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request);
        var resultjson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to load suggestions ({(int)response.StatusCode})";
            throw new AiConfigAssistantException(
                (int)response.StatusCode,
                ExtractDetailMessage(resultjson, fallback));
        }

        try
        {
            using var doc = JsonDocument.Parse(resultjson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var suggestions = new List<string>();
            foreach (var entry in root.EnumerateArray())
            {
                // Entries that are not strings are dropped, and so are empty strings below: ["a",
                // 3, "", null] gives ["a"].
                if (entry.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var text = entry.GetString();
                if (!string.IsNullOrEmpty(text))
                {
                    suggestions.Add(text);
                }
            }

            return suggestions;
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Builds one command from a JSON object. parsed_params is kept only when it is an object,
    /// while result is kept whatever its kind. Summary and confidence are read from the top level
    /// first and then from parsed_params. For example,
    /// {"confidence":null,"parsed_params":{"confidence":0.8}} gives 0.8, because a JSON null is not
    /// read as a number.
    /// </summary>
    private static AiConfigCommand ParseCommand(JsonElement doc)
    {
        var parsedParams = doc.TryGetProperty("parsed_params", out var pp) && pp.ValueKind == JsonValueKind.Object
            ? pp
            : default;
        var result = doc.TryGetProperty("result", out var resp)
            ? resp
            : default;
        var summary = TryGetString(doc, "summary")
            ?? (parsedParams.ValueKind == JsonValueKind.Object ? TryGetString(parsedParams, "summary") : null);
        var confidence = TryGetDouble(doc, "confidence");
        if (confidence == null && parsedParams.ValueKind == JsonValueKind.Object)
        {
            confidence = TryGetDouble(parsedParams, "confidence");
        }

        // A missing id becomes 0, a missing raw_input becomes an empty string and a missing status
        // becomes "unknown". The remaining optional fields stay null.
        return new AiConfigCommand(
            TryGetInt(doc, "id") ?? 0,
            TryGetString(doc, "raw_input") ?? "",
            TryGetString(doc, "parsed_intent"),
            TryGetString(doc, "parsed_device_type"),
            TryGetString(doc, "parsed_device_id"),
            parsedParams,
            TryGetString(doc, "status") ?? "unknown",
            result,
            TryGetInt(doc, "user_id"),
            TryGetString(doc, "created_at"),
            TryGetString(doc, "executed_at"),
            TryGetString(doc, "source"),
            confidence,
            summary);
    }

    private static AiConfigExecutionResult ParseExecutionResult(JsonElement doc)
    {
        // Any input that is not an object, including the default element passed when "result" is
        // absent, gives no summary, zero counts and default items and failures.
        if (doc.ValueKind != JsonValueKind.Object)
        {
            return new AiConfigExecutionResult(null, 0, 0, default, default);
        }

        var summary = TryGetString(doc, "summary");
        var successcount = TryGetInt(doc, "success_count") ?? 0;
        var failurecount = TryGetInt(doc, "failure_count") ?? 0;
        // Items and failures are passed on as raw JSON elements of any kind, without any checks.
        var items = doc.TryGetProperty("items", out var items1) ? items1 : default;
        var failures = doc.TryGetProperty("failures", out var fail1) ? fail1 : default;

        return new AiConfigExecutionResult(summary, successcount, failurecount, items, failures);
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        // The ValueKind test comes first because JsonElement.TryGetProperty throws
        // InvalidOperationException on an element that is not an object.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        // Numbers that fit in Int32 and numeric strings are both accepted, so 5 and "5" give 5.
        // Values such as 5.5, "abc" or 3000000000 give null.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var i) => i,
            _ => null,
        };
    }

    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        // Strings are parsed with the invariant culture, so "0.75" reads as 0.75 in any locale,
        // and NumberStyles.Float also accepts "1e-2" as 0.01.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Only JSON strings are returned. A number such as 12 gives null, not "12", which is
        // stricter than TryGetInt.
        return obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(propertyName, out var prop)
            && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
            {
                return fallback;
            }

            // An object detail gives its "message", and a string detail gives itself. An array
            // gives the "msg" of each object item joined by "; ", so [{"msg":"a"},{"msg":"b"}]
            // gives "a; b".
            var message = detail.ValueKind switch
            {
                JsonValueKind.Object => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join("; ", detail
                    .EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                        ? msg.GetString()
                        : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            // A null or empty message falls back, so {"detail":""} or an array without usable msg
            // values gives the fallback text.
            return string.IsNullOrEmpty(message) ? fallback : message;
        }
        catch (JsonException)
        {
            // Bodies that are not JSON, including an empty body, give the fallback text.
            return fallback;
        }
    }
}

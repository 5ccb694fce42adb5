/*
 * Wraps an HTTP API for AI suggestions. GetSuggestionsAsync sends a GET through the injected
 * FenvoRixApiClient, reads the body as text, and turns a JSON array of objects into AiSuggestion
 * records. DismissSuggestionAsync sends a DELETE for one id. Both throw AiSuggestionsException
 * with the HTTP status code on a non-success response, using the body's "detail" text when
 * ExtractDetailMessage finds one. Parsing is lenient: malformed JSON or a non-array root yields an
 * empty list, and missing or mistyped fields fall back to defaults.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Ai;

/// <summary>
/// Items and Failures stay as raw JsonElement values, so callers read their structure themselves.
/// </summary>
public record AiConfigExecutionResult(
	string Summary,
	int SuccessCount,
	int FailureCount,
	JsonElement Items,
	JsonElement Failures);

public record AiConfigRejectResult(int Id, string Status);

public record AiConfigSuggestion(string Text);

/// <summary>
/// Carries the HTTP status code alongside the message, in the same shape as AiSuggestionsException.
/// </summary>
public class AiConfigAssistantException : Exception
{
	public AiConfigAssistantException(int statusCode, string message) : base(message)
	{
		StatusCode = statusCode;
	}

	public int StatusCode { get; }
}

public class AiSuggestionsClient : IAiSuggestionsClient
{
    private readonly FenvoRixApiClient _api;

    public AiSuggestionsClient(FenvoRixApiClient api) => _api = api;

    public async Task<IReadOnlyList<AiSuggestion>> GetSuggestionsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/suggestions");

        using var response = await _api.SendAsync(request);
        // The body is read before the status check because both the error path and the parse path
        // need it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch AI suggestions ({(int)response.StatusCode})";
            // For example, a 404 with body {"detail":"Not found"} gives "Not found", while a
            // non-JSON body gives "Failed to fetch AI suggestions (404)".
            var message = ExtractDetailMessage(body, fallback);
            throw new AiSuggestionsException((int)response.StatusCode, message);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A JSON object or any other non-array root means no suggestions rather than an error.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AiSuggestion>();
            }

            var suggestions = new List<AiSuggestion>();
            foreach (var item in root.EnumerateArray())
            {
                // Entries that are not objects, such as numbers or nulls, are skipped, so the
                // result can be shorter than the array.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                suggestions.Add(ParseSuggestion(item));
            }

            return suggestions;
        }
        catch (JsonException)
        {
            // Malformed JSON in a successful response returns an empty list, so only HTTP failures
            // throw.
            return Array.Empty<AiSuggestion>();
        }
    }

    public async Task DismissSuggestionAsync(int suggestionId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/suggestions/{suggestionId}");

        using var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, because a successful DELETE's content is not used.
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to dismiss AI suggestion {suggestionId} ({(int)response.StatusCode})";
            var message = ExtractDetailMessage(body, fallback);
            throw new AiSuggestionsException((int)response.StatusCode, message);
        }
    }

    private static AiSuggestion ParseSuggestion(JsonElement doc)
    {
        // A missing or unparsable id or site_id becomes 0. A missing device_id stays null, and
        // severity defaults to "info".
        var id = TryGetInt(doc, "id") ?? 0;
        var siteId = TryGetInt(doc, "site_id") ?? 0;
        var deviceId = TryGetInt(doc, "device_id");
        var category = TryGetString(doc, "category") ?? string.Empty;
        var severity = TryGetString(doc, "severity") ?? "info";
        var message = TryGetString(doc, "message") ?? string.Empty;
        var createdAt = TryGetString(doc, "created_at");

        return new AiSuggestion(id, siteId, deviceId, category, severity, message, createdAt);
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Ids are accepted as numbers or numeric strings, so 7 and "7" both give 7. Values like
        // 7.5 or numbers outside the int range give null.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return int.TryParse(value.GetString(), out var asString)
                    ? asString
                    : null;
            case JsonValueKind.Number:
                return value.TryGetInt32(out var asNumber)
                    ? asNumber
                    : null;
            default:
                return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // Three detail shapes are handled: an object with "message", a plain string, or an
                // array of objects whose "msg" strings are joined with "; ". For example,
                // [{"msg":"a"},{"msg":"b"}] gives "a; b".
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var messageElement)
                        ? messageElement.GetString()
                        : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var msg)
                                && msg.ValueKind == JsonValueKind.String
                                    ? msg.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };

                // An empty result, such as an array with no usable msg entries, falls through to
                // the fallback text.
                if (!string.IsNullOrEmpty(message))
                {
                    return message!;
                }
            }
        }
        catch (JsonException)
        {
            // Not a JSON response
        }

        return fallback;
    }
}

/// <summary>
/// CreatedAt keeps the raw string from the response and is not parsed into a date.
/// </summary>
public record AiSuggestion(
    int Id,
    int SiteId,
    int? DeviceId,
    string Category,
    string Severity,
    string Message,
    string? CreatedAt);

public class AiSuggestionsException : Exception
{
    public AiSuggestionsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

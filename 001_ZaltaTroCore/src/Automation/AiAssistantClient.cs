/*
 * Sends operator requests to the backend's assistant and AI endpoints through one
 * FenvoRixApiClient and turns the JSON replies into typed results. Each public method builds an
 * HttpRequestMessage, as a JSON body, a multipart form or a query string, and awaits SendAsync. On
 * a non-success status it throws AiAssistantException with the HTTP status and a message that
 * ExtractDetailMessage pulls from the body. Successful bodies are parsed with JsonDocument and
 * read through TryGetString and TryGetDouble, which yield null for absent or mistyped properties,
 * so missing fields get defaults. Errors raised before a request is sent, or when a reply is not
 * valid JSON, use status 0, which lets callers tell them apart from HTTP errors.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Concrete implementation of the AI-Assist client.
/// 
/// Forwards the operator's question to the backend's <c>/api/assistant/ask</c>
/// endpoint, parses the JSON response, and returns a populated
/// <see cref="AssistantResponse"/>. Callers are expected to handle
/// <see cref="AiAssistantException"/> for non-success responses.
/// </summary>
public class AiAssistantClient : IAiAssistantClient
{
    /// <summary>
    /// Every request in this class goes through this one instance, and the class keeps no other
    /// state.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public AiAssistantClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// currentPage may be null, and it is then serialized as a JSON null under current_page; locale
    /// defaults to "auto".
    /// </summary>
    public async Task<AssistantResponse> AskAsync(string question, string locale = "auto", string currentPage = null)
    {
        // A blank or whitespace-only question is rejected with status 0 before any request is
        // made.
        if (string.IsNullOrWhiteSpace(question))
        {
            throw new AiAssistantException(0, "Question cannot be empty.");
        }
        var payload = new Dictionary<string, object>
        {
            ["question"] = question,
            ["locale"] = locale,
            ["current_page"] = currentPage,
        };
        var json = JsonSerializer.Serialize(payload);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/assistant/ask")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // The body is read before the status check so that it can feed both the error message and
        // the parser.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to ask assistant ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // A body that is not JSON becomes an AiAssistantException with status 0 instead of a
            // JsonException; valid JSON that lacks expected fields still parses, and
            // ParseAssistantResponse fills in defaults.
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return ParseAssistantResponse(root);
        }
        catch (JsonException)
        {
            throw new AiAssistantException(0, "Assistant /ask response was not valid JSON.");
        }
    }

    /// <summary>
    /// Posts the payload that a parsed assistant reply carried to the action's confirm endpoint;
    /// the response body is read only on failure, to build the error message.
    /// </summary>
    public async Task ExecuteProposedActionAsync(ProposedAction action)
    {
        var endpoint = action.ConfirmEndpoint;
        string resolvedPath;
        // "/api/x" and "/api" are kept as given, while other paths get the prefix:
        // "devices/3/reboot" becomes "/api/devices/3/reboot" and "/devices" becomes
        // "/api/devices".
        if (endpoint.StartsWith("/api/", StringComparison.Ordinal) || endpoint.Equals("/api", StringComparison.Ordinal))
        {
            resolvedPath = endpoint;
        }
        else
        {
            resolvedPath = "/api" + (endpoint.StartsWith('/') ? endpoint : "/" + endpoint);
        }

        // The payload is sent as its raw JSON text, unchanged from the assistant reply it came
        // from.
        var request = new HttpRequestMessage(HttpMethod.Post, resolvedPath)
        {
            Content = new StringContent(action.ConfirmPayload.GetRawText(), Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // The fallback names both the action and the resolved path, so a failure without a
            // readable detail still shows which call failed.
            var fallback = $"Failed to execute proposed action '{action.Action}' at {resolvedPath} ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Returns the capabilities reply as an untyped JsonElement and interprets none of its fields
    /// here.
    /// </summary>
    public async Task<JsonElement> GetCapabilitiesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/assistant/capabilities");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch assistant capabilities ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            // Clone copies the root out of the JsonDocument, so the returned element no longer
            // depends on the parsed document's buffer.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new AiAssistantException(0, "Assistant capabilities response was not valid JSON.");
        }
    }

    /// <summary>
    /// Uploads an image with an optional question as multipart form data and parses the reply the
    /// same way AskAsync does.
    /// </summary>
    public async Task<AssistantResponse> AskImageAsync(byte[] imageBytes, string mimeType, string question = "", string locale = "auto")
    {
        // An empty byte array is rejected with status 0 before any request is built.
        if (imageBytes.Length == 0)
        {
            throw new AiAssistantException(0, "Image cannot be empty.");
        }

        // The using declaration disposes the form, together with the parts added to it, when the
        // method returns.
        using var form = new MultipartFormDataContent();
        var imageContent = new ByteArrayContent(imageBytes);
        // A blank mimeType falls back to application/octet-stream, so the image part always has a
        // content type.
        imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType);
        // The image goes in a form field named "image", and its file name is also "image"; a null
        // question becomes an empty string and a null locale becomes "auto".
        form.Add(imageContent, "image", "image");
        form.Add(new StringContent(question ?? string.Empty), "question");
        form.Add(new StringContent(locale ?? "auto"), "locale");

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/assistant/ask-image")
        {
            Content = form,
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to ask assistant (image) ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            return ParseAssistantResponse(doc.RootElement);
        }
        catch (JsonException)
        {
            throw new AiAssistantException(0, "Assistant /ask-image response was not valid JSON.");
        }
    }

    /// <summary>
    /// Sends a rating on one assistant reply as JSON; the other fields are passed through as given,
    /// nulls included.
    /// </summary>
    public async Task SendFeedbackAsync(string messageId, string userQuery, string aiResponse, int rating, string comment = "", string locale = "en")
    {
        // Any rating other than exactly 1 or -1 throws with status 0 before anything is sent.
        if (rating != 1 && rating != -1)
        {
            throw new AiAssistantException(0, "Feedback rating must be 1 or -1.");
        }

        var payload = new Dictionary<string, object>
        {
            ["message_id"] = messageId,
            ["user_query"] = userQuery,
            ["ai_response"] = aiResponse,
            ["rating"] = rating,
            ["comment"] = comment,
            ["locale"] = locale,
        };
        var json = JsonSerializer.Serialize(payload);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/assistant/feedback")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to send assistant feedback ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Sends the command endpoint a fixed English question that embeds deviceName, plus the numeric
    /// id; for example, deviceName "Cam 4" gives "Why is Cam 4 offline? Provide diagnosis."
    /// </summary>
    public async Task<AiCommandResult> DiagnoseDeviceAsync(int deviceId, string deviceName)
    {
        var payload = new Dictionary<string, object?>
        {
            ["text"] = "Why is " + deviceName + " offline? Provide diagnosis.",
            ["device_id"] = deviceId,
        };
        var json = JsonSerializer.Serialize(payload);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/ai/command")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to diagnose device {deviceId} ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A missing or non-string intent defaults to "diagnose"; device_id stays null unless
            // it is a JSON number that fits in an int.
            var intent = TryGetString(root, "intent") ?? "diagnose";
            int? returnedDeviceId = null;
            if (root.TryGetProperty("device_id", out var devIdEl) && devIdEl.ValueKind == JsonValueKind.Number
                && devIdEl.TryGetInt32(out var parsedDevId))
            {
                returnedDeviceId = parsedDevId;
            }

            string? summary = null;
            string? rootCause = null;
            // summary and root_cause are read only when result is a JSON object, and otherwise
            // both stay null.
            if (root.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Object)
            {
                summary = TryGetString(resultEl, "summary");
                rootCause = TryGetString(resultEl, "root_cause");
            }

            // message is preferred, and error is used only when message is absent or not a string.
            var message = TryGetString(root, "message") ?? TryGetString(root, "error");

            return new AiCommandResult(intent, returnedDeviceId, summary, rootCause, message);
        }
        catch (JsonException)
        {
            throw new AiAssistantException(0, "AI command /diagnose response was not valid JSON.");
        }
    }

    /// <summary>
    /// Sends auto_poe=true in the query string with no body and returns what the backend reports
    /// about the recovery.
    /// </summary>
    public async Task<GuidedRecoveryResult> GuidedRecoveryPoeRebootAsync(int deviceId)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/ai/guided-recovery/{deviceId}?auto_poe=true");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to trigger guided recovery for device {deviceId} ({(int)response.StatusCode})";
            throw new AiAssistantException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // If device_id is missing, not a number or outside int range, the requested deviceId
            // is reported back instead.
            int returnedDeviceId = root.TryGetProperty("device_id", out var didEl) && didEl.ValueKind == JsonValueKind.Number
                && didEl.TryGetInt32(out var parsedDid) ? parsedDid : deviceId;
            string? deviceName = TryGetString(root, "device_name");
            string? rootCauseGuess = TryGetString(root, "root_cause_guess");
            // This is true only when poe_cycle_triggered is the JSON literal true; an absent
            // value, false or any other kind gives false.
            bool poeRebooted = root.TryGetProperty("poe_cycle_triggered", out var poeEl)
                && poeEl.ValueKind is JsonValueKind.True or JsonValueKind.False
                && poeEl.GetBoolean();

            // Only array items that are objects with a non-empty string label add a step, kept in
            // array order; all other items are skipped without error.
            var steps = new List<string>();
            if (root.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in stepsEl.EnumerateArray())
                {
                    if (s.ValueKind == JsonValueKind.Object && TryGetString(s, "label") is { Length: > 0 } label)
                        steps.Add(label);
                }
            }

            return new GuidedRecoveryResult(returnedDeviceId, deviceName, rootCauseGuess, poeRebooted, steps);
        }
        catch (JsonException)
        {
            throw new AiAssistantException(0, "Guided recovery response was not valid JSON.");
        }
    }

    /// <summary>
    /// Gathers actions from the single proposed_action object first, then from the proposed_actions
    /// array, skipping items that are not objects. Other fields default when absent or of the wrong
    /// kind: answer, message_id and model_used become empty strings, confidence becomes 0.0 and
    /// reason_code becomes "no_match".
    /// </summary>
    private static AssistantResponse ParseAssistantResponse(JsonElement doc)
    {
        var actions = new List<ProposedAction>();

        if (doc.TryGetProperty("proposed_action", out var pa) && pa.ValueKind == JsonValueKind.Object)
        {
            actions.Add(ParseProposedAction(pa));
        }
        if (doc.TryGetProperty("proposed_actions", out var pas) && pas.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in pas.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    actions.Add(ParseProposedAction(item));
                }
            }
        }

        var answer = TryGetString(doc, "answer") ?? string.Empty;
        var messageId = TryGetString(doc, "message_id") ?? string.Empty;
        var modelUsed = TryGetString(doc, "model_used") ?? string.Empty;
        // confidence accepts a JSON number or a numeric string, so "0.85" gives 0.85 whatever the
        // machine's locale.
        double confidence = TryGetDouble(doc, "confidence") ?? 0.0;
        var reasonCode = TryGetString(doc, "reason_code") ?? "no_match";
        // NoMatch stays null unless no_match is a JSON boolean, so callers can tell "not reported"
        // apart from false.
        bool? noMatch = doc.TryGetProperty("no_match", out var nmEl) && nmEl.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? nmEl.GetBoolean()
            : null;

        return new AssistantResponse(
            Answer: answer,
            MessageId: messageId,
            ModelUsed: modelUsed,
            Confidence: confidence,
            ReasonCode: reasonCode,
            NoMatch: noMatch,
            Guardrail: TryGetString(doc, "guardrail"),
            Locale: TryGetString(doc, "locale"),
            ProposedActions: actions);
    }

    /// <summary>
    /// device_name takes priority over switch_name; action "reboot" with device_name "sw1" gives
    /// the description "reboot (sw1)", and with neither name it is just "reboot".
    /// </summary>
    private static ProposedAction ParseProposedAction(JsonElement item)
    {
        var action = TryGetString(item, "action") ?? string.Empty;
        var deviceName = TryGetString(item, "device_name") ?? TryGetString(item, "switch_name");
        var fallbackDescription = deviceName is null ? action : action + " (" + deviceName + ")";
        // The payload is cloned so it stays usable on its own; when confirm_payload is absent, the
        // default JsonElement, whose kind is Undefined, is stored.
        var payloadEl = item.TryGetProperty("confirm_payload", out var cp) && cp.ValueKind != JsonValueKind.Undefined
            ? cp.Clone()
            : default;

        return new ProposedAction(
            Action: action,
            ConfirmEndpoint: TryGetString(item, "confirm_endpoint") ?? string.Empty,
            ConfirmPayload: payloadEl,
            Description: fallbackDescription,
            Note: TryGetString(item, "note"));
    }

    /// <summary>
    /// Returns a double from a JSON number, or from a string parsed with NumberStyles.Float and the
    /// invariant culture; any other kind, or a string that does not parse, gives null.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    /// <summary>
    /// Returns null both for a missing property and for one that is not a JSON string, so numbers,
    /// booleans and JSON null are never converted.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        if (el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    /// <summary>
    /// detail may be an object with message, a plain string, or an array whose objects' msg strings
    /// are joined with "; ", so [{"msg":"a"},{"msg":"b"}] gives "a; b". A non-JSON body, a missing
    /// detail, any other kind or an empty result returns fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(message))
                {
                    return message!;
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

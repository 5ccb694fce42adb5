/*
 * Wraps the autopilot and site HTTP endpoints in typed calls. Every request goes through the
 * shared FenvoRixApiClient, and the whole body is read as a string. A non-success status always
 * throws AutopilotException, carrying the numeric code and a message from ExtractDetailMessage.
 * Successful bodies are read with lenient helpers that turn missing or wrongly typed fields into
 * null, which the caller replaces with a default. Invalid JSON in a settings response throws,
 * while the status and site lists return empty instead.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Client for the autopilot endpoints: settings, audit status, sites and undo.
/// </summary>
public class AutopilotClient : IAutopilotClient
{
    /// <summary>
    /// The only field, set once in the constructor; no other state is kept between calls.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public AutopilotClient(FenvoRixApiClient api) => _api = api;

    public async Task<AutopilotSettings> GetSettingsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/autopilot/settings");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Used only when the body has no usable detail, e.g. a 404 gives "Failed to fetch
            // autopilot settings (404)".
            var fallback = $"Failed to fetch autopilot settings ({(int)response.StatusCode})";
            throw new AutopilotException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            return ParseSettings(doc.RootElement);
        }
        catch (JsonException)
        {
            // This path runs only after a success status, so the exception carries that code, e.g.
            // 200, which lets callers tell a malformed body from a rejected request.
            throw new AutopilotException(
                (int)response.StatusCode,
                "Autopilot settings response was not valid JSON");
        }
    }

    public async Task<AutopilotSettings> UpdateSettingsAsync(AutopilotSettingsUpdate update)
    {
        // Sparse PATCH semantics — only include fields the caller actually
        // wants to change, so we don't trample concurrent edits on the server.
        var payload = new Dictionary<string, object?>();
        // A field left null in the update is left out of the payload entirely, so an empty update
        // serializes to {}.
        if (update.Paused.HasValue) payload["paused"] = update.Paused;
        if (update.ConfidenceThreshold.HasValue) payload["confidence_threshold"] = update.ConfidenceThreshold;
        // ClearQuietHours takes precedence: both keys are sent as JSON null, and any
        // QuietHoursStart or QuietHoursEnd in the same update is ignored.
        if (update.ClearQuietHours)
        {
            payload["quiet_hours_start"] = null;
            payload["quiet_hours_end"] = null;
        }
        else
        {
            if (update.QuietHoursStart.HasValue) payload["quiet_hours_start"] = update.QuietHoursStart;
            if (update.QuietHoursEnd.HasValue) payload["quiet_hours_end"] = update.QuietHoursEnd;
        }
        if (update.SiteId.HasValue) payload["site_id"] = update.SiteId;

        // Serializes the sparse dictionary, e.g. Paused=true with ConfidenceThreshold=0.9 becomes
        // {"paused":true,"confidence_threshold":0.9}.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/autopilot/settings")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8,
                "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to update autopilot settings ({(int)response.StatusCode})";
            throw new AutopilotException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            // The returned settings are read from the response body, not built from the update
            // that was sent.
            return ParseSettings(doc.RootElement);
        }
        catch (JsonException)
        {
            throw new AutopilotException(
                (int)response.StatusCode,
                "Autopilot settings response was not valid JSON");
        }
    }

    public async Task<IReadOnlyList<AutopilotStatusEntry>> GetStatusAsync(int limit = 50)
    {
        // The limit is put into the query as given, with no range check; the default gives
        // ?limit=50.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/autopilot/status?limit={limit}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch autopilot status ({(int)response.StatusCode})";
            throw new AutopilotException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var list = new List<AutopilotStatusEntry>();

            // A root that is not an array is treated like a garbled feed and yields an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<AutopilotStatusEntry>();

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Non-object items are skipped, so the result can be shorter than the server's
                // array.
                if (item.ValueKind != JsonValueKind.Object) continue;

                var suggestions = new List<string>();
                // Only string elements are kept; a missing or non-array suggestions value gives an
                // empty list.
                if (item.TryGetProperty("suggestions", out var suggProp) &&
                    suggProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in suggProp.EnumerateArray())
                    {
                        if (s.ValueKind == JsonValueKind.String)
                            suggestions.Add(s.GetString() ?? string.Empty);
                    }
                }

                // Missing or wrongly typed fields fall back to defaults: id 0, severity "info",
                // confidence 1.0 and status "applied". DeviceId and DeviceName stay null.
                list.Add(new AutopilotStatusEntry(
                    Id: TryGetInt(item, "id") ?? 0,
                    Timestamp: TryGetString(item, "timestamp") ?? string.Empty,
                    Action: TryGetString(item, "action") ?? string.Empty,
                    DeviceId: TryGetInt(item, "device_id"),
                    DeviceName: TryGetString(item, "device_name"),
                    Severity: TryGetString(item, "severity") ?? "info",
                    Explanation: TryGetString(item, "explanation") ?? string.Empty,
                    Confidence: TryGetDouble(item, "confidence") ?? 1.0,
                    Status: TryGetString(item, "status") ?? "applied",
                    Suggestions: suggestions));
            }

            return list;
        }
        catch (JsonException)
        {
            // A garbled audit feed shouldn't hard-fail the panel — return empty
            // so the user sees "no entries yet" rather than an error banner.
            return Array.Empty<AutopilotStatusEntry>();
        }
    }

    public async Task<IReadOnlyList<AutopilotSite>> GetSitesAsync()
    {
        // Parse defensively so a column rename on the server doesn't crash us.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/sites");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch sites ({(int)response.StatusCode})";
            throw new AutopilotException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<AutopilotSite>();

            var list = new List<AutopilotSite>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var id = TryGetInt(item, "id");
                var name = TryGetString(item, "name");
                // A site is kept only if its id parses and its name is not blank. For example,
                // {"id":"7","name":"HQ"} is accepted because TryGetInt also reads numeric strings,
                // but {"id":3,"name":" "} is dropped.
                if (id.HasValue && !string.IsNullOrWhiteSpace(name))
                    list.Add(new AutopilotSite(id.Value, name));
            }
            return list;
        }
        catch (JsonException)
        {
            // Unlike the settings calls, bad JSON here gives an empty list instead of an
            // exception.
            return Array.Empty<AutopilotSite>();
        }
    }

    public async Task<string> UndoAsync(int entryId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/autopilot/undo/{entryId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to undo autopilot action {entryId} ({(int)response.StatusCode})";
            throw new AutopilotException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // The raw body is returned unparsed; a blank success body, such as a 204 response, becomes
        // "{}".
        return string.IsNullOrWhiteSpace(body) ? "{}" : body;
    }

    /// <summary>
    /// Absent keys give defaults: paused is false unless the JSON value is literally true, the
    /// threshold is 0.8, and quiet hours are null.
    /// </summary>
    private static AutopilotSettings ParseSettings(JsonElement doc)
    {
        // Only the per-site keys currently exposed in the UI are read, so a
        // future server-side schema addition doesn't break parsing.
        var perSite = new Dictionary<string, AutopilotSiteOverride>(StringComparer.Ordinal);
        if (doc.TryGetProperty("per_site", out var perSiteProp) &&
            perSiteProp.ValueKind == JsonValueKind.Object)
        {
            foreach (var site in perSiteProp.EnumerateObject())
            {
                // A site counts as paused only when its value is an object whose paused is the
                // JSON literal true. The string "true" or a non-object value gives false, but the
                // site still gets an entry.
                bool paused = site.Value.ValueKind == JsonValueKind.Object
                              && site.Value.TryGetProperty("paused", out var pp)
                              && pp.ValueKind == JsonValueKind.True;
                // The indexer overwrites existing keys, so if the JSON repeats a site key, the
                // last occurrence wins.
                perSite[site.Name] = new AutopilotSiteOverride(paused);
            }
        }

        return new AutopilotSettings(
            Paused: doc.TryGetProperty("paused", out var pausedProp) && pausedProp.ValueKind == JsonValueKind.True,
            ConfidenceThreshold: TryGetDouble(doc, "confidence_threshold") ?? 0.8,
            QuietHoursStart: TryGetInt(doc, "quiet_hours_start"),
            QuietHoursEnd: TryGetInt(doc, "quiet_hours_end"),
            PerSite: perSite);
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // Accepts JSON numbers that fit in Int32, and numeric strings. 3.5, 3000000000 and
        // booleans give null.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var i) => i,
            _ => null,
        };
    }

    /// <summary>
    /// Numeric strings are parsed with the invariant culture, so "0.5" parses on any machine.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // Booleans, null, objects and non-numeric strings give null, so the caller's ?? default
        // applies.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // Non-string values give null instead of their text, e.g. "name": 5 yields null.
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Three detail shapes are recognised: an object with a message, a plain string, or an
            // array of objects with msg strings. The array case joins them, so
            // [{"msg":"a"},{"msg":"b"}] becomes "a; b".
            if (root.TryGetProperty("detail", out var detail))
            {
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m) => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object &&
                                            item.TryGetProperty("msg", out var m) &&
                                            m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result falls through to the fallback, e.g. an array with no msg entries
                // joins to "".
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException) { }
        // Also reached when the body is not JSON, such as an empty body or an HTML error page,
        // because Parse throws JsonException and the catch swallows it.
        return fallback;
    }
}

/*
 * Reads, deletes and dismisses AI events and predictions on the backend through a shared
 * FenvoRixApiClient. The list calls send a GET, throw AiEventsException with the HTTP status and a
 * detail message on failure, and map each object in a JSON array reply to a record through
 * ParseEvent or ParsePrediction. A successful reply that is not valid JSON, or is not an array,
 * yields an empty list instead of an exception. The delete and dismiss calls send DELETE and read
 * the body only when the status signals failure. The TryGet helpers return null for absent or
 * unusable properties, and the record builders put defaults where a value is required.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Concrete client for the /api/ai/events and /api/ai/predictions endpoints
/// that surface anomalies and predictions from the backend.
/// </summary>
public class AiEventsClient : IAiEventsClient
{
    private readonly FenvoRixApiClient _api;

    public AiEventsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Values are formatted with the invariant culture: the defaults give "limit=50&amp;hours=24",
    /// hours 1.5 gives "hours=1.5" rather than a comma form, and "&amp;device_id=7" is appended
    /// only when deviceId has a value.
    /// </summary>
    public async Task<IReadOnlyList<AiEvent>> GetEventsAsync(int limit = 50, int? deviceId = null, double hours = 24.0)
    {
        var query = $"limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}&hours={hours.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (deviceId.HasValue)
        {
            query += $"&device_id={deviceId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/ai/events/db?" + query);
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch AI events ({(int)response.StatusCode})";
            throw new AiEventsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A successful reply that is not a JSON array counts as no events, and items in the
            // array that are not objects are skipped.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AiEvent>();
            }
            var events = new List<AiEvent>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    events.Add(ParseEvent(item));
                }
            }
            return events;
        }
        catch (JsonException)
        {
            // Invalid JSON is also reported as an empty list, so callers cannot tell it apart from
            // a reply with no events.
            return Array.Empty<AiEvent>();
        }
    }

    /// <summary>
    /// Success returns nothing, and the body is read only to build the error message.
    /// </summary>
    public async Task DeleteEventAsync(int eventId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/ai/events/{eventId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete AI event {eventId} ({(int)response.StatusCode})";
            throw new AiEventsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    public async Task<IReadOnlyList<AiPrediction>> GetPredictionsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/ai/predictions");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch AI predictions ({(int)response.StatusCode})";
            throw new AiEventsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A successful reply that is not an array counts as no predictions, as with events.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AiPrediction>();
            }
            var predictions = new List<AiPrediction>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    predictions.Add(ParsePrediction(item));
                }
            }
            return predictions;
        }
        catch (JsonException)
        {
            return Array.Empty<AiPrediction>();
        }
    }

    /// <summary>
    /// Works like DeleteEventAsync, but sends the DELETE to the prediction's path.
    /// </summary>
    public async Task DismissPredictionAsync(int predictionId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/ai/predictions/{predictionId}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to dismiss AI prediction {predictionId} ({(int)response.StatusCode})";
            throw new AiEventsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// Id and Acknowledged fall back to 0 and EventType to an empty string when missing or
    /// unreadable, while the other fields stay null.
    /// </summary>
    private static AiEvent ParseEvent(JsonElement doc)
    {
        return new AiEvent(
            Id: TryGetInt(doc, "id") ?? 0,
            DeviceId: TryGetInt(doc, "device_id"),
            DeviceName: TryGetString(doc, "device_name"),
            EventType: TryGetString(doc, "event_type") ?? string.Empty,
            ZoneId: TryGetInt(doc, "zone_id"),
            Label: TryGetString(doc, "label"),
            Detail: TryGetString(doc, "detail"),
            SnapshotPath: TryGetString(doc, "snapshot_path"),
            Acknowledged: TryGetInt(doc, "acknowledged") ?? 0,
            CreatedAt: TryGetString(doc, "created_at")
        );
    }

    /// <summary>
    /// Id defaults to 0, MetricName to an empty string and Severity to "info"; IsActive is true
    /// only for the JSON literal true, so a missing value, 1 or "true" all give false.
    /// </summary>
    private static AiPrediction ParsePrediction(JsonElement doc)
    {
        return new AiPrediction(
            Id: TryGetInt(doc, "id") ?? 0,
            DeviceType: TryGetString(doc, "device_type"),
            DeviceId: TryGetInt(doc, "device_id"),
            DeviceName: TryGetString(doc, "device_name"),
            Ip: TryGetString(doc, "ip"),
            MetricName: TryGetString(doc, "metric_name") ?? string.Empty,
            CurrentValue: TryGetDouble(doc, "current_value"),
            ThresholdValue: TryGetDouble(doc, "threshold_value"),
            TrendDirection: TryGetString(doc, "trend_direction"),
            PredictedBreachAt: TryGetString(doc, "predicted_breach_at"),
            Severity: TryGetString(doc, "severity") ?? "info",
            Message: TryGetString(doc, "message"),
            IsActive: doc.TryGetProperty("is_active", out var isActive) &&
                isActive.ValueKind == JsonValueKind.True,
            CreatedAt: TryGetString(doc, "created_at"),
            UpdatedAt: TryGetString(doc, "updated_at")
        );
    }

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string that int.TryParse accepts, so 5 and
    /// "5" both give 5; 5.5, out-of-range numbers and other kinds give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Works like TryGetInt but for doubles, parsing strings with NumberStyles.Float and the
    /// invariant culture, so "1e3" gives 1000.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Returns null for a missing property and for any kind other than a string, JSON null
    /// included.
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
    /// A string detail is used as it is, an object's message is used, and an array's objects add
    /// their msg strings joined with "; "; invalid JSON, no detail or an empty result returns
    /// fallback.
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

/*
 * Defines the sensor record and a client that lists, polls, creates and deletes environmental
 * sensors. Each public method builds an HttpRequestMessage and passes it to the private SendAsync.
 * SendAsync returns the raw body on success; otherwise it throws an EnvSensorException carrying
 * the server's detail or error string, or the fallback text with the status code. Success bodies
 * are parsed with JsonDocument and read field by field through helpers that return null for
 * missing or mistyped values, so each caller picks its own defaults. A success reply that fails to
 * parse becomes an EnvSensorException with code 200, except in CreateAsync, which returns 0.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// One environmental sensor with its last polled readings. Every reading is nullable: a sensor
/// that has not reported a value keeps it null, which is "unknown", not zero or false.
/// </summary>
public record EnvSensor(
    int Id,
    string Name,
    string Ip,
    string Vendor,
    double? TemperatureC,
    double? HumidityPct,
    bool? WaterDetected,
    bool? SmokeDetected,
    bool? DoorOpen,
    bool IsOnline,
    string? LastPolled);

/// <summary>
/// Environmental-sensor client over <c>/api/env-sensors</c>. Every call goes through the shared
/// FenvoRixApiClient; a non-success status becomes an EnvSensorException carrying the HTTP status
/// code.
/// </summary>
public class EnvSensorClient : IEnvSensorClient
{
    /// <summary>
    /// Every request goes through this shared client with a relative path; the class keeps no other
    /// state.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public EnvSensorClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Expects a JSON object with an "items" array. Only a literal JSON true counts as online.
    /// </summary>
    public async Task<IReadOnlyList<EnvSensor>> GetSensorsAsync()
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/env-sensors"), "Failed to fetch environmental sensors");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Both a non-object root and a missing or non-array items field throw with code 200,
            // marking a success reply in an unexpected shape rather than an HTTP failure. This
            // exception is not a JsonException, so it passes the catch below unchanged.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                throw new EnvSensorException(200, "Environmental sensor list response is missing the 'items' envelope");
            }

            var sensors = new List<EnvSensor>();
            foreach (var item in items.EnumerateArray())
            {
                // Non-object entries are skipped, so the returned list can be shorter than the
                // items array.
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A missing id, name, ip or vendor falls back to 0 or empty text, while the
                // readings keep null to mean unknown.
                sensors.Add(new EnvSensor(
                    Id: TryGetInt(item, "id") ?? 0,
                    Name: TryGetString(item, "name") ?? "",
                    Ip: TryGetString(item, "ip") ?? "",
                    Vendor: TryGetString(item, "vendor") ?? "",
                    TemperatureC: TryGetDouble(item, "temperature_c"),
                    HumidityPct: TryGetDouble(item, "humidity_pct"),
                    WaterDetected: TryGetBool(item, "water_detected"),
                    SmokeDetected: TryGetBool(item, "smoke_detected"),
                    DoorOpen: TryGetBool(item, "door_open"),
                    IsOnline: item.TryGetProperty("is_online", out var on) && on.ValueKind == JsonValueKind.True,
                    LastPolled: TryGetString(item, "last_polled")));
            }
            return sensors;
        }
        catch (JsonException jse)
        {
            throw new EnvSensorException(200, $"Failed to parse environmental sensor list: {jse.Message}");
        }
    }

    /// <summary>
    /// Asks the server for a fresh reading; the reply carries the poll's status word.
    /// </summary>
    public async Task<EnvSensorReading> PollAsync(int id)
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/env-sensors/{id}/poll"), $"Failed to poll sensor {id}");
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Example: for id 5, a reply without sensor_id yields sensor 5, and a missing status
            // yields empty text. A non-object root, such as an array, falls back the same way,
            // because TryGetInt and TryGetString check the element kind first.
            return new EnvSensorReading(TryGetInt(doc.RootElement, "sensor_id") ?? id, TryGetString(doc.RootElement, "status") ?? "");
        }
        catch (JsonException jse)
        {
            throw new EnvSensorException(200, $"Failed to parse sensor poll response: {jse.Message}");
        }
    }

    /// <summary>
    /// Returns the created row's id; 0 when the success reply carries no readable id.
    /// </summary>
    public async Task<int> CreateAsync(EnvSensorCreate sensor)
    {
        // Optional fields that are null are still sent, as JSON null, rather than left out of the
        // body.
        var payload = new Dictionary<string, object?>
        {
            ["name"] = sensor.Name,
            ["ip"] = sensor.Ip,
            ["vendor"] = sensor.Vendor,
            ["snmp_community"] = sensor.SnmpCommunity,
            ["mqtt_topic"] = sensor.MqttTopic,
            ["site_id"] = sensor.SiteId,
        };
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/env-sensors")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        var body = await SendAsync(request, "Failed to add environmental sensor");
        try
        {
            // A success body that is not JSON, including an empty one, returns 0 instead of
            // throwing, unlike the other parsers in this class.
            using var doc = JsonDocument.Parse(body);
            return TryGetInt(doc.RootElement, "id") ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    public async Task DeleteAsync(int id)
    {
        // The reply body is ignored; only a non-success status matters, and it throws.
        await SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/env-sensors/{id}"), $"Failed to delete environmental sensor {id}");
    }

    private async Task<string> SendAsync(HttpRequestMessage request, string failure)
    {
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that the failure path can look for detail or
        // error in it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"{failure} ({(int)response.StatusCode})";
            // Example: a 409 whose body is {"detail":"exists"} throws with the message exists. A
            // 500 with an HTML body throws Failed to add environmental sensor (500).
            throw new EnvSensorException((int)response.StatusCode, ExtractDetailMessage(body) ?? fallback);
        }
        return body;
    }

    private static int? TryGetInt(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
            return null;
        // Numeric strings such as "12" are accepted alongside numbers. Fractional or out-of-range
        // numbers give null.
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var asInt))
            return asInt;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;
        return null;
    }

    private static double? TryGetDouble(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v))
            return null;
        // Strings are parsed with invariant culture, so 21.5 reads the same on every locale. A
        // string such as 21,5 fails and gives null.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var asDouble))
            return asDouble;
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetDouble();
        return null;
    }

    /// <summary>
    /// Only JSON true or false; anything else, including a missing field, is null (unknown).
    /// </summary>
    private static bool? TryGetBool(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement el, string prop)
    {
        // A non-object element gives null here instead of throwing.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static string? ExtractDetailMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // detail is tried before error. A detail that is not a string, such as an array, falls
            // through to error and then to null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                return detail.GetString();
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
        }
        catch (JsonException)
        {
            // body is not JSON — caller falls back to a generic message.
        }
        return null;
    }
}

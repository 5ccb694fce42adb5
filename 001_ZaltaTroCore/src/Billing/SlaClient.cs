/*
 * Fetches an SLA summary for a given number of days through the shared API client and turns the
 * JSON reply into SlaSummary, SlaDeviceSummary and SlaIncident records. GetSummaryAsync sends the
 * request and reads the body. On a non-success status it throws SlaException with the status code
 * and a message that ExtractDetailMessage draws from the body. On success it walks the root
 * object, its devices array and each device's incidents array, and the TryGet helpers turn missing
 * or mistyped fields into null or a default instead of failing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using static ZaltaTro.Core.Fleet.WebParity;

namespace ZaltaTro.Core.Billing;

public class SlaClient : ISlaClient
{
    private readonly FenvoRixApiClient _api;

    public SlaClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<SlaSummary> GetSummaryAsync(int days = 30)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/sla/summary?days={days}");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that an error reply can supply the exception
        // message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch SLA summary ({(int)response.StatusCode})";
            throw new SlaException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // A body that is not valid JSON throws JsonException here, because only the error path
        // catches parse failures.
        var dto = JsonDocument.Parse(body).RootElement;

        var devices = new List<SlaDeviceSummary>();
        if (dto.TryGetProperty("devices", out var devicesArray) && devicesArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in devicesArray.EnumerateArray())
            {
                // Non-object entries are skipped because TryGetProperty throws on any element that
                // is not an object.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var incidents = new List<SlaIncident>();
                if (item.TryGetProperty("incidents", out var incArray) && incArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var inc in incArray.EnumerateArray())
                    {
                        if (inc.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        incidents.Add(new SlaIncident(
                            TryGetString(inc, "started"),
                            TryGetString(inc, "resolved"),
                            TryGetDouble(inc, "duration_mins") ?? 0
                        ));
                    }
                }

                devices.Add(new SlaDeviceSummary(
                    DeviceId: TryGetInt(item, "device_id") ?? 0,
                    DeviceName: TryGetString(item, "device_name") ?? string.Empty,
                    Ip: TryGetString(item, "ip") ?? string.Empty,
                    SlaPercent: TryGetDouble(item, "sla_percent") ?? 0,
                    TotalSamples: TryGetInt(item, "total_samples") ?? 0,
                    OnlineSamples: TryGetInt(item, "online_samples") ?? 0,
                    OfflineSamples: TryGetInt(item, "offline_samples") ?? 0,
                    Days: TryGetInt(item, "days") ?? days,
                    Incidents: incidents
                ));
            }
        }

        return new SlaSummary(
            AvgSlaPercent: TryGetDouble(dto, "avg_sla_percent"),
            Devices: devices,
            TotalDevices: TryGetInt(dto, "total_devices") ?? 0,
            Days: TryGetInt(dto, "days") ?? days,
            LastUpdated: TryGetString(dto, "last_updated")
        );
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a numeric string such as "42". A fraction like 3.5,
    /// an out-of-range number or any other kind yields null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    /// <summary>
    /// Numeric strings are parsed with invariant culture, so "99.5" reads as 99.5 regardless of the
    /// machine's locale.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) => s,
            _ => null,
        };
    }

    /// <summary>
    /// Only a JSON string counts, so a numeric value returns null rather than its text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Accepts three shapes of detail: an object with a message field, a plain string, or an array
    /// of objects whose msg strings are joined. For example, [{"msg":"a"},{"msg":"b"}] becomes "a;
    /// b".
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("detail", out var detailProp))
            {
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null)
                            .Where(s => !string.IsNullOrEmpty(s))
                    ),
                    _ => null,
                };
                // An empty join, such as an array with no msg strings, falls back instead of
                // returning an empty message.
                if (!string.IsNullOrEmpty(detail))
                {
                    return detail;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to fallback
        }

        // Reached for unparseable bodies, an absent detail, or an empty detail, so the caller
        // always gets the status-code text.
        return fallback;
    }
}

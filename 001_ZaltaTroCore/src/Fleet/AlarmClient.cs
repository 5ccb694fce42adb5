/*
 * Reads the fleet's fault alarms and acknowledges them, both through the shared FenvoRixApiClient.
 * GetAlertsAsync parses the reply leniently: the list is taken only from the "alarms" array, and
 * each usable row becomes an AlarmEntry with defaults for missing fields. The Int and Str helpers
 * read single properties and turn any value of the wrong JSON kind into null, so an odd field
 * never fails the whole list.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Fleet fault alarms: GET /api/fault/alerts (rows under "alarms") and POST
/// /api/fault/alerts/{id}/acknowledge. Non-success statuses throw HttpRequestException.
/// </summary>
public class AlarmClient : IAlarmClient
{
    private readonly FenvoRixApiClient _api;

    public AlarmClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// limit and cleared are put into the query as given; limit is not range-checked here.
    /// </summary>
    public async Task<IReadOnlyList<AlarmEntry>> GetAlertsAsync(int limit = 200, bool cleared = false)
    {
        // The flag goes lowercase, because bool.ToString gives "True".
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/fault/alerts?limit={limit}&cleared={(cleared ? "true" : "false")}");
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var alarms = new List<AlarmEntry>();
        // A reply with no "alarms" property, or one that is not an array, gives an empty list
        // rather than an error.
        if (!doc.RootElement.TryGetProperty("alarms", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return alarms;
        }
        // An id of 42 or "42" is kept; 4.5, "x" or null reads as missing, and that entry is
        // dropped.
        foreach (var item in list.EnumerateArray())
        {
            // Entries that are not objects or carry no id are skipped rather than failing the list.
            if (item.ValueKind != JsonValueKind.Object || Int(item, "id") is not { } id)
            {
                continue;
            }
            // Missing text becomes "", Source defaults to "fault" and DeviceId to 0; the
            // acknowledged and cleared fields stay null. Only JSON true sets a flag, so "true" as
            // text or 1 reads as false.
            alarms.Add(new AlarmEntry(
                Id: id,
                DeviceId: Int(item, "device_id") ?? 0,
                DeviceName: Str(item, "device_name") ?? "",
                DeviceIp: Str(item, "device_ip") ?? "",
                AlarmType: Str(item, "alarm_type") ?? "",
                Severity: Str(item, "severity") ?? "",
                Message: Str(item, "message") ?? "",
                Source: Str(item, "source") ?? "fault",
                Acknowledged: item.TryGetProperty("acknowledged", out var ack) && ack.ValueKind == JsonValueKind.True,
                AcknowledgedBy: Str(item, "acknowledged_by"),
                AcknowledgedAt: Str(item, "acknowledged_at"),
                Cleared: item.TryGetProperty("cleared", out var cl) && cl.ValueKind == JsonValueKind.True,
                ClearedAt: Str(item, "cleared_at"),
                CreatedAt: Str(item, "created_at") ?? ""));
        }
        return alarms;
    }

    public async Task AcknowledgeAsync(int alertId)
    {
        // The POST carries an empty JSON object, "{}", as its body.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/fault/alerts/{alertId}/acknowledge")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Ids may arrive as numbers or quoted numbers; anything else reads as missing.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v) ? null
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i
        : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s) ? s
        : null;

    /// <summary>
    /// A number or other non-string value reads as null, so a numeric device_name ends up as "".
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

using System.Text.Json;
using ZaltaTro.Core.Alerts;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// GET /api/v1/dashboard/summary (device and alarm counts) and GET
/// /api/v1/dashboard/daily-summary (the AI detection trend).
/// </summary>
public class DashboardClient : IDashboardClient
{
    private readonly FenvoRixApiClient _api;

    public DashboardClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// A non-success status gives an unsuccessful summary rather than an exception; a network
    /// failure still throws HttpRequestException, as with the other clients.
    /// </summary>
    public async Task<DashboardSummary> GetSummaryAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/dashboard/summary");
        using var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return DashboardSummary.Empty($"Dashboard summary failed ({(int)response.StatusCode})");
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var devices = DeviceStats.Zero;
        if (root.TryGetProperty("devices", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            var total = ReadInt(d, "total");
            var online = ReadInt(d, "online");
            var offline = ReadInt(d, "offline");
            // Without an explicit "other" count it is whatever the three named counts leave.
            var other = d.TryGetProperty("other", out _) ? ReadInt(d, "other") : Math.Max(0, total - online - offline);
            devices = new DeviceStats(total, online, offline, other);
        }

        // The alarm counters read like GET /api/alarms/stats; a missing or partial block counts as
        // no alarms.
        var alarms = (root.TryGetProperty("alarm_stats", out var a) || root.TryGetProperty("alarms", out a))
            && a.ValueKind == JsonValueKind.Object
                ? AlertKpi.ParseAlarmStats(a.GetRawText())
                : null;

        return new DashboardSummary(devices, alarms ?? new AlarmStats(0, 0, 0), true);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException. The days come as a JSON array or under
    /// "days"; a day without a date is skipped.
    /// </summary>
    public async Task<IReadOnlyList<AiDailySummaryDay>> GetDailySummaryAsync(int days = 7)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/dashboard/daily-summary?days={days}");
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var list = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("days", out var inner)
            ? inner
            : doc.RootElement;
        var result = new List<AiDailySummaryDay>();
        if (list.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var day in list.EnumerateArray())
        {
            if (day.ValueKind != JsonValueKind.Object
                || !day.TryGetProperty("date", out var date) || date.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            result.Add(new AiDailySummaryDay(date.GetString()!, ReadInt(day, "detections")));
        }
        return result;
    }

    /// <summary>
    /// A missing or non-integer value reads as 0.
    /// </summary>
    private static int ReadInt(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}

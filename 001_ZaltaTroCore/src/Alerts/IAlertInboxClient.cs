/*
 * Fetches the vendor's alert data over HTTP and turns the JSON into inbox rows. Every request goes
 * through the one shared API client. Fault alerts and system history rows both map into the same
 * AlertInboxItem shape, with Source telling them apart. The list and acknowledge calls throw
 * AlertInboxException on a non-success status, using the server's error detail when it has one.
 * The stats call never throws for HTTP failures and returns null instead.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Alert inbox feed from the vendor API: alarm stats (GET /api/fault/alarms/stats),
/// fault alerts (GET /api/fault/alerts), system alert history (GET /api/xadmin/alerts/history)
/// and the two acknowledge POST verbs. The operator's "what needs attention, right now" inbox.
/// </summary>
public class AlertInboxClient : IAlertInboxClient
{
    /// <summary>
    /// Shared client that sends every request this class makes.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public AlertInboxClient(FenvoRixApiClient api) { _api = api; }

    /// <summary>
    /// Returns null on a non-success status, on HttpRequestException, or on TaskCanceledException,
    /// which also covers HttpClient timeouts. Callers must treat null as "no stats" instead of
    /// catching exceptions, unlike the other methods here.
    /// </summary>
    public async Task<AlarmStats?> GetAlarmStatsAsync()
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/api/fault/alarms/stats");
            var resp = await _api.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            return AlertKpi.ParseAlarmStats(json);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: pageSize 50 with includeAcknowledged true requests
    /// "/api/fault/alerts?limit=50&amp;cleared=true".
    /// </summary>
    public async Task<AlertInboxResult> GetAlertsAsync(int pageSize = 200, bool includeAcknowledged = false)
    {
        // The flag is sent as the server's cleared filter, in lowercase, because bool.ToString
        // would give "True".
        var url = $"/api/fault/alerts?limit={pageSize}&cleared={(includeAcknowledged ? "true" : "false")}";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The body is read before the status check because the failure path needs it for the error
        // detail.
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch alerts ({(int)response.StatusCode})";
            // The exception carries the numeric status, and a message taken from the body's
            // "detail" or else the fallback text.
            throw new AlertInboxException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // Passing "fault" makes the parser read the "alarms" array rather than "alerts".
        return ParseAlertResult(body, source: "fault");
    }

    /// <summary>
    /// Uses the xadmin history endpoint and its own row translation. It has the same
    /// read-then-check error handling as GetAlertsAsync.
    /// </summary>
    public async Task<AlertInboxResult> GetHistoryAlertsAsync(int limit = 200)
    {
        var url = $"/api/xadmin/alerts/history?limit={limit}";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch alert history ({(int)response.StatusCode})";
            throw new AlertInboxException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        return ParseHistoryAlertResult(body);
    }

    /// <summary>
    /// Posts an empty JSON object as the body. On success a missing or non-boolean "success" reads
    /// as false and a missing message as "", so the caller must check Success and not rely on the
    /// absence of an exception. A success body that is not JSON makes JsonDocument.Parse throw
    /// JsonException.
    /// </summary>
    public async Task<AlertActionResult> AcknowledgeAlertAsync(int alertId)
    {
        var url = $"/api/fault/alerts/{alertId}/acknowledge";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to acknowledge alert ({(int)response.StatusCode})";
            throw new AlertInboxException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        return new AlertActionResult(
            TryGetBool(root, "success") ?? false,
            TryGetString(root, "message") ?? "");
    }

    /// <summary>
    /// Same flow as AcknowledgeAlertAsync, but against the xadmin path used for rows whose Source
    /// is "xadmin_history".
    /// </summary>
    public async Task<AlertActionResult> AcknowledgeHistoryAlertAsync(int alertId)
    {
        var url = $"/api/xadmin/alerts/{alertId}/acknowledge";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to acknowledge alert in history ({(int)response.StatusCode})";
            throw new AlertInboxException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        return new AlertActionResult(
            TryGetBool(root, "success") ?? false,
            TryGetString(root, "message") ?? "");
    }

    // ---- parsing ----

    private static AlertInboxResult ParseAlertResult(string body, string source)
    {
        var root = JsonDocument.Parse(body).RootElement;
        var items = new List<AlertInboxItem>();
        // Any source other than "fault" reads an "alerts" array. A missing or non-array key gives
        // an empty item list, not an error.
        string arrayKey = source == "fault" ? "alarms" : "alerts";

        if (root.TryGetProperty(arrayKey, out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in itemsEl.EnumerateArray())
            {
                // Non-object entries are skipped, so the row count can be lower than the array
                // length.
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-boolean flag counts as false.
                bool acked = TryGetBool(item, "acknowledged") ?? false;
                bool cleared = TryGetBool(item, "cleared") ?? false;
                items.Add(new AlertInboxItem(
                    Id: TryGetInt(item, "id") ?? 0,
                    Severity: TryGetString(item, "severity") ?? "unknown",
                    DeviceId: TryGetInt(item, "device_id"),
                    DeviceName: TryGetString(item, "device_name"),
                    SiteId: TryGetInt(item, "site_id"),
                    SiteName: TryGetString(item, "site_name"),
                    Message: TryGetString(item, "message") ?? "",
                    // The vendor's own "status" is authoritative; the boolean pair
                    // is only the fallback when it is missing.
                    Status: TryGetString(item, "status") ?? (acked || cleared ? "acknowledged" : "active"),
                    Acknowledged: acked,
                    Cleared: cleared,
                    CreatedAt: TryGetString(item, "created_at") ?? "",
                    AcknowledgedAt: TryGetString(item, "acknowledged_at"),
                    ClearedAt: TryGetString(item, "cleared_at"),
                    Source: source));
            }
        }

        // When "total" is absent or not an integer, the parsed row count stands in. For example,
        // three parsed rows with no total give 3.
        int total = TryGetInt(root, "total") ?? items.Count;
        return new AlertInboxResult(items, total);
    }

    private static AlertInboxResult ParseHistoryAlertResult(string body)
    {
        // Vendor history rows are system resource alerts, not fleet alerts
        // (alert_type, current_value, threshold_value, timestamp, resolved, resolved_at).
        // Translate them to the inbox row model.
        var root = JsonDocument.Parse(body).RootElement;
        var items = new List<AlertInboxItem>();

        if (root.TryGetProperty("alerts", out var alertsEl) && alertsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in alertsEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Example: alert_type "cpu_crit" with current_value 78.4 and threshold_value 90
                // becomes a critical row with the message "CPU at 78.4% (threshold 90%)".
                // "memory_warn" becomes a warning with the metric "MEMORY".
                string rawType = TryGetString(item, "alert_type") ?? "System alert";
                string current = TryGetDisplayValue(item, "current_value") ?? "unknown";
                string threshold = TryGetDisplayValue(item, "threshold_value") ?? "unknown";
                bool cleared = TryGetBool(item, "resolved") ?? false;
                string? resolvedAt = TryGetString(item, "resolved_at");

                bool isCritical = rawType.EndsWith("_crit", StringComparison.OrdinalIgnoreCase);
                // The metric is the text before the first underscore, uppercased. With no
                // underscore, the whole type is used, so the default "System alert" gives "SYSTEM
                // ALERT" at warning severity.
                string metric = rawType.Split('_')[0].ToUpperInvariant();
                items.Add(new AlertInboxItem(
                    Id: TryGetInt(item, "id") ?? 0,
                    Severity: isCritical ? "critical" : "warning",
                    DeviceId: null,
                    DeviceName: "System",
                    SiteId: null,
                    SiteName: "System",
                    Message: $"{metric} at {current}% (threshold {threshold}%)",
                    Status: cleared ? "cleared" : "active",
                    Acknowledged: cleared,
                    Cleared: cleared,
                    CreatedAt: TryGetString(item, "timestamp") ?? "",
                    AcknowledgedAt: cleared ? resolvedAt : null,
                    ClearedAt: cleared ? resolvedAt : null,
                    Source: "xadmin_history"));
            }
        }

        int total = TryGetInt(root, "total") ?? items.Count;
        return new AlertInboxResult(items, total);
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string that int.TryParse accepts, such as
    /// "42". Values like 4.5, numbers beyond Int32 range, booleans or nulls give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        switch (prop.ValueKind)
        {
            case JsonValueKind.Number when prop.TryGetInt32(out var i):
                return i;
            case JsonValueKind.String when int.TryParse(prop.GetString(), out var s):
                return s;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only JSON strings yield a value. Numbers, booleans and nulls all give null, so a numeric
    /// "message" field falls back to the caller's default.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => prop.GetString(),
            _ => null,
        };
    }

    /// <summary>
    /// Like <see cref="TryGetString"/>, but also accepts plain numbers,
    /// rendered as their raw JSON text so e.g. 78.4000015258789 shows up
    /// verbatim rather than being skipped as "not a string".
    /// </summary>
    private static string? TryGetDisplayValue(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // Null, boolean, object and array values give null, which the history parser turns into
        // "unknown".
        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Only literal JSON true or false count. The string "true" or the number 1 gives null, which
    /// every caller here turns into false.
    /// </summary>
    private static bool? TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Pull a human-readable message out of the vendor's error detail, which comes in
    /// several shapes:
    ///   object:     {"detail":{"message":"..."}}
    ///   string:     {"detail":"..."}
    ///   validation: {"detail":[{"msg":"Field required",...}]}
    /// Falls back to <paramref name="fallback"/> when nothing usable is found.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // Non-JSON bodies, such as an empty body or an HTML error page, raise JsonException and
        // land on the fallback.
        try
        {
            var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
                return fallback;

            // Array example: entries with msg "Field required" and "Invalid id" join as "Field
            // required; Invalid id". Entries without a string msg are dropped, and if all are
            // dropped the empty join falls back below.
            string? msg = detail.ValueKind switch
            {
                JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object
                                    && item.TryGetProperty("msg", out var mm)
                                    && mm.ValueKind == JsonValueKind.String
                        ? mm.GetString()
                        : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            // Null or empty text from any branch, including a detail of another JSON kind, returns
            // the fallback.
            return string.IsNullOrEmpty(msg) ? fallback : msg!;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}

/// <summary>
/// Immutable inbox row. The server fields come from the parsers above. The triage and SLA values
/// are init-only and keep their defaults until a caller sets them with a with-expression or an
/// initializer. The display properties are recomputed on each access.
/// </summary>
public record AlertInboxItem(
    int Id,
    string Severity,
    int? DeviceId,
    string? DeviceName,
    int? SiteId,
    string? SiteName,
    string Message,
    string Status,
    bool Acknowledged,
    bool Cleared,
    string CreatedAt,
    string? AcknowledgedAt,
    string? ClearedAt,
    string Source)
{
    /// <summary>
    /// Device label: "name (#id)" when a name is known, "#id" otherwise,
    /// and "(no device)" without a device id.
    /// </summary>
    public string DeviceGroupKey =>
        DeviceId is { } id ? (!string.IsNullOrWhiteSpace(DeviceName) ? $"{DeviceName} (#{id})" : $"#{id}") : "(no device)";

    /// <summary>
    /// Same labelling rule as DeviceGroupKey. SiteId 7 with SiteName "North" gives "North (#7)", a
    /// blank name gives "#7", and a null id gives "(no site)" whatever the name.
    /// </summary>
    public string SiteGroupKey =>
        SiteId is { } id ? (!string.IsNullOrWhiteSpace(SiteName) ? $"{SiteName} (#{id})" : $"#{id}") : "(no site)";

    /// <summary>
    /// Formatted "created" relative time (e.g. "5m ago", "2h ago"), computed at access.
    /// </summary>
    public string CreatedAtDisplay => Fleet.WebParity.Time.Relative(CreatedAt);

    /// <summary>Local triage owner. Null = unassigned.</summary>
    public string? TriageOwner { get; init; }

    /// <summary>
    /// Local triage priority key, "normal" by default.
    /// </summary>
    public string TriagePriority { get; init; } = "normal";

    /// <summary>
    /// SLA bucket of the alert, Unknown until evaluated.
    /// </summary>
    public AlertSlaState SlaState { get; init; } = AlertSlaState.Unknown;

    /// <summary>
    /// Display text for the SLA badge.
    /// </summary>
    public string SlaText { get; init; } = "—";

    /// <summary>Bound form: unassigned → "—", else the owner.</summary>
    public string TriageOwnerDisplay =>
        !string.IsNullOrWhiteSpace(TriageOwner) ? TriageOwner! : "—";

    /// <summary>Bound form: display text of the triage priority.</summary>
    public string TriagePriorityDisplay => AlertTriagePriority.Display(TriagePriority);
}

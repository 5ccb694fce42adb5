/*
 * Each public call sends one GET through GetAsync, which throws WhatsAppException on a non-2xx
 * reply and otherwise hands back a detached root object. The Object, Array and TryGet helpers then
 * read that object. Missing or wrongly typed parts come back as an empty object, an empty sequence
 * or null, and each caller replaces those with its own default through ??. No state is kept
 * between calls beyond the shared API client, so the methods can be called in any order.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Messaging;

/// <summary>
/// Read-only client for the WhatsApp endpoints under <c>/api/v1/whatsapp</c>: status, analytics,
/// A/B results and the compliance summary. A non-2xx reply throws <see cref="WhatsAppException"/>
/// with the server's detail; fields are read leniently, so a missing value becomes its default.
/// </summary>
public class WhatsAppClient : IWhatsAppClient
{
    /// <summary>
    /// This is the only transport; each call passes it a GET whose path starts at the API root.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public WhatsAppClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<WhatsAppStatus> GetStatusAsync()
    {
        // Only the JSON literal true counts; "true" as a string, or 1, reads as not configured.
        var root = await GetAsync("/api/v1/whatsapp/status", "Failed to fetch WhatsApp status");
        return new WhatsAppStatus(
            Configured: root.TryGetProperty("configured", out var configured) && configured.ValueKind == JsonValueKind.True,
            PhoneId: TryGetString(root, "phone_id"),
            AdminPhone: TryGetString(root, "admin_phone"),
            VerifyToken: TryGetString(root, "verify_token"));
    }

    public async Task<WhatsAppAnalytics> GetAnalyticsAsync(int hours = 24)
    {
        // With the default, the query is "?hours=24"; if the reply has no usable period_hours, the
        // requested value is reported instead.
        var root = await GetAsync($"/api/v1/whatsapp/analytics?hours={hours}", "Failed to fetch WhatsApp analytics");
        // A missing or non-object summary becomes an empty object, so every summary figure falls
        // back to zero.
        var summary = Object(root, "summary");
        return new WhatsAppAnalytics(
            PeriodHours: TryGetInt(root, "period_hours") ?? hours,
            Summary: new WhatsAppAnalyticsSummary(
                TotalMessages: TryGetInt(summary, "total_messages") ?? 0,
                UniqueUsers: TryGetInt(summary, "unique_users") ?? 0,
                AvgResponseMs: TryGetDouble(summary, "avg_response_ms") ?? 0,
                ErrorRate: TryGetDouble(summary, "error_rate") ?? 0),
            IntentDistribution: Array(root, "intent_distribution")
                .Select(item => new WhatsAppIntentBreakdown(
                    TryGetString(item, "intent") ?? string.Empty,
                    TryGetInt(item, "count") ?? 0,
                    TryGetDouble(item, "pct") ?? 0))
                .ToList(),
            TopSenders: Array(root, "top_senders")
                .Select(item => new WhatsAppTopSender(
                    TryGetString(item, "phone") ?? string.Empty,
                    TryGetInt(item, "message_count") ?? 0,
                    TryGetString(item, "last_seen") ?? string.Empty))
                .ToList());
    }

    public async Task<WhatsAppAbResults> GetAbResultsAsync()
    {
        var root = await GetAsync("/api/v1/whatsapp/ab-results", "Failed to fetch WhatsApp A/B results");
        // Read once outside the loop; null when absent or not a string, which turns off the key
        // comparison below.
        var winner = TryGetString(root, "winner_variant");
        return new WhatsAppAbResults(
            PeriodDays: TryGetInt(root, "period_days") ?? 0,
            Variants: Array(root, "variants")
                .Select(item =>
                {
                    // For example, with winner_variant "B", the item whose variant_key is "B" is
                    // marked as winner even if it carries no is_winner field.
                    var key = TryGetString(item, "variant_key") ?? string.Empty;
                    // A variant is the winner when it says so or when the results name its key.
                    var isWinner = (item.TryGetProperty("is_winner", out var w) && w.ValueKind == JsonValueKind.True)
                        || (winner is not null && key == winner);
                    // A missing variant_name shows the key instead.
                    return new WhatsAppAbVariant(
                        key,
                        TryGetString(item, "variant_name") ?? key,
                        TryGetInt(item, "messages_sent") ?? 0,
                        TryGetDouble(item, "open_rate") ?? 0,
                        TryGetDouble(item, "click_rate") ?? 0,
                        isWinner);
                })
                .ToList(),
            WinnerVariant: winner);
    }

    public async Task<WhatsAppComplianceSummary> GetComplianceSummaryAsync()
    {
        var root = await GetAsync("/api/v1/whatsapp/compliance", "Failed to fetch WhatsApp compliance summary");
        // Without an audit_summary object the counts read as zero and LastEventAt as null.
        var audit = Object(root, "audit_summary");
        return new WhatsAppComplianceSummary(
            PeriodDays: TryGetInt(root, "period_days") ?? 0,
            RetentionDays: TryGetInt(root, "retention_days") ?? 0,
            OptOutCount: TryGetInt(root, "opt_out_count") ?? 0,
            AuditSummary: new WhatsAppComplianceAuditSummary(
                TotalRecords: TryGetInt(audit, "total_records") ?? 0,
                SuccessCount: TryGetInt(audit, "success_count") ?? 0,
                ErrorCount: TryGetInt(audit, "error_count") ?? 0,
                PendingCount: TryGetInt(audit, "pending_count") ?? 0,
                LastEventAt: TryGetString(audit, "last_event_at")),
            RecentAuditLogs: Array(root, "recent_audit_logs")
                .Select(item => new WhatsAppAuditLogEntry(
                    TryGetString(item, "timestamp"),
                    TryGetString(item, "action"),
                    TryGetString(item, "status")))
                .ToList());
    }

    /// <summary>A 2xx body that is not a JSON object reads as an empty object.</summary>
    private async Task<JsonElement> GetAsync(string path, string failure)
    {
        // The body is read before the status check so an error reply's detail can go into the
        // exception.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // For example, "Failed to fetch WhatsApp status (503)"; it is used only when the body
            // holds no usable detail.
            var fallback = $"{failure} ({(int)response.StatusCode})";
            throw new WhatsAppException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // Clone copies the element out of the parsed document, so the result stays readable
            // after this method returns.
            var root = JsonDocument.Parse(body).RootElement;
            return root.ValueKind == JsonValueKind.Object ? root.Clone() : EmptyObject();
        }
        catch (JsonException)
        {
            // A success reply with invalid JSON is treated like an empty object, so every field
            // takes its default.
            return EmptyObject();
        }
    }

    /// <summary>
    /// Each call parses and clones a new empty object, so no instance is shared between callers.
    /// </summary>
    private static JsonElement EmptyObject() => JsonDocument.Parse("{}").RootElement.Clone();

    private static JsonElement Object(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Object ? value : EmptyObject();

    /// <summary>
    /// Non-object entries are skipped, so [1, {"intent":"x"}] yields one element; the result is
    /// lazy and is read when the caller's Select runs.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a numeric string: "42" gives 42, while 3.5 or
    /// 3000000000 gives null.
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
    /// Unlike TryGetInt, a number sent as a string ("0.5") gives null here.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)
            ? d
            : null;

    /// <summary>
    /// A non-string value, such as a number or null, gives null rather than its text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts the three shapes of "detail": an object with "message", a plain string, or an array
    /// of objects whose "msg" strings are joined with "; ". Anything else yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var detailProp))
            {
                // For example, detail [{"msg":"a"},{"msg":"b"}] becomes "a; b"; an array with no
                // msg strings joins to "" and falls back below.
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty detail string is treated like a missing one.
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

        return fallback;
    }
}

/*
 * Wraps three portal endpoints (analytics summary, session export and session list) and turns
 * their replies into typed records or raw bytes. Each public method builds a GET request, sends it
 * through the shared FenvoRixApiClient and checks the status code before reading the body.
 * Non-success replies become a PortalAnalyticsException carrying the status code and a message
 * from ExtractDetailMessage. Successful JSON bodies are read field by field through the TryGet
 * helpers, so absent or wrongly typed fields fall back to null or defaults rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Portal
{
    /// <summary>
    /// HTTP wrapper over the FenvoRix portal analytics endpoints. All
    /// commands below reuse FenvoRixApiClient's pre-configured HttpClient
    /// (so the Bearer token + base URL are inherited).
    ///
    /// Endpoints:
    ///   GET  /api/portal/analytics/{id}?days=30 → typed-record payload
    ///   GET  /api/portal/export/{id}             → raw export body
    ///   GET  /api/portal/sessions/{id}           → session list
    /// </summary>
    public class PortalAnalyticsClient : IPortalAnalyticsClient
    {
        /// <summary>
        /// The injected API client is the only state; every call goes through its SendAsync, so the
        /// class keeps no per-request data.
        /// </summary>
        private readonly FenvoRixApiClient _api;
        public PortalAnalyticsClient(FenvoRixApiClient api) { _api = api; }
        /// <summary>
        /// The days value goes into the query string unchecked, so any range limits are left to the
        /// server.
        /// </summary>
        public async Task<PortalAnalytics> GetAnalyticsAsync(int portalId, int days = 30)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"/api/portal/analytics/{portalId}?days={days}");
            var resp = await _api.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            // The body is read before the status check because the error path also needs it to
            // pull out a detail message.
            if (!resp.IsSuccessStatusCode)
            {
                // Used only when the error body has no usable detail, e.g. "Failed to fetch portal
                // analytics for portal 7 (404)".
                var fallback = $"Failed to fetch portal analytics for portal {portalId} ({(int)resp.StatusCode})";
                throw new PortalAnalyticsException((int)resp.StatusCode, ExtractDetailMessage(json, fallback));
            }
            // Missing sub-dicts become explicit empty dicts so callers can
            // iterate without NRE branches.
            var root = System.Text.Json.JsonDocument.Parse(json).RootElement;
            // Each entry goes through TryGetInt, so {"sms": "3", "voucher": null} becomes sms=3
            // and voucher=0.
            var byAuth = new Dictionary<string, int>();
            if (root.TryGetProperty("by_auth_method", out var authEl) &&
                authEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in authEl.EnumerateObject())
                    byAuth[prop.Name] = TryGetInt(authEl, prop.Name) ?? 0;
            }
            // Hour buckets keep the server's property names as keys; the client does not parse or
            // sort them.
            var byHour = new Dictionary<string, int>();
            if (root.TryGetProperty("by_hour", out var hourEl) &&
                hourEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in hourEl.EnumerateObject())
                    byHour[prop.Name] = TryGetInt(hourEl, prop.Name) ?? 0;
            }
            // Day rows that are not objects are skipped; a row without "date" or "count" still
            // lands, as an empty date or a zero count.
            var byDay = new List<PortalAnalyticsDayCount>();
            if (root.TryGetProperty("by_day", out var dayEl) &&
                dayEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in dayEl.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    byDay.Add(new PortalAnalyticsDayCount(
                        Date: TryGetString(item, "date") ?? string.Empty,
                        Count: TryGetInt(item, "count") ?? 0));
                }
            }
            // Missing or non-integer totals become 0, so an empty object {} yields an all-zero
            // record with empty collections.
            return new PortalAnalytics(
                TotalSessions: TryGetInt(root, "total_sessions") ?? 0,
                UniqueVisitors: TryGetInt(root, "unique_visitors") ?? 0,
                ReturningVisitors: TryGetInt(root, "returning_visitors") ?? 0,
                NewVisitors: TryGetInt(root, "new_visitors") ?? 0,
                ByAuthMethod: byAuth,
                ByHour: byHour,
                ByDay: byDay);
        }
        /// <summary>
        /// Downloads the session export and returns the response body as a
        /// byte array so the caller can write it to disk in one step.
        /// </summary>
        public async Task<byte[]> ExportAsync(int portalId)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"/api/portal/export/{portalId}");
            var resp = await _api.SendAsync(req);
            // On failure the body is read as text only to build the message; on success it is
            // never decoded as text.
            if (!resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync();
                var fallback = $"Failed to export portal sessions for portal {portalId} ({(int)resp.StatusCode})";
                throw new PortalAnalyticsException((int)resp.StatusCode, ExtractDetailMessage(json, fallback));
            }
            // The body is returned as bytes without inspection, so any export format passes
            // through unchanged.
            return await resp.Content.ReadAsByteArrayAsync();
        }
        /// <summary>
        /// Lists recorded sessions for a portal. A non-success status throws
        /// <see cref="PortalAnalyticsException"/>; a body that is not a JSON
        /// array (or not JSON at all) yields an empty list.
        /// </summary>
        public async Task<IReadOnlyList<GuestSession>> GetSessionsAsync(int portalId)
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"/api/portal/sessions/{portalId}");
            var resp = await _api.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var fallback = $"Failed to fetch portal sessions for portal {portalId} ({(int)resp.StatusCode})";
                throw new PortalAnalyticsException((int)resp.StatusCode, ExtractDetailMessage(json, fallback));
            }
            try
            {
                // A parse failure here is caught below and turned into an empty list, unlike the
                // analytics call.
                var root = System.Text.Json.JsonDocument.Parse(json).RootElement;
                // A JSON object or scalar at the root also yields an empty list rather than an
                // exception.
                if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return Array.Empty<GuestSession>();
                var sessions = new List<GuestSession>();
                foreach (var item in root.EnumerateArray())
                {
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    // Mac, AuthMethod and Status default to empty strings, DataUsedMb to 0.0 and
                    // Id and PortalId to 0; the other fields stay null when absent or of the wrong
                    // JSON type.
                    sessions.Add(new GuestSession(
                        Id: TryGetInt(item, "id") ?? 0,
                        PortalId: TryGetInt(item, "portal_id") ?? 0,
                        Mac: TryGetString(item, "mac") ?? string.Empty,
                        Ip: TryGetString(item, "ip"),
                        AuthMethod: TryGetString(item, "auth_method") ?? string.Empty,
                        AuthIdentity: TryGetString(item, "auth_identity"),
                        DeviceId: TryGetInt(item, "device_id"),
                        Hostname: TryGetString(item, "hostname"),
                        Status: TryGetString(item, "status") ?? string.Empty,
                        StartedAt: TryGetString(item, "started_at"),
                        ExpiresAt: TryGetString(item, "expires_at"),
                        LastSeenAt: TryGetString(item, "last_seen_at"),
                        DataUsedMb: TryGetDouble(item, "data_used_mb") ?? 0.0,
                        RoamingGroup: TryGetString(item, "roaming_group"),
                        LastApId: TryGetInt(item, "last_ap_id")));
                }
                return sessions;
            }
            catch (System.Text.Json.JsonException)
            {
                // A success status with a malformed body looks the same to callers as a portal
                // with no sessions.
                return Array.Empty<GuestSession>();
            }
        }
        /// <summary>
        /// Reads an Int32 that the server may serialise either as a JSON
        /// number (`"total": 42`) or as a quoted string (`"total": "42"`).
        /// </summary>
        private static int? TryGetInt(System.Text.Json.JsonElement obj, string propertyName)
        {
            // Returns null when the property is absent; callers decide the default with ??.
            if (!obj.TryGetProperty(propertyName, out var el))
                return null;
            // A number must fit Int32 exactly: 42 gives 42, 42.5 and 3000000000 give null, "42"
            // gives 42 through int.TryParse, and true or null give null.
            return el.ValueKind switch
            {
                JsonValueKind.Number when el.TryGetInt32(out var n) => n,
                JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
                _ => null,
            };
        }
        /// <summary>
        /// Reads a Double counterpart of <see cref="TryGetInt"/>. The same
        /// string-or-number tolerance applies — `"data_used_mb": 12.5` lands
        /// as 12.5 and `"data_used_mb": "12.5"` lands as 12.5 too.
        /// </summary>
        private static double? TryGetDouble(System.Text.Json.JsonElement obj, string propertyName)
        {
            if (!obj.TryGetProperty(propertyName, out var el))
                return null;
            // The string branch parses with the invariant culture, so "12.5" reads as 12.5
            // whatever the machine's locale, while "12,5" does not parse to 12.5.
            return el.ValueKind switch
            {
                JsonValueKind.Number when el.TryGetDouble(out var n) => n,
                JsonValueKind.String when double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
                _ => null,
            };
        }
        private static string? TryGetString(System.Text.Json.JsonElement obj, string propertyName)
        {
            if (!obj.TryGetProperty(propertyName, out var el)) return null;
            // Only JSON strings count; a number such as "mac": 123 returns null rather than "123".
            return el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString() : null;
        }
        /// <summary>
        /// Accepts three shapes of "detail": an object with "message", a plain string, or an array
        /// of objects whose string "msg" values are joined with "; ". For example
        /// [{"msg":"a"},{"loc":1},{"msg":"b"}] gives "a; b".
        /// </summary>
        private static string ExtractDetailMessage(string body, string fallback)
        {
            try
            {
                var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
                if (root.TryGetProperty("detail", out var detail))
                {
                    var message = detail.ValueKind switch
                    {
                        JsonValueKind.Object when detail.TryGetProperty("message", out var msgProp) => msgProp.GetString(),
                        JsonValueKind.String => detail.GetString(),
                        JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object &&
                                            item.TryGetProperty("msg", out var messageProperty) &&
                                            messageProperty.ValueKind == JsonValueKind.String
                                ? messageProperty.GetString()
                                : null)
                            .Where(text => !string.IsNullOrEmpty(text))!),
                        _ => null,
                    };
                    // An empty result, such as an array with no "msg" entries that joins to "",
                    // falls through to the fallback.
                    if (!string.IsNullOrEmpty(message)) return message;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                /* swallow — body wasn't JSON; fall through to fallback */
            }
            // Reached when the body is not JSON, has no "detail", or the detail shape is not one
            // of the three handled.
            return fallback;
        }
    }

    /// <summary>
    /// Built by GetAnalyticsAsync with no nulls: the dictionaries and list are always present,
    /// possibly empty.
    /// </summary>
    public record PortalAnalytics(
        int TotalSessions,
        int UniqueVisitors,
        int ReturningVisitors,
        int NewVisitors,
        IReadOnlyDictionary<string, int> ByAuthMethod,
        IReadOnlyDictionary<string, int> ByHour,
        IReadOnlyList<PortalAnalyticsDayCount> ByDay);

    /// <summary>
    /// Date is the server's string as is, or empty when absent; it is not parsed into a date type.
    /// </summary>
    public record PortalAnalyticsDayCount(string Date, int Count);
}

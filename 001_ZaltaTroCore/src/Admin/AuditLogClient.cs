/*
 * Wraps the audit endpoints of the shared API client: one method fetches a filtered, paged list of
 * audit entries and the other downloads the same filters as raw CSV bytes. Both build a query
 * string from only the non-empty filters and send it through the shared client. On a non-success
 * status they throw AuditLogException with the status code and a message taken from the error
 * body's detail field. Entry parsing is lenient, so a missing or mistyped field becomes null, or 0
 * and "" for id and email, rather than failing.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

public class AuditLogClient : IAuditLogClient
{
    private readonly FenvoRixApiClient _api;

    public AuditLogClient(FenvoRixApiClient api) => _api = api;

    public async Task<AuditLogPage> GetAuditLogsAsync(
        string? action = null,
        string? resource = null,
        string? userEmail = null,
        int offset = 0)
    {
        var query = new List<string>();
        if (!string.IsNullOrEmpty(action))    query.Add("action=" + Uri.EscapeDataString(action));
        if (!string.IsNullOrEmpty(resource))  query.Add("resource=" + Uri.EscapeDataString(resource));
        if (!string.IsNullOrEmpty(userEmail)) query.Add("user_email=" + Uri.EscapeDataString(userEmail));
        // An offset of 0 or less is left out, so a request for the first page carries no offset
        // parameter.
        if (offset > 0)                       query.Add($"offset={offset}");

        // For example, action "device.commission" with offset 50 gives
        // "/api/audit?action=device.commission&offset=50", and no filters gives plain
        // "/api/audit".
        var path = "/api/audit" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that an error payload can supply the
        // exception message.
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var message = $"Failed to fetch audit logs ({(int)response.StatusCode})";
            throw new AuditLogException((int)response.StatusCode, ExtractDetailMessage(payload, message));
        }

        // A success body that is not JSON throws JsonException to the caller, since only
        // ExtractDetailMessage catches it.
        var json = JsonDocument.Parse(payload).RootElement;

        var items = new List<AuditLogEntry>();
        if (json.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in itemsEl.EnumerateArray())
            {
                // Array items that are not objects are skipped, so one malformed row does not fail
                // the whole page.
                if (entry.ValueKind != JsonValueKind.Object) continue;
                items.Add(ParseEntry(entry));
            }
        }

        // Each of total, limit and offset falls back to 0 when it is absent or not a 32-bit
        // integer.
        var total = json.TryGetProperty("total", out var t) && t.TryGetInt32(out var tv) ? tv : 0;
        var limit = json.TryGetProperty("limit", out var l) && l.TryGetInt32(out var lv) ? lv : 0;
        var off = json.TryGetProperty("offset", out var o) && o.TryGetInt32(out var ov) ? ov : 0;

        return new AuditLogPage(items, total, limit, off);
    }

    public async Task<byte[]> ExportCsvAsync(
        string? action = null,
        string? resource = null,
        string? userEmail = null)
    {
        // These are the same filters as the list request, but the export takes no offset.
        var query = new List<string>();
        if (!string.IsNullOrEmpty(action))    query.Add("action=" + Uri.EscapeDataString(action));
        if (!string.IsNullOrEmpty(resource))  query.Add("resource=" + Uri.EscapeDataString(resource));
        if (!string.IsNullOrEmpty(userEmail)) query.Add("user_email=" + Uri.EscapeDataString(userEmail));

        var path = "/api/audit/export" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadAsStringAsync();
            var message = $"Failed to export audit log ({(int)response.StatusCode})";
            throw new AuditLogException((int)response.StatusCode, ExtractDetailMessage(payload, message));
        }

        // The CSV is returned as raw bytes, with no decoding or parsing here.
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static AuditLogEntry ParseEntry(JsonElement entry)
    {
        return new AuditLogEntry(
            TryGetInt(entry, "id") ?? 0,
            TryGetString(entry, "user_email") ?? "",
            TryGetString(entry, "user_role"),
            TryGetString(entry, "action"),
            TryGetString(entry, "resource"),
            TryGetInt(entry, "resource_id"),
            TryGetString(entry, "detail"),
            TryGetString(entry, "ip_address"),
            TryGetString(entry, "created_at"),
            TryGetInt(entry, "device_id"));
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        if (v.ValueKind == JsonValueKind.String)
        {
            // A numeric string such as "17" becomes 17, and a non-numeric string gives null.
            return int.TryParse(v.GetString(), out var parsed) ? parsed : null;
        }
        // Numbers outside the Int32 range, or with a fractional part, give null.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var intVal))
        {
            return intVal;
        }
        return null;
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        // Non-string values, including JSON null and numbers, yield null rather than being
        // converted.
        if (v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// Pulls a readable message out of the server's `detail` field,
    /// falling back to the given text.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string? fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // The array form joins the string "msg" of each object item with "; ", so items
                // "field required" and "too long" give "field required; too long".
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array  => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object &&
                                        item.TryGetProperty("msg", out var m) &&
                                        m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as an array whose items have no msg, falls through to the
                // fallback.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException)
        {
            // fall through
        }
        // Reached when the body is not JSON, has no detail field, or its detail yields no message.
        return fallback;
    }
}

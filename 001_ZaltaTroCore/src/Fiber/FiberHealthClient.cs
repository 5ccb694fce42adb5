using System.Globalization;
using System.Text.Json;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// HTTP wrapper around FenvoRix's <c>GET /api/onu/fiber-health</c>. Pure
/// monitoring, so it needs no credentials.
/// </summary>
public class FiberHealthClient : IFiberHealthClient
{
    private readonly FenvoRixApiClient _api;

    public FiberHealthClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<FiberHealthEntry>> GetHealthAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/onu/fiber-health");
        var response = await _api.SendAsync(req);
        // The body is read before the status check because both the error path and the success
        // path parse it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // Pull FenvoRix's structured `detail.message` out of the body so
            // the UI shows the real reason instead of a bare HTTP 4xx.
            var fallback = $"Failed to fetch ONU fiber health ({(int)response.StatusCode})";
            var message = ExtractDetailMessage(body, fallback);
            throw new FiberHealthException((int)response.StatusCode, message);
        }

        // A structured failure can come back with a 2xx status. Don't trust
        // status alone — check for an `error` field and an `onus` array
        // before reading entries.
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("error", out var errorProp)
                && errorProp.ValueKind == JsonValueKind.String)
            {
                // The exception carries the 2xx status code here, so a FiberHealthException does
                // not imply an HTTP failure status.
                throw new FiberHealthException((int)response.StatusCode, errorProp.GetString()!);
            }
            if (!root.TryGetProperty("onus", out var onusProp) || onusProp.ValueKind != JsonValueKind.Array)
            {
                // A body with no "onus" array, or one where it is not an array, yields an empty
                // list rather than an error, so callers cannot tell it apart from a site with no
                // terminals.
                return Array.Empty<FiberHealthEntry>();
            }
            var list = new List<FiberHealthEntry>();
            foreach (var item in onusProp.EnumerateArray())
            {
                // Non-object entries are skipped silently, so the result can be shorter than the
                // "onus" array.
                if (item.ValueKind != JsonValueKind.Object) continue;
                list.Add(new FiberHealthEntry(
                    Id: TryGetInt(item, "id") ?? 0,
                    Mac: TryGetString(item, "mac"),
                    Ip: TryGetString(item, "ip"),
                    Name: TryGetString(item, "name"),
                    RxPower: TryGetDouble(item, "rx_power"),
                    Diagnosis: TryGetString(item, "diagnosis")
                ));
            }
            return list;
        }
        catch (JsonException)
        {
            // Malformed JSON on a 2xx response also becomes an empty list; only non-success
            // statuses and a string "error" field throw.
            return Array.Empty<FiberHealthEntry>();
        }
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; "42" and 42 both give 42, while 42.5 or "abc"
    /// give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v :
        obj.TryGetProperty(propertyName, out var p2) && p2.ValueKind == JsonValueKind.String && int.TryParse(p2.GetString(), out var v2) ? v2 :
        null;

    /// <summary>
    /// Numeric strings are parsed with the invariant culture, so a string like "-21.5" parses the
    /// same regardless of the host's decimal separator.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var v) ? v :
        obj.TryGetProperty(propertyName, out var p2) && p2.ValueKind == JsonValueKind.String && double.TryParse(p2.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v2) ? v2 :
        null;

    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    /// <summary>
    /// Pulls the human-readable reason out of an FenvoRix error body, read
    /// from <c>detail.message</c>, a string <c>detail</c>, or the
    /// <c>msg</c> entries of a <c>detail</c> array. Returns
    /// <paramref name="fallback"/> when the body doesn't have the expected
    /// shape (e.g. empty, malformed JSON).
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                string? msg = null;
                if (detail.ValueKind == JsonValueKind.Object)
                {
                    // A non-string "message" value makes GetString throw
                    // InvalidOperationException, which the JsonException catch does not handle.
                    msg = detail.TryGetProperty("message", out var m) ? m.GetString() : null;
                }
                else if (detail.ValueKind == JsonValueKind.String)
                {
                    msg = detail.GetString();
                }
                else if (detail.ValueKind == JsonValueKind.Array)
                {
                    // Validation-error list — [{ msg }, ...]
                    var parts = detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s));
                    // Entries without a string "msg" are dropped; if none remain the joined text
                    // is empty and the fallback is used.
                    msg = string.Join("; ", parts!);
                }
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException)
        {
            // Fall through to the fallback.
        }

        return fallback;
    }
}

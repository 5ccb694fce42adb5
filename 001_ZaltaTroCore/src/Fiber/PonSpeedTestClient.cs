/*
 * Wraps the backend's speed-test endpoints around one shared FenvoRixApiClient. Every public
 * method builds a request, sends it through that client, reads the whole body as text, and then
 * calls EnsureSuccess, which throws PonSpeedTestException with the status code and the best
 * message it can find in the body. A successful body is parsed with JsonDocument. The list may sit
 * under a named property or be the root array, and any other shape gives an empty array. Each item
 * becomes a record through lenient helpers that accept numbers or numeric strings and fill
 * defaults for missing fields.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Read/write client over the backend's xadmin speed-test endpoints.
///
/// Endpoints:
/// - <c>GET  /api/xadmin/speedtest/targets</c>
/// - <c>GET  /api/xadmin/speedtest/servers</c>
/// - <c>GET  /api/xadmin/speedtest/results?limit=&amp;target_id=</c>
/// - <c>POST /api/xadmin/speedtest/run</c>
/// </summary>
public class PonSpeedTestClient : IPonSpeedTestClient
{
    /// <summary>
    /// All requests go through this client, and the class keeps no other state, so its methods can
    /// be called in any order.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public PonSpeedTestClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<PonSpeedTestTarget>> GetTargetsAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/xadmin/speedtest/targets");
        var response = await _api.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so that EnsureSuccess can take an error message
        // from it.
        EnsureSuccess(response, json, "Failed to load speed test targets");

        // The document is disposed when the method returns, so the items must be copied out before
        // then.
        using var doc = JsonDocument.Parse(json);
        // Accepts both {"targets":[...]} and a bare array. A root object without a "targets" array
        // falls through to the root itself, which fails the Array check below and gives an empty
        // list.
        var targets = TryGetArray(doc.RootElement, "targets") ?? doc.RootElement;
        if (targets.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PonSpeedTestTarget>();
        }

        // ToArray forces every ParseTarget call to run now, while the JsonDocument is still alive;
        // a lazy Select would read from a disposed document.
        return targets.EnumerateArray().Select(ParseTarget).ToArray();
    }

    public async Task<IReadOnlyList<PonSpeedTestServer>> GetServersAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/xadmin/speedtest/servers");
        var response = await _api.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        EnsureSuccess(response, json, "Failed to load speed test servers");

        using var doc = JsonDocument.Parse(json);
        // Same handling as GetTargetsAsync, with the list under "servers" or at the root.
        var servers = TryGetArray(doc.RootElement, "servers") ?? doc.RootElement;
        if (servers.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PonSpeedTestServer>();
        }

        return servers.EnumerateArray().Select(ParseServer).ToArray();
    }

    public async Task<IReadOnlyList<PonSpeedTestResult>> GetResultsAsync(int limit = 20, int? targetId = null)
    {
        // limit is clamped to 1..500, target_id is optional.
        var clampedLimit = Math.Clamp(limit, 1, 500);
        // For example, limit 0 with targetId 7 gives "limit=1&target_id=7", and limit 1000 gives
        // "limit=500". Both values are integers, so they need no URL escaping.
        var query = new List<string> { $"limit={clampedLimit}" };
        if (targetId.HasValue)
        {
            query.Add($"target_id={targetId.Value}");
        }

        var path = "/api/xadmin/speedtest/results?" + string.Join("&", query);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        EnsureSuccess(response, json, "Failed to load speed test results");

        using var doc = JsonDocument.Parse(json);
        var results = TryGetArray(doc.RootElement, "results") ?? doc.RootElement;
        if (results.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PonSpeedTestResult>();
        }

        return results.EnumerateArray().Select(ParseResult).ToArray();
    }

    public async Task<IReadOnlyList<PonSpeedTestResult>> RunAsync(PonSpeedTestRunRequest requestModel)
    {
        // Dictionary keys are written as they are, so the snake_case names go into the body
        // unchanged, and null entries are sent as JSON null.
        var payload = new Dictionary<string, object?>
        {
            ["target_ids"] = requestModel.TargetIds,
            ["server_id"] = requestModel.ServerId,
            ["run_all_enabled"] = requestModel.RunAllEnabled
        };

        var body = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/xadmin/speedtest/run")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        EnsureSuccess(response, json, "Failed to run speed test");

        using var doc = JsonDocument.Parse(json);
        // The run response is read the same way as GetResultsAsync, as a "results" array or a bare
        // array.
        var results = TryGetArray(doc.RootElement, "results") ?? doc.RootElement;
        if (results.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PonSpeedTestResult>();
        }

        return results.EnumerateArray().Select(ParseResult).ToArray();
    }

    // ---------------------------------------------------------------- helpers

    private static PonSpeedTestTarget ParseTarget(JsonElement element)
    {
        // A missing or unparseable id becomes 0, label and ip become empty strings, and enabled
        // becomes false. The other fields stay null.
        return new PonSpeedTestTarget(
            Id: TryGetInt(element, "id") ?? 0,
            Label: TryGetString(element, "label") ?? string.Empty,
            Ip: TryGetString(element, "ip") ?? string.Empty,
            Kind: TryGetString(element, "kind"),
            SiteId: TryGetInt(element, "site_id"),
            ServerId: TryGetInt(element, "server_id"),
            Enabled: TryGetBool(element, "enabled"),
            Notes: TryGetString(element, "notes"));
    }

    private static PonSpeedTestServer ParseServer(JsonElement element)
    {
        // "distance_km" is tried first and "distance" is the fallback. Either one may be a number
        // or a numeric string, for example "12.4" gives 12.4.
        return new PonSpeedTestServer(
            Id: TryGetInt(element, "id") ?? 0,
            Name: TryGetString(element, "name"),
            Sponsor: TryGetString(element, "sponsor"),
            Location: TryGetString(element, "location"),
            DistanceKm: TryGetDouble(element, "distance_km") ?? TryGetDouble(element, "distance"));
    }

    private static PonSpeedTestResult ParseResult(JsonElement element)
    {
        // TargetId falls back to 0, but Id stays null. Fallback turns a missing value into false,
        // while DeviceOnline keeps null so that "unknown" stays different from "offline".
        return new PonSpeedTestResult(
            Id: TryGetInt(element, "id"),
            TargetId: TryGetInt(element, "target_id") ?? 0,
            TargetLabel: TryGetString(element, "target_label"),
            TargetIp: TryGetString(element, "target_ip"),
            StartedAt: TryGetString(element, "started_at"),
            CompletedAt: TryGetString(element, "completed_at"),
            DownloadMbps: TryGetDouble(element, "download_mbps"),
            UploadMbps: TryGetDouble(element, "upload_mbps"),
            PingMs: TryGetDouble(element, "ping_ms"),
            JitterMs: TryGetDouble(element, "jitter_ms"),
            ServerId: TryGetInt(element, "server_id"),
            ServerName: TryGetString(element, "server_name"),
            Source: TryGetString(element, "source"),
            Fallback: TryGetBool(element, "fallback"),
            DeviceOnline: TryGetNullableBool(element, "device_online"),
            Error: TryGetString(element, "error"));
    }

    /// <summary>
    /// Returns null when the root is not an object, or when the property is missing or not an
    /// array. Callers then fall back to the root element.
    /// </summary>
    private static JsonElement? TryGetArray(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Array
            ? prop
            : null;
    }

    private static void EnsureSuccess(HttpResponseMessage response, string body, string fallback)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // For example, a 404 with body {"detail":"Not found"} throws with "Not found". A body that
        // is not JSON throws with "Failed to load speed test targets (404)".
        throw new PonSpeedTestException((int)response.StatusCode, ExtractDetailMessage(body, $"{fallback} ({(int)response.StatusCode})"));
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // "detail" may be a plain string or an object carrying a string "message". Any other
            // shape, or a parse failure caught below, returns the fallback.
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.String)
                {
                    return detail.GetString() ?? fallback;
                }
                if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString() ?? fallback;
                }
            }
        }
        catch (JsonException)
        {
        }

        return fallback;
    }

    private static int? TryGetInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        // Only JSON numbers that fit in Int32 and strings that parse as integers are accepted. For
        // example, 7 or "7" gives 7, while 3.5, "abc" or null gives null.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static double? TryGetDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetDouble(out var value) => value,
            JsonValueKind.String when double.TryParse(prop.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        // Numbers come back as their raw JSON text, for example 42 gives "42". Booleans, objects
        // and arrays give null.
        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.ToString(),
            JsonValueKind.Null => null,
            _ => null
        };
    }

    /// <summary>
    /// A missing, null or unrecognised value counts as false.
    /// </summary>
    private static bool TryGetBool(JsonElement element, string propertyName)
        => TryGetNullableBool(element, propertyName) ?? false;

    private static bool? TryGetNullableBool(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        // The checks run in order. For "1", bool.TryParse fails, then int.TryParse gives 1, so the
        // result is true. "false" parses as a bool without regard to case. An integer number is
        // true when it is nonzero.
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when prop.TryGetInt32(out var value) => value != 0,
            JsonValueKind.String when bool.TryParse(prop.GetString(), out var parsed) => parsed,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var parsedInt) => parsedInt != 0,
            JsonValueKind.Null => null,
            _ => null
        };
    }
}

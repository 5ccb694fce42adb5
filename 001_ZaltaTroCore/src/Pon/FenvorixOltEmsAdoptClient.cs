using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Pon;

/// <summary>Result of an FENVORIX OLT-EMS adoption call.</summary>
public record FenvorixOltEmsAdoptResult(bool Success, string? DeviceId, string? Error);

/// <summary>
/// FENVORIX OLT-EMS cloud-side adoption client (PON company).
/// Posts to /api/pon/fenvorix-olt-ems/adopt which creates the device
/// record on the PON instance and pushes the ai-monitor config
/// (xpon_username/xpon_password + OLT) to the EMS so the ai-monitor
/// drains the queued V-SOL jobs.
/// </summary>
public class FenvorixOltEmsAdoptClient
{
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// This client reuses the existing FenvoRixApiClient so it inherits
    /// its HTTP plumbing and error handling — only the request body /
    /// response shape is custom.
    /// </summary>
    public FenvorixOltEmsAdoptClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Adopt a single FENVORIX OLT into the given Tarana-EMS-equivalent
    /// (EMS host).
    /// </summary>
    public async Task<FenvorixOltEmsAdoptResult> AdoptAsync(
        FenvorixOltRecord record,
        string deviceType,
        string emsHost,
        int? siteId)
    {
        // Keys are sent exactly as written, in snake_case. A null siteId or Model is serialized as
        // JSON null rather than being left out.
        var body = new Dictionary<string, object?>
        {
            ["device_type"] = deviceType,
            ["mac"] = record.SysMac,
            ["name"] = record.SysHostName,
            ["model"] = record.Model,
            ["ip"] = record.Ip,
            ["site_id"] = siteId,
            ["ems_host"] = emsHost,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/pon/fenvorix-olt-ems/adopt")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // The body is read before the status check so that a failed response can still supply its
        // `detail` text.
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new FenvorixOltEmsAdoptResult(
                Success: false,
                DeviceId: null,
                Error: ExtractErrorMessage(raw, $"Adoption failed with HTTP {(int)response.StatusCode}"));
        }

        // A 2xx whose body is not JSON, such as an HTML page, becomes a failure result instead of
        // an exception.
        if (!TryParse(raw, out var root))
        {
            return new FenvorixOltEmsAdoptResult(
                Success: false,
                DeviceId: null,
                Error: "Adoption response was not valid JSON");
        }

        // The checks run left to right and stop at the first failure, so TryGetProperty("id") runs
        // only once device is known to be an object. TryGetInt32 rejects non-integers and values
        // outside Int32, such as 3.5 or 3000000000.
        if (!root.TryGetProperty("device", out var device)
            || device.ValueKind != JsonValueKind.Object
            || !device.TryGetProperty("id", out var idProp)
            || idProp.ValueKind != JsonValueKind.Number
            || !idProp.TryGetInt32(out var id))
        {
            return new FenvorixOltEmsAdoptResult(
                Success: false,
                DeviceId: null,
                Error: "Adoption response missing required field 'device.id'");
        }

        // DeviceId is the integer id as text, so 42 becomes "42".
        return new FenvorixOltEmsAdoptResult(
            Success: true,
            DeviceId: id.ToString(),
            Error: null);
    }

    /// <summary>
    /// Best-effort JSON parse — returns false on a non-JSON response body
    /// (e.g. an HTML error page from a load balancer) so callers can fall
    /// back to a generic error path without bumping into exceptions.
    /// </summary>
    private static bool TryParse(string body, out JsonElement root)
    {
        try
        {
            // The document is not disposed here, because disposing it would invalidate root, which
            // the caller reads after return.
            root = JsonDocument.Parse(body).RootElement;
            return true;
        }
        catch (JsonException)
        {
            // A default JsonElement has ValueKind Undefined, so callers must not read root when
            // this returns false.
            root = default;
            return false;
        }
    }

    /// <summary>
    /// Pull the FastAPI-style `detail` field out of an error response if
    /// it is JSON, otherwise return the fallback string. FastAPI uses
    /// `detail` for HTTPException so this is the field to bubble up.
    /// </summary>
    private static string ExtractErrorMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
            {
                var s = detail.GetString();
                // An empty or non-string detail falls back to the status text, such as "Adoption
                // failed with HTTP 502".
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — fall through to the fallback string.
        }
        return fallback;
    }
}

/*
 * Fetches the health list of all cameras through the shared FenvoRixApiClient and maps each JSON
 * object to a CameraHealthEntry. On a non-2xx status, GetHealthAsync throws CameraHealthException
 * with the server's detail text. A 2xx body that is not a JSON array, or not JSON at all, becomes
 * an empty list instead. The small readers default missing values, so an incomplete entry still
 * yields a row.
 */
using System.Text.Json;

namespace ZaltaTro.Core.CameraHealth;

/// <summary>
/// Reads the health of every camera (<c>GET /api/cameras/health</c>) through the authenticated
/// <see cref="FenvoRixApiClient"/>.
/// </summary>
public class CameraHealthClient : ICameraHealthClient
{
    private readonly FenvoRixApiClient _api;

    public CameraHealthClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<CameraHealthEntry>> GetHealthAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/cameras/health");
        var response = await _api.SendAsync(request);
        // Read before the status check so that a failed reply's detail can become the exception
        // message.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new CameraHealthException((int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch camera health ({(int)response.StatusCode})"));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A body that is not an array yields no cameras rather than an error.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<CameraHealthEntry>();
            }

            // Non-object elements are dropped. A missing id becomes 0, a missing name becomes
            // empty and the alert count becomes 0, and IsDegraded is true only for a literal JSON
            // true.
            return root.EnumerateArray()
                .Where(entry => entry.ValueKind == JsonValueKind.Object)
                .Select(entry => new CameraHealthEntry(
                    TryGetInt(entry, "id") ?? 0,
                    TryGetString(entry, "name") ?? string.Empty,
                    TryGetString(entry, "ip"),
                    entry.TryGetProperty("is_degraded", out var degraded) && degraded.ValueKind == JsonValueKind.True,
                    TryGetString(entry, "last_alert_message"),
                    TryGetString(entry, "last_alert_at"),
                    TryGetInt(entry, "alert_count_24h") ?? 0))
                .ToList();
        }
        catch (JsonException)
        {
            // A non-JSON 200 surfaces as "no cameras", as the camera list does.
            return Array.Empty<CameraHealthEntry>();
        }
    }

    /// <summary>
    /// Only a JSON number that fits Int32 counts, so an id sent as the string "7" gives null here
    /// and reads as 0.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)
            ? n
            : null;

    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The core's <c>detail</c> text when the error body carries one as a string, else
    /// <paramref name="fallback"/>.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A detail that is empty or only whitespace also falls back, so the message is never
            // blank.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(detail.GetString())
                ? detail.GetString()!
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}

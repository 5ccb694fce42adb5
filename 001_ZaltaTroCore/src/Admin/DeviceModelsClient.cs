/*
 * Fetches the caller's device models through the shared authenticated API client and turns the
 * JSON array into DeviceModelInfo records. GetMyDeviceModelsAsync reads the whole body before
 * checking the status, so the same text can feed either path. On failure, ExtractDetailMessage
 * pulls a server message into a DeviceModelsException. On success, each object element goes
 * through ParseModel, whose helpers return null for missing or mistyped fields rather than
 * throwing.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Authenticated customer-side device-models list.
/// Each entry carries its firmware_page_url. Drives the Firmware sidebar tab.
/// </summary>
public class DeviceModelsClient : IDeviceModelsClient
{
    private readonly FenvoRixApiClient _api;

    public DeviceModelsClient(FenvoRixApiClient api) => _api = api;

    /// <summary>
    /// Fetch the device models available to the caller's license.
    /// Returns an empty list on success-but-empty (a tenant with no
    /// device_permissions yet) — distinguishable from a thrown error.
    /// Throws DeviceModelsException with the server's HTTP status on 401,
    /// 5xx, etc.
    /// </summary>
    public async Task<IReadOnlyList<DeviceModelInfo>> GetMyDeviceModelsAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/device-models/");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Used only when the body yields no usable detail, giving text like "Failed to fetch
            // device models (401)".
            var fallback = $"Failed to fetch device models ({(int)response.StatusCode})";
            throw new DeviceModelsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // A non-array root, such as an object, returns the same empty list as a tenant with no
        // permissions, so callers cannot tell the two apart.
        if (root.ValueKind != JsonValueKind.Array)
            return Array.Empty<DeviceModelInfo>();

        var list = new List<DeviceModelInfo>();
        foreach (var entry in root.EnumerateArray())
        {
            // Non-object elements are skipped without error, so the result can be shorter than the
            // JSON array.
            if (entry.ValueKind != JsonValueKind.Object) continue;
            list.Add(ParseModel(entry));
        }
        return list;
    }

    private static DeviceModelInfo ParseModel(JsonElement entry)
    {
        var features = new List<string>();
        if (entry.TryGetProperty("features", out var feat) && feat.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in feat.EnumerateArray())
            {
                // A JSON null element gives null here and is dropped, so Features only holds real
                // strings.
                var s = f.GetString();
                if (s != null) features.Add(s);
            }
        }

        // Missing or mistyped fields become 0 or an empty string, so only CreatedAt and UpdatedAt
        // can be null on the record.
        return new DeviceModelInfo(
            Id:              TryGetInt(entry, "id") ?? 0,
            ModelName:       TryGetString(entry, "model_name") ?? "",
            Category:        TryGetString(entry, "category") ?? "",
            Protocol:        TryGetString(entry, "protocol") ?? "",
            Std:             TryGetString(entry, "std") ?? "",
            Features:        features,
            ImageUrl:        TryGetString(entry, "image_url") ?? "",
            DatasheetUrl:    TryGetString(entry, "datasheet_url") ?? "",
            FirmwarePageUrl: TryGetString(entry, "firmware_page_url") ?? "",
            CreatedAt:       TryGetString(entry, "created_at"),
            UpdatedAt:       TryGetString(entry, "updated_at"));
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        // Server serialises as number; defend against string-encoded too.
        switch (el.ValueKind)
        {
            // Values that do not fit Int32, such as 3000000000 or 1.5, fail TryGetInt32 and fall
            // to null, which ParseModel turns into Id 0.
            case JsonValueKind.Number when el.TryGetInt32(out var n): return n;
            // A string-encoded id such as "42" parses to 42; "abc" yields null.
            case JsonValueKind.String when int.TryParse(el.GetString(), out var s): return s;
            default: return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            // Handles three shapes of detail: an object with message, a plain string, or an array
            // whose entries' msg strings are joined, so [{"msg":"a"},{"msg":"b"}] becomes "a; b".
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                string? msg = null;
                if (detail.ValueKind == JsonValueKind.Object &&
                    detail.TryGetProperty("message", out var m))
                    msg = m.GetString();
                else if (detail.ValueKind == JsonValueKind.String)
                    msg = detail.GetString();
                else if (detail.ValueKind == JsonValueKind.Array)
                    msg = string.Join("; ", detail.EnumerateArray()
                        .Select(item =>
                            item.ValueKind == JsonValueKind.Object &&
                            item.TryGetProperty("msg", out var mm) &&
                            mm.ValueKind == JsonValueKind.String
                                ? mm.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s)));
                // An empty or absent message, including an array with no msg strings, falls
                // through to the status-code fallback.
                if (!string.IsNullOrEmpty(msg))
                    return msg!;
            }
        }
        catch (JsonException) { /* not JSON */ }
        return fallback;
    }
}

using System.Text.Json;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Authenticated client for the supported-devices endpoint
/// (<c>/api/support/devices</c>), which returns the device models the
/// caller's license is permitted to use, grouped by category.
/// </summary>
public class DeviceSupportClient : IDeviceSupportClient
{
    private readonly FenvoRixApiClient _api;

    public DeviceSupportClient(FenvoRixApiClient api) => _api = api;

    /// <summary>
    /// Fetch this license's supported-device matrix.
    /// Throws on HTTP failure — callers (the sidebar FenvoRix tab) are
    /// expected to dump the message to the log and fall back to bundled .def
    /// files so a network drop doesn't lose the tab.
    /// On success but empty (fresh tenant with no device permissions yet),
    /// returns a matrix with zero categories — distinguishable from a thrown error.
    /// </summary>
    public async Task<DeviceSupportMatrix> GetSupportedDevicesAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/support/devices");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch device support matrix ({(int)response.StatusCode})";
            // Same error shape as the device-models client, with the message taken from detail and
            // the status carried on the exception.
            throw new DeviceSupportException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        // A success body that is not JSON throws JsonException, and a non-object root makes
        // TryGetProperty throw InvalidOperationException; neither is a DeviceSupportException.
        var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        var categories = new List<DeviceSupportCategory>();
        // A missing or non-array categories field yields zero categories, which looks the same as
        // a tenant with no permissions.
        if (root.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in cats.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                categories.Add(ParseCategory(entry));
            }
        }

        return new DeviceSupportMatrix(
            Categories: categories,
            Total:      TryGetInt(root, "total") ?? 0,
            V2Count:    TryGetInt(root, "v2_count") ?? 0);
    }

    private static DeviceSupportCategory ParseCategory(JsonElement entry)
    {
        var rawDevices = new List<SupportedDeviceInfo>();
        if (entry.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in devices.EnumerateArray())
            {
                // Non-object device entries are dropped without notice.
                if (d.ValueKind != JsonValueKind.Object) continue;
                rawDevices.Add(ParseDevice(d));
            }
        }

        return new DeviceSupportCategory(
            Key:    TryGetString(entry, "key")    ?? "",
            Label:  TryGetString(entry, "label")  ?? "",
            Icon:   TryGetString(entry, "icon")   ?? "",
            Devices: rawDevices);
    }

    private static SupportedDeviceInfo ParseDevice(JsonElement entry)
    {
        var features = new List<string>();
        if (entry.TryGetProperty("features", out var feat) && feat.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in feat.EnumerateArray())
            {
                // A non-string, non-null feature element makes GetString throw, which fails the
                // whole matrix.
                var s = f.GetString();
                if (s != null) features.Add(s);
            }
        }

        return new SupportedDeviceInfo(
            Model:    TryGetString(entry, "model")    ?? "",
            Protocol: TryGetString(entry, "protocol") ?? "",
            Std:      TryGetString(entry, "std")      ?? "",
            Features: features);
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        // Server serialises as number; some clients may stringify, hence the
        // defensive parse — never throws.
        switch (el.ValueKind)
        {
            case JsonValueKind.Number when el.TryGetInt32(out var n): return n;
            // Leading and trailing whitespace is accepted by int.TryParse, so " 5 " parses as 5.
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

    /// <summary>
    /// Distil a server response into a one-line user-friendly error fragment.
    /// <c>detail</c> may be an object with a <c>message</c>, a string, or a list of
    /// <c>{type, msg, loc}</c> entries; we forward whichever form lands.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                string? msg = null;
                // An object detail whose message is not a string makes GetString throw
                // InvalidOperationException, which escapes the JsonException catch.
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
                if (!string.IsNullOrEmpty(msg))
                    return msg!;
            }
        }
        catch (JsonException) { /* not JSON — fall through to wrapper fallback */ }

        return fallback;
    }
}

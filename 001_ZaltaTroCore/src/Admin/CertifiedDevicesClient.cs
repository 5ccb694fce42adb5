/*
 * Fetches the vendor's certified-device list with one GET through the shared FenvoRixApiClient and
 * turns the JSON reply into CertifiedDeviceInfo records. A non-success status becomes a
 * CertifiedDevicesException whose message is the body's detail text when one can be found, or else
 * a fallback that names the status code. On success, a root that is not an array yields an empty
 * list and non-object entries are skipped. Missing or non-string fields become empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// A vendor device model the platform lists as certified.
/// </summary>
public record CertifiedDeviceInfo(
    string DeviceModel,
    string VendorCompanyName,
    string CertifiedAt);

/// <summary>
/// Thrown when the platform rejects the certified-devices read. Carries the
/// server's error detail, or a fallback naming the HTTP status.
/// </summary>
public class CertifiedDevicesException : Exception
{
    public CertifiedDevicesException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>Client for the vendor read-only certified-device list.</summary>
public class CertifiedDevicesClient : ICertifiedDevicesClient
{
    private FenvoRixApiClient _api;

    public CertifiedDevicesClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Fetches the vendor's certified device models. Tolerates missing
    /// fields per entry; non-object entries are dropped.
    /// </summary>
    public async Task<IReadOnlyList<CertifiedDeviceInfo>>
        GetCertifiedDevicesAsync()
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get, "/api/vendor/certified-devices");

        var response = await _api.SendAsync(request);
        // The body is read before the status check because both branches need it: the error path
        // mines it for a detail message and the success path parses it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch certified devices ({(int)response.StatusCode})";
            // Example: a 404 whose body is plain text gives StatusCode 404 and the message "Failed
            // to fetch certified devices (404)".
            throw new CertifiedDevicesException((int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;
        // A root that is valid JSON but not an array, such as an object, gives an empty list
        // instead of an exception.
        if (root.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CertifiedDeviceInfo>();
        }

        var devices = new List<CertifiedDeviceInfo>();
        foreach (var entry in root.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            devices.Add(ParseDevice(entry));
        }

        return devices;
    }

    private static CertifiedDeviceInfo ParseDevice(JsonElement entry)
    {
        // Each field defaults to "" on its own, so {"device_model":"X1"} becomes ("X1", "", "").
        return new CertifiedDeviceInfo(
            DeviceModel: TryGetString(entry, "device_model") ?? "",
            VendorCompanyName: TryGetString(entry, "vendor_company_name") ?? "",
            CertifiedAt: TryGetString(entry, "certified_at") ?? "");
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Only JSON strings count. A number such as "certified_at": 123 returns null here, so the
        // record stores "".
        return obj.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// Handles three detail shapes: an object with a message, a plain string, or an array of
    /// objects whose string msg values are joined with "; ". For example,
    /// [{"msg":"a"},"x",{"msg":"b"}] gives "a; b". A body that does not parse as JSON lands in the
    /// catch and returns the fallback.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string? fallback = null)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            ? (item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                                ? msg.GetString()
                                : null)
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };

                // An array with no usable msg joins to an empty string, so the fallback is used in
                // that case as well.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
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

/*
 * Wraps the cloud API's vendor administration endpoints: listing vendor applications, approving or
 * rejecting one, listing a vendor's devices and setting the public names shown for a device. Every
 * request goes through the shared FenvoRixApiClient. Reads use GetAsync, and writes use SendAsync,
 * with PostAsync only fixing the method to POST. Both paths end in ReadObjectAsync, which throws
 * VendorAdminException on a non-success status and prefers the server's "detail" text as the
 * message. Successful JSON is read leniently, so a missing or mistyped field becomes null or 0
 * instead of an error.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Vendor;

/// <summary>
/// One row of the applications list, filled from the snake_case JSON keys of the same meaning, such
/// as company_name and vendor_id.
/// </summary>
public record VendorApplication(
    int Id,
    string CompanyName,
    string ContactName,
    string ContactEmail,
    string DeviceModel,
    string DeviceType,
    string? Description,
    string Status,
    string? VendorId,
    string? CreatedAt);

// VendorAdminDevice: single copy built in VendorModels.cs.

public interface IVendorAdminClient
{
    Task<IReadOnlyList<VendorApplication>> GetApplicationsAsync();
    Task ApproveApplicationAsync(int applicationId, string password);
    Task RejectApplicationAsync(int applicationId);
    Task<IReadOnlyList<VendorAdminDevice>> GetDevicesAsync(string vendorId);
    Task UpdatePublicDisplayAsync(
        string macAddress,
        string? publicVendorName,
        string? publicModelName);
}

/// <summary>
/// The message carries the status code: a 404 with detail "Not found" reads "Vendor administration
/// request failed (404): Not found". StatusCode exposes the same number to callers.
/// </summary>
public sealed class VendorAdminException(int statusCode, string message) : Exception(
    $"Vendor administration request failed ({statusCode}): {message}")
{
    public int StatusCode { get; } = statusCode;
}

public sealed class VendorAdminClient : IVendorAdminClient
{
    private readonly FenvoRixApiClient api;

    public VendorAdminClient(FenvoRixApiClient api)
    {
        this.api = api;
    }

    public async Task<IReadOnlyList<VendorApplication>> GetApplicationsAsync()
    {
        var root = await GetAsync("/api/vendor/admin/applications");
        // An empty success body comes back from ReadObjectAsync as a default element whose
        // ValueKind is Undefined, so an empty or non-array response yields an empty list rather
        // than an error.
        if (root.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return root.EnumerateArray()
            .Select(application => new VendorApplication(
                Int(application, "id"),
                String(application, "company_name"),
                String(application, "contact_name"),
                String(application, "contact_email"),
                String(application, "device_model"),
                String(application, "device_type"),
                String(application, "description"),
                String(application, "status"),
                String(application, "vendor_id"),
                String(application, "created_at")))
            .ToList();
    }

    /// <summary>
    /// The password travels in the POST body as {"password": "..."}, not in the URL.
    /// </summary>
    public Task ApproveApplicationAsync(int applicationId, string password)
        => PostAsync(
            $"/api/vendor/admin/approve/{applicationId}",
            new { password });

    /// <summary>
    /// A null body means SendAsync attaches no Content at all.
    /// </summary>
    public Task RejectApplicationAsync(int applicationId)
        => PostAsync(
            $"/api/vendor/admin/reject/{applicationId}",
            null);

    public async Task<IReadOnlyList<VendorAdminDevice>> GetDevicesAsync(
        string vendorId)
    {
        // The vendor id is escaped, so a slash or space in it stays inside one path segment.
        var root = await GetAsync("/api/vendor/admin/devices/"
            + Uri.EscapeDataString(vendorId));
        // Accepts either a bare array or an object that wraps the array under "devices". Any other
        // object yields default, which the check below turns into an empty list.
        var devices = root.ValueKind == JsonValueKind.Array
            ? root
            : root.TryGetProperty("devices", out var wrapped)
                ? wrapped
                : default;
        if (devices.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return devices.EnumerateArray()
            .Select(device => new VendorAdminDevice(
                String(device, "mac_address"),
                String(device, "device_name"),
                String(device, "device_model"),
                String(device, "mqtt_client_id"),
                String(device, "topic_prefix"),
                String(device, "status"),
                String(device, "expires_at"),
                String(device, "created_at"),
                String(device, "public_vendor_name"),
                String(device, "public_model_name")))
            .ToList();
    }

    /// <summary>
    /// The anonymous members are named in snake_case so they serialize directly as the API's keys.
    /// A null argument is sent as JSON null.
    /// </summary>
    public Task UpdatePublicDisplayAsync(
        string macAddress,
        string? publicVendorName,
        string? publicModelName)
        => SendAsync(
            HttpMethod.Put,
            $"/api/vendor/admin/devices/{macAddress}/public-display",
            new { public_vendor_name = publicVendorName, public_model_name = publicModelName });

    private async Task<JsonElement> GetAsync(string path)
    {
        var response = await api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path));
        // The fallback embeds the status code and is used only when the error body has no string
        // "detail".
        return await ReadObjectAsync(response,
            $"Failed to fetch vendor administration data ({(int)response.StatusCode})");
    }

    private async Task PostAsync(string path, object? body)
    {
        await SendAsync(HttpMethod.Post, path, body);
    }

    private async Task SendAsync(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");
        }

        var response = await api.SendAsync(request);
        // The parsed body is discarded; the call exists to throw on failure. A success body that
        // is not valid JSON still throws JsonException from the parse.
        await ReadObjectAsync(response,
            $"Vendor administration action failed ({(int)response.StatusCode})");
    }

    private static async Task<JsonElement> ReadObjectAsync(
        HttpResponseMessage response,
        string fallback)
    {
        // The body is read before the status check so the error path can search it for "detail".
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw Error(response.StatusCode, body, fallback);
        }
        // Clone gives an element that stays usable without the JsonDocument it came from.
        return string.IsNullOrWhiteSpace(body)
            ? default
            : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Given status 409 and body {"detail":"Application already approved"}, the message uses that
    /// text. An HTML or empty body makes Parse throw JsonException, and the fallback is used.
    /// </summary>
    private static VendorAdminException Error(
        HttpStatusCode status,
        string body,
        string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
            {
                return new VendorAdminException((int)status, detail.GetString() ?? fallback);
            }
        }
        catch (JsonException)
        {
            // Use the HTTP fallback.
        }
        return new VendorAdminException((int)status, fallback);
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a string, including JSON null.
    /// </summary>
    private static string? String(JsonElement value, string name)
        => value.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Returns 0 when the key is missing, the value is not a number, or it does not fit Int32, as
    /// with 3000000000.
    /// </summary>
    private static int Int(JsonElement value, string name)
        => value.TryGetProperty(name, out var property)
        && property.TryGetInt32(out var number)
            ? number
            : 0;
}

/*
 * Creates a share of one device for another user's email by posting JSON through the shared
 * FenvoRixApiClient, and returns the created share as a DeviceShareResult. A non-success status
 * becomes a DeviceSharesException that carries the HTTP status and the body's "detail" text, or a
 * generic message when there is none. A success body that is not valid JSON is also reported as a
 * DeviceSharesException.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>POST /api/devices/{id}/shares — create device shares.</summary>
public class DeviceSharesClient : IDeviceSharesClient
{
    private readonly FenvoRixApiClient _api;

    public DeviceSharesClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<DeviceShareResult> CreateShareAsync(
        int deviceId,
        string sharedWithEmail,
        string permission,
        DateTime? expiresAt)
    {
        // The anonymous-type property names become the JSON keys as written. A null expiresAt
        // serializes as JSON null; otherwise it is sent in the round-trip "o" format.
        var payload = new
        {
            shared_with_email = sharedWithEmail,
            permission,
            expires_at = expiresAt?.ToString("o"),
        };
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var request = new HttpRequestMessage(
            HttpMethod.Post, $"/api/devices/{deviceId}/shares") { Content = content };

        var response = await _api.SendAsync(request);
        // The body is read before the status check so the error path can pull its detail message
        // from it.
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Without a usable detail, a 404 for device 7 reads "Failed to share device 7 (404)".
            var detail = ExtractDetailMessage(json)
                      ?? $"Failed to share device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceSharesException((int)response.StatusCode, detail);
        }

        try
        {
            // Required keys are read with GetProperty. expires_at and created_at may be missing or
            // JSON null, and then map to null.
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            return new DeviceShareResult(
                el.GetProperty("id").GetInt32(),
                el.GetProperty("device_id").GetInt32(),
                el.GetProperty("user_id").GetInt32(),
                el.GetProperty("shared_with_email").GetString() ?? "",
                el.GetProperty("shared_by_id").GetInt32(),
                el.GetProperty("shared_by_email").GetString() ?? "",
                el.GetProperty("permission").GetString() ?? "",
                el.TryGetProperty("expires_at", out var exp) && exp.ValueKind != JsonValueKind.Null
                    ? exp.GetDateTime() : null,
                el.TryGetProperty("created_at", out var ca) && ca.ValueKind != JsonValueKind.Null
                    ? ca.GetString() : null);
        }
        catch (JsonException ex)
        {
            // Only reached after a success status, so the exception carries 200 and the parse
            // error text.
            throw new DeviceSharesException(200, $"Failed to parse share response: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null for a null or non-JSON body, a body without "detail", or any parse exception
    /// (the empty catch), letting the caller fall back with ??.
    /// </summary>
    private static string? ExtractDetailMessage(string? body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
                return detail.GetString();
        }
        catch { }
        return null;
    }
}

public record DeviceShareResult(
    int Id,
    int DeviceId,
    int UserId,
    string SharedWithEmail,
    int SharedById,
    string SharedByEmail,
    string Permission,
    DateTime? ExpiresAt,
    string? CreatedAt);

/*
 * Turns the server's access-control HTTP endpoints into typed records. Reads fetch a JSON array
 * and map each element through a Parse method. Writes send an optional snake_case JSON body and
 * parse the single object the server returns. Every JSON call goes through SendForJsonAsync, which
 * hands the request to the shared FenvoRixApiClient, throws on a non-success status and returns a
 * cloned root element. The Get helpers decide which fields must be present: a missing or mistyped
 * required field throws, while optional ones become null. Snapshots are the one call that returns
 * raw bytes and builds its own error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Access;

/// <summary>
/// Typed access-control endpoints. Wraps <see cref="FenvoRixApiClient"/>.
/// </summary>
public class AccessControlClient : IAccessControlClient
{
    /// <summary>
    /// One static options instance is reused for every request body. SnakeCaseLower maps
    /// OpenTooLongMinutes to open_too_long_minutes.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCase = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Every request, including snapshot downloads, is sent through this instance.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public AccessControlClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    // -- Reads -------------------------------------------------------------

    public async Task<IReadOnlyList<AccessDoor>> GetDoorsAsync()
    {
        var items = await GetArrayAsync("/api/access/doors");
        return items.Select(ParseDoor).ToList();
    }

    public async Task<IReadOnlyList<AccessPerson>> GetPersonsAsync()
    {
        var items = await GetArrayAsync("/api/access/persons");
        return items.Select(ParsePerson).ToList();
    }

    public async Task<IReadOnlyList<AccessLog>> GetLogsAsync(int? doorId = null, int limit = 50)
    {
        // The limit is sent as given, with no range check. For example, GetLogsAsync(7, 10) builds
        // /api/access/logs?limit=10&door_id=7, and a null doorId leaves the door filter out.
        var path = $"/api/access/logs?limit={limit}";
        if (doorId.HasValue)
        {
            path += $"&door_id={doorId.Value}";
        }

        var items = await GetArrayAsync(path);
        return items.Select(ParseLog).ToList();
    }

    public async Task<IReadOnlyList<AccessAlert>> GetAlertsAsync(int limit = 20, bool? resolved = null)
    {
        var path = $"/api/access/alerts?limit={limit}";
        if (resolved.HasValue)
        {
            // bool.ToString yields "True" or "False", so it is lowercased to send resolved=true or
            // resolved=false.
            path += "&resolved=" + resolved.Value.ToString().ToLowerInvariant();
        }

        var items = await GetArrayAsync(path);
        return items.Select(ParseAlert).ToList();
    }

    // -- Writes ------------------------------------------------------------

    public async Task<AccessCreateResult> CreateDoorAsync(DoorCreate door)
    {
        // The anonymous object goes out as name, device_id, relay_port, site_id,
        // open_too_long_minutes and camera_device_id. Null members are written as JSON null
        // because the options set no ignore condition.
        return ParseCreateResult(await SendForJsonAsync(HttpMethod.Post, "/api/access/doors", new
        {
            door.Name,
            door.DeviceId,
            door.RelayPort,
            door.SiteId,
            door.OpenTooLongMinutes,
            door.CameraDeviceId,
        }));
    }

    public async Task<DoorActionResult> DeleteDoorAsync(int doorId)
    {
        // Delete, open, close and camera binding all reply with the same status/door_id shape, so
        // they share ParseDoorAction.
        return ParseDoorAction(await SendForJsonAsync(HttpMethod.Delete, $"/api/access/doors/{doorId}"));
    }

    public async Task<DoorActionResult> OpenDoorAsync(int doorId)
    {
        return ParseDoorAction(await SendForJsonAsync(HttpMethod.Post, $"/api/access/door/{doorId}/open"));
    }

    public async Task<DoorActionResult> CloseDoorAsync(int doorId)
    {
        return ParseDoorAction(await SendForJsonAsync(HttpMethod.Post, $"/api/access/door/{doorId}/close"));
    }

    public async Task<AccessCreateResult> CreatePersonAsync(PersonCreate person)
    {
        return ParseCreateResult(await SendForJsonAsync(HttpMethod.Post, "/api/access/persons", new
        {
            person.Name,
            person.Mac,
            person.BadgeUid,
            person.Role,
            person.SiteId,
        }));
    }

    public async Task<PersonQrResult> GenerateQrAsync(int personId, int hours = 24)
    {
        // The validity window travels in the query string and the request has no body. All four
        // reply fields are required, so a missing one throws KeyNotFoundException.
        var item = await SendForJsonAsync(HttpMethod.Post, $"/api/access/persons/{personId}/generate-qr?hours={hours}");
        return new PersonQrResult(
            GetRequiredInt(item, "person_id"),
            GetRequiredString(item, "qr_token"),
            GetRequiredString(item, "expires_at"),
            GetRequiredInt(item, "valid_hours"));
    }

    public async Task<DoorActionResult> BindDoorCameraAsync(int doorId, int? cameraDeviceId)
    {
        // A null camera id is still serialized as camera_device_id: null, which lets this call
        // clear the door's camera binding.
        return ParseDoorAction(await SendForJsonAsync(HttpMethod.Patch, $"/api/access/doors/{doorId}/camera", new
        {
            CameraDeviceId = cameraDeviceId,
        }));
    }

    /// <summary>
    /// EscapeDataString turns the whole snapshot path into one URL segment, so "a/b.jpg" is
    /// requested as a%2Fb.jpg.
    /// </summary>
    public async Task<byte[]> GetSnapshotAsync(string snapshotPath)
    {
        // Returns the raw response body rather than parsed JSON. On failure the
        // server's `detail` field, when present, becomes the exception message.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/access/snapshots/{Uri.EscapeDataString(snapshotPath)}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // The fallback carries the numeric status, for example (404), for use when the body
            // has no usable detail.
            var fallback = $"Failed to fetch access-alarm snapshot '{snapshotPath}' ({(int)response.StatusCode})";
            throw new HttpRequestException(ExtractDetailMessage(body, fallback), null, response.StatusCode);
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Only a string-valued detail is used. A detail that is an object or an array, an empty body,
    /// or a body that is not JSON all yield the fallback, because JsonDocument.Parse reports bad
    /// input as JsonException.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
            {
                return d.GetString() ?? fallback;
            }
        }
        catch (JsonException)
        {
            // Not JSON (or unparseable) — fall back to the generic message.
        }

        return fallback;
    }

    // -- Internals ---------------------------------------------------------

    private async Task<IReadOnlyList<JsonElement>> GetArrayAsync(string path)
    {
        // The root must be a JSON array. An object root makes EnumerateArray throw
        // InvalidOperationException, and an empty array yields an empty list.
        var doc = await SendForJsonAsync(HttpMethod.Get, path);
        return doc.EnumerateArray().Select(item => item.Clone()).ToList();
    }

    private async Task<JsonElement> SendForJsonAsync(HttpMethod method, string path, object? body = null)
    {
        // A null body leaves the request without content, which is how deletes, open/close and QR
        // generation are sent.
        var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            // The bodies' C# property names go out in the snake_case the server reads and replies
            // with, for example DeviceId as device_id.
            var json = JsonSerializer.Serialize(body, SnakeCase);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        var response = await _api.SendAsync(request);
        // Unlike GetSnapshotAsync, a failure here throws before the body is read, so any server
        // detail message is not surfaced.
        response.EnsureSuccessStatusCode();
        var responseDocument = await response.Content.ReadAsStringAsync();
        using var document = JsonDocument.Parse(responseDocument);
        // The using declaration disposes the document when the method returns. Clone copies the
        // root into an element that stays valid after that.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Each Parse method pairs required getters with non-nullable record parameters and optional
    /// getters with nullable ones. A missing required key throws KeyNotFoundException from
    /// GetProperty.
    /// </summary>
    private static AccessDoor ParseDoor(JsonElement item)
    {
        return new AccessDoor(
            GetRequiredInt(item, "id"),
            GetRequiredString(item, "name"),
            GetOptionalInt(item, "device_id"),
            GetRequiredString(item, "relay_port"),
            GetOptionalInt(item, "site_id"),
            GetRequiredBool(item, "is_active"),
            GetRequiredInt(item, "open_too_long_minutes"),
            GetOptionalString(item, "device_name"),
            GetOptionalInt(item, "camera_device_id"),
            GetOptionalString(item, "camera_name"));
    }

    private static AccessPerson ParsePerson(JsonElement item)
    {
        return new AccessPerson(
            GetRequiredInt(item, "id"),
            GetRequiredString(item, "name"),
            GetOptionalString(item, "mac"),
            GetOptionalString(item, "badge_uid"),
            GetOptionalString(item, "qr_token"),
            GetOptionalString(item, "qr_expires_at"),
            GetRequiredString(item, "role"),
            GetRequiredBool(item, "is_active"),
            GetOptionalString(item, "created_at"),
            GetOptionalInt(item, "site_id"));
    }

    private static AccessLog ParseLog(JsonElement item)
    {
        // Log and alert ids are read as 64-bit values. Their door and person ids stay 32-bit.
        return new AccessLog(
            GetRequiredLong(item, "id"),
            GetOptionalInt(item, "person_id"),
            GetOptionalInt(item, "door_id"),
            GetRequiredString(item, "action"),
            GetRequiredString(item, "method"),
            GetRequiredBool(item, "granted"),
            GetOptionalString(item, "ts"),
            GetOptionalString(item, "person_name"),
            GetOptionalString(item, "door_name"),
            GetOptionalString(item, "snapshot_path"));
    }

    private static AccessAlert ParseAlert(JsonElement item)
    {
        return new AccessAlert(
            GetRequiredLong(item, "id"),
            GetRequiredInt(item, "door_id"),
            GetRequiredString(item, "door_name"),
            GetRequiredString(item, "alert_type"),
            GetRequiredString(item, "severity"),
            GetRequiredString(item, "message"),
            GetRequiredInt(item, "threshold_minutes"),
            GetOptionalString(item, "created_at"),
            GetOptionalString(item, "resolved_at"),
            GetOptionalString(item, "opened_at"),
            GetOptionalString(item, "closed_at"),
            GetOptionalString(item, "snapshot_path"));
    }

    private static AccessCreateResult ParseCreateResult(JsonElement item)
    {
        return new AccessCreateResult(GetRequiredInt(item, "id"), GetRequiredString(item, "status"));
    }

    private static DoorActionResult ParseDoorAction(JsonElement item)
    {
        var status = GetRequiredString(item, "status");
        var doorId = GetRequiredInt(item, "door_id");
        var doorName = GetOptionalString(item, "door_name");
        // mqtt is kept as raw JSON and is null only when the key is absent. An explicit JSON null
        // gives an element of kind Null.
        var mqtt = item.TryGetProperty("mqtt", out var mq) ? mq.Clone() : (JsonElement?)null;
        return new DoorActionResult(status, doorId, doorName, mqtt);
    }

    private static string GetRequiredString(JsonElement item, string property)
    {
        // A missing key throws KeyNotFoundException, JSON null throws the JsonException below, and
        // a number or other non-string kind throws InvalidOperationException.
        return item.GetProperty(property).GetString() ??
               throw new JsonException($"{property} cannot be null.");
    }

    private static string? GetOptionalString(JsonElement item, string property)
    {
        // Any non-string kind, including a number, reads as null here rather than throwing.
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static int GetRequiredInt(JsonElement item, string property)
    {
        // GetInt32 throws for a value with a fraction, such as 1.5, or one beyond the int range.
        return item.GetProperty(property).GetInt32();
    }

    private static long GetRequiredLong(JsonElement item, string property)
    {
        return item.GetProperty(property).GetInt64();
    }

    private static bool GetRequiredBool(JsonElement item, string property)
    {
        return item.GetProperty(property).GetBoolean();
    }

    private static int? GetOptionalInt(JsonElement item, string property)
    {
        // An absent key or JSON null gives null. A quoted number such as "5" throws
        // InvalidOperationException instead of being converted.
        if (!item.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.GetInt32();
    }
}

/*
 * Wraps two paged list queries against the recording backend, turning filter arguments into a
 * query string and the JSON response into immutable records. Each query builds its URL, sends it
 * through the shared API client and reads the body as text. A non-success status becomes a
 * RecordingException whose text comes from ExtractDetailMessage. A success body is parsed as a
 * JSON array, with the Try helpers turning absent or wrongly typed optional properties into null.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Typed client for the FenvoRix recording-clip and detection list endpoints
/// (API-only, camera credentials never leave the backend).
/// Owns URL construction, JSON-to-DTO mapping and the FenvoRix
/// status-not-ok → <see cref="RecordingException"/> mapping so callers
/// never duplicate them.
/// </summary>
public class RecordingClient : IRecordingClient
{
    /// <summary>
    /// Every request from both queries goes out through this one client; this class only builds
    /// requests and interprets responses.
    /// </summary>
    private FenvoRixApiClient apiClient;

    public RecordingClient(FenvoRixApiClient api)
    {
        apiClient = api;
    }

    public async Task<IReadOnlyList<RecordingClip>> GetClipsAsync(
        string? cameraMac,
        int? deviceId,
        DateTime? since,
        int limit,
        int offset)
    {
        // limit and offset are always sent, while the other filters are appended only when given;
        // for example limit 50, offset 0 and deviceId 7 give "limit=50&offset=0&device_id=7".
        var queryParams = new List<string>
        {
            $"limit={limit}",
            $"offset={offset}",
        };
        // An empty string is treated like null, so the camera filter is left out rather than sent
        // empty.
        if (!string.IsNullOrEmpty(cameraMac))
        {
            queryParams.Add("camera_mac=" + Uri.EscapeDataString(cameraMac));
        }
        if (deviceId.HasValue)
        {
            queryParams.Add($"device_id={deviceId}");
        }
        if (since.HasValue)
        {
            // The round-trip "o" format keeps fractional seconds and any offset, and escaping
            // encodes its colons and any plus sign so they survive as query data.
            queryParams.Add("since=" + Uri.EscapeDataString(since.Value.ToString("o")));
        }

        var url = "/api/recording-clips?" + string.Join("&", queryParams);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await apiClient.SendAsync(request);
        // The body is read before the status check so the error branch can pull a detail message
        // out of it.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch recording clips ({(int)response.StatusCode})";
            throw new RecordingException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        // The success body must be a JSON array: invalid JSON makes Parse throw JsonException and
        // a non-array root makes EnumerateArray throw, and neither becomes a RecordingException.
        var array = JsonDocument.Parse(body).RootElement;
        var result = new List<RecordingClip>();
        foreach (var element in array.EnumerateArray())
        {
            // id and segment_path are required, so GetProperty throws if either is missing; the
            // other properties become null when absent or of the wrong type.
            result.Add(new RecordingClip(
                element.GetProperty("id").GetString()!,
                TryGetString(element, "camera_mac"),
                TryGetInt(element, "device_id"),
                element.GetProperty("segment_path").GetString()!,
                TryGetDateTime(element, "started_at"),
                TryGetDateTime(element, "closed_at"),
                TryGetDateTime(element, "created_at")));
        }
        return result;
    }

    public async Task<IReadOnlyList<RecordingDetection>> GetDetectionsAsync(
        string? cameraMac,
        int? deviceId,
        DateTime? since,
        string? className,
        int limit,
        int offset)
    {
        // Same query building as the clip list, plus an optional class_name filter.
        var queryParams = new List<string>
        {
            $"limit={limit}",
            $"offset={offset}",
        };
        if (!string.IsNullOrEmpty(cameraMac))
        {
            queryParams.Add("camera_mac=" + Uri.EscapeDataString(cameraMac));
        }
        if (deviceId.HasValue)
        {
            queryParams.Add($"device_id={deviceId}");
        }
        if (since.HasValue)
        {
            queryParams.Add("since=" + Uri.EscapeDataString(since.Value.ToString("o")));
        }
        if (!string.IsNullOrEmpty(className))
        {
            queryParams.Add("class_name=" + Uri.EscapeDataString(className));
        }

        var url = "/api/recording-detections?" + string.Join("&", queryParams);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await apiClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch recording detections ({(int)response.StatusCode})";
            throw new RecordingException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        var array = JsonDocument.Parse(body).RootElement;
        var result = new List<RecordingDetection>();
        foreach (var element in array.EnumerateArray())
        {
            // The offset, class, confidence and box properties are required here, and GetDouble
            // throws if any of the numeric ones is not a JSON number.
            result.Add(new RecordingDetection(
                element.GetProperty("id").GetString()!,
                TryGetString(element, "clip_id"),
                TryGetString(element, "camera_mac"),
                element.GetProperty("segment_path").GetString()!,
                element.GetProperty("timestamp_offset_seconds").GetDouble(),
                element.GetProperty("class_name").GetString()!,
                element.GetProperty("confidence").GetDouble(),
                element.GetProperty("box_x").GetDouble(),
                element.GetProperty("box_y").GetDouble(),
                element.GetProperty("box_width").GetDouble(),
                element.GetProperty("box_height").GetDouble(),
                TryGetDateTime(element, "created_at")));
        }
        return result;
    }

    private static string? TryGetString(JsonElement obj, string name)
    {
        // A property that is present but JSON null, a number or an object yields null just like a
        // missing one.
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return prop.GetString();
    }

    private static int? TryGetInt(JsonElement obj, string name)
    {
        // TryGetInt32 also rejects fractions and values outside Int32, so 3.5 or 3000000000 give
        // null rather than an exception.
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Number
            || !prop.TryGetInt32(out var value))
        {
            return null;
        }
        return value;
    }

    private static DateTime? TryGetDateTime(JsonElement obj, string name)
    {
        // An unparseable string yields null instead of failing the whole list, and the parse uses
        // the current culture.
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String
            || !DateTime.TryParse(prop.GetString(), out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Handles three shapes of "detail": an object with "message", a plain string, or an array of
    /// objects carrying "msg". For example [{"msg":"a"},{"msg":"b"}] becomes "a; b".
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var err = JsonDocument.Parse(body).RootElement;
            if (err.TryGetProperty("detail", out var detail))
            {
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object
                        => detail.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => //array of objects carrying a msg
                        string.Join("; ", detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var itemMsg)
                                && itemMsg.ValueKind == JsonValueKind.String
                                    ? itemMsg.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An array with no usable "msg" entries joins to an empty string, which falls
                // through to the fallback.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            //body is not parseable JSON — surface the fallback
        }
        // Also reached when the body has no "detail", or when detail is a number, boolean or null.
        return fallback;
    }
}


/// <summary>
/// A recording-clip segment from the FenvoRix clip endpoint. Absent values
/// are null (FenvoRix omits unset optional properties).
/// </summary>
public record RecordingClip(
    string Id,
    string? CameraMac,
    int? DeviceId,
    string SegmentPath,
    DateTime? StartedAt,
    DateTime? ClosedAt,
    DateTime? CreatedAt);

/// <summary>
/// An object detection from the FenvoRix detections endpoint with its bounding box.
/// Absent values are null (FenvoRix omits unset optional properties).
/// </summary>
public record RecordingDetection(
    string Id,
    string? ClipId,
    string? CameraMac,
    string SegmentPath,
    double TimestampOffsetSeconds,
    string ClassName,
    double Confidence,
    double BoxX,
    double BoxY,
    double BoxWidth,
    double BoxHeight,
    DateTime? CreatedAt);

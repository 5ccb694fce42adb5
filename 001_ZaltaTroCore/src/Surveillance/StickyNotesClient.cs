/*
 * Wraps the device sticky-note HTTP endpoints in typed calls and defines the records, category
 * vocabulary and exception those calls use. Each client method builds a request under
 * /api/devices/{deviceId}/sticky-notes, sends it through the shared FenvoRixApiClient and reads
 * the whole body as a string. A non-success status becomes a StickyNoteException carrying that
 * status, with a message taken from the body by ExtractDetailMessage or a built-in fallback.
 * Success bodies go through ParseNote, whose TryGetInt and TryGetString helpers turn missing or
 * wrong-typed fields into defaults instead of failing. An unreadable listing yields an empty list,
 * while an unreadable create or update response throws.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A shared annotation left for the team on a device, as carried by
/// <c>/api/devices/{device_id}/sticky-notes</c>.
/// Nullable members mirror the remote payload, which is not guaranteed to carry
/// an author or timestamps.
/// </summary>
public record StickyNote(
    int Id,
    int DeviceId,
    int? AuthorUserId,
    string? AuthorEmail,
    string Body,
    string Category,
    bool Pinned,
    string? CreatedAt,
    string? UpdatedAt);

/// <summary>
/// The fields an update can change. Every member is optional — null means
/// "leave that field as it is" and is omitted from the request body entirely,
/// rather than sent as an explicit JSON null.
///
/// Mirrors <c>PATCH /api/devices/{device_id}/sticky-notes/{note_id}</c>.
/// </summary>
public record StickyNoteUpdate(string? Body = null, string? Category = null, bool? Pinned = null);

/// <summary>
/// The vocabulary the feature recognises.
/// </summary>
public static class StickyNoteCategory
{
    /// <summary>
    /// The values are lowercase and compared ordinally, so SeverityRank("urgent") is 2 but
    /// SeverityRank("Urgent") falls to -1. ParseNote uses Info when a note has no string category.
    /// </summary>
    public const string Info = "info";
    public const string Warning = "warning";
    public const string Urgent = "urgent";

    /// <summary>
    /// Presentation-only ordering for "most urgent first" sorting. Unknown
    /// categories rank below all known ones.
    /// </summary>
    public static int SeverityRank(string category) => category switch
    {
        Urgent => 2,
        Warning => 1,
        Info => 0,
        _ => -1,
    };
}

/// <summary>
/// Thrown for HTTP error responses and also for success responses whose body is not valid JSON. In
/// the second case StatusCode holds the 2xx code.
/// </summary>
public class StickyNoteException : Exception
{
    public StickyNoteException(int statusCode, string message) : base(message)
        => StatusCode = statusCode;

    public int StatusCode { get; }
}

public class StickyNotesClient : IStickyNotesClient
{
    private readonly FenvoRixApiClient _api;

    public StickyNotesClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<StickyNote>> GetNotesAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get,
            $"/api/devices/{deviceId}/sticky-notes");
        var response = await _api.SendAsync(request);

        // The body is read before the status check so the error path can pull a detail message out
        // of it.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new StickyNoteException((int)response.StatusCode,
                ExtractDetailMessage(responseBody,
                    $"Failed to fetch sticky notes for device {deviceId} ({(int)response.StatusCode})"));
        }

        try
        {
            // A root that is not an array gives an empty list. Entries that are not objects are
            // dropped before ParseNote, because TryGetProperty throws on a non-object element.
            var root = JsonDocument.Parse(responseBody).RootElement;
            return root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray()
                    .Where(entry => entry.ValueKind == JsonValueKind.Object)
                    .Select(ParseNote)
                    .ToList()
                : Array.Empty<StickyNote>();
        }
        catch (JsonException)
        {
            // Malformed JSON on a successful listing is treated as "no notes" rather than raised,
            // unlike create and update.
            return Array.Empty<StickyNote>();
        }
    }

    public async Task<StickyNote> CreateNoteAsync(int deviceId, StickyNoteCreate request)
    {
        // Both keys are always sent, and a null value is serialized as JSON null. The update
        // method instead leaves null fields out.
        var payload = new Dictionary<string, object?>
        {
            ["body"] = request.Body,
            ["category"] = request.Category,
        };

        var httpRequest = new HttpRequestMessage(HttpMethod.Post,
            $"/api/devices/{deviceId}/sticky-notes")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(httpRequest);

        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new StickyNoteException((int)response.StatusCode,
                ExtractDetailMessage(responseBody,
                    $"Failed to add sticky note to device {deviceId} ({(int)response.StatusCode})"));
        }

        try
        {
            return ParseNote(JsonDocument.Parse(responseBody).RootElement);
        }
        catch (JsonException)
        {
            // The status passed here is the successful one, since only the body failed to parse.
            throw new StickyNoteException((int)response.StatusCode,
                $"Response for add sticky note to device {deviceId} was not valid JSON.");
        }
    }

    public async Task<StickyNote> UpdateNoteAsync(int deviceId, int noteId, StickyNoteUpdate request)
    {
        // Only non-null fields are added. For example, StickyNoteUpdate(Pinned: false) sends
        // {"pinned":false}, and an all-null update sends {}.
        var payload = new Dictionary<string, object?>();
        if (request.Body != null) payload["body"] = request.Body;
        if (request.Category != null) payload["category"] = request.Category;
        if (request.Pinned != null) payload["pinned"] = request.Pinned.Value;

        var httpRequest = new HttpRequestMessage(HttpMethod.Patch,
            $"/api/devices/{deviceId}/sticky-notes/{noteId}")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(httpRequest);

        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new StickyNoteException((int)response.StatusCode,
                ExtractDetailMessage(responseBody,
                    $"Failed to update sticky note {noteId} on device {deviceId} ({(int)response.StatusCode})"));
        }

        try
        {
            return ParseNote(JsonDocument.Parse(responseBody).RootElement);
        }
        catch (JsonException)
        {
            throw new StickyNoteException((int)response.StatusCode,
                $"Response for update sticky note {noteId} on device {deviceId} was not valid JSON.");
        }
    }

    public async Task DeleteNoteAsync(int deviceId, int noteId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete,
            $"/api/devices/{deviceId}/sticky-notes/{noteId}");
        var response = await _api.SendAsync(request);

        // The body is only needed for the error message; a successful delete returns nothing.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new StickyNoteException((int)response.StatusCode,
                ExtractDetailMessage(responseBody,
                    $"Failed to delete sticky note {noteId} on device {deviceId} ({(int)response.StatusCode})"));
        }
    }

    /// <summary>
    /// Missing or wrong-typed id and device_id become 0, and body becomes "". Pinned is true only
    /// for a JSON true literal, so the string "true" gives false.
    /// </summary>
    private static StickyNote ParseNote(JsonElement entry) => new(
        Id: TryGetInt(entry, "id") ?? 0,
        DeviceId: TryGetInt(entry, "device_id") ?? 0,
        AuthorUserId: TryGetInt(entry, "author_user_id"),
        AuthorEmail: TryGetString(entry, "author_email"),
        Body: TryGetString(entry, "body") ?? string.Empty,
        Category: TryGetString(entry, "category") ?? StickyNoteCategory.Info,
        Pinned: entry.TryGetProperty("pinned", out var pinned) && pinned.ValueKind == JsonValueKind.True,
        CreatedAt: TryGetString(entry, "created_at"),
        UpdatedAt: TryGetString(entry, "updated_at"));

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string that parses as an int. For example, 12 and
    /// "12" both give 12, while 12.5, "abc" or an absent property give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(value.GetString(), out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Values of any other JSON type, such as numbers, give null rather than being converted.
        if (!obj.TryGetProperty(propertyName, out var value)) return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Pulls a human-readable message out of an error body's <c>detail</c>,
    /// which may be a plain string, an object with a <c>message</c>, or an
    /// array of items carrying <c>msg</c> (joined with "; "). Falls back to
    /// <paramref name="fallback"/> when none of these yields text.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty or non-JSON error body throws JsonException here and ends at the fallback.
            var root = JsonDocument.Parse(body).RootElement;
            if (!root.TryGetProperty("detail", out var detail)) return fallback;

            // For example, detail "Not found" gives "Not found", and detail
            // [{"msg":"a"},{"msg":"b"}] gives "a; b". Array items without a string msg are
            // dropped.
            string? message = detail.ValueKind switch
            {
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object &&
                                    item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString()
                        : null)
                    .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };
            // An empty result, such as an array with no usable msg items joining to "", also falls
            // back.
            return string.IsNullOrEmpty(message) ? fallback : message!;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}

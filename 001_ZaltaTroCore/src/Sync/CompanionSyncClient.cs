/*
 * Sends queued sync items and activity log entries to the companion sync endpoint and returns the
 * item ids that the server acknowledged. Each queued item stores its payload as JSON text. That
 * text is parsed back into a dictionary of plain values and tagged with its client_item_id, so the
 * server receives nested JSON rather than escaped strings. Both public batch methods build a
 * dictionary body and hand it to PostSyncAsync, which posts it and reads back the "acked" array.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Sync;

public class CompanionSyncClient : ICompanionSyncClient
{
    private readonly FenvoRixApiClient _api;
    private readonly string _clientVersion;

    public CompanionSyncClient(FenvoRixApiClient api, string? clientVersion = null)
    {
        _api = api;
        // A null or blank version falls back to "1.0.0", so every body carries a non-empty
        // client_version.
        _clientVersion = string.IsNullOrWhiteSpace(clientVersion) ? "1.0.0" : clientVersion;
    }

    public Task<IReadOnlyList<Guid>> SyncBatchAsync(
        IReadOnlyList<SyncQueueItem> discoveredDevices,
        IReadOnlyList<ActivityLogEntry> activityLog)
    {
        // Select is lazy, so this lambda runs only when the body is serialized in PostSyncAsync,
        // and a malformed DetailJson fails there. The detail is parsed so it nests as JSON instead
        // of a quoted string.
        var activityPayload = activityLog.Select(entry => new Dictionary<string, object?>
        {
            ["client_item_id"] = entry.ClientItemId.ToString(),
            ["event_type"] = entry.EventType,
            ["detail"] = ParseValue(entry.DetailJson),
            ["occurred_at"] = entry.OccurredAt.ToString("O"),
        });

        var body = new Dictionary<string, object?>
        {
            ["discovered_devices"] = BuildItemPayload(discoveredDevices),
            ["activity_log"] = activityPayload,
            ["client_version"] = _clientVersion,
        };

        return PostSyncAsync(body);
    }

    public Task<IReadOnlyList<Guid>> SyncTelemetryBatchAsync(
        IReadOnlyList<SyncQueueItem> clipMetadata,
        IReadOnlyList<SyncQueueItem> detectionEvents,
        IReadOnlyList<SyncQueueItem> nasBackups)
    {
        var body = new Dictionary<string, object?>
        {
            ["clip_metadata"] = BuildItemPayload(clipMetadata),
            ["detection_events"] = BuildItemPayload(detectionEvents),
            ["nas_backups"] = BuildItemPayload(nasBackups),
            ["client_version"] = _clientVersion,
        };

        return PostSyncAsync(body);
    }

    private static IEnumerable<Dictionary<string, object?>> BuildItemPayload(IReadOnlyList<SyncQueueItem> items)
    {
        return items.Select(item =>
        {
            // PayloadJson must be a JSON object, or EnumerateObject throws. The client_item_id set
            // afterwards overwrites any key of the same name in the payload.
            var payload = ParseObject(item.PayloadJson);
            payload["client_item_id"] = item.ClientItemId.ToString();
            return payload;
        });
    }

    private async Task<IReadOnlyList<Guid>> PostSyncAsync(Dictionary<string, object?> body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/companion/sync")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // A non-success status throws here, so the caller gets no acknowledgements at all rather
        // than a partial list.
        response.EnsureSuccessStatusCode();

        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        var acked = new List<Guid>();
        // A missing or non-array "acked" property yields an empty list, and null or string entries
        // that do not parse as GUIDs are skipped.
        if (root.TryGetProperty("acked", out var ackedElement) && ackedElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in ackedElement.EnumerateArray())
            {
                if (Guid.TryParse(item.GetString(), out var guid))
                {
                    acked.Add(guid);
                }
            }
        }

        return acked;
    }

    private static Dictionary<string, object?> ParseObject(string json)
    {
        var result = new Dictionary<string, object?>();
        var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            result[property.Name] = ParseElement(property.Value);
        }

        return result;
    }

    private static object? ParseValue(string json)
    {
        var document = JsonDocument.Parse(json);
        return ParseElement(document.RootElement);
    }

    private static object? ParseElement(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Object => ParseObject(element.GetRawText()),
            JsonValueKind.Array => element.EnumerateArray().Select(ParseElement).ToList(),
            _ => null,
        };
    }
}

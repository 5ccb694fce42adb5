/*
 * Fetches live throughput and watchdog events over HTTP through the injected API client and turns
 * the JSON bodies into typed records. Both public methods follow the same path: send a GET, route
 * a non-success status through ExtractErrorAsync, otherwise parse the body with JsonDocument and
 * read required properties by name. Invalid JSON and missing or wrongly typed properties are
 * caught and turned into failure results with a fixed message. GetString and GetRawJson read the
 * optional watchdog fields, giving null when a field is absent or JSON null.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Throughput;

public sealed class ThroughputClient : IThroughputClient
{
    private FenvoRixApiClient _api;

    public ThroughputClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Requires a "system" object and a "devices" array at the root; GetProperty throws
    /// KeyNotFoundException when either is missing, and that is reported as "Unexpected response
    /// shape".
    /// </summary>
    public async Task<ThroughputSnapshotResult> GetLiveAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/throughput/live");
            using var response = await _api.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = await ExtractErrorAsync(response).ConfigureAwait(false);
                return ThroughputSnapshotResult.Fail(err);
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // JsonDocument uses pooled buffers and must be disposed, so every JsonElement read has
            // to finish inside this scope.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var systemElement = root.GetProperty("system");
            var system = new SystemThroughput(
                RxMbps: systemElement.GetProperty("rx_mbps").GetDouble(),
                TxMbps: systemElement.GetProperty("tx_mbps").GetDouble(),
                SampleAt: systemElement.GetProperty("sample_at").GetDouble());

            var devices = new List<DeviceThroughput>();
            foreach (var d in root.GetProperty("devices").EnumerateArray())
            {
                // A JSON null name gives null from GetString and is stored as an empty string; id,
                // rates and sample_at must be present and numeric.
                devices.Add(new DeviceThroughput(
                    Id: d.GetProperty("id").GetInt32(),
                    Name: d.GetProperty("name").GetString() ?? string.Empty,
                    RxMbps: d.GetProperty("rx_mbps").GetDouble(),
                    TxMbps: d.GetProperty("tx_mbps").GetDouble(),
                    SampleAt: d.GetProperty("sample_at").GetDouble()));
            }

            return new ThroughputSnapshotResult(
                new ThroughputSnapshot(system, devices),
                Success: true,
                ErrorMessage: null);
        }
        catch (JsonException)
        {
            return ThroughputSnapshotResult.Fail("Malformed response from server");
        }
        catch (KeyNotFoundException)
        {
            return ThroughputSnapshotResult.Fail("Unexpected response shape");
        }
        catch (InvalidOperationException)
        {
            // Thrown when a value has the wrong JSON kind, for example GetDouble on a string or
            // EnumerateArray on an object.
            return ThroughputSnapshotResult.Fail("Unexpected response shape");
        }
    }

    /// <summary>
    /// Every failure path returns an empty result carrying a message, so callers can read Events
    /// without null checks.
    /// </summary>
    public async Task<WatchdogEventsResult> GetWatchdogEventsAsync(int perPage = 50)
    {
        try
        {
            // perPage is inserted as-is with no range check, so zero or negative values reach the
            // server unchanged.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/watchdog/events?per_page={perPage}");
            using var response = await _api.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = await ExtractErrorAsync(response).ConfigureAwait(false);
                return WatchdogEventsResult.Empty(err);
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var items = new List<WatchdogEvent>();
            // id, device_id and event_type are required and fail the whole call when missing; the
            // other fields go through the optional helpers.
            foreach (var i in root.GetProperty("items").EnumerateArray())
            {
                items.Add(new WatchdogEvent(
                    Id: i.GetProperty("id").GetInt32(),
                    DeviceId: i.GetProperty("device_id").GetInt32(),
                    DeviceName: GetString(i, "device_name"),
                    DeviceMac: GetString(i, "device_mac"),
                    EventType: i.GetProperty("event_type").GetString() ?? string.Empty,
                    DetectedAt: GetString(i, "detected_at"),
                    ActionTaken: GetString(i, "action_taken"),
                    Result: GetRawJson(i, "result")));
            }

            return new WatchdogEventsResult(
                Events: items,
                Total: root.GetProperty("total").GetInt32(),
                Success: true,
                ErrorMessage: null);
        }
        catch (JsonException)
        {
            return WatchdogEventsResult.Empty("Malformed response from server");
        }
        catch (KeyNotFoundException)
        {
            return WatchdogEventsResult.Empty("Unexpected response shape");
        }
        catch (InvalidOperationException)
        {
            return WatchdogEventsResult.Empty("Unexpected response shape");
        }
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // A value that is present but not a string makes GetString throw
        // InvalidOperationException, which the calling method catches.
        if (!element.TryGetProperty(propertyName, out var p) || p.ValueKind == JsonValueKind.Null)
            return null;
        return p.GetString();
    }

    private static string? GetRawJson(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var p) || p.ValueKind == JsonValueKind.Null)
            return null;
        // Non-string values come back as raw JSON text, so {"ok":true} stays as that text, while a
        // string returns its unescaped value: "done" rather than "\"done\"".
        if (p.ValueKind != JsonValueKind.String) return p.GetRawText();
        return p.GetString();
    }

    private static async Task<string?> ExtractErrorAsync(HttpResponseMessage response)
    {
        // Prefers a "detail" property: {"detail":"Not found"} gives Not found and an array detail
        // gives its raw text; non-JSON bodies or bodies without detail fall through to the body
        // itself, and an empty body gives e.g. "HTTP 503".
        var body = await response.Content.ReadAsStringAsync();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var d))
            {
                return d.ValueKind == JsonValueKind.String ? d.GetString() : d.GetRawText();
            }
        }
        catch (JsonException) { /* fall through */ }
        return string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)response.StatusCode}" : body;
    }
}

public record SystemThroughput(double RxMbps, double TxMbps, double SampleAt);

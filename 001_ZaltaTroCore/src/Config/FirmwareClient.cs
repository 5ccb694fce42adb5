/*
 * Wraps the server's firmware endpoints through the shared FenvoRixApiClient and maps their JSON
 * to firmware records. Most calls share the private SendAsync, which throws FirmwareException with
 * the server's string detail on a non-2xx status. GetSummaryAsync and GetSyncRunDetailAsync send
 * on their own because some failures there return a value: an empty summary, or null for a 404.
 * ParseOrNull parses bodies into cloned elements, so a 2xx body that is not JSON gives null, an
 * empty list or an empty summary rather than an exception. RunSyncAsync alone bounds its wait with
 * RunSyncTimeout.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// FirmwareClient: client for the server's firmware endpoints (summary, per-device upgrade jobs,
/// and the catalog sync: preview, run, run history, GC). Every call goes through
/// FenvoRixApiClient.SendAsync. A catalog sync pulls and promotes files on the server before it
/// answers, so it gets its own client-side timeout; everything else returns fast.
/// </summary>
public class FirmwareClient : IFirmwareClient
{
    /// <summary>
    /// Five minutes. It applies only to RunSyncAsync and is printed in that method's timeout
    /// message as whole seconds.
    /// </summary>
    public static readonly TimeSpan RunSyncTimeout = TimeSpan.FromSeconds(300);

    private readonly FenvoRixApiClient _api;

    public FirmwareClient(FenvoRixApiClient api) => _api = api;

    public async Task<FirmwareSyncPreview?> PreviewSyncAsync(int deviceId, string targetVersion)
    {
        var body = await SendAsync(HttpMethod.Post, "/api/firmware/sync/preview", SyncBody(deviceId, targetVersion), "Failed to preview firmware sync");
        // A 2xx body that is not JSON returns null rather than a preview with empty lists.
        var root = ParseOrNull(body);
        if (root is not { } r) return null;
        // Missing "new" or "updated" arrays give empty lists, and missing totals give 0.
        return new FirmwareSyncPreview(
            ReadPreviewEntries(r, "new"),
            ReadPreviewEntries(r, "updated"),
            TryGetInt(r, "remote_total") ?? 0,
            TryGetInt(r, "local_total") ?? 0);
    }

    public async Task UpgradeAsync(int deviceId, string targetVersion)
    {
        // Unlike SyncBody, both fields are always sent, so a device id of 0 or an empty version
        // goes out as given.
        var payload = new Dictionary<string, object?> { ["device_id"] = deviceId, ["target_version"] = targetVersion };
        await SendAsync(HttpMethod.Post, "/api/firmware/upgrade", payload, $"Failed to queue firmware upgrade for device {deviceId}");
    }

    public async Task RunSyncAsync(int deviceId, string targetVersion)
    {
        // The run waits for the server to pull, verify and promote every file, so it gets its own
        // token instead of the fast default path.
        using var cts = new CancellationTokenSource(RunSyncTimeout);
        try
        {
            // The token bounds both the send and the body read inside SendAsync. When it fires,
            // the resulting OperationCanceledException, or its subclass TaskCanceledException, is
            // caught below.
            await SendAsync(HttpMethod.Post, "/api/firmware/sync/run", SyncBody(deviceId, targetVersion), "Firmware sync failed", cts.Token);
        }
        catch (OperationCanceledException)
        {
            // StatusCode 0 marks a failure with no HTTP status behind it, as the missing-id case
            // in ReportsClient does.
            throw new FirmwareException(0, $"Firmware sync did not respond within {RunSyncTimeout.TotalSeconds:F0}s (client-side timeout; the sync may still be running server-side -- check the run history before retrying)");
        }
    }

    public async Task<FirmwareGcResult?> RunGcAsync()
    {
        var body = await SendAsync(HttpMethod.Post, "/api/firmware/sync/gc", null, "Firmware sync GC failed");
        var root = ParseOrNull(body);
        if (root is not { } r) return null;
        // Missing counts read as 0, and a body that is not JSON gives null rather than a zero
        // result.
        return new FirmwareGcResult(TryGetInt(r, "files_deleted") ?? 0, TryGetInt(r, "dirs_removed") ?? 0);
    }

    /// <summary>
    /// A failed status does not throw: the summary comes back all-zero with the error message, so
    /// the cards still render. A transport failure still throws HttpRequestException.
    /// </summary>
    public async Task<FirmwareSummary?> GetSummaryAsync()
    {
        // Sent directly rather than through SendAsync because a failed status must return a
        // summary instead of throwing.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/firmware/summary");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return FirmwareSummary.Empty(ExtractDetailMessage(body, $"Failed to load firmware summary ({(int)response.StatusCode})"));
        var root = ParseOrNull(body);
        if (root is not { } r)
            return FirmwareSummary.Empty("Firmware summary response was not valid JSON.");
        return new FirmwareSummary(
            TryGetInt(r, "firmware_versions") ?? 0,
            TryGetInt(r, "devices_tracked") ?? 0,
            TryGetInt(r, "pending_upgrades") ?? 0,
            TryGetInt(r, "completed_jobs") ?? 0);
    }

    public async Task<IReadOnlyList<FirmwareUpgradeJob>> GetUpgradeJobsAsync(int? deviceId = null)
    {
        // A null deviceId leaves out the query and lists the jobs of all devices; a deviceId of 12
        // requests /api/firmware/jobs?device_id=12.
        var path = deviceId is int id ? $"/api/firmware/jobs?device_id={id}" : "/api/firmware/jobs";
        var body = await SendAsync(HttpMethod.Get, path, null, "Failed to load upgrade jobs");
        // Progress stays nullable, so a job without progress stays distinct from one at 0; other
        // missing strings become empty and missing ids become 0.
        return ReadArray(body).Select(item => new FirmwareUpgradeJob(
            TryGetInt(item, "id") ?? 0,
            TryGetInt(item, "device_id") ?? 0,
            TryGetString(item, "from_version") ?? string.Empty,
            TryGetString(item, "to_version") ?? string.Empty,
            TryGetString(item, "status") ?? string.Empty,
            TryGetInt(item, "progress"),
            TryGetString(item, "log") ?? string.Empty,
            TryGetString(item, "created_at") ?? string.Empty)).ToList();
    }

    public async Task<IReadOnlyList<FirmwareSyncRunSummary>> GetSyncRunsAsync(int limit = 10)
    {
        // limit goes into the query as given; no bounds are checked here.
        var body = await SendAsync(HttpMethod.Get, $"/api/firmware/sync/runs?limit={limit}", null, "Failed to load firmware sync runs");
        return ReadArray(body).Select(ReadRun).ToList();
    }

    /// <summary>
    /// An unknown run (404) gives null; other failures throw <see cref="FirmwareException"/>.
    /// </summary>
    public async Task<FirmwareSyncRunDetail?> GetSyncRunDetailAsync(int runId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/firmware/sync/runs/{runId}");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // Checked before the general success test so that an unknown run returns null instead of
        // throwing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new FirmwareException((int)response.StatusCode, ExtractDetailMessage(body, $"Failed to load sync run {runId} ({(int)response.StatusCode})"));
        var root = ParseOrNull(body);
        // A body without a "run" object also returns null, the same as an unknown run.
        if (root is not { } r || !r.TryGetProperty("run", out var run) || run.ValueKind != JsonValueKind.Object)
            return null;
        var files = new List<FirmwareSyncRunFile>();
        if (r.TryGetProperty("files", out var filesEl) && filesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in filesEl.EnumerateArray())
            {
                // File entries that are not objects are skipped; a missing filename or status
                // becomes empty, and the ids and hashes stay null.
                if (f.ValueKind != JsonValueKind.Object) continue;
                files.Add(new FirmwareSyncRunFile(
                    TryGetString(f, "remote_filename") ?? string.Empty,
                    TryGetString(f, "status") ?? string.Empty,
                    TryGetInt(f, "promoted_firmware_id"),
                    TryGetString(f, "archive_sha256_local"),
                    TryGetString(f, "archive_sha256_remote"),
                    TryGetString(f, "error_detail")));
            }
        }
        // ReadRun is shared with GetSyncRunsAsync, so a run reads the same in the list and in the
        // detail.
        return new FirmwareSyncRunDetail(ReadRun(run), files);
    }

    /// <summary>
    /// 0 and an empty version mean "the backend's configured defaults", so they are left out of
    /// the body rather than sent.
    /// </summary>
    private static Dictionary<string, object?> SyncBody(int deviceId, string targetVersion)
    {
        var payload = new Dictionary<string, object?>();
        // Example: (0, "") gives {}, and (5, "2.1") gives {"device_id":5,"target_version":"2.1"}.
        if (deviceId != 0) payload["device_id"] = deviceId;
        if (!string.IsNullOrEmpty(targetVersion)) payload["target_version"] = targetVersion;
        return payload;
    }

    private async Task<string> SendAsync(HttpMethod method, string path, object? payload, string failure, CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(method, path);
        if (payload is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // The cancellation token reaches both the send and ReadAsStringAsync; every caller except
        // RunSyncAsync passes default and so sets no limit of its own here.
        var response = await _api.SendAsync(request, cancellationToken);
        // Read before the status check so that the error detail can go into the exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new FirmwareException((int)response.StatusCode, ExtractDetailMessage(body, $"{failure} ({(int)response.StatusCode})"));
        return body;
    }

    private static FirmwareSyncRunSummary ReadRun(JsonElement item) => new(
        TryGetInt(item, "id") ?? 0,
        TryGetString(item, "started_at") ?? string.Empty,
        TryGetString(item, "finished_at"),
        TryGetString(item, "status") ?? string.Empty,
        TryGetString(item, "trigger") ?? string.Empty,
        TryGetString(item, "triggered_by") ?? string.Empty,
        TryGetInt(item, "remote_count") ?? 0,
        TryGetInt(item, "local_count") ?? 0,
        TryGetInt(item, "new_count") ?? 0,
        TryGetInt(item, "updated_count") ?? 0,
        TryGetInt(item, "pulled_count") ?? 0,
        TryGetInt(item, "extracted_count") ?? 0,
        TryGetInt(item, "verified_count") ?? 0,
        TryGetInt(item, "promoted_count") ?? 0,
        TryGetInt(item, "failed_count") ?? 0,
        TryGetString(item, "error_detail"));

    private static IReadOnlyList<FirmwareSyncPreviewEntry> ReadPreviewEntries(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<FirmwareSyncPreviewEntry>();
        return arr.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => new FirmwareSyncPreviewEntry(
                TryGetString(e, "remote_filename") ?? string.Empty,
                TryGetString(e, "model"),
                TryGetString(e, "version")))
            .ToList();
    }

    /// <summary>
    /// Lists come as a bare JSON array; anything else reads as an empty list. Elements are cloned
    /// so they outlive the document.
    /// </summary>
    private static IReadOnlyList<JsonElement> ReadArray(string body)
    {
        var root = ParseOrNull(body);
        // The property pattern both checks that the body parsed and requires an array root, so a
        // list wrapped in an object reads as empty here, unlike ReportsClient.Items.
        if (root is not { ValueKind: JsonValueKind.Array } arr)
            return Array.Empty<JsonElement>();
        return arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
    }

    private static JsonElement? ParseOrNull(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone copies the root out of the document, which the using disposes on return;
            // without the copy, reading the returned element would throw ObjectDisposedException.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Empty bodies also land here, since Parse rejects empty input.
            return null;
        }
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop)) return null;
        // Accepts 3 or "3". A value like 3.5, true or a number beyond Int32 gives null, which
        // callers map to 0 or keep as null.
        return prop.ValueKind switch
        {
            JsonValueKind.Number when prop.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(prop.GetString(), out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Only a string detail is used, so an object or validation-list detail falls back,
            // unlike ReportsClient and SadminSessionClient.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                var message = detail.GetString();
                if (!string.IsNullOrEmpty(message)) return message;
            }
        }
        catch (JsonException) { }
        return fallback;
    }
}

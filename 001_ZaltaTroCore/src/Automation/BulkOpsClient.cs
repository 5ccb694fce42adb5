using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Represents a failure while building or invoking the bulk-action HTTP surface
/// on the FenvoRix API. <see cref="StatusCode"/> carries the upstream HTTP status
/// when the client got far enough to observe one; it is 0 for local validation
/// failures (unknown action, empty device list) where no request was ever made.
/// </summary>
public sealed class BulkOpsException : Exception
{
    public BulkOpsException(int statusCode, string message, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// The literal request body submitted to <c>POST /api/devices/bulk-action</c>.
/// Exposed as a public view so callers can log or confirm the exact shape
/// before committing, and so tests can assert payload contents.
/// </summary>
/// <param name="Action">Operator action name (one of the API's <c>_VALID_ACTIONS</c>).</param>
/// <param name="DeviceIds">NetworkControl device ids the action fans out over.</param>
/// <param name="CreatedBy">The API-side operator label recorded on the job.</param>
public sealed record BulkActionRequestPayload(
    string Action,
    IReadOnlyList<int> DeviceIds,
    string CreatedBy);

/// <summary>
/// Job-level aggregate counters returned by
/// <c>GET /api/devices/bulk-action/{job_id}</c>. <see cref="Results"/> carries
/// per-device rows the API appends in <c>execute_bulk_action</c>.
/// </summary>
public sealed record BulkActionStatus(
    string JobId,
    string Action,
    IReadOnlyList<int> DeviceIds,
    string Status,
    int Total,
    int Completed,
    int Failed,
    double ProgressPct,
    IReadOnlyList<BulkActionDeviceResult> Results,
    string? CreatedBy,
    string? CreatedAt,
    string? UpdatedAt);

/// <summary>
/// A single row from the <c>results</c> array of the bulk-action status
/// endpoint. <see cref="Status"/> is one of <c>"completed"</c>, <c>"failed"</c>,
/// or <c>"error"</c>; <see cref="Message"/> carries the API-side detail blob
/// (typically <c>"success"</c>, an error string, or a serialized dict).
/// </summary>
public sealed record BulkActionDeviceResult(
    int DeviceId,
    string? DeviceName,
    string? Ip,
    string Status,
    string Action,
    string? Message);

public interface IBulkOpsClient
{
    BulkActionRequestPayload BuildRequest(string action, IReadOnlyList<int> deviceIds);

    /// <summary>
    /// Submits a bulk operator action over the supplied device list. The action
    /// is validated against the supported action set before any HTTP is
    /// issued; the API's response body must carry a string <c>job_id</c> or
    /// the call fails with <see cref="BulkOpsException"/> (StatusCode 0) so
    /// retry/recovery logic cannot silently miss a queued bulk action.
    /// </summary>
    Task<string> SubmitBulkActionAsync(string action, IReadOnlyList<int> deviceIds);

    /// <summary>
    /// Submits a prebuilt <see cref="BulkActionRequestPayload"/> verbatim. Use
    /// this when you have already normalized the action name;
    /// the method does not re-validate the supplied payload.
    /// </summary>
    Task<string> SubmitBulkActionAsync(BulkActionRequestPayload payload);

    /// <summary>
    /// Fetches the bulk-action status for a job id. Throws
    /// <see cref="BulkOpsException"/> on non-2xx responses or when the API
    /// reports <c>{error: ...}</c> for an unknown id.
    /// </summary>
    Task<BulkActionStatus> GetJobStatusAsync(string jobId);

    /// <summary>
    /// Fetches recent bulk operation history
    /// (<c>GET /api/devices/bulk-action?limit=N</c>). Used by the dashboard card
    /// to show recently completed operations (job_id, action, status, started_at);
    /// <paramref name="limit"/> follows the API contract (1..200) and the
    /// response is the API-shaped <see cref="BulkOperationHistoryEntry"/> list.
    /// Falls back to an empty list if the response body is empty or invalid.
    /// </summary>
    Task<IReadOnlyList<BulkOperationHistoryEntry>> GetOperationHistoryAsync(int limit = 10);
}

public class BulkOpsClient : IBulkOpsClient
{
    /// <summary>
    /// Mirrors the API-side <c>_VALID_ACTIONS</c> set. Portal/launcher callers
    /// should normalize user input against this set before submitting; we still
    /// re-check locally so a typo or stale binary cannot fan out a bogus
    /// action to the API.
    /// </summary>
    private static readonly HashSet<string> SupportedActions = new(StringComparer.Ordinal)
    {
        "reboot",
        "poe-reset",
        "config-push",
        "status-check",
    };

    private readonly FenvoRixApiClient _api;

    public BulkOpsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Builds a bounded request payload without submitting it. Useful for tests
    /// and for callers that want to log or normalize the request before
    /// committing. Throws <see cref="BulkOpsException"/> when the action is not
    /// in <see cref="SupportedActions"/> or when <paramref name="deviceIds"/>
    /// is empty.
    /// </summary>
    public BulkActionRequestPayload BuildRequest(string action, IReadOnlyList<int> deviceIds)
    {
        // The match is ordinal and case-sensitive, so "Reboot" is rejected. The error lists the
        // actions in the set's enumeration order.
        if (!SupportedActions.Contains(action))
        {
            throw new BulkOpsException(
                statusCode: 0,
                message: $"Unsupported action '{action}'. Supported: {string.Join(", ", SupportedActions)}");
        }
        if (deviceIds.Count == 0)
        {
            throw new BulkOpsException(
                statusCode: 0,
                message: "Bulk action requires at least one device id.");
        }
        // The device list is stored by reference, not copied, so later changes to the caller's
        // list change the payload. CreatedBy is always "admin" on this path.
        return new BulkActionRequestPayload(action, deviceIds, CreatedBy: "admin");
    }

    /// <summary>
    /// Submits <c>POST /api/devices/bulk-action</c>. Validation happens in
    /// <see cref="BuildRequest"/>, so the local check and the wire format stay
    /// in lockstep. Throws <see cref="BulkOpsException"/> in three cases:
    /// locally-validated input is rejected (StatusCode 0); the API returns a
    /// non-2xx status (StatusCode = upstream code); or the API returns 2xx but
    /// the response body has no string <c>job_id</c> (StatusCode 0).
    /// </summary>
    public Task<string> SubmitBulkActionAsync(string action, IReadOnlyList<int> deviceIds)
    {
        return SubmitBulkActionAsync(BuildRequest(action, deviceIds));
    }

    public async Task<string> SubmitBulkActionAsync(BulkActionRequestPayload payload)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/devices/bulk-action")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["action"] = payload.Action,
                    ["device_ids"] = payload.DeviceIds,
                    ["created_by"] = payload.CreatedBy,
                }),
                Encoding.UTF8,
                "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to submit bulk action '{payload.Action}' ({(int)response.StatusCode})";
            throw new BulkOpsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("job_id", out var jobIdElement)
                && jobIdElement.ValueKind == JsonValueKind.String)
            {
                // Only a string job_id is accepted; a numeric one gets the 2xx-without-id error
                // below.
                return jobIdElement.GetString()!;
            }
            // StatusCode 0 after a 2xx means the action may already be queued; blindly
            // resubmitting can run it twice on every device.
            throw new BulkOpsException(
                statusCode: 0,
                message: $"Bulk action '{payload.Action}' request returned 2xx but no job_id was found in " +
                         "the response body. The job was likely created server-side but its id is unknown " +
                         "to this client -- check GET /api/devices/bulk-jobs for recent jobs.");
        }
        catch (JsonException)
        {
            throw new BulkOpsException(
                statusCode: 0,
                message: $"Bulk action '{payload.Action}' request returned 2xx with an unparseable response body. " +
                         "The job was likely created server-side but its id is unknown to this client -- " +
                         "check GET /api/devices/bulk-jobs for recent jobs.");
        }
    }

    public async Task<IReadOnlyList<BulkOperationHistoryEntry>> GetOperationHistoryAsync(int limit = 10)
    {
        var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/devices/bulk-action?limit={Math.Clamp(limit, 1, 200)}");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch bulk action history ({(int)response.StatusCode})";
            throw new BulkOpsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            IEnumerable<JsonElement> entries = Enumerable.Empty<JsonElement>();
            // The list is taken from "operations" first, then "jobs". If neither is an array, the
            // result is an empty list.
            if (doc.TryGetProperty("operations", out var opsProp) && opsProp.ValueKind == JsonValueKind.Array)
            {
                entries = opsProp.EnumerateArray();
            }
            else if (doc.TryGetProperty("jobs", out var jobsProp) && jobsProp.ValueKind == JsonValueKind.Array)
            {
                entries = jobsProp.EnumerateArray();
            }

            return entries
                .Where(entry => entry.ValueKind == JsonValueKind.Object)
                .Select(entry => new BulkOperationHistoryEntry(
                    JobId: TryGetString(entry, "job_id") ?? string.Empty,
                    Action: TryGetString(entry, "action") ?? string.Empty,
                    Total: TryGetInt(entry, "total") ?? 0,
                    Completed: TryGetInt(entry, "completed") ?? 0,
                    Failed: TryGetInt(entry, "failed") ?? 0,
                    Status: TryGetString(entry, "status") ?? "unknown",
                    CreatedAt: TryGetString(entry, "created_at")))
                .Where(entry => !string.IsNullOrWhiteSpace(entry.JobId))
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<BulkOperationHistoryEntry>();
        }
    }

    public async Task<BulkActionStatus> GetJobStatusAsync(string jobId)
    {
        // jobId goes into the path without escaping, so any '/' or '?' in it changes the URL that
        // is requested.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/bulk-action/{jobId}");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch bulk action job status for '{jobId}' ({(int)response.StatusCode})";
            throw new BulkOpsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            // The API can answer 2xx with {error: ...} for an unknown id. The BulkOpsException
            // thrown here is not a JsonException, so it passes through the catch below.
            if (doc.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String)
            {
                throw new BulkOpsException(statusCode: 0, message: errorProp.GetString()!);
            }
            return ParseStatus(doc);
        }
        catch (JsonException)
        {
            throw new BulkOpsException(0, $"Bulk action job status response for '{jobId}' was not valid JSON.");
        }
    }

    private static BulkActionStatus ParseStatus(JsonElement doc)
    {
        var ids = new List<int>();
        if (doc.TryGetProperty("device_ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in idsProp.EnumerateArray())
            {
                // Non-numeric or out-of-range ids are dropped, so DeviceIds can be shorter than
                // Total.
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v))
                {
                    ids.Add(v);
                }
            }
        }

        var resultRows = new List<BulkActionDeviceResult>();
        if (doc.TryGetProperty("results", out var resultsProp) && resultsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in resultsProp.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                resultRows.Add(new BulkActionDeviceResult(
                    DeviceId: TryGetInt(row, "device_id") ?? 0,
                    DeviceName: TryGetString(row, "device_name"),
                    Ip: TryGetString(row, "ip"),
                    Status: TryGetString(row, "status") ?? "unknown",
                    Action: TryGetString(row, "action") ?? string.Empty,
                    Message: TryGetString(row, "message")));
            }
        }

        return new BulkActionStatus(
            JobId: TryGetString(doc, "job_id") ?? string.Empty,
            Action: TryGetString(doc, "action") ?? string.Empty,
            DeviceIds: ids,
            Status: TryGetString(doc, "status") ?? "unknown",
            Total: TryGetInt(doc, "total") ?? 0,
            Completed: TryGetInt(doc, "completed") ?? 0,
            Failed: TryGetInt(doc, "failed") ?? 0,
            ProgressPct: TryGetDouble(doc, "progress_pct") ?? 0.0,
            Results: resultRows,
            CreatedBy: TryGetString(doc, "created_by"),
            CreatedAt: TryGetString(doc, "created_at"),
            UpdatedAt: TryGetString(doc, "updated_at"));
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) => s,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Pulls a human-readable message out of an FastAPI <c>{detail: {code, message}}</c>
    /// envelope when present, falling back to a caller-provided string otherwise.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("detail", out var detail))
            {
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msgProp)
                        ? msgProp.GetString()
                        : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item =>
                            item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(msg))
                {
                    return msg;
                }
            }
        }
        catch (JsonException)
        {
            // Fall through to the default fallback.
        }
        return fallback;
    }
}

using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Represents a failure while building or invoking the bulk-config-push HTTP
/// surface on the FenvoRix API. <see cref="StatusCode"/> carries the upstream
/// HTTP status when the client got far enough to observe one; it is 0 for local
/// validation failures (empty name, empty config template, non-numeric response)
/// where no request was ever made.
/// </summary>
public sealed class BulkConfigPushException : Exception
{
    public BulkConfigPushException(int statusCode, string message, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// The literal request body submitted to <c>POST /api/bulk-config/jobs</c>.
/// Exposed as a public view so callers can inspect or serialize exactly what
/// would go over the wire without actually issuing it, and so tests can assert
/// payload shape.
/// </summary>
/// <param name="Name">Human-readable job name. Required, non-empty.</param>
/// <param name="DeviceType">FenvoRix device-type key (e.g. "mimosa-c5").</param>
/// <param name="ConfigTemplate">
/// Mergeable knob map applied to each target device. Output of
/// <see cref="BulkConfigTemplateBuilder"/>.
/// </param>
/// <param name="TargetDeviceIds">
/// NetworkControl device ids the job renders against. The API-side router fans
/// out one execution row per id and drives the snmpset pipeline per device.
/// </param>
public sealed record BulkConfigJobRequestPayload(
    string Name,
    string DeviceType,
    IReadOnlyDictionary<string, object?> ConfigTemplate,
    IReadOnlyList<string> TargetDeviceIds);

/// <summary>
/// A saved config template returned by
/// <c>GET /api/bulk-config/templates</c>. <see cref="ConfigTemplateBody"/> uses
/// <see cref="JsonElement"/> values so callers do not need to depend on the
/// concrete shape of each template knob.
/// </summary>
public sealed record ConfigTemplate(
    int Id,
    string Name,
    string DeviceType,
    IReadOnlyDictionary<string, object?> ConfigTemplateBody,
    int? CreatedBy,
    string? CreatedAt);

/// <summary>
/// Result of saving a template via
/// <c>POST /api/bulk-config/templates</c>. <see cref="TemplateId"/> is the server-
/// assigned template id and <see cref="Status"/> echoes the server's result
/// code (typically "ok").
/// </summary>
public sealed record BulkConfigTemplateSaveResult(
    int TemplateId,
    string Status);

/// <summary>
/// A single row from the <c>results</c> array of
/// <c>GET /api/bulk-config/jobs/{id}</c>. <see cref="DetailJson"/> is the raw
/// per-device detail blob (varies per-device-type, e.g. mikrotik vs cambium).
/// </summary>
public sealed record BulkConfigDeviceResult(
    string TargetDeviceId,
    string? DeviceName,
    string Status,
    string? DetailJson,
    string? CompletedAt);

/// <summary>
/// Job-level status envelope returned by
/// <c>GET /api/bulk-config/jobs/{id}</c>. Aggregate counters
/// (<see cref="Total"/>, <see cref="Succeeded"/>, <see cref="Failed"/>) are
/// reported by the API alongside the raw per-device result rows in
/// <see cref="Results"/>.
/// </summary>
public sealed record BulkConfigJobStatus(
    int JobId,
    string? Name,
    string DeviceType,
    string Status,
    int Total,
    int Succeeded,
    int Failed,
    IReadOnlyList<BulkConfigDeviceResult> Results,
    int? CreatedBy,
    string? CreatedAt,
    string? CompletedAt);

public interface IBulkConfigPushClient
{
    /// <summary>
    /// Builds a bounded request payload without submitting it. Useful for tests
    /// and for callers that want to log or confirm exact wire shape before
    /// committing.
    /// </summary>
    BulkConfigJobRequestPayload BuildRequest(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate,
        IReadOnlyList<string> targetDeviceIds);

    /// <summary>
    /// Fetches the saved-template list via
    /// <c>GET /api/bulk-config/templates</c>. Returns empty list when the API
    /// currently has no saved templates.
    /// </summary>
    Task<IReadOnlyList<ConfigTemplate>> GetTemplatesAsync();

    /// <summary>
    /// Saves a bulk-config template via
    /// <c>POST /api/bulk-config/templates</c> so it shows up in
    /// <see cref="GetTemplatesAsync"/> and can be re-selected from the portal
    /// later. <paramref name="name"/> must be non-empty;
    /// <paramref name="configTemplate"/> is mergeable over per-device base
    /// config at render time.
    /// </summary>
    Task<BulkConfigTemplateSaveResult> SaveTemplateAsync(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate);

    /// <summary>
    /// Issues <c>GET /api/bulk-config/jobs</c> and maps the aggregated per-job
    /// envelopes. Returns an empty list when the API has no jobs yet.
    /// </summary>
    Task<IReadOnlyList<BulkConfigJobStatus>> GetJobsAsync();

    /// <summary>
    /// Submits <c>POST /api/bulk-config/jobs</c> and returns the job id the
    /// API assigns. Every input (<paramref name="name"/>,
    /// <paramref name="deviceType"/>, non-empty
    /// <paramref name="configTemplate"/>, and at least one entry in
    /// <paramref name="targetDeviceIds"/>) must satisfy the spec before any
    /// HTTP is issued. Throws <see cref="BulkConfigPushException"/> when:
    /// locally-validated input is rejected (StatusCode 0); the API returns a
    /// non-2xx status (StatusCode = upstream code); or the API returns 2xx but
    /// the response body is missing the expected <c>id</c> field
    /// (StatusCode 0).
    /// </summary>
    Task<int> PushAsync(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate,
        IReadOnlyList<string> targetDeviceIds);

    /// <summary>
    /// Submits a prebuilt <see cref="BulkConfigJobRequestPayload"/> without
    /// rebuilding it. Same failure contract as
    /// <see cref="PushAsync(string, string, IReadOnlyDictionary{string, object?}, IReadOnlyList{string})"/>.
    /// </summary>
    Task<int> PushAsync(BulkConfigJobRequestPayload payload);

    /// <summary>
    /// Fetches <c>GET /api/bulk-config/jobs/{id}</c> and maps the job status,
    /// aggregate counters, and per-device result rows.
    /// </summary>
    Task<BulkConfigJobStatus> GetJobStatusAsync(int jobId);

    /// <summary>
    /// Invokes <c>POST /api/bulk-config/jobs/{id}/retry</c>. The API re-runs
    /// the original job against its original device-id list and returns the
    /// id of the new retry job. Throws
    /// <see cref="BulkConfigPushException"/> on non-2xx or missing id, same
    /// failure contract as <see cref="PushAsync(string, string, IReadOnlyDictionary{string, object?}, IReadOnlyList{string})"/>.
    /// </summary>
    Task<int> RetryAsync(int jobId);
}

public class BulkConfigPushClient : IBulkConfigPushClient
{
    private readonly FenvoRixApiClient _api;

    public BulkConfigPushClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public BulkConfigJobRequestPayload BuildRequest(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate,
        IReadOnlyList<string> targetDeviceIds)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Bulk config job requires a non-empty name.");
        }
        if (string.IsNullOrWhiteSpace(deviceType))
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Bulk config job requires a device type.");
        }
        if (configTemplate.Count == 0)
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Bulk config job requires a non-empty config template.");
        }
        if (targetDeviceIds.Count == 0)
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Bulk config job requires at least one target device id.");
        }

        // Snapshot the template so subsequent mutations on the caller's
        // dictionary do not leak into the returned payload.
        var templateSnapshot = CopyTemplate(configTemplate);
        // The id list is copied too, so a later Add or Remove on the caller's list cannot change
        // the payload after validation passed.
        var idSnapshot = new List<string>(targetDeviceIds);
        return new BulkConfigJobRequestPayload(name, deviceType, templateSnapshot, idSnapshot);
    }

    public async Task<IReadOnlyList<ConfigTemplate>> GetTemplatesAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/bulk-config/templates");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch bulk config templates ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // An unparseable body gives an empty list below, so a garbled 2xx response looks the
            // same as having no saved templates.
            var doc = JsonDocument.Parse(body).RootElement;
            if (!doc.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ConfigTemplate>();
            }
            var result = new List<ConfigTemplate>();
            foreach (var item in items.EnumerateArray())
            {
                // Non-object entries are skipped, so the result can be shorter than the items
                // array.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                result.Add(ParseTemplate(item));
            }
            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<ConfigTemplate>();
        }
    }

    public async Task<BulkConfigTemplateSaveResult> SaveTemplateAsync(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Saved template requires a non-empty name.");
        }
        if (configTemplate.Count == 0)
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: "Saved template requires a non-empty config template.");
        }

        var req = new HttpRequestMessage(HttpMethod.Post, "/api/bulk-config/templates")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["name"] = name,
                    ["device_type"] = deviceType,
                    ["config_template"] = CopyTemplate(configTemplate),
                }),
                Encoding.UTF8,
                "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to save bulk config template '{name}' ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return new BulkConfigTemplateSaveResult(
                TemplateId: TryGetInt(doc, "id") ?? 0,
                Status: TryGetString(doc, "status") ?? "ok");
        }
        catch (JsonException)
        {
            // The status passed here is the 2xx code, so a 2xx StatusCode on this exception means
            // the save went through but the reply could not be read.
            throw new BulkConfigPushException(
                statusCode: (int)response.StatusCode,
                message: $"Saved template '{name}' but could not parse response.");
        }
    }

    public async Task<IReadOnlyList<BulkConfigJobStatus>> GetJobsAsync()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/bulk-config/jobs");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch bulk config jobs ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (!doc.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<BulkConfigJobStatus>();
            }
            // ParseStatus gets each list entry, so every job carries whatever result rows the list
            // endpoint includes, possibly none.
            return items.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(ParseStatus)
                .ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<BulkConfigJobStatus>();
        }
    }

    public Task<int> PushAsync(
        string name,
        string deviceType,
        IReadOnlyDictionary<string, object?> configTemplate,
        IReadOnlyList<string> targetDeviceIds)
    {
        // BuildRequest runs synchronously and throws before any Task exists, so validation errors
        // come out of the call itself rather than from awaiting it.
        return PushAsync(BuildRequest(name, deviceType, configTemplate, targetDeviceIds));
    }

    /// <summary>
    /// The payload is sent as given, with no new validation, so a payload built by hand can bypass
    /// the BuildRequest checks.
    /// </summary>
    public async Task<int> PushAsync(BulkConfigJobRequestPayload payload)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/bulk-config/jobs")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["name"] = payload.Name,
                    ["device_type"] = payload.DeviceType,
                    ["config_template"] = payload.ConfigTemplate,
                    ["target_device_ids"] = payload.TargetDeviceIds,
                }),
                Encoding.UTF8,
                "application/json"),
        };
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to push bulk config job '{payload.Name}' ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return ParseJobId(body, payload.Name);
    }

    public async Task<BulkConfigJobStatus> GetJobStatusAsync(int jobId)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/bulk-config/jobs/{jobId}");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch bulk config job status for '{jobId}' ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            return ParseStatus(doc);
        }
        catch (JsonException)
        {
            // StatusCode is 0 although the HTTP call returned 2xx, so 0 here does not mean no
            // request was made.
            throw new BulkConfigPushException(0, $"Bulk config job status response for '{jobId}' was not valid JSON.");
        }
    }

    public async Task<int> RetryAsync(int jobId)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/bulk-config/jobs/{jobId}/retry");
        var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to retry bulk config job {jobId} ({(int)response.StatusCode})";
            throw new BulkConfigPushException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        // The context string shows up in ParseJobId's messages, for example "(retry of job 12)".
        return ParseJobId(body, $"retry of job {jobId}");
    }

    private static Dictionary<string, object?> CopyTemplate(IReadOnlyDictionary<string, object?> source)
    {
        var copy = new Dictionary<string, object?>(source.Count);
        foreach (var (key, value) in source)
        {
            // Keys are copied as they are; only the values are walked, so a key set the caller
            // changes later does not reach the payload.
            copy[key] = CopyValue(value);
        }
        return copy;
    }

    private static object? CopyValue(object? value)
    {
        // Nested dictionaries and lists are copied recursively so caller
        // mutation cannot leak into the submitted payload.
        if (value is IReadOnlyDictionary<string, object?> nested)
        {
            return CopyTemplate(nested);
        }
        // Strings are not IEnumerable<object?>, so they reach the plain return below unchanged.
        // Value-type arrays such as int[] also miss this branch and are kept by reference.
        if (value is IEnumerable<object?> enumerable)
        {
            // Any matching sequence comes back as a List<object?>, so a nested array or custom
            // collection is flattened to a list in the copy.
            return enumerable.Select(CopyValue).ToList();
        }
        return value;
    }

    private static int ParseJobId(string body, string context)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            // The id must be a JSON number that fits in Int32. A string "42" or a value above
            // int.MaxValue lands in the 2xx-without-id error, not in a parse.
            if (doc.TryGetProperty("id", out var idElement)
                && idElement.ValueKind == JsonValueKind.Number
                && idElement.TryGetInt32(out var id))
            {
                return id;
            }
            // StatusCode 0 here means the server accepted the request. A caller that retries on 0
            // may create a second job, which is why the message points at the job list.
            throw new BulkConfigPushException(
                statusCode: 0,
                message: $"Bulk config job request ({context}) returned 2xx but no numeric 'id' was found in " +
                         "the response body. The job was likely created server-side but its id is unknown " +
                         "to this client -- check GET /api/bulk-config/jobs for recent jobs.");
        }
        catch (JsonException)
        {
            throw new BulkConfigPushException(
                statusCode: 0,
                message: $"Bulk config job request ({context}) returned 2xx with an unparseable response body. " +
                         "The job was likely created server-side but its id is unknown to this client -- " +
                         "check GET /api/bulk-config/jobs for recent jobs.");
        }
    }

    private static ConfigTemplate ParseTemplate(JsonElement item)
    {
        var tmpl = new Dictionary<string, object?>();
        // A missing or non-object config_template gives an empty Template, not an exception, so a
        // bad row still lists with its id and name.
        if (item.TryGetProperty("config_template", out var tmplProp)
            && tmplProp.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in tmplProp.EnumerateObject())
            {
                // Clone detaches each value from the JsonDocument, so the template stays readable
                // after the document that produced it is gone.
                tmpl[prop.Name] = prop.Value.Clone();
            }
        }
        return new ConfigTemplate(
            Id: TryGetInt(item, "id") ?? 0,
            Name: TryGetString(item, "name") ?? string.Empty,
            DeviceType: TryGetString(item, "device_type") ?? string.Empty,
            ConfigTemplateBody: tmpl,
            CreatedBy: TryGetInt(item, "created_by"),
            CreatedAt: TryGetString(item, "created_at"));
    }

    private static BulkConfigJobStatus ParseStatus(JsonElement doc)
    {
        var resultRows = new List<BulkConfigDeviceResult>();
        if (doc.TryGetProperty("results", out var resultsProp) && resultsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in resultsProp.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // A missing detail becomes the literal "{}". A present detail keeps its raw JSON,
                // so a JSON null shows up as "null" and a string keeps its quotes.
                var detailJson = row.TryGetProperty("detail", out var dp) ? dp.GetRawText() : "{}";
                resultRows.Add(new BulkConfigDeviceResult(
                    TargetDeviceId: TryGetString(row, "target_device_id") ?? string.Empty,
                    DeviceName: TryGetString(row, "device_name"),
                    Status: TryGetString(row, "status") ?? "unknown",
                    DetailJson: detailJson,
                    CompletedAt: TryGetString(row, "completed_at")));
            }
        }
        return new BulkConfigJobStatus(
            JobId: TryGetInt(doc, "id") ?? 0,
            Name: TryGetString(doc, "name"),
            DeviceType: TryGetString(doc, "device_type") ?? string.Empty,
            Status: TryGetString(doc, "status") ?? "unknown",
            Total: TryGetInt(doc, "total") ?? 0,
            Succeeded: TryGetInt(doc, "succeeded") ?? 0,
            Failed: TryGetInt(doc, "failed") ?? 0,
            Results: resultRows,
            CreatedBy: TryGetInt(doc, "created_by"),
            CreatedAt: TryGetString(doc, "created_at"),
            CompletedAt: TryGetString(doc, "completed_at"));
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        switch (value.ValueKind)
        {
            case JsonValueKind.Number when value.TryGetInt32(out var n):
                return n;
            // A numeric string such as "17" is accepted, so a server that quotes ids still parses.
            // A fraction such as 3.5 fails TryGetInt32 and yields null.
            case JsonValueKind.String when int.TryParse(value.GetString(), out var parsed):
                return parsed;
            default:
                return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // A non-string value such as a number or null yields null, not its text, so a numeric
        // created_at is dropped.
        if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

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
                // An empty message, such as an array with no usable msg, falls back to the
                // caller's text so the exception never has a blank message.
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

/*
 * Wraps the report endpoints behind a shared FenvoRixApiClient and turns their JSON into
 * ReportDefinition and ReportRun records. Most calls go through the private SendAsync. It
 * serializes an optional dictionary payload, reads the reply as text and, on a non-2xx status,
 * throws ReportsException with the text from ExtractDetailMessage. DownloadPdfAsync sends on its
 * own so it can read the reply as bytes. List replies pass through Items, and TryGetInt,
 * TryGetString and TryGetJson read each field leniently, with defaults filling missing values so
 * one incomplete entry does not fail the whole list.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Billing;

/// <summary>
/// Client for the scheduled-report endpoints under <c>/api/reports</c>: the report definitions,
/// creating / deleting / running one, its run history and a run's PDF. A non-2xx reply throws
/// <see cref="ReportsException"/> with the server's detail; a 2xx reply with no body means nothing
/// is available and reads as null.
/// </summary>
public class ReportsClient : IReportsClient
{
    /// <summary>
    /// The API client every request goes through; this class adds no headers or tokens of its own.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ReportsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<ReportDefinition>?> GetReportsAsync()
    {
        var body = await SendAsync(HttpMethod.Get, "/api/reports", null, "Failed to fetch reports");
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        // A blank 2xx body has already returned null, but a non-blank body that is not JSON makes
        // JsonDocument.Parse throw JsonException to the caller.
        var root = JsonDocument.Parse(body).RootElement;
        // Missing fields get defaults instead of failing the entry: Id and OwnerUserId become 0,
        // Name and the timestamps become empty, and OutputFormat becomes "pdf". Enabled is true
        // only for a literal JSON true, so the string "true" or the number 1 reads as false.
        return Items(root, "reports")
            .Select(item => new ReportDefinition(
                Id: TryGetInt(item, "id") ?? 0,
                Name: TryGetString(item, "name") ?? string.Empty,
                Description: TryGetString(item, "description"),
                OwnerUserId: TryGetInt(item, "owner_user_id") ?? 0,
                FilterJson: TryGetJson(item, "filter_json"),
                OutputFormat: TryGetString(item, "output_format") ?? "pdf",
                CronExpr: TryGetString(item, "cron_expr"),
                RecipientsJson: TryGetJson(item, "recipients_json"),
                Enabled: item.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True,
                LastRunAt: TryGetString(item, "last_run_at"),
                NextRunAt: TryGetString(item, "next_run_at"),
                CreatedAt: TryGetString(item, "created_at") ?? string.Empty,
                UpdatedAt: TryGetString(item, "updated_at") ?? string.Empty))
            .ToList();
    }

    /// <summary>
    /// Optional fields are sent only when set. A 2xx reply without a numeric id throws with
    /// StatusCode 0: the report may exist, but its id is unknown here.
    /// </summary>
    public async Task<int> CreateReportAsync(ReportCreate report)
    {
        // Name, output format and the enabled flag are always sent; IsActive goes out under the
        // server's "enabled" key.
        var payload = new Dictionary<string, object?>
        {
            ["name"] = report.Name,
            ["output_format"] = report.OutputFormat,
            ["enabled"] = report.IsActive,
        };
        if (report.FilterJson is not null) payload["filter_json"] = report.FilterJson;
        // The property pattern matches only when the nullable id has a value, so an unset preset
        // sends no key at all rather than a null.
        if (report.FilterPresetId is { } presetId) payload["filter_preset_id"] = presetId;
        if (report.Description is not null) payload["description"] = report.Description;
        if (report.CronExpr is not null) payload["cron_expr"] = report.CronExpr;
        // Recipients is serialized by JsonSerializer in whatever shape it holds and sent under the
        // recipients_json key.
        if (report.Recipients is not null) payload["recipients_json"] = report.Recipients;

        var body = await SendAsync(HttpMethod.Post, "/api/reports", payload, "Failed to create report");
        try
        {
            // An empty or non-JSON 2xx body makes Parse throw JsonException, which is caught so
            // every missing-id case ends in the same ReportsException.
            var root = JsonDocument.Parse(body).RootElement;
            // TryGetInt also accepts an id sent as a numeric string, so "17" gives 17; a
            // fractional or out-of-range number gives no id.
            if (root.ValueKind == JsonValueKind.Object && TryGetInt(root, "id") is { } id)
            {
                return id;
            }
        }
        catch (JsonException)
        {
            // falls through to the missing-id error below
        }
        throw new ReportsException(0, "Report creation returned no report id; refresh the report list.");
    }

    public async Task DeleteReportAsync(int id)
    {
        await SendAsync(HttpMethod.Delete, $"/api/reports/{id}", null, $"Failed to delete report {id}");
    }

    public async Task RunNowAsync(int id)
    {
        // An empty dictionary makes SendAsync attach a "{}" JSON body, where a null payload would
        // send the POST with no content.
        await SendAsync(HttpMethod.Post, $"/api/reports/{id}/run", new Dictionary<string, object?>(), $"Failed to run report {id}");
    }

    public async Task<IReadOnlyList<ReportRun>?> GetRunHistoryAsync(int id)
    {
        var body = await SendAsync(HttpMethod.Get, $"/api/reports/{id}/runs", null, $"Failed to fetch run history for report {id}");
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        var root = JsonDocument.Parse(body).RootElement;
        return Items(root, "runs")
            .Select(item => new ReportRun(
                Id: TryGetInt(item, "id") ?? 0,
                ReportId: TryGetInt(item, "report_id") ?? id,
                StartedAt: TryGetString(item, "started_at") ?? string.Empty,
                FinishedAt: TryGetString(item, "finished_at"),
                Status: TryGetString(item, "status") ?? "unknown",
                OutputPath: TryGetString(item, "output_path"),
                OutputSizeBytes: TryGetInt(item, "output_size_bytes"),
                ErrorMessage: TryGetString(item, "error_message")))
            .ToList();
    }

    /// <summary>The run's PDF bytes; null when the reply carries no content.</summary>
    public async Task<byte[]?> DownloadPdfAsync(int runId)
    {
        // Sent directly instead of through SendAsync, which would read the reply as text; here
        // only an error reply is read as text, and a successful one is read as bytes.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/api/reports/runs/{runId}/pdf"));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to download run {runId} ({(int)response.StatusCode})";
            throw new ReportsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // A zero-length payload is reported as null, not as an empty array.
        return bytes.Length == 0 ? null : bytes;
    }

    private async Task<string> SendAsync(HttpMethod method, string path, Dictionary<string, object?>? payload, string failure)
    {
        var request = new HttpRequestMessage(method, path);
        if (payload is not null)
        {
            // Only a non-null payload gets a JSON content body; the GET and DELETE calls here pass
            // null.
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that an error reply's detail can go into the
        // exception.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"{failure} ({(int)response.StatusCode})";
            throw new ReportsException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return body;
    }

    /// <summary>
    /// A list body may be a bare array or an object carrying the array under <paramref name="key"/>;
    /// non-object entries are skipped.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string key)
    {
        // A default JsonElement has ValueKind Undefined, so a root that is neither an array nor an
        // object holding one under key falls through to the empty sequence below.
        var array = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var inner) && inner.ValueKind == JsonValueKind.Array
                ? inner
                : default;
        return array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList()
            : Enumerable.Empty<JsonElement>();
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Example: 42 and "42" both give 42, while 4.5, true or a number beyond Int32 give null,
        // and each caller turns that null into its own default.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// JSON-valued columns may come as the stored string or as the decoded value; either way the
    /// JSON text is kept.
    /// </summary>
    private static string? TryGetJson(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // A string is returned unchanged. An object or array returns its raw JSON text, so
        // {"site":3} comes back as that same text. Null, numbers and booleans give null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Accepts the three shapes of "detail": an object with "message", a plain string, or an array
    /// of objects whose "msg" strings are joined with "; ". Anything else yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var detailProp))
            {
                // Example: a detail of [{"msg":"a"},{"msg":"b"}] gives "a; b". An array with no
                // usable msg gives an empty string, which then falls back below.
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(detail))
                {
                    return detail;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to fallback
        }

        // Reached for a body that is not JSON, a root that is not an object or lacks detail, or a
        // detail that yields no text; the fallback carries the HTTP status code.
        return fallback;
    }
}

/*
 * Sends work-order requests through the shared FenvoRixApiClient and turns the JSON replies into
 * WorkOrder and WorkOrderAttachment records. Every call except DownloadAttachmentAsync goes
 * through SendAsync. SendAsync reads the body, throws WorkOrderException on a non-success status
 * with the detail found by ExtractDetailMessage, and otherwise parses the body. SendForOrderAsync
 * then demands a JSON object and passes it to ParseWorkOrder. Parsing is lenient: a missing or
 * wrongly typed field becomes null or a default instead of throwing, so a partial reply still
 * yields a record.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Dispatch;

/// <summary>
/// Field-technician work queue against the Hub's <c>/api/v1/work-orders</c>. A non-2xx reply
/// throws <see cref="WorkOrderException"/> with the server's detail; a 2xx reply that does not
/// carry a work order throws with its 2xx status.
/// </summary>
public class WorkOrdersClient : IWorkOrdersClient
{
    private const string BasePath = "/api/v1/work-orders";

    private readonly FenvoRixApiClient _api;

    public WorkOrdersClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>Only the criteria the filter sets go into the query string.</summary>
    public async Task<WorkOrderListResult> GetWorkOrdersAsync(WorkOrderFilter? filter = null)
    {
        var query = new List<string>();
        // A null filter skips every criterion. Text values are escaped, so a status of "in
        // progress" goes out as "in%20progress"; the integer criteria need no escaping.
        if (!string.IsNullOrWhiteSpace(filter?.Status)) query.Add("status=" + Uri.EscapeDataString(filter.Status));
        if (!string.IsNullOrWhiteSpace(filter?.Priority)) query.Add("priority=" + Uri.EscapeDataString(filter.Priority));
        if (filter?.SiteId is { } siteId) query.Add($"site_id={siteId}");
        if (filter?.DeviceId is { } deviceId) query.Add($"device_id={deviceId}");
        if (filter?.AssignedTechnicianId is { } techId) query.Add($"assigned_technician_id={techId}");
        // A filter with Status "open" and SiteId 3 gives
        // "/api/v1/work-orders?status=open&site_id=3"; an empty or null filter gives the bare
        // path.
        var path = query.Count == 0 ? BasePath : BasePath + "?" + string.Join("&", query);

        var (root, _) = await SendAsync(new HttpRequestMessage(HttpMethod.Get, path), "Failed to fetch work orders");
        // The list reply may be a bare array or an object holding the array under "items". Any
        // other shape leaves items as the default element, which the next step treats as an empty
        // list.
        var items = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var list) ? list : default;
        var orders = items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(ParseWorkOrder).ToList()
            : new List<WorkOrder>();
        // The total comes from an integer "total" on an object reply, else from the parsed count.
        // {"items":[a,b],"total":40} gives two orders and a total of 40; [a,b] gives a total of 2.
        var total = root.ValueKind == JsonValueKind.Object ? TryGetInt(root, "total") ?? orders.Count : orders.Count;
        return new WorkOrderListResult(orders, total);
    }

    public Task<WorkOrder> GetWorkOrderAsync(int id) =>
        SendForOrderAsync(new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/{id}"), $"Failed to fetch work order {id}");

    public Task<WorkOrder> CreateWorkOrderAsync(WorkOrderCreateRequest request)
    {
        // device_id and priority are always in the body; the other fields go in only when set.
        var payload = new Dictionary<string, object?>
        {
            ["device_id"] = request.DeviceId,
            ["priority"] = request.Priority,
        };
        if (request.SiteId is { } siteId) payload["site_id"] = siteId;
        if (!string.IsNullOrWhiteSpace(request.Description)) payload["description"] = request.Description;
        if (request.LinkedAlarmId is { } alarmId) payload["linked_alarm_id"] = alarmId;
        return SendForOrderAsync(Json(HttpMethod.Post, BasePath, payload), "Failed to create work order");
    }

    public Task<WorkOrder> UpdateStatusAsync(int id, string status, string? note = null)
    {
        var payload = new Dictionary<string, object?> { ["status"] = status };
        if (!string.IsNullOrWhiteSpace(note)) payload["note"] = note;
        return SendForOrderAsync(Json(HttpMethod.Patch, $"{BasePath}/{id}/status", payload),
            $"Failed to move work order {id} to {status}");
    }

    public Task<WorkOrder> AssignTechnicianAsync(int id, int technicianUserId) =>
        SendForOrderAsync(
            Json(HttpMethod.Post, $"{BasePath}/{id}/assign", new Dictionary<string, object?> { ["technician_id"] = technicianUserId }),
            $"Failed to assign work order {id}");

    /// <summary>Coordinates are sent only when both are known.</summary>
    public Task<WorkOrder> CheckinAsync(int id, double? lat = null, double? lng = null)
    {
        var payload = new Dictionary<string, object?>();
        // If only one of the two coordinates is given, neither is sent and the body is an empty
        // JSON object.
        if (lat is { } la && lng is { } ln)
        {
            payload["lat"] = la;
            payload["lng"] = ln;
        }
        return SendForOrderAsync(Json(HttpMethod.Post, $"{BasePath}/{id}/checkin", payload), $"Failed to check in to work order {id}");
    }

    public Task<WorkOrder> CheckoutAsync(int id, string? note = null)
    {
        var payload = new Dictionary<string, object?>();
        // An empty payload still serializes to "{}", so the request always carries a JSON body.
        if (!string.IsNullOrWhiteSpace(note)) payload["note"] = note;
        return SendForOrderAsync(Json(HttpMethod.Post, $"{BasePath}/{id}/checkout", payload), $"Failed to check out of work order {id}");
    }

    /// <summary>Multipart upload: the kind as a form field and the bytes as <c>file</c>.</summary>
    public async Task<WorkOrderAttachment> UploadAttachmentAsync(int id, string kind, byte[] fileBytes, string fileName)
    {
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(kind), "kind");
        var file = new ByteArrayContent(fileBytes);
        // The extension is matched without case, so "IMG.JPG" gets image/jpeg; an unknown or
        // missing extension gets application/octet-stream.
        file.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(fileName));
        content.Add(file, "file", fileName);
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}/{id}/attachments") { Content = content };

        var (root, status) = await SendAsync(request, $"Failed to upload attachment to work order {id}");
        // A 2xx reply with an empty body parses to JSON null and lands here, reported with its 2xx
        // status.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new WorkOrderException(status, "Attachment reply did not carry an attachment");
        }
        return ParseAttachment(root);
    }

    public async Task<byte[]> DownloadAttachmentAsync(int workOrderId, int attachmentId)
    {
        // SendAsync is bypassed because a successful body is raw bytes, not JSON; only a failing
        // body is read as text to look for a detail.
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/{workOrderId}/attachments/{attachmentId}"));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to download attachment {attachmentId} ({(int)response.StatusCode})";
            throw new WorkOrderException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static string ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// The dictionary keys go out exactly as written, so the snake_case names here are the wire
    /// names.
    /// </summary>
    private static HttpRequestMessage Json(HttpMethod method, string path, Dictionary<string, object?> payload) =>
        new(method, path) { Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json") };

    private async Task<WorkOrder> SendForOrderAsync(HttpRequestMessage request, string failure)
    {
        var (root, status) = await SendAsync(request, failure);
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new WorkOrderException(status, "Work order reply did not carry a work order");
        }
        return ParseWorkOrder(root);
    }

    private async Task<(JsonElement Root, int Status)> SendAsync(HttpRequestMessage request, string failure)
    {
        // The body is read before the status is checked so that a failure can report the server's
        // detail.
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // A 404 while fetching work order 7 with no usable detail gives the message "Failed to
            // fetch work order 7 (404)".
            throw new WorkOrderException(status, ExtractDetailMessage(body, $"{failure} ({status})"));
        }
        try
        {
            // An empty or blank 2xx body becomes JSON null, so callers see a Null element and
            // raise their own "did not carry" error instead of a parse failure. Clone detaches the
            // element from the parsed document.
            return (JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body).RootElement.Clone(), status);
        }
        catch (JsonException)
        {
            throw new WorkOrderException(status, "Work order reply was not valid JSON");
        }
    }

    /// <summary>
    /// Missing fields fall back rather than throw: id and device_id become 0, priority "normal",
    /// status "pending" and created_at an empty string.
    /// </summary>
    private static WorkOrder ParseWorkOrder(JsonElement item) => new(
        Id: TryGetInt(item, "id") ?? 0,
        DeviceId: TryGetInt(item, "device_id") ?? 0,
        DeviceName: TryGetString(item, "device_name"),
        SiteId: TryGetInt(item, "site_id"),
        SiteName: TryGetString(item, "site_name"),
        Priority: TryGetString(item, "priority") ?? "normal",
        Status: TryGetString(item, "status") ?? "pending",
        Description: TryGetString(item, "description"),
        LinkedAlarmId: TryGetInt(item, "linked_alarm_id"),
        AssignedTechnicianId: TryGetInt(item, "assigned_technician_id"),
        AssignedTechnicianName: TryGetString(item, "assigned_technician_name"),
        CheckinLat: TryGetText(item, "checkin_lat"),
        CheckinLng: TryGetText(item, "checkin_lng"),
        CheckinAt: TryGetString(item, "checkin_at"),
        CheckoutNote: TryGetString(item, "checkout_note"),
        CheckoutAt: TryGetString(item, "checkout_at"),
        CreatedAt: TryGetString(item, "created_at") ?? string.Empty,
        UpdatedAt: TryGetString(item, "updated_at"),
        Attachments: Objects(item, "attachments").Select(ParseAttachment).ToList(),
        StatusHistory: Objects(item, "status_history").Select(e => new WorkOrderStatusEvent(
            Id: TryGetInt(e, "id") ?? 0,
            FromStatus: TryGetString(e, "from_status"),
            ToStatus: TryGetString(e, "to_status") ?? string.Empty,
            Note: TryGetString(e, "note") ?? string.Empty,
            ChangedByUserId: TryGetInt(e, "changed_by_user_id"),
            ChangedAt: TryGetString(e, "changed_at") ?? string.Empty)).ToList());

    private static WorkOrderAttachment ParseAttachment(JsonElement item) => new(
        Id: TryGetInt(item, "id") ?? 0,
        Kind: TryGetString(item, "kind") ?? string.Empty,
        Url: TryGetString(item, "url") ?? string.Empty,
        UploadedAt: TryGetString(item, "uploaded_at") ?? string.Empty,
        UploadedByUserId: TryGetInt(item, "uploaded_by_user_id"));

    /// <summary>
    /// Non-object entries in the array are skipped so that one bad entry does not drop the rest. A
    /// missing or non-array property yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// A number that fits in an int or a numeric string is accepted: 12 and "12" both give 12. A
    /// value such as 12.5, "abc" or a number beyond the int range gives null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    /// <summary>
    /// Only string values count; a number under that name yields null, not its text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Coordinates may arrive as numbers or strings; either way the text is kept.</summary>
    private static string? TryGetText(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Accepts the three shapes of "detail": an object with "message", a plain string, or an array
    /// of objects whose "msg" strings are joined with "; ". Anything else yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // A body that is not JSON, such as an empty body or an HTML error page, throws
            // JsonException here, which sends the call to the fallback. An array detail such as
            // [{"msg":"a"},{"msg":"b"}] gives "a; b".
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var detailProp))
            {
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
                // An empty detail string, or an array with no usable "msg", still ends in the
                // fallback.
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

        return fallback;
    }
}

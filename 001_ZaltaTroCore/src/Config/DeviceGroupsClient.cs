/*
 * Wraps the device-group REST endpoints. Each public method builds an HttpRequestMessage, sends it
 * through the shared FenvoRixApiClient, reads the body as text, and turns any non-success status
 * into a DeviceGroupsException. The exception text comes from ExtractDetailMessage, which prefers
 * the server's detail field and otherwise uses a fallback naming the action and status code.
 * Successful group bodies go through ParseGroup, which fills absent fields with empty strings,
 * zeros or nulls. Create and update share SendForGroupAsync, while list, get, delete and the
 * member calls repeat the same send, check and parse steps inline.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// HTTP client for /api/device-groups/*.
/// </summary>
public class DeviceGroupsClient : IDeviceGroupsClient
{
    private const string BasePath = "/api/device-groups";

    /// <summary>
    /// Every request in this class is sent through this client's SendAsync.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public DeviceGroupsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Expects an object with a "groups" array. A missing or non-array "groups" property yields an
    /// empty list, and a success body that is not valid JSON is also treated as an empty list
    /// rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<DeviceGroup>> ListGroupsAsync()
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, BasePath));
        var body = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so that a failure can still report the server's
        // detail text.
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to list device groups ({(int)response.StatusCode})"));

        try
        {
            using var doc = JsonDocument.Parse(body);
            var groups = new List<DeviceGroup>();
            if (doc.RootElement.TryGetProperty("groups", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                    groups.Add(ParseGroup(item));
            }
            return groups;
        }
        catch (JsonException)
        {
            return Array.Empty<DeviceGroup>();
        }
    }

    /// <summary>
    /// Unlike ListGroupsAsync, a success body that is not valid JSON throws here, and the exception
    /// carries the success status code.
    /// </summary>
    public async Task<DeviceGroup> GetGroupAsync(int groupId)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{BasePath}/{groupId}"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to get device group {groupId} ({(int)response.StatusCode})"));

        try
        {
            using var doc = JsonDocument.Parse(body);
            return ParseGroup(doc.RootElement);
        }
        catch (JsonException)
        {
            throw new DeviceGroupsException((int)response.StatusCode, $"Device group {groupId} response was not valid JSON.");
        }
    }

    /// <summary>
    /// All five fields are always sent; unset ParentId or TemplateId serialise as JSON null rather
    /// than being left out.
    /// </summary>
    public Task<DeviceGroup> CreateGroupAsync(DeviceGroupCreateRequest request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["name"] = request.Name,
            ["description"] = request.Description,
            ["parent_id"] = request.ParentId,
            ["template_id"] = request.TemplateId,
            ["auto_apply"] = request.AutoApply,
        };
        return SendForGroupAsync(
            new HttpRequestMessage(HttpMethod.Post, BasePath) { Content = JsonContent(payload) },
            "create device group");
    }

    /// <summary>
    /// Only non-null request fields go into the body, so a request with just Name set to "Lobby"
    /// sends {"name":"Lobby"}. With this request shape, ParentId and TemplateId cannot be sent as
    /// null. The request is sent as a PUT.
    /// </summary>
    public Task<DeviceGroup> UpdateGroupAsync(int groupId, DeviceGroupUpdateRequest request)
    {
        var patch = new Dictionary<string, object?>();
        if (request.Name is not null) patch["name"] = request.Name;
        if (request.Description is not null) patch["description"] = request.Description;
        if (request.ParentId.HasValue) patch["parent_id"] = request.ParentId;
        if (request.TemplateId.HasValue) patch["template_id"] = request.TemplateId;
        if (request.AutoApply.HasValue) patch["auto_apply"] = request.AutoApply;

        return SendForGroupAsync(
            new HttpRequestMessage(HttpMethod.Put, $"{BasePath}/{groupId}") { Content = JsonContent(patch) },
            $"update device group {groupId}");
    }

    /// <summary>
    /// The body is read only to build the error message; a success body is ignored.
    /// </summary>
    public async Task DeleteGroupAsync(int groupId)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"{BasePath}/{groupId}"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to delete device group {groupId} ({(int)response.StatusCode})"));
    }

    /// <summary>
    /// Returns the server's "added" count. It returns 0 when that property is missing or the
    /// success body is not valid JSON.
    /// </summary>
    public async Task<int> AddMembersAsync(int groupId, IReadOnlyList<string> deviceMacs)
    {
        var payload = new Dictionary<string, object?> { ["device_macs"] = deviceMacs };
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}/{groupId}/members")
        {
            Content = JsonContent(payload),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to add members to device group {groupId} ({(int)response.StatusCode})"));

        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("added", out var el) ? el.GetInt32() : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// deviceMac becomes the final path segment exactly as passed in.
    /// </summary>
    public async Task RemoveMemberAsync(int groupId, string deviceMac)
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Delete, $"{BasePath}/{groupId}/members/{deviceMac}"));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to remove member {deviceMac} from device group {groupId} ({(int)response.StatusCode})"));
    }

    // ───── Helpers ─────

    private static StringContent JsonContent(Dictionary<string, object?> payload) =>
        new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

    /// <summary>
    /// Shared by create and update. actionDescription feeds both the fallback error, for example
    /// "Failed to create device group (400)", and the invalid-JSON message.
    /// </summary>
    private async Task<DeviceGroup> SendForGroupAsync(HttpRequestMessage request, string actionDescription)
    {
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new DeviceGroupsException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to {actionDescription} ({(int)response.StatusCode})"));

        try
        {
            using var doc = JsonDocument.Parse(body);
            return ParseGroup(doc.RootElement);
        }
        catch (JsonException)
        {
            throw new DeviceGroupsException((int)response.StatusCode, $"Response for '{actionDescription}' was not valid JSON.");
        }
    }

    /// <summary>
    /// Reads each field only if it is present. parent_id and template_id are taken only when they
    /// are JSON numbers, so a null or absent value gives null. member_count falls back to the
    /// parsed member list, so a body with two members and no member_count gives 2. Members without
    /// device_mac or added_at get empty strings.
    /// </summary>
    private static DeviceGroup ParseGroup(JsonElement doc)
    {
        var members = new List<DeviceGroupMember>();
        if (doc.TryGetProperty("members", out var membersEl) && membersEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in membersEl.EnumerateArray())
                members.Add(new DeviceGroupMember(
                    DeviceMac: item.TryGetProperty("device_mac", out var mac) ? mac.GetString() ?? "" : "",
                    AddedAt:   item.TryGetProperty("added_at",   out var at)  ? at.GetString()  ?? "" : ""));
        }

        return new DeviceGroup(
            Id:          doc.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
            Name:        doc.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
            Description: doc.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "",
            ParentId:    doc.TryGetProperty("parent_id", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null,
            TemplateId:  doc.TryGetProperty("template_id", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : null,
            AutoApply:   doc.TryGetProperty("auto_apply", out var aa) ? aa.GetInt32() : 0,
            MemberCount: doc.TryGetProperty("member_count", out var mc) ? mc.GetInt32() : members.Count,
            Members:     members,
            CreatedBy:   doc.TryGetProperty("created_by", out var cb) ? cb.GetString() ?? "" : "",
            CreatedAt:   doc.TryGetProperty("created_at", out var ca) ? ca.GetString() ?? "" : "",
            UpdatedAt:   doc.TryGetProperty("updated_at", out var ua) ? ua.GetString() ?? "" : "");
    }

    /// <summary>
    /// Accepts three shapes of "detail": an object with "message", a plain string, or an array
    /// whose object items carry string "msg" values. Array items are joined with "; ", so
    /// [{"msg":"field required"},{"msg":"too long"}] gives "field required; too long". An empty or
    /// non-JSON body raises JsonException, which is swallowed so the fallback is returned.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // A detail that yields null or an empty string, such as an object without
                // "message", falls through to the fallback.
                if (!string.IsNullOrEmpty(message)) return message!;
            }
        }
        catch (JsonException) { }
        return fallback;
    }
}

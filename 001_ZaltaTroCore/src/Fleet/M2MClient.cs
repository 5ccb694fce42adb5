/*
 * Drives the M2M gateway API by serial number: every call builds its path from DevicePath and goes
 * through the shared FenvoRixApiClient. Reads go through GetJsonAsync, and the reply is parsed
 * tolerantly. Lists may come as the root array or under a named property, and missing strings get
 * defaults. Writes go through SendAsync and JsonRequest, which serialize an anonymous object whose
 * member names become the JSON keys, such as cmd_type or download_url.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The M2M gateway API under /api/m2m/devices, addressed by serial number. Every call throws
/// HttpRequestException on a non-success status (its StatusCode set, e.g. 503 for an offline
/// gateway).
/// </summary>
public class M2MClient : IM2MClient
{
    private readonly FenvoRixApiClient _api;

    public M2MClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<M2MDevice>> GetDevicesAsync()
    {
        using var doc = await GetJsonAsync("/api/m2m/devices");
        // Items accepts either a bare array or one under "devices"; anything else gives an empty
        // list.
        return Items(doc.RootElement, "devices").Select(ParseDevice).ToList();
    }

    /// <summary>
    /// Only the serial number is posted.
    /// </summary>
    public async Task AddDeviceAsync(M2MDeviceCreate device) =>
        await SendAsync(HttpMethod.Post, "/api/m2m/devices", new { sn = device.Sn });

    /// <summary>
    /// A null body means the DELETE is sent with no content at all.
    /// </summary>
    public async Task RemoveDeviceAsync(string sn) =>
        await SendAsync(HttpMethod.Delete, DevicePath(sn), body: null);

    /// <summary>
    /// The categories go comma-separated in the query; without them every parameter is read. The
    /// values come under "params", or as the whole object.
    /// </summary>
    public async Task<M2MParams> GetParamsAsync(string sn, IEnumerable<string>? categories = null)
    {
        // Blank categories are dropped. For example, ["wifi", " ", "lan"] gives
        // "?categories=wifi%2Clan", because the joined comma is escaped too.
        var list = categories?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        var path = DevicePath(sn) + "/params"
            + (list is { Count: > 0 } ? "?categories=" + Uri.EscapeDataString(string.Join(",", list)) : "");
        using var doc = await GetJsonAsync(path);
        var root = doc.RootElement;
        // When "params" is missing or is not an object, the top-level properties are taken as the
        // values.
        var values = root.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p : root;
        var result = new Dictionary<string, object?>();
        if (values.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in values.EnumerateObject())
            {
                // Each value is cloned so it stays usable after the document is disposed at the
                // end of this method. A JSON null is stored as null, and every other value is
                // stored as a JsonElement.
                result[property.Name] = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.Clone();
            }
        }
        return new M2MParams(result);
    }

    /// <summary>
    /// The key comes out as "params"; the @ is needed because params is a C# keyword.
    /// </summary>
    public async Task SetParamsAsync(string sn, Dictionary<string, object> updates) =>
        await SendAsync(HttpMethod.Put, DevicePath(sn) + "/params", new { @params = updates });

    public async Task<M2MDeviceDetail> GetDeviceAsync(string sn)
    {
        using var doc = await GetJsonAsync(DevicePath(sn));
        var root = doc.RootElement;
        // The device fields come under "device" or at the top level beside the detail fields.
        var device = root.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
        // wan_type, latitude, longitude and the lists are read from the root, even when the device
        // fields sit under "device". Entries of flag_labels that are not strings are skipped.
        return new M2MDeviceDetail(
            ParseDevice(device),
            Items(root, "flag_labels").Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList(),
            Str(root, "wan_type"),
            Dbl(root, "latitude"),
            Dbl(root, "longitude"),
            Items(root, "sub_devices").Select(ParseSubDevice).ToList(),
            Items(root, "users").Select(ParseUser).ToList());
    }

    public async Task<IReadOnlyList<M2MConnectedUser>> GetUsersAsync(string sn)
    {
        using var doc = await GetJsonAsync(DevicePath(sn) + "/users");
        return Items(doc.RootElement, "users").Select(ParseUser).ToList();
    }

    public async Task<IReadOnlyList<M2MSubDevice>> GetSubDevicesAsync(string sn)
    {
        using var doc = await GetJsonAsync(DevicePath(sn) + "/sub-devices");
        return Items(doc.RootElement, "sub_devices").Select(ParseSubDevice).ToList();
    }

    /// <summary>
    /// The JSON keys are command, cmd_type and cmd.
    /// </summary>
    public async Task SendCommandAsync(string sn, M2MCommandRequest command) =>
        await SendAsync(HttpMethod.Post, DevicePath(sn) + "/command", new
        {
            command = command.Command,
            cmd_type = command.CmdType,
            cmd = command.Commands,
        });

    /// <summary>
    /// The reply's "output" and "results" are read whole; a missing one is empty.
    /// </summary>
    public async Task<M2MExecutionResult> ExecuteAsync(string sn, IReadOnlyList<string> commands)
    {
        // The request is built here rather than sent through SendAsync, because this call needs
        // the reply body.
        using var request = JsonRequest(HttpMethod.Post, DevicePath(sn) + "/execute", new { commands });
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        return new M2MExecutionResult(
            Str(root, "output") ?? "",
            Items(root, "results").Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()).ToList());
    }

    /// <summary>
    /// With the serializer defaults used by JsonRequest, a null property is still sent as a JSON
    /// null.
    /// </summary>
    public async Task UpgradeFirmwareAsync(string sn, M2MFirmwareRequest firmware) =>
        await SendAsync(HttpMethod.Post, DevicePath(sn) + "/firmware", new
        {
            download_url = firmware.DownloadUrl,
            md5 = firmware.Md5,
            version = firmware.Version,
            conf_url = firmware.ConfUrl,
            text = firmware.Text,
            describe = firmware.Describe,
        });

    public async Task PushJdmAsync(string sn, M2MJdmRequest jdm) =>
        await SendAsync(HttpMethod.Post, DevicePath(sn) + "/jdm", new
        {
            url = jdm.Url,
            md5 = jdm.Md5,
            cmd = jdm.Cmd,
            @params = jdm.Params,
        });

    public async Task RedirectAsync(string sn, M2MRedirectRequest redirect) =>
        await SendAsync(HttpMethod.Post, DevicePath(sn) + "/redirect", new
        {
            host = redirect.Host,
            port = redirect.Port,
            permanent = redirect.Permanent,
        });

    /// <summary>
    /// An empty anonymous object serializes to "{}", so this POST still carries a JSON body.
    /// </summary>
    public async Task AcknowledgeResetAsync(string sn) =>
        await SendAsync(HttpMethod.Post, DevicePath(sn) + "/ack-reset", new { });

    /// <summary>
    /// Escaping keeps the serial in one path segment; for example, "A/1" becomes "A%2F1".
    /// </summary>
    private static string DevicePath(string sn) => "/api/m2m/devices/" + Uri.EscapeDataString(sn);

    private async Task<JsonDocument> GetJsonAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // The caller owns the returned document and must dispose it; every caller here does so
        // with using.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Sends the body as JSON (nothing for a null body) and throws on a non-success status.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, object? body)
    {
        using var request = JsonRequest(method, path, body);
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    private static HttpRequestMessage JsonRequest(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // Default serializer options are used, so property names are written exactly as
            // declared.
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        return request;
    }

    /// <summary>
    /// The objects of a list that comes either as the root array or under <paramref name="name"/>.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string name)
    {
        // When there is no list, default is an Undefined element, so the method yields nothing.
        // The elements still point into the document, so callers finish with ToList before the
        // document is disposed.
        var list = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var inner) ? inner : default;
        return list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToList() : Enumerable.Empty<JsonElement>();
    }

    /// <summary>
    /// Name falls back to the serial, and the firmware to "firmware". Online is true for a JSON
    /// true "online" or a "status" of "online" in any case. A flags value that is not an integer
    /// reads as 0.
    /// </summary>
    private static M2MDevice ParseDevice(JsonElement e) => new(
        Sn: Str(e, "sn") ?? "",
        Name: Str(e, "name") ?? Str(e, "sn") ?? "",
        Model: Str(e, "model"),
        FirmwareVersion: Str(e, "firmware_version") ?? Str(e, "firmware"),
        Ip: Str(e, "ip"),
        Mac: Str(e, "mac"),
        Online: IsTrue(e, "online") || string.Equals(Str(e, "status"), "online", StringComparison.OrdinalIgnoreCase),
        LastSeen: Str(e, "last_seen"),
        Flags: e.TryGetProperty("flags", out var f) && f.ValueKind == JsonValueKind.Number && f.TryGetInt32(out var flags) ? flags : 0);

    private static M2MSubDevice ParseSubDevice(JsonElement e) => new(
        Str(e, "name") ?? "", Str(e, "mac") ?? "", Str(e, "model"), Str(e, "ip") ?? "", IsTrue(e, "online"));

    private static M2MConnectedUser ParseUser(JsonElement e) => new(
        Str(e, "name") ?? Str(e, "hostname") ?? "", Str(e, "mac") ?? "", Str(e, "ip") ?? "", Str(e, "interface") ?? "",
        Str(e, "connected_at") ?? "");

    /// <summary>
    /// The object check makes an element that is not an object give null rather than throw.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON numbers are read; a quoted "12.5" gives null.
    /// </summary>
    private static double? Dbl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Only JSON true counts; "true" as text or 1 reads as false.
    /// </summary>
    private static bool IsTrue(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

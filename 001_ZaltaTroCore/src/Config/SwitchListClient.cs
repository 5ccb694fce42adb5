/*
 * Defines the row records for switch inventory, PoE and VLAN data, an exception type for failed
 * calls, and a client that issues one GET per endpoint through the shared API client. Each method
 * reads the whole body as a string first and checks the status. On a non-2xx status it throws
 * SwitchListException, whose message comes from the error body or a per-call fallback. On success
 * it parses the JSON leniently: rows of the wrong shape are skipped, missing scalars get defaults,
 * and a JsonException from parsing becomes an empty result instead of propagating.
 */
using System.Net.Http;
using System.Text.Json;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Config;

/// <summary>One row from <c>GET /api/switches</c>.
/// </summary>
public record SwitchSummary(
    int    Id,
    string Name,
    string Ip,
    string Status,
    string Model,
    string DeviceType)
{
    /// <summary>
    /// Worked out from DeviceType on every read rather than stored, so it always reflects the
    /// current DeviceType value.
    /// </summary>
    public string FriendlyType => DeviceTypeLabel.Friendly(DeviceType);
}

/// <summary>One PoE port row from <c>GET /api/switches/{id}/poe</c>.
/// </summary>
public record SwitchPoePort(
    int    Port,
    bool   Enabled,
    double Power,
    bool   Watchdog);

/// <summary>Wrapper that carries the budget alongside the port list.
/// </summary>
public record SwitchPoeSummary(
    IReadOnlyList<SwitchPoePort> Ports,
    double?                      Budget);

/// <summary>One VLAN snapshot row from <c>GET /api/switches/{id}/vlans</c>.
/// </summary>
public record SwitchVlanSummary(int VlanId, string Name);

/// <summary>Non-success response on any of the three switch endpoints.
/// Detail string is the controller's summary when it sent one,
/// otherwise a canned fallback.
/// </summary>
public class SwitchListException : Exception
{
    public SwitchListException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// The numeric HTTP status of the failed response, such as 404, so callers can tell error kinds
    /// apart without parsing the message.
    /// </summary>
    public int StatusCode { get; }
}

/// <summary>Typed adapter around the backend's switch endpoints:
/// the switch inventory (<c>GET /api/switches</c>) plus the two
/// per-switch detail endpoints (<c>GET /api/switches/{id}/poe</c>,
/// <c>GET /api/switches/{id}/vlans</c>).
/// </summary>
public class SwitchListClient : ISwitchListClient
{
    /// <summary>
    /// Every request from this class goes through this one instance's SendAsync.
    /// </summary>
    private FenvoRixApiClient api;

    public SwitchListClient(FenvoRixApiClient api) => this.api = api;

    /// <summary>Switch inventory. Raises
    /// <see cref="SwitchListException"/> on non-2xx.
    /// </summary>
    public async Task<IReadOnlyList<SwitchSummary>> GetSwitchesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/switches");
        var response = await api.SendAsync(request);
        // The body is read before the status check because the error path also needs it to pull
        // out a detail message.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new SwitchListException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, $"Failed to fetch switches ({(int)response.StatusCode})"));
        }

        var rows = new List<SwitchSummary>();
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // A successful response whose root is not an array yields an empty list rather than an
            // error.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    // Non-object entries and entries without a usable id are dropped silently, so
                    // the result may hold fewer rows than the response.
                    if (element.ValueKind != JsonValueKind.Object) continue;

                    var id = TryGetInt(element, "id");
                    if (id is null) continue;

                    // Name, Ip, Status, Model and DeviceType are null when the property is missing
                    // or is not a JSON string, despite the non-nullable record types.
                    rows.Add(new SwitchSummary(
                        Id:         id.Value,
                        Name:       TryGetString(element, "name"),
                        Ip:         TryGetString(element, "ip"),
                        Status:     TryGetString(element, "status"),
                        Model:      TryGetString(element, "model"),
                        DeviceType: TryGetString(element, "device_type")));
                }
            }
        }
        catch (JsonException)
        {
            return Array.Empty<SwitchSummary>();
        }

        return rows;
    }

    /// <summary>Per-port PoE snapshot for one switch: the
    /// <c>result.ports</c> rows plus <c>result.budget</c>.
    /// </summary>
    public async Task<SwitchPoeSummary> GetPoeAsync(int deviceId)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/switches/{deviceId}/poe");
        var response = await api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new SwitchListException(
                (int)response.StatusCode,
                ExtractDetailMessage(body,
                    $"Failed to fetch PoE status for switch {deviceId} ({(int)response.StatusCode})"));
        }

        try
        {
            var root      = JsonDocument.Parse(body).RootElement;
            // When "result" is missing or not an object, result stays a default JsonElement whose
            // ValueKind is Undefined. Both later checks then fail, giving an empty port list and a
            // null budget.
            var result    = root.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.Object
                              ? r
                              : default;

            var ports = new List<SwitchPoePort>();
            if (result.ValueKind == JsonValueKind.Object &&
                result.TryGetProperty("ports", out var portsEl) &&
                portsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in portsEl.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.Object) continue;
                    // A missing or unparseable port number becomes 0, so such rows are kept rather
                    // than skipped.
                    var idx      = TryGetInt(p, "port") ?? 0;
                    // Only the JSON literal true counts as enabled: the string "true", 1 or a
                    // missing property all give false, and the same holds for watchdog.
                    var enabled  = p.TryGetProperty("enabled",  out var en) && en.ValueKind == JsonValueKind.True;
                    var power    = p.TryGetProperty("power",    out var pw) && pw.ValueKind == JsonValueKind.Number
                                   ? pw.GetDouble() : 0.0;
                    var watchdog = p.TryGetProperty("watchdog", out var wd) && wd.ValueKind == JsonValueKind.True;
                    ports.Add(new SwitchPoePort(idx, enabled, power, watchdog));
                }
            }

            // Budget stays null when absent or non-numeric, so callers can tell "no budget
            // reported" from a real 0.
            double? budget = result.ValueKind == JsonValueKind.Object &&
                             result.TryGetProperty("budget", out var b) &&
                             b.ValueKind == JsonValueKind.Number
                             ? b.GetDouble()
                             : null;

            return new SwitchPoeSummary(ports, budget);
        }
        catch (JsonException)
        {
            return new SwitchPoeSummary(Array.Empty<SwitchPoePort>(), null);
        }
    }

    /// <summary>Per-switch VLAN snapshot. Reads either
    /// <c>data.adminVlans</c> or a flat array and walks the rows.
    /// </summary>
    public async Task<IReadOnlyList<SwitchVlanSummary>> GetVlansAsync(int deviceId)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/switches/{deviceId}/vlans");
        var response = await api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new SwitchListException(
                (int)response.StatusCode,
                ExtractDetailMessage(body,
                    $"Failed to fetch VLANs for switch {deviceId} ({(int)response.StatusCode})"));
        }

        var rows = new List<SwitchVlanSummary>();
        try
        {
            var root          = JsonDocument.Parse(body).RootElement;
            JsonElement array = default;
            var arrayFound    = false;

            // The nested data.adminVlans shape is checked first. The TryGetProperty out argument
            // may assign array even when it is not an array, which is why arrayFound, not array
            // itself, decides whether to iterate.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("data", out var d) &&
                d.ValueKind == JsonValueKind.Object &&
                d.TryGetProperty("adminVlans", out array) &&
                array.ValueKind == JsonValueKind.Array)
            {
                arrayFound = true;
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                // Flat array shape.
                array      = root;
                arrayFound = true;
            }

            if (arrayFound)
            {
                foreach (var v in array.EnumerateArray())
                {
                    if (v.ValueKind != JsonValueKind.Object) continue;
                    // The first key that yields an int wins. For {"vlan":"x","vid":10}, "vlan"
                    // fails to parse, "vlan_id" is absent, and the id becomes 10.
                    var vid = TryGetInt(v, "vlan")
                              ?? TryGetInt(v, "vlan_id")
                              ?? TryGetInt(v, "vid");
                    if (vid is null) continue;
                    // A missing or non-string name becomes an empty string, unlike the nullable
                    // fields of SwitchSummary.
                    var name = TryGetString(v, "name") ?? string.Empty;
                    rows.Add(new SwitchVlanSummary(vid.Value, name));
                }
            }
        }
        catch (JsonException)
        {
            return Array.Empty<SwitchVlanSummary>();
        }

        return rows;
    }

    /// <summary>
    /// Accepts an integer either as a JSON number or as a numeric string, so 7 and "7" both give 7.
    /// A fractional or out-of-range number such as 7.5 or 3000000000 fails TryGetInt32 and gives
    /// null, as do booleans, objects and missing properties.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
        {
            return null;
        }
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                return el.TryGetInt32(out var n) ? n : null;
            case JsonValueKind.String:
                // int.TryParse without a culture argument parses with the current culture's number
                // format.
                return int.TryParse(el.GetString(), out var s) ? s : null;
            default:
                return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Only genuine JSON strings are returned; a number such as 42 under the key gives null,
        // not "42".
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return el.GetString();
    }

    /// <summary>Pull a human-readable message out of the controller's
    /// error envelope. Shapes we have to handle:
    /// <code>{"detail": {"code": "...", "message": "..."}}</code>,
    /// <code>{"detail": "..."}</code>,
    /// <code>{"detail": [{"loc": [...], "msg": "...", ...}, ...]}</code>.
    /// An empty message falls back to <paramref name="fallback"/>.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root      = JsonDocument.Parse(body).RootElement;
            // A body without a "detail" property keeps the generic fallback message.
            if (!root.TryGetProperty("detail", out var d)) return fallback;

            string? message;
            switch (d.ValueKind)
            {
                case JsonValueKind.Object:
                    message = d.TryGetProperty("message", out var msg) ? msg.GetString() : null;
                    break;
                case JsonValueKind.String:
                    message = d.GetString();
                    break;
                case JsonValueKind.Array:
                    // Validation envelope: pull each .msg out of the
                    // array and join with "; ", skipping empty / missing
                    // entries.
                    message = string.Join("; ", d.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m)
                            && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s)));
                    break;
                default:
                    message = null;
                    break;
            }

            // An empty or null message from any branch falls through to the fallback, so the
            // exception message is never blank.
            if (!string.IsNullOrEmpty(message)) return message;
        }
        catch (JsonException)
        {
        }
        // Also reached when the body is not valid JSON, for example an HTML error page, because
        // the JsonException is swallowed above.
        return fallback;
    }
}

/*
 * Wraps the FenvoRix HTTP API for MAC lookup, subnet scanning, device discovery, device
 * registration and topology refresh. Each public method builds an HttpRequestMessage, sends it
 * through the injected FenvoRixApiClient and calls EnsureSuccessStatusCode before reading any
 * body, so a failed status surfaces as an exception. JSON responses are read with JsonDocument
 * into result records. ScanAsync and DiscoverAsync use the private TryGetInt, TryGetString and
 * ParseDevices helpers, which turn missing or mistyped fields into null, zero or empty values
 * instead of failing. The methods share no state beyond the client, so they can be called in any
 * order.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// <see cref="IMacLookupClient"/> 的默认实现，基于 <see cref="FenvoRixApiClient"/> 调用 FenvoRix API。
/// </summary>
public class MacLookupClient : IMacLookupClient
{
    /// <summary>
    /// The only dependency; every request in this class goes out through this client.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public MacLookupClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<MacLookupResult> LookupAsync(string mac)
    {
        // The MAC is placed in the path exactly as the caller passed it, with no encoding or
        // format check.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/mac/lookup/{mac}");
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        var models = new List<string>();
        // When "models" is absent the list stays empty, and null entries inside it are skipped.
        if (root.TryGetProperty("models", out var modelsEl))
        {
            foreach (var m in modelsEl.EnumerateArray())
            {
                var value = m.GetString();
                if (value != null)
                    models.Add(value);
            }
        }

        // Mac falls back to the requested value when the field is missing or null, and the other
        // strings fall back to "". IsAldatec is false when the field is absent.
        return new MacLookupResult(
            Mac: root.TryGetProperty("mac", out var mac2) ? mac2.GetString() ?? mac : mac,
            Oui: root.TryGetProperty("oui", out var oui) ? oui.GetString() ?? "" : "",
            Brand: root.TryGetProperty("brand", out var brand) ? brand.GetString() ?? "" : "",
            Models: models,
            ModelHint: root.TryGetProperty("model_hint", out var hint) ? hint.GetString() ?? "" : "",
            Supplier: root.TryGetProperty("supplier", out var supplier) ? supplier.GetString() ?? "" : "",
            Source: root.TryGetProperty("source", out var source) ? source.GetString() ?? "" : "",
            IsAldatec: root.TryGetProperty("is_aldatec", out var isAldaTec) && isAldaTec.GetBoolean());
    }

    public async Task<MacScanResult> ScanAsync(bool sweep = false)
    {
        // bool.ToString yields "True" or "False", so it is lowered to send "true" or "false" in
        // the query.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/mac/scan?sweep={sweep.ToString().ToLowerInvariant()}");
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // Both counts default to 0 when missing or unparsable, while Subnet and ScannedAt stay
        // null in that case.
        return new MacScanResult(
            TotalHosts: TryGetInt(root, "total_hosts") ?? 0,
            AldatecCount: TryGetInt(root, "aldatec_count") ?? 0,
            Subnet: TryGetString(root, "subnet"),
            ScannedAt: TryGetString(root, "scanned_at"),
            AldatecDevices: ParseDevices(root, "aldatec_devices"),
            AllDevices: ParseDevices(root, "all_devices"));
    }

    public async Task<NetworkDiscoveryResult> DiscoverAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/discover");
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        var devices = new List<NetworkDiscoveryDevice>();
        // Anything other than a JSON array under "devices" leaves the list empty rather than
        // throwing.
        if (root.TryGetProperty("devices", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                // Claimed is true only for a literal JSON true, so a string "true" or 1 counts as
                // unclaimed.
                devices.Add(new NetworkDiscoveryDevice(
                    Mac: TryGetString(item, "mac") ?? string.Empty,
                    Ip: TryGetString(item, "ip") ?? string.Empty,
                    Brand: TryGetString(item, "brand"),
                    ModelHint: TryGetString(item, "model_hint"),
                    Claimed: item.TryGetProperty("claimed", out var claimed) && claimed.ValueKind == JsonValueKind.True,
                    DeviceId: TryGetInt(item, "device_id"),
                    Name: TryGetString(item, "name"),
                    DeviceType: TryGetString(item, "device_type"),
                    Model: TryGetString(item, "model"),
                    Sn: TryGetString(item, "sn"),
                    Status: TryGetString(item, "status"),
                    Version: TryGetString(item, "version"),
                    Source: TryGetString(item, "source")));
            }
        }

        // Totals fall back to values computed from the parsed list. For example, three devices
        // with one claimed and no "unclaimed" field give Total 3 and Unclaimed 2.
        return new NetworkDiscoveryResult(
            Total: TryGetInt(root, "total") ?? devices.Count,
            Unclaimed: TryGetInt(root, "unclaimed") ?? devices.Count(device => !device.Claimed),
            CloudOnlyCount: TryGetInt(root, "cloud_only_count") ?? 0,
            Devices: devices);
    }

    public async Task AddDeviceAsync(MacLookupAddDeviceRequest requestModel)
    {
        // The anonymous property names become the JSON keys, so the request's Ip is sent under
        // "host".
        var payload = JsonSerializer.Serialize(new
        {
            name = requestModel.Name,
            host = requestModel.Ip,
            mac = requestModel.Mac,
            device_type = requestModel.DeviceType,
            username = requestModel.Username,
            password = requestModel.Password,
            status = requestModel.Status,
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        // Only the status is checked, and the response body is ignored.
        response.EnsureSuccessStatusCode();
    }

    public async Task RefreshTopologyAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/topology/refresh");
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Shared by both device lists of a scan. It returns an empty list when the property is missing
    /// or not an array.
    /// </summary>
    private static IReadOnlyList<MacDiscoveryDevice> ParseDevices(JsonElement item, string propertyName)
    {
        var list = new List<MacDiscoveryDevice>();
        if (!item.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var device in value.EnumerateArray())
        {
            list.Add(new MacDiscoveryDevice(
                Ip: TryGetString(device, "ip") ?? string.Empty,
                Mac: TryGetString(device, "mac") ?? string.Empty,
                Brand: TryGetString(device, "brand"),
                IsAldatec: device.TryGetProperty("is_aldatec", out var flag) && flag.ValueKind == JsonValueKind.True,
                State: TryGetString(device, "state")));
        }

        return list;
    }

    /// <summary>
    /// Accepts JSON numbers that fit in Int32 and strings that int.TryParse accepts. For example,
    /// 42 and "42" give 42, while 3.5, 3000000000 and "abc" give null.
    /// </summary>
    private static int? TryGetInt(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var number) => number,
            _ => null,
        };
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12 becomes "12". Null, booleans, objects and
    /// arrays all give null.
    /// </summary>
    private static string? TryGetString(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.Null => null,
            _ => null,
        };
    }
}

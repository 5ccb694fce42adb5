/*
 * Reads and writes access-point configuration by MAC address under /api/devices/{mac}/config.
 * GetAllAsync fetches one combined document and maps it through per-section parsers into
 * ApConfigMacAll. Along the way, missing or wrongly typed optional values become null, empty
 * strings, false or zero. The Update methods go the other way: they copy only the non-null fields
 * of an update record into nested dictionaries, and PutAsync sends those as one PUT per section,
 * so the JSON holds just the keys being changed. A failure status becomes an ApConfigMacException,
 * with its message read from the body the same way as in ApConfigClient.
 */
using System.Linq;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Direct MAC-addressed AP config API calls. Complements the
/// device-ID-addressed ApConfigClient by talking to the
/// /devices/{mac}/config/* endpoints.
///
/// Reads:   GET  /api/devices/{mac}/config/all
/// Writes:  PUT  /api/devices/{mac}/config/{section}
/// </summary>
public class ApConfigMacClient : IApConfigMacClient
{
    /// <summary>
    /// All reads and writes go through this sender, which is fixed at construction.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public ApConfigMacClient(FenvoRixApiClient api) { _api = api; }

    // ──────────────── Reads ────────────────

    public async Task<ApConfigMacAll> GetAllAsync(string mac)
    {
        var request = new HttpRequestMessage(HttpMethod.Get,
            $"/api/devices/{mac}/config/all");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so it can feed either the error message or the
        // parser.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to read config ({(int)response.StatusCode})";
            throw new ApConfigMacException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }

        var root = JsonDocument.Parse(body).RootElement;

        // mac, radio, ssid, security, network and mesh are required: GetProperty throws
        // KeyNotFoundException if any is missing, and GetString throws if mac is present but not a
        // string or null. The device name, IP, model and driver are optional and become null when
        // absent or not strings.
        return new ApConfigMacAll(
            Mac: root.GetProperty("mac").GetString()!,
            DeviceName: GetOptionalString(root, "device_name"),
            DeviceIp: GetOptionalString(root, "device_ip"),
            Model: GetOptionalString(root, "model"),
            Driver: GetOptionalString(root, "driver"),
            Radio: ParseRadioState(root.GetProperty("radio")),
            Ssid: ParseSsidState(root.GetProperty("ssid")),
            Security: ParseSecurityState(root.GetProperty("security")),
            Network: ParseNetworkState(root.GetProperty("network")),
            Mesh: ParseMeshState(root.GetProperty("mesh")));
    }

    private static RadioState ParseRadioState(JsonElement radio)
    {
        // Each band is parsed on its own, so a device that reports only 2g gets Band5g and Band6g
        // as null.
        return new RadioState(
            Band2g: ParseRadioBand(radio, "2g"),
            Band5g: ParseRadioBand(radio, "5g"),
            Band6g: ParseRadioBand(radio, "6g"));
    }

    private static RadioBandState? ParseRadioBand(JsonElement radio, string band)
    {
        // A band that is missing, or present as anything but an object (such as null), yields null
        // rather than a state filled with defaults.
        if (!radio.TryGetProperty(band, out var b) || b.ValueKind != JsonValueKind.Object)
            return null;

        // Values are taken only when the JSON type matches. For example,
        // {"enabled":"true","channel":36,"max_clients":32} gives Enabled false, because only JSON
        // true counts, Channel "", because 36 is a number, and MaxClients 32. A fractional or
        // out-of-range max_clients makes GetInt32 throw FormatException.
        return new RadioBandState(
            Enabled: b.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True,
            Channel: GetOptionalString(b, "channel") ?? "",
            Bandwidth: GetOptionalString(b, "bandwidth") ?? "",
            Txpower: GetOptionalString(b, "txpower") ?? "",
            MaxClients: b.TryGetProperty("max_clients", out var mc) && mc.ValueKind == JsonValueKind.Number
                ? mc.GetInt32() : 0,
            Country: GetOptionalString(b, "country") ?? "",
            PhyMode: GetOptionalString(b, "phymode") ?? "");
    }

    private static SsidState ParseSsidState(JsonElement ssid)
    {
        return new SsidState(
            Band2g: ParseSsidBand(ssid, "2g"),
            Band5g: ParseSsidBand(ssid, "5g"),
            Band6g: ParseSsidBand(ssid, "6g"));
    }

    private static SsidBandState? ParseSsidBand(JsonElement ssid, string band)
    {
        if (!ssid.TryGetProperty(band, out var b) || b.ValueKind != JsonValueKind.Object)
            return null;

        // The typing rules match the radio band: flags are true only for JSON true, vlan_id and
        // max_clients fall back to 0 when absent or not numbers, and the SSID name falls back to
        // "". A VlanId of 0 therefore also stands for a missing value.
        return new SsidBandState(
            Ssid: GetOptionalString(b, "ssid") ?? "",
            Hidden: b.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True,
            Enabled: b.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True,
            VlanId: b.TryGetProperty("vlan_id", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : 0,
            MaxClients: b.TryGetProperty("max_clients", out var mc) && mc.ValueKind == JsonValueKind.Number
                ? mc.GetInt32() : 0,
            ClientIsolation: b.TryGetProperty("client_isolation", out var ci) && ci.ValueKind == JsonValueKind.True);
    }

    private static SecurityState ParseSecurityState(JsonElement security)
    {
        return new SecurityState(
            Band2g: ParseSecurityBand(security, "2g"),
            Band5g: ParseSecurityBand(security, "5g"),
            Band6g: ParseSecurityBand(security, "6g"));
    }

    private static SecurityBandState? ParseSecurityBand(JsonElement security, string band)
    {
        if (!security.TryGetProperty(band, out var b) || b.ValueKind != JsonValueKind.Object)
            return null;

        // Encryption and password fall back to "", so an empty password here cannot be told apart
        // from one the server did not send.
        return new SecurityBandState(
            Encryption: GetOptionalString(b, "encryption") ?? "",
            Password: GetOptionalString(b, "password") ?? "",
            Isolation: b.TryGetProperty("isolation", out var i) && i.ValueKind == JsonValueKind.True);
    }

    private static NetworkState ParseNetworkState(JsonElement network)
    {
        // Unlike the band states, WAN fields stay nullable strings instead of falling back to "".
        // Because only JSON strings are read, a numeric "mtu": 1500 comes back as null.
        WanState? wan = null;
        if (network.TryGetProperty("wan", out var w) && w.ValueKind == JsonValueKind.Object)
        {
            wan = new WanState(
                WanType: GetOptionalString(w, "wan_type"),
                PppoeUser: GetOptionalString(w, "pppoe_user"),
                PppoePass: GetOptionalString(w, "pppoe_pass"),
                StaticIp: GetOptionalString(w, "static_ip"),
                StaticNetmask: GetOptionalString(w, "static_netmask"),
                StaticGateway: GetOptionalString(w, "static_gateway"),
                Dns1: GetOptionalString(w, "dns1"),
                Dns2: GetOptionalString(w, "dns2"),
                Mtu: GetOptionalString(w, "mtu"));
        }

        // LAN is null when absent or not an object, like WAN. dhcp_enable is also read only as a
        // string, so a JSON boolean there becomes null.
        LanState? lan = null;
        if (network.TryGetProperty("lan", out var l) && l.ValueKind == JsonValueKind.Object)
        {
            lan = new LanState(
                Ip: GetOptionalString(l, "ip"),
                Netmask: GetOptionalString(l, "netmask"),
                DhcpEnable: GetOptionalString(l, "dhcp_enable"),
                DhcpStart: GetOptionalString(l, "dhcp_start"),
                DhcpEnd: GetOptionalString(l, "dhcp_end"));
        }

        return new NetworkState(Wan: wan, Lan: lan);
    }

    /// <summary>
    /// Mesh options are tri-state. JSON true or false map to that value, while a missing key or any
    /// other kind, including null or the string "true", maps to null, so callers can tell an unset
    /// option from a disabled one. mesh itself must be an object, or TryGetProperty throws.
    /// </summary>
    private static MeshState ParseMeshState(JsonElement mesh)
    {
        // MeshState.Enabled etc. might have null values if not present
        bool? enabled = mesh.TryGetProperty("enabled", out var e) ? e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

        bool? bandSteering = mesh.TryGetProperty("band_steering", out var bs) ? bs.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

        bool? roaming11r = mesh.TryGetProperty("roaming_11r", out var r11r) ? r11r.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

        bool? roaming11k = mesh.TryGetProperty("roaming_11k", out var r11k) ? r11k.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

        bool? roaming11v = mesh.TryGetProperty("roaming_11v", out var r11v) ? r11v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

        // A threshold of -70 reads as -70, while a missing or non-numeric value gives null rather
        // than the 0 used for band max_clients.
        int? rssiThreshold = mesh.TryGetProperty("rssi_threshold", out var rt)
            && rt.ValueKind == JsonValueKind.Number ? rt.GetInt32() : null;

        return new MeshState(
            Enabled: enabled,
            BandSteering: bandSteering,
            Roaming11r: roaming11r,
            Roaming11k: roaming11k,
            Roaming11v: roaming11v,
            RssiThreshold: rssiThreshold);
    }

    /// <summary>
    /// Only JSON strings are returned; missing properties, numbers, booleans and null all give
    /// null, which the parsers above either keep or replace with "".
    /// </summary>
    private static string? GetOptionalString(JsonElement element, string property)
    {
        if (element.TryGetProperty(property, out var prop) && prop.ValueKind == JsonValueKind.String)
            return prop.GetString();
        return null;
    }

    // ──────────────── Writes ────────────────

    public Task UpdateRadioAsync(string mac, RadioUpdate update)
    {
        // Example: an update whose only band is Band5g with Channel "36" sends
        // {"band_5g":{"channel":"36"}}, and an update with no bands sends {}. Writes use the keys
        // band_2g, band_5g and band_6g, while reads use 2g, 5g and 6g.
        var payload = new Dictionary<string, object?>();
        AddBandIfPresent(payload, "band_2g", update.Band2g, BuildRadioBand);
        AddBandIfPresent(payload, "band_5g", update.Band5g, BuildRadioBand);
        AddBandIfPresent(payload, "band_6g", update.Band6g, BuildRadioBand);
        return PutAsync(mac, "radio", payload);
    }

    public Task UpdateSsidAsync(string mac, SsidUpdate update)
    {
        var payload = new Dictionary<string, object?>();
        AddBandIfPresent(payload, "band_2g", update.Band2g, BuildSsidBand);
        AddBandIfPresent(payload, "band_5g", update.Band5g, BuildSsidBand);
        AddBandIfPresent(payload, "band_6g", update.Band6g, BuildSsidBand);
        return PutAsync(mac, "ssid", payload);
    }

    public Task UpdateSecurityAsync(string mac, SecurityUpdate update)
    {
        var payload = new Dictionary<string, object?>();
        AddBandIfPresent(payload, "band_2g", update.Band2g, BuildSecurityBand);
        AddBandIfPresent(payload, "band_5g", update.Band5g, BuildSecurityBand);
        AddBandIfPresent(payload, "band_6g", update.Band6g, BuildSecurityBand);
        return PutAsync(mac, "security", payload);
    }

    public Task UpdateNetworkAsync(string mac, NetworkUpdate update)
    {
        var payload = new Dictionary<string, object?>();
        // A null Wan or Lan leaves that key out entirely.
        if (update.Wan != null) payload["wan"] = BuildWan(update.Wan);
        if (update.Lan != null) payload["lan"] = BuildLan(update.Lan);
        return PutAsync(mac, "network", payload);
    }

    public Task UpdateMeshAsync(string mac, MeshUpdate update)
    {
        var payload = new Dictionary<string, object?>();
        // Each option is sent only when it has a value. A MeshUpdate holding only Roaming11r =
        // false sends {"roaming_11r":false}, and an all-null update sends {}.
        if (update.Enabled.HasValue) payload["enabled"] = update.Enabled.Value;
        if (update.BandSteering.HasValue) payload["band_steering"] = update.BandSteering.Value;
        if (update.Roaming11r.HasValue) payload["roaming_11r"] = update.Roaming11r.Value;
        if (update.Roaming11k.HasValue) payload["roaming_11k"] = update.Roaming11k.Value;
        if (update.Roaming11v.HasValue) payload["roaming_11v"] = update.Roaming11v.Value;
        if (update.RssiThreshold.HasValue) payload["rssi_threshold"] = update.RssiThreshold.Value;
        return PutAsync(mac, "mesh", payload);
    }

    private async Task PutAsync(string mac, string section,
        Dictionary<string, object?> payload)
    {
        var url = $"/api/devices/{mac}/config/{section}";
        // Nested dictionaries from the builders serialize as nested JSON objects, and boxed bools
        // and ints serialize as JSON literals.
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // For example, a 400 on the ssid section with no usable detail gives "Failed to update
            // ssid config (400)".
            var fallback = $"Failed to update {section} config ({(int)response.StatusCode})";
            throw new ApConfigMacException(
                (int)response.StatusCode,
                ExtractDetailMessage(body, fallback));
        }
    }

    /// <summary>
    /// The class constraint lets band be compared with null, and the builder runs only for supplied
    /// bands. An omitted band is never sent, but a supplied band whose fields are all null is sent
    /// as an empty object, e.g. "band_2g": {}.
    /// </summary>
    private static void AddBandIfPresent<TBand>(Dictionary<string, object?> payload, string key, TBand band, Func<TBand, Dictionary<string, object?>> builder)
        where TBand : class
    {
        if (band != null) payload[key] = builder(band);
    }

    private static Dictionary<string, object?> BuildRadioBand(RadioBandUpdate band)
    {
        var dict = new Dictionary<string, object?>();
        if (band.Enabled.HasValue) dict["enabled"] = band.Enabled.Value;
        if (band.Channel != null) dict["channel"] = band.Channel;
        if (band.Bandwidth != null) dict["bandwidth"] = band.Bandwidth;
        if (band.Txpower != null) dict["txpower"] = band.Txpower;
        if (band.MaxClients.HasValue) dict["max_clients"] = band.MaxClients.Value;
        if (band.Country != null) dict["country"] = band.Country;
        return dict;
    }

    /// <summary>
    /// Only null is skipped, so a supplied VlanId or MaxClients of 0 is sent as 0.
    /// </summary>
    private static Dictionary<string, object?> BuildSsidBand(SsidBandUpdate band)
    {
        var dict = new Dictionary<string, object?>();
        if (band.Ssid != null) dict["ssid"] = band.Ssid;
        if (band.Hidden.HasValue) dict["hidden"] = band.Hidden.Value;
        if (band.Enabled.HasValue) dict["enabled"] = band.Enabled.Value;
        if (band.VlanId.HasValue) dict["vlan_id"] = band.VlanId.Value;
        if (band.MaxClients.HasValue) dict["max_clients"] = band.MaxClients.Value;
        if (band.ClientIsolation.HasValue) dict["client_isolation"] = band.ClientIsolation.Value;
        return dict;
    }

    /// <summary>
    /// A null password is left out of the payload, while an empty string is sent as "".
    /// </summary>
    private static Dictionary<string, object?> BuildSecurityBand(SecurityBandUpdate band)
    {
        var dict = new Dictionary<string, object?>();
        if (band.Encryption != null) dict["encryption"] = band.Encryption;
        if (band.Password != null) dict["password"] = band.Password;
        if (band.Isolation.HasValue) dict["isolation"] = band.Isolation.Value;
        return dict;
    }

    /// <summary>
    /// Every WAN field is an optional string: an empty string is sent as it is, and only null is
    /// left out.
    /// </summary>
    private static Dictionary<string, object?> BuildWan(WanUpdate wan)
    {
        var dict = new Dictionary<string, object?>();
        if (wan.WanType != null) dict["wan_type"] = wan.WanType;
        if (wan.PppoeUser != null) dict["pppoe_user"] = wan.PppoeUser;
        if (wan.PppoePass != null) dict["pppoe_pass"] = wan.PppoePass;
        if (wan.StaticIp != null) dict["static_ip"] = wan.StaticIp;
        if (wan.StaticNetmask != null) dict["static_netmask"] = wan.StaticNetmask;
        if (wan.StaticGateway != null) dict["static_gateway"] = wan.StaticGateway;
        if (wan.Dns1 != null) dict["dns1"] = wan.Dns1;
        if (wan.Dns2 != null) dict["dns2"] = wan.Dns2;
        if (wan.Mtu != null) dict["mtu"] = wan.Mtu;
        return dict;
    }

    private static Dictionary<string, object?> BuildLan(LanUpdate lan)
    {
        var dict = new Dictionary<string, object?>();
        if (lan.Ip != null) dict["ip"] = lan.Ip;
        if (lan.Netmask != null) dict["netmask"] = lan.Netmask;
        if (lan.DhcpEnable != null) dict["dhcp_enable"] = lan.DhcpEnable;
        if (lan.DhcpStart != null) dict["dhcp_start"] = lan.DhcpStart;
        if (lan.DhcpEnd != null) dict["dhcp_end"] = lan.DhcpEnd;
        return dict;
    }

    /// <summary>
    /// The error message is chosen from detail.message, a string detail, or the string msg values
    /// of a detail array joined with "; ". The fallback is used when the body is not JSON or none
    /// of these yields text.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var json = JsonDocument.Parse(body).RootElement;
            if (json.TryGetProperty("detail", out var detail))
            {
                // For {"detail":[{"msg":"invalid channel"},{"msg":"invalid width"}]}, the message
                // is "invalid channel; invalid width".
                var errorDetail = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var msg)
                        => msg.GetString(),
                    JsonValueKind.String
                        => detail.GetString(),
                    JsonValueKind.Array
                        => string.Join("; ", detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var m)
                                && m.ValueKind == JsonValueKind.String
                                    ? m.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty joined result falls back rather than giving a blank message.
                if (!string.IsNullOrEmpty(errorDetail))
                {
                    return errorDetail;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // body wasn't JSON — caller's fallback stands
        }
        return fallback;
    }
}

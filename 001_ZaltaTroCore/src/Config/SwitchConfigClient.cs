/*
 * Wraps the manager's device routes and per-device switch-config routes in typed async calls, one
 * per read or write. Each call builds an HttpRequestMessage, sends it through the shared API
 * client, and on a non-success status throws SwitchConfigException carrying the status code and
 * the best message ExtractDetailMessage can pull from the error body. Write bodies are sparse
 * dictionaries holding only the fields the caller set. Success bodies are read field by field from
 * a JsonDocument, so a missing or wrongly typed field becomes null. Most readers turn malformed
 * JSON into an empty or null-filled result instead of throwing, and the class keeps no state
 * besides the client.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Endpoints under <c>/api/switch-config/{device_id}/…</c> on the manager.
/// The manager forwards these to the AirSwitch-agent on the device. The
/// wrapper here stays a thin pass-through.
/// </summary>
public class SwitchConfigClient : ISwitchConfigClient
{
    /// <summary>
    /// The only dependency and the only state. Every request in this class goes out through its
    /// SendAsync, so calls do not depend on each other and need no set order.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// Stores the injected client. Nothing is sent until one of the methods below runs.
    /// </summary>
    public SwitchConfigClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// PATCH <c>/api/devices/{id}</c> — manager pushes name / ip / port /
    /// username / password / install_location / notes / mgmt_vlan into a
    /// running device's SNMP config. Only the fields set on
    /// <paramref name="update"/> are sent.
    /// </summary>
    public async Task UpdateConfigAsync(int deviceId, SwitchConfigUpdate update)
    {
        // Builds a sparse body in which a key appears only when its field is set. A null field is
        // left out rather than sent as JSON null, so this method cannot clear a stored value. For
        // example, Name "core-1" and Port 2161 with everything else null serializes to
        // {"name":"core-1","port":2161}.
        var body = new Dictionary<string, object?>();
        if (update.Name != null) body["name"] = update.Name;
        if (update.Ip != null) body["ip"] = update.Ip;
        // The test is HasValue, not truthiness, so an explicit Port of 0 is still sent. The int?
        // is boxed into object as a plain int, so the serializer writes a bare JSON number.
        if (update.Port.HasValue) body["port"] = update.Port;
        if (update.Username != null) body["username"] = update.Username;
        // The password goes out only on this write. GetConfigAsync builds its result without any
        // password field.
        if (update.Password != null) body["password"] = update.Password;
        if (update.InstallLocation != null) body["install_location"] = update.InstallLocation;
        if (update.Notes != null) body["notes"] = update.Notes;
        // Same HasValue rule as Port: a management VLAN of 0 is sent, and null leaves the key out.
        if (update.MgmtVlan.HasValue) body["mgmt_vlan"] = update.MgmtVlan;

        // PATCH on the device route. UpdateDeviceInfoAsync uses PUT on the same path, so the HTTP
        // method is the only thing that separates the two operations.
        var req = new HttpRequestMessage(HttpMethod.Patch, $"/api/devices/{deviceId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // The response is disposed when the method returns. On success its body is never read, so
        // a caller learns only that no exception was thrown.
        using var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, to give ExtractDetailMessage something to search.
            // For example, a 422 whose body is {"detail":[{"msg":"port out of range"}]} throws
            // with StatusCode 422 and message "port out of range".
            var raw = await response.Content.ReadAsStringAsync();
            // Fallback text, used when the body yields no message. A 500 with an empty body throws
            // "Failed to update device config (500)".
            var msg = $"Failed to update device config ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(raw, msg));
        }
    }

    /// <summary>
    /// GET <c>/api/devices/{id}</c> — the stored record behind
    /// <see cref="UpdateConfigAsync"/>. A success body that is not valid JSON throws
    /// <see cref="SwitchConfigException"/> too, since there is nothing to show.
    /// </summary>
    public async Task<SwitchConfig> GetConfigAsync(int deviceId)
    {
        // Reads the stored device record, the counterpart of the PATCH above. It sends no body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/{deviceId}");
        using var response = await _api.SendAsync(req);
        // The body is read before the status check because both branches need it: the error branch
        // for the detail message and the success branch for parsing.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch device config ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            // Unlike most readers in this class, a parse failure here throws. The catch below
            // raises SwitchConfigException with the success status code (for example 200), because
            // no record can be built from a malformed body.
            var root = JsonDocument.Parse(body).RootElement;
            // Local helper that returns the property's text only when the key exists and holds a
            // JSON string. A number or JSON null under "name" therefore reads as null instead of
            // throwing from GetString.
            string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Uses TryGetInt32 rather than GetInt32, so a fractional value such as 161.5, or one
            // beyond int range, reads as null instead of raising an exception.
            int? Int(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
            // Id falls back to the requested deviceId when the body has no integer "id". For
            // example, device 12 answering {"name":"sw1","port":161} gives Id 12, Name "sw1", Port
            // 161 and every other field null.
            return new SwitchConfig(
                Id: Int("id") ?? deviceId,
                Name: Str("name"),
                Ip: Str("ip"),
                Port: Int("port"),
                Username: Str("username"),
                InstallLocation: Str("install_location"),
                MgmtVlanId: Int("mgmt_vlan"),
                Model: Str("model"),
                Vendor: Str("vendor"),
                BackupSrc: Str("backup_src"),
                Scheme: Str("scheme"));
        }
        catch (JsonException)
        {
            // Reached only when the body is not valid JSON. A valid body with unexpected keys
            // still builds a SwitchConfig, just full of nulls.
            throw new SwitchConfigException((int)response.StatusCode, $"Device {deviceId} config response was not valid JSON.");
        }
    }

    /// <summary>POST <c>/api/switch-config/{id}/reboot</c>.</summary>
    public async Task RebootAsync(int deviceId)
    {
        // POST with no body; the device id in the path is the only input.
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/reboot");
        // The success body is ignored, so a reboot either completes without a value or throws.
        using var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            // As in UpdateConfigAsync, the body is read only when the status signals failure.
            var raw = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to reboot device ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(raw, msg));
        }
    }

    /// <summary>
    /// PUT <c>/api/devices/{id}</c> with the device-info subset — persists
    /// name / model / install_location / rack_location / contact_person /
    /// contact_phone / notes onto the manager's device row. Distinct from
    /// <see cref="UpdateConfigAsync"/> (PATCH) which writes
    /// IP/port/SNMPv3 credentials onto the device itself.
    /// </summary>
    public async Task UpdateDeviceInfoAsync(int deviceId, DeviceInfoUpdate update)
    {
        // Same sparse-body rule as UpdateConfigAsync, applied to the device-info keys. An empty
        // DeviceInfoUpdate still issues the PUT, with the body {}.
        var body = new Dictionary<string, object?>();
        if (update.Name != null) body["name"] = update.Name;
        if (update.Model != null) body["model"] = update.Model;
        if (update.InstallLocation != null) body["install_location"] = update.InstallLocation;
        if (update.RackLocation != null) body["rack_location"] = update.RackLocation;
        if (update.ContactPerson != null) body["contact_person"] = update.ContactPerson;
        if (update.ContactPhone != null) body["contact_phone"] = update.ContactPhone;
        if (update.Notes != null) body["notes"] = update.Notes;

        // PUT on the same path the PATCH above targets; the HTTP method selects the device-info
        // operation.
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/devices/{deviceId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // The success body is not read, so the caller gets no echo of the stored row.
        using var response = await _api.SendAsync(req);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read only here. A 404 with {"detail":"Device not found"} throws
            // with exactly that text.
            var raw = await response.Content.ReadAsStringAsync();
            var msg = $"Failed to update device info ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(raw, msg));
        }
    }

    /// <summary>
    /// GET <c>/api/switch-config/{id}/sysinfo</c>. Returns hostname +
    /// system info (sysDescr / sysName / location / contact).
    /// A failing request surfaces as a SwitchConfigException carrying the
    /// manager's reason from the body.
    /// </summary>
    public async Task<SysinfoResult> GetSysinfoAsync(int deviceId)
    {
        // Reads hostname and system info through the switch-config route rather than the device
        // route.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/sysinfo");
        using var response = await _api.SendAsync(req);
        // Read unconditionally, because both the error path and ParseSysinfo need the text.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch sysinfo for device {deviceId} ({(int)response.StatusCode})";
            // Fallback example: device 7 answering 504 with a non-JSON gateway page throws "Failed
            // to fetch sysinfo for device 7 (504)".
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // ParseSysinfo does not throw on malformed JSON. It returns a SysinfoResult whose only
        // non-null field is Msg, set to "Unexpected response format.".
        return ParseSysinfo(body);
    }

    /// <summary>
    /// PUT <c>/api/switch-config/{id}/sysinfo</c> with hostname / location
    /// / contact subset. Response body is the same shape as GET so the
    /// caller can refresh the same panel without re-reading.
    /// </summary>
    public async Task<SysinfoResult> UpdateSysinfoAsync(int deviceId, SysinfoUpdate update)
    {
        // The update carries only hostname, location and contact. The parsed response also holds
        // sysDescr and sysName, which this body has no keys for.
        var body = new Dictionary<string, object?>();
        if (update.Hostname != null) body["hostname"] = update.Hostname;
        if (update.Location != null) body["location"] = update.Location;
        if (update.Contact != null) body["contact"] = update.Contact;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/sysinfo")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        // Read into its own variable because the name body already holds the request dictionary.
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update sysinfo for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Parsed with the same ParseSysinfo as the GET, so callers get the same shape from both
        // calls.
        return ParseSysinfo(respBody);
    }

    // ──────── IP interface ────────

    public async Task<IpConfigResult> GetIpConfigAsync(int deviceId)
    {
        // Reads the device's IP interface settings; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/ip");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch IP config for device {deviceId} ({(int)response.StatusCode})";
            // Failure follows the shared pattern: the status code plus the detail text or this
            // fallback.
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            // Each field checks its ValueKind before reading, so a wrongly typed value becomes
            // null instead of throwing InvalidOperationException. For dhcp only the JSON tokens
            // true and false count; a string "true" gives null. The keys are camelCase (staticIp,
            // staticMask, adminGw), unlike the snake_case of the device routes.
            var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
            return new IpConfigResult(
                Dhcp:       root.TryGetProperty("dhcp",    out var d) && (d.ValueKind == System.Text.Json.JsonValueKind.True || d.ValueKind == System.Text.Json.JsonValueKind.False) ? d.GetBoolean() : null,
                StaticIp:   root.TryGetProperty("staticIp",   out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String ? s.GetString() : null,
                StaticMask: root.TryGetProperty("staticMask", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String ? m.GetString() : null,
                AdminGw:    root.TryGetProperty("adminGw",    out var g) && g.ValueKind == System.Text.Json.JsonValueKind.String ? g.GetString() : null,
                Error:      root.TryGetProperty("error",      out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is reported through Error rather than an exception. Callers therefore
            // need to check Error as well as catch SwitchConfigException.
            return new IpConfigResult(null, null, null, null, "Unexpected response format.");
        }
    }

    // ──────── Port table ────────

    public async Task<IReadOnlyList<PortResult>> GetPortsAsync(int deviceId)
    {
        // Fetches the whole port table in one call; the body is expected to be a JSON array of
        // port objects.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/ports");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch ports for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // The list is filled only when the root is a JSON array. An object root or a malformed
        // body yields an empty list, which looks the same as a switch that reports no ports.
        var list = new List<PortResult>();
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Each array item goes through ParsePort, so one row is produced per item in the order
            // the device sent them.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in el.EnumerateArray()) list.Add(ParsePort(item));
        }
        catch (System.Text.Json.JsonException) { }
        // A parse failure happens in JsonDocument.Parse, before any item is added, so the
        // swallowed case always returns an empty list.
        return list;
    }

    /// <summary>
    /// Has no single-port route: it fetches the full table through GetPortsAsync and filters
    /// locally. It costs one full GET per call and throws exactly when GetPortsAsync does.
    /// </summary>
    public async Task<PortResult> GetPortAsync(int deviceId, int port)
    {
        var all = await GetPortsAsync(deviceId);
        // The first row with a matching Port wins. When none matches, a placeholder holding only
        // the requested port number and nine nulls is returned instead of null. For example,
        // asking for port 30 on a 28-port table yields PortResult(30, null, …).
        return all.FirstOrDefault(p => p.Port == port) ?? new PortResult(port, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Writes one port row. The port number is always in the body as the row key; every other field
    /// is optional.
    /// </summary>
    public async Task<PortUpdateResult> UpdatePortAsync(int deviceId, PortUpdate update)
    {
        // port is seeded unconditionally, so even an update with nothing else set sends
        // {"port":n}.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        if (update.Descp != null)          body["descp"]        = update.Descp;
        // AdminStatus is tested with HasValue, so false (administratively down) is sent, while
        // null leaves the key out.
        if (update.AdminStatus.HasValue)   body["adminStatus"]  = update.AdminStatus;
        // Speed, duplex and flow control are sent when non-null, in whatever form the caller gives
        // them; ParsePort reads the same keys back as strings.
        if (update.AdminSpeed != null)     body["adminSpeed"]   = update.AdminSpeed;
        if (update.AdminDuplex != null)    body["adminDuplex"]  = update.AdminDuplex;
        if (update.AdminFlowCtrl != null)  body["adminFlowCtrl"]= update.AdminFlowCtrl;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/ports")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The port number is included in the fallback, so "Failed to update port 5 for device
            // 7 (500)" points at the row that failed.
            var msg = $"Failed to update port {update.Port} for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // The success body is read as a {status, msgType, msg} result. The lambda only adapts
        // ParseStatusResult's three strings to PortUpdateResult.
        return ParseStatusResult(respBody, (s, mt, m) => new PortUpdateResult(s, mt, m));
    }

    // ──────── LAG ────────

    public async Task<LagResult> GetLagAsync(int deviceId)
    {
        // Reads link-aggregation groups; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/lag");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch LAG groups for device {deviceId} ({(int)response.StatusCode})";
            // Failure follows the shared pattern: the status code plus the detail text or this
            // fallback.
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Backend wraps `{ groups: [...] }` — read the array, clone each
            // element out of the disposable document so it survives parse.
            var groups = new List<System.Text.Json.JsonElement>();
            // Any other root shape, or a missing or non-array "groups", quietly yields an empty
            // list.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Object
                && el.TryGetProperty("groups", out var arr)
                && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var g in arr.EnumerateArray()) groups.Add(g.Clone());
            }
            // The groups stay raw JsonElements, so interpreting their fields is left to the
            // caller.
            return new LagResult(groups);
        }
        catch (System.Text.Json.JsonException) { return new LagResult(Array.Empty<System.Text.Json.JsonElement>()); }
    }

    // ──────── Resources ────────

    public async Task<ResourcesResult> GetResourcesAsync(int deviceId)
    {
        // Reads CPU and memory figures; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/resources");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch resources for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // cpu and mem are read with GetDouble, so integer and decimal numbers both work. For
            // example, {"cpu":12.5} gives Cpu 12.5 and Mem null, and malformed JSON gives both
            // null.
            return new ResourcesResult(
                Cpu: el.TryGetProperty("cpu", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetDouble() : null,
                Mem: el.TryGetProperty("mem", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetDouble() : null);
        }
        catch (System.Text.Json.JsonException) { return new ResourcesResult(null, null); }
    }

    // ──────── PoE ────────

    public async Task<IReadOnlyList<PoePortResult>> GetPoeAsync(int deviceId)
    {
        // Reads PoE state for every port as one JSON array.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/poe");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch PoE state for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // Same pattern as GetPortsAsync: an array root fills the list, while any other shape or
        // malformed JSON returns it empty.
        var list = new List<PoePortResult>();
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in el.EnumerateArray()) list.Add(ParsePoePort(item));
        }
        catch (System.Text.Json.JsonException) { }
        // The list is returned as IReadOnlyList. Rows keep the device's order and are not
        // deduplicated by port.
        return list;
    }

    /// <summary>
    /// Same local-filter approach as GetPortAsync, built on a full GetPoeAsync call.
    /// </summary>
    public async Task<PoePortResult> GetPoePortAsync(int deviceId, int port)
    {
        var all = await GetPoeAsync(deviceId);
        // When no row matches, the placeholder holds only the requested port and four nulls, so a
        // port without PoE looks like one whose state is unknown.
        return all.FirstOrDefault(p => p.Port == port) ?? new PoePortResult(port, null, null, null, null);
    }

    /// <summary>
    /// Writes PoE settings for one port, keyed by the port number.
    /// </summary>
    public async Task<PoeUpdateResult> UpdatePoeAsync(int deviceId, PoePortUpdateRequest update)
    {
        // port is always sent; the other four keys are optional.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        // PortEnable and PortWatchDog use HasValue, so false is sent to switch them off, while
        // null leaves them untouched in the request.
        if (update.PortEnable.HasValue)       body["portEnable"]       = update.PortEnable;
        // PortType is a string and is sent only when non-null.
        if (update.PortType != null)          body["portType"]         = update.PortType;
        if (update.PortPowerLimit.HasValue)   body["portPowerLimit"]   = update.PortPowerLimit;
        if (update.PortWatchDog.HasValue)     body["portWatchDog"]     = update.PortWatchDog;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/poe")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update PoE for port {update.Port} on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // The reply is read as status/msgType/msg, not as the new PoE row.
        return ParseStatusResult(respBody, (s, mt, m) => new PoeUpdateResult(s, mt, m));
    }

    // ──────── Time ────────

    public async Task<TimeResult> GetTimeAsync(int deviceId)
    {
        // Reads SNTP and timezone settings; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/time");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch time config for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // ParseTime is shared with UpdateTimeAsync, so read and write return the same TimeResult
        // shape.
        return ParseTime(body);
    }

    public async Task<TimeResult> UpdateTimeAsync(int deviceId, TimeUpdate update)
    {
        // Sparse body again. Because every test is HasValue or a null check, a timezone of 0 or an
        // sntp of 0 is still sent.
        var body = new Dictionary<string, object?>();
        if (update.Sntp.HasValue)     body["sntp"]     = update.Sntp;
        if (update.SrvHost != null)   body["srvHost"]  = update.SrvHost;
        if (update.Port.HasValue)     body["port"]     = update.Port;
        if (update.Timezone.HasValue) body["timezone"] = update.Timezone;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/time")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        // Read unconditionally, because the success path parses it as the updated time settings.
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update time config for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // The reply carries the time fields together with status/msgType/msg, all filled by
        // ParseTime.
        return ParseTime(respBody);
    }

    // ──────── LLDP (Discovery) ────────

    public async Task<LldpResult> GetLldpAsync(int deviceId)
    {
        // Reads LLDP settings and the neighbor table in one call.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/lldp");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch LLDP settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // ParseLldp accepts both a wrapped body and a flat one, as described at its prop lookup.
        return ParseLldp(body);
    }

    /// <summary>
    /// Writes the three global LLDP settings; neighbors cannot be written here.
    /// </summary>
    public async Task<LldpUpdateResult> UpdateLldpAsync(int deviceId, LldpUpdate update)
    {
        // An all-null LldpUpdate sends {} and still issues the PUT.
        var body = new Dictionary<string, object?>();
        // The HasValue test lets false be sent to disable LLDP.
        if (update.LldpStatus.HasValue) body["lldpStatus"]  = update.LldpStatus;
        if (update.TlvAdvIntv.HasValue) body["tlvAdvIntv"]  = update.TlvAdvIntv;
        if (update.HoldMulti.HasValue)  body["holdMulti"]   = update.HoldMulti;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/lldp")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update LLDP settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Unlike the GET, the write returns only status/msgType/msg, not the updated settings.
        return ParseStatusResult(respBody, (s, mt, m) => new LldpUpdateResult(s, mt, m));
    }

    // ──────── Storm Control ────────

    public async Task<StormResult> GetStormAsync(int deviceId)
    {
        // Reads per-port storm control plus the table-wide unit and type values.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/storm");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch storm control settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            var ports = new List<StormPortResult>();
            // Per-port rows come from "ports". A body without that key still yields unit and type
            // with an empty port list.
            if (el.TryGetProperty("ports", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray()) ports.Add(ParseStormPort(item));
            // unit and type each become null when missing or not a number.
            var unit = el.TryGetProperty("unit", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.Number ? u.GetInt32() : (int?)null;
            var type = el.TryGetProperty("type", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetInt32() : (int?)null;
            // Malformed JSON instead reaches the catch and returns nulls with an empty array.
            return new StormResult(unit, type, ports);
        }
        catch (System.Text.Json.JsonException) { return new StormResult(null, null, Array.Empty<StormPortResult>()); }
    }

    /// <summary>
    /// Writes storm control for one port, keyed by port number.
    /// </summary>
    public async Task<StormUpdateResult> UpdateStormAsync(int deviceId, StormPortUpdate update)
    {
        // port is always present; each of the seven optional flags and rates is added only when it
        // has a value.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        // Enable flags and their rates are independent keys, so a rate can be changed without
        // resending its flag.
        if (update.BcEnable.HasValue)  body["bcEnable"]  = update.BcEnable;
        if (update.Broadcast.HasValue) body["broadcast"] = update.Broadcast;
        if (update.UmcEnable.HasValue) body["umcEnable"] = update.UmcEnable;
        if (update.UnknownMC.HasValue) body["unknownMC"] = update.UnknownMC;
        if (update.UncEnable.HasValue) body["uncEnable"] = update.UncEnable;
        if (update.UnknownUC.HasValue) body["unknownUC"] = update.UnknownUC;
        if (update.Action.HasValue)    body["action"]    = update.Action;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/storm")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update storm control for port {update.Port} on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Read as a {status, msgType, msg} reply through the shared parser.
        return ParseStatusResult(respBody, (s, mt, m) => new StormUpdateResult(s, mt, m));
    }

    // ──────── DHCP Snooping ────────

    public async Task<DhcpSnoopingResult> GetDhcpSnoopingAsync(int deviceId)
    {
        // Reads the global DHCP snooping switch and its VLAN list.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/dhcp-snooping");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch DHCP Snooping setting for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Non-number entries in "vlans" are dropped, so [10,"x",20] becomes [10,20]. A missing
            // array gives an empty list rather than null.
            var vlans = el.TryGetProperty("vlans", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array
                ? arr.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
                : new List<int>();
            // enabled is null unless the body holds a JSON true or false.
            var enabled = el.TryGetProperty("enabled", out var e) && (e.ValueKind == System.Text.Json.JsonValueKind.True || e.ValueKind == System.Text.Json.JsonValueKind.False)
                ? e.GetBoolean() : (bool?)null;
            return new DhcpSnoopingResult(enabled, vlans);
        }
        catch (System.Text.Json.JsonException) { return new DhcpSnoopingResult(null, Array.Empty<int>()); }
    }

    /// <summary>
    /// Writes the global DHCP snooping switch and its VLAN list.
    /// </summary>
    public async Task<DhcpSnoopingUpdateResult> UpdateDhcpSnoopingAsync(int deviceId, DhcpSnoopingUpdate update)
    {
        var body = new Dictionary<string, object?>();
        if (update.Enabled.HasValue) body["enabled"] = update.Enabled;
        // Vlans is sent whenever it is non-null, so an empty list sends "vlans":[], which differs
        // from leaving the key out.
        if (update.Vlans != null)    body["vlans"]   = update.Vlans;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/dhcp-snooping")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update DHCP Snooping setting for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // This route answers with the {code, saved_to_flash, save_warning} envelope rather than
        // status/msg, so the write-envelope parser below reads it.
        return ParseAirSwitchWriteEnvelope(respBody);
    }

    // ──────── DHCP Snooping Port config ────────

    public async Task<IReadOnlyList<DhcpSnoopingPortEntry>> GetDhcpSnoopingPortsAsync(int deviceId)
    {
        // Reads per-port trust and rate-limit rows from the "ports" key of an object root.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/dhcp-snooping/ports");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch DHCP Snooping ports for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Filled only from an array under "ports"; any other body gives an empty list.
            var rows = new List<DhcpSnoopingPortEntry>();
            if (el.TryGetProperty("ports", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Each field is read on its own, so a row missing "port" still appears with
                    // Port null. Callers cannot rely on Port being present as a key.
                    int? port = item.TryGetProperty("port", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number ? p.GetInt32() : null;
                    // trust counts only JSON true or false; other kinds read as null.
                    bool? trust = item.TryGetProperty("trust", out var t) && (t.ValueKind == System.Text.Json.JsonValueKind.True || t.ValueKind == System.Text.Json.JsonValueKind.False) ? t.GetBoolean() : null;
                    // The key rate_limit is snake_case both here and in the write below.
                    int? rateLimit = item.TryGetProperty("rate_limit", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.Number ? r.GetInt32() : null;
                    rows.Add(new DhcpSnoopingPortEntry(port, trust, rateLimit));
                }
            }
            return rows;
        }
        catch (System.Text.Json.JsonException) { return Array.Empty<DhcpSnoopingPortEntry>(); }
    }

    /// <summary>
    /// Writes one port's snooping settings through the singular /port route; the read uses /ports.
    /// </summary>
    public async Task<DhcpSnoopingUpdateResult> UpdateDhcpSnoopingPortAsync(int deviceId, DhcpSnoopingPortUpdate update)
    {
        // port is always sent; trust and rate_limit only when set, so false trust is sent
        // explicitly.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        if (update.Trust.HasValue)     body["trust"]      = update.Trust;
        if (update.RateLimit.HasValue) body["rate_limit"] = update.RateLimit;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/dhcp-snooping/port")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update DHCP Snooping for port {update.Port} on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Same envelope as the global snooping write, so both return DhcpSnoopingUpdateResult.
        return ParseAirSwitchWriteEnvelope(respBody);
    }

    /// <summary>Parse AirSwitch's `{code, saved_to_flash, save_warning}` write
    /// envelope into a <see cref="DhcpSnoopingUpdateResult"/>.</summary>
    private static DhcpSnoopingUpdateResult ParseAirSwitchWriteEnvelope(string body)
    {
        // Parses the write envelope. Each field is independent, and malformed JSON is caught below
        // instead of thrown.
        try
        {
            var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // code is null when absent or not numeric, so callers see null rather than 0 when no
            // code was sent.
            int? code = root.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetInt32() : null;
            // saved_to_flash is null unless it is a JSON boolean, so "not reported" and "not
            // saved" stay distinct.
            bool? savedToFlash = root.TryGetProperty("saved_to_flash", out var s) && (s.ValueKind == System.Text.Json.JsonValueKind.True || s.ValueKind == System.Text.Json.JsonValueKind.False) ? s.GetBoolean() : null;
            string? saveWarning = root.TryGetProperty("save_warning", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.String ? w.GetString() : null;
            return new DhcpSnoopingUpdateResult(code, savedToFlash, saveWarning);
        }
        catch (System.Text.Json.JsonException)
        {
            // On malformed JSON the fallback text goes into SaveWarning, the result's only string
            // slot.
            return new DhcpSnoopingUpdateResult(null, null, "Unexpected response format.");
        }
    }

    // ──────── Storm Global ────────

    public async Task<StormGlobalResult> GetStormGlobalAsync(int deviceId)
    {
        // Reads the global storm-control switch; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/storm/global");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch global storm control setting for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Only a JSON boolean sets the value. Anything else, including a missing key, gives
            // null.
            var enabled = el.TryGetProperty("enabled", out var e) && (e.ValueKind == System.Text.Json.JsonValueKind.True || e.ValueKind == System.Text.Json.JsonValueKind.False)
                ? e.GetBoolean() : (bool?)null;
            // A one-field result; malformed JSON also yields Enabled null through the catch.
            return new StormGlobalResult(enabled);
        }
        catch (System.Text.Json.JsonException) { return new StormGlobalResult(null); }
    }

    /// <summary>
    /// Writes the global storm-control switch.
    /// </summary>
    public async Task<StormGlobalUpdateResult> UpdateStormGlobalAsync(int deviceId, StormGlobalUpdate update)
    {
        var body = new Dictionary<string, object?>();
        // This is the only field, so an update with Enabled null sends {} .
        if (update.Enabled.HasValue) body["enabled"] = update.Enabled;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/storm/global")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update global storm control setting for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        try
        {
            // Same three envelope fields as the DHCP snooping writes, read inline because the
            // result type here is StormGlobalUpdateResult.
            var root = System.Text.Json.JsonDocument.Parse(respBody).RootElement;
            int? code = root.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetInt32() : null;
            bool? savedToFlash = root.TryGetProperty("saved_to_flash", out var s) && (s.ValueKind == System.Text.Json.JsonValueKind.True || s.ValueKind == System.Text.Json.JsonValueKind.False) ? s.GetBoolean() : null;
            string? saveWarning = root.TryGetProperty("save_warning", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.String ? w.GetString() : null;
            // Malformed JSON takes the catch and puts the fallback text in SaveWarning, as the
            // shared envelope parser does.
            return new StormGlobalUpdateResult(code, savedToFlash, saveWarning);
        }
        catch (System.Text.Json.JsonException) { return new StormGlobalUpdateResult(null, null, "Unexpected response format."); }
    }

    // ──────── STP ────────

    public async Task<StpResult> GetStpAsync(int deviceId)
    {
        // Reads global STP settings and per-port STP rows in one call.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/stp");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch STP settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // A missing "global" leaves a default JsonElement whose ValueKind is Undefined.
            // ParseStpGlobal checks for Object before calling TryGetProperty, which would
            // otherwise throw on such an element, so this case yields six nulls.
            var global = el.TryGetProperty("global", out var g) ? g : default;
            var ports = new List<StpPortResult>();
            // Port rows come only from an array under "ports"; any other shape leaves the list
            // empty.
            if (el.TryGetProperty("ports", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray()) ports.Add(ParseStpPort(item));
            // The global settings and port rows are parsed independently, so one can be present
            // without the other.
            return new StpResult(ParseStpGlobal(global), ports);
        }
        catch (System.Text.Json.JsonException) { return new StpResult(new StpGlobalResult(null, null, null, null, null, null), Array.Empty<StpPortResult>()); }
    }

    /// <summary>
    /// Writes the global STP settings; per-port writes use UpdateStpPortAsync.
    /// </summary>
    public async Task<StpUpdateResult> UpdateStpAsync(int deviceId, StpGlobalUpdate update)
    {
        var body = new Dictionary<string, object?>();
        if (update.Enable.HasValue)    body["enable"]    = update.Enable;
        // Mode is sent as a string when non-null; the numeric priority and timers are sent only
        // when they have values.
        if (update.Mode != null)       body["mode"]      = update.Mode;
        // A priority of 0 is sent, because HasValue is the test.
        if (update.Pri.HasValue)       body["pri"]       = update.Pri;
        if (update.HelloTime.HasValue) body["helloTime"] = update.HelloTime;
        if (update.Age.HasValue)       body["age"]       = update.Age;
        if (update.FwdDelay.HasValue)  body["fwdDelay"]  = update.FwdDelay;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/stp")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update STP settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new StpUpdateResult(s, mt, m));
    }

    /// <summary>
    /// Writes one STP port row through the /stp/port route.
    /// </summary>
    public async Task<StpUpdateResult> UpdateStpPortAsync(int deviceId, StpPortUpdate update)
    {
        // port is always present; adminEdge and p2pAdminLink are optional.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        if (update.AdminEdge.HasValue)    body["adminEdge"]    = update.AdminEdge;
        if (update.P2pAdminLink.HasValue) body["p2pAdminLink"] = update.P2pAdminLink;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/stp/port")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update STP port {update.Port} for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Returns the same StpUpdateResult type as the global STP write.
        return ParseStatusResult(respBody, (s, mt, m) => new StpUpdateResult(s, mt, m));
    }

    // ──────── QoS ────────

    public async Task<QosResult> GetQosAsync(int deviceId)
    {
        // Reads QoS mode and type, per-port QoS rows and per-port rate limits together.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/qos");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch QoS settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            var ports = new List<QosPortResult>();
            // ports and rate are parsed as two separate arrays, and their rows are not matched to
            // each other by port number here.
            if (el.TryGetProperty("ports", out var pArr) && pArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in pArr.EnumerateArray()) ports.Add(ParseQosPort(item));
            var rate = new List<QosRateResult>();
            if (el.TryGetProperty("rate", out var rArr) && rArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in rArr.EnumerateArray()) rate.Add(ParseQosRate(item));
            // mode and type are table-wide numbers, each null when missing or not numeric.
            var mode = el.TryGetProperty("mode", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetInt32() : (int?)null;
            var type = el.TryGetProperty("type", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetInt32() : (int?)null;
            return new QosResult(mode, type, ports, rate);
        }
        catch (System.Text.Json.JsonException) { return new QosResult(null, null, Array.Empty<QosPortResult>(), Array.Empty<QosRateResult>()); }
    }

    /// <summary>
    /// Writes the global QoS mode and type.
    /// </summary>
    public async Task<QosUpdateResult> UpdateQosAsync(int deviceId, QosGlobalUpdate update)
    {
        var body = new Dictionary<string, object?>();
        // Both keys are optional; Mode 0 is sent because HasValue decides.
        if (update.Mode.HasValue) body["mode"] = update.Mode;
        if (update.Type.HasValue) body["type"] = update.Type;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/qos")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update QoS settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new QosUpdateResult(s, mt, m));
    }

    /// <summary>
    /// Writes one port's CoS and remark settings.
    /// </summary>
    public async Task<QosUpdateResult> UpdateQosPortAsync(int deviceId, QosPortUpdate update)
    {
        // port is always sent, so the row to change is always named.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        if (update.Cos.HasValue)        body["cos"]        = update.Cos;
        if (update.State.HasValue)      body["state"]      = update.State;
        if (update.RemarkCos.HasValue)  body["remarkCos"]  = update.RemarkCos;
        if (update.RemarkDscp.HasValue) body["remarkDscp"] = update.RemarkDscp;

        // This route is distinct from /qos/rate, which handles bandwidth limits for the same port.
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/qos/port")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update QoS port {update.Port} for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new QosUpdateResult(s, mt, m));
    }

    /// <summary>
    /// Writes ingress and egress limits for one port.
    /// </summary>
    public async Task<QosUpdateResult> UpdateQosRateAsync(int deviceId, QosRateUpdate update)
    {
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        // Each direction's enable flag and rate are separate optional keys, so a rate can change
        // without touching its flag.
        if (update.IngressEnable.HasValue) body["ingressEnable"] = update.IngressEnable;
        if (update.IngressRate.HasValue)   body["ingressRate"]   = update.IngressRate;
        if (update.EgressEnable.HasValue)  body["egressEnable"]  = update.EgressEnable;
        if (update.EgressRate.HasValue)    body["egressRate"]    = update.EgressRate;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/qos/rate")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update QoS rate limits for port {update.Port} on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // All three QoS writes return QosUpdateResult through the shared status parser.
        return ParseStatusResult(respBody, (s, mt, m) => new QosUpdateResult(s, mt, m));
    }

    // ──────── Syslog ────────

    public async Task<SyslogResult> GetSyslogAsync(int deviceId)
    {
        // Reads syslog targets and severities; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/syslog");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch syslog settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // ParseSyslog is shared with the PUT below.
        return ParseSyslog(body);
    }

    /// <summary>
    /// Writes syslog states and severities.
    /// </summary>
    public async Task<SyslogResult> UpdateSyslogAsync(int deviceId, SyslogUpdate update)
    {
        var body = new Dictionary<string, object?>();
        // Boolean states use camelCase keys while severities use snake_case (console_sev, ram_sev,
        // file_sev), matching the keys ParseSyslog reads back.
        if (update.LogState.HasValue)     body["logState"]     = update.LogState;
        if (update.ConsoleState.HasValue) body["consoleState"] = update.ConsoleState;
        if (update.RamState.HasValue)     body["ramState"]     = update.RamState;
        if (update.FileState.HasValue)    body["fileState"]    = update.FileState;
        if (update.ConsoleSev.HasValue)   body["console_sev"]  = update.ConsoleSev;
        if (update.RamSev.HasValue)       body["ram_sev"]      = update.RamSev;
        if (update.FileSev.HasValue)      body["file_sev"]     = update.FileSev;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/syslog")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update syslog settings for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // The reply is parsed as a full SyslogResult, so aggState and aggAgingTime can come back
        // even though this body has no keys for them.
        return ParseSyslog(respBody);
    }

    // ──────── Accounts ────────

    public async Task<IReadOnlyList<AccountResult>> GetAccountsAsync(int deviceId)
    {
        // Reads the device's local accounts as a JSON array.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/accounts");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch accounts for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        var list = new List<AccountResult>();
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Only an array root yields rows. Each row holds the user name and privilege number,
            // with no password read back.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in el.EnumerateArray())
                {
                    var user = item.TryGetProperty("user", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString() : null;
                    // A non-numeric priv gives null, so the row is still listed.
                    var priv = item.TryGetProperty("priv", out var pv) && pv.ValueKind == System.Text.Json.JsonValueKind.Number ? pv.GetInt32() : (int?)null;
                    list.Add(new AccountResult(user, priv));
                }
        }
        catch (System.Text.Json.JsonException) { }
        return list;
    }

    /// <summary>
    /// Creates an account on the device.
    /// </summary>
    public async Task<AccountUpdateResult> AddAccountAsync(int deviceId, AccountAdd body)
    {
        // All three keys are always sent; a value that is null goes out as JSON null instead of
        // being omitted.
        var payload = new Dictionary<string, object?>
        {
            ["user"]     = body.User,
            ["password"] = body.Password,
            ["priv"]     = body.Priv,
        };
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/accounts")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The account name appears in the fallback message; the password does not.
            var msg = $"Failed to add account '{body.User}' on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new AccountUpdateResult(s, mt, m));
    }

    /// <summary>
    /// Changes an existing account identified by name.
    /// </summary>
    public async Task<AccountUpdateResult> EditAccountAsync(int deviceId, AccountEdit body)
    {
        // user is always sent as the identifying key. Password and priv are sent only when set, so
        // an edit can change either one without resending the other.
        var payload = new Dictionary<string, object?> { ["user"] = body.User };
        if (body.Password != null) payload["password"] = body.Password;
        if (body.Priv.HasValue)    payload["priv"]     = body.Priv;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/accounts")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update account '{body.User}' on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new AccountUpdateResult(s, mt, m));
    }

    public async Task<AccountUpdateResult> DeleteAccountAsync(int deviceId, string username)
    {
        // The username is placed in the path through Uri.EscapeDataString, so "ops admin" goes out
        // as ops%20admin and a "/" cannot split the route. A null username throws
        // ArgumentNullException before any request is sent.
        var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/switch-config/{deviceId}/accounts/{Uri.EscapeDataString(username)}");
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to delete account '{username}' on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // Delete, add and edit all return AccountUpdateResult via the shared status parser.
        return ParseStatusResult(respBody, (s, mt, m) => new AccountUpdateResult(s, mt, m));
    }

    // ──────── VLAN Membership ────────

    public async Task<IReadOnlyList<VlanMembershipPortResult>> GetVlanMembershipAsync(int deviceId)
    {
        // Reads the PVID and mode of each port.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/vlan-membership");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch VLAN membership for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        var list = new List<VlanMembershipPortResult>();
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Only an array root yields rows; malformed JSON is swallowed and leaves the list
            // empty.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in el.EnumerateArray())
                {
                    // port, pvid and mode are all numbers; each becomes null on its own when
                    // missing or mistyped.
                    var port = item.TryGetProperty("port", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number ? p.GetInt32() : (int?)null;
                    var pvid = item.TryGetProperty("pvid", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetInt32() : (int?)null;
                    var mode = item.TryGetProperty("mode", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetInt32() : (int?)null;
                    list.Add(new VlanMembershipPortResult(port, pvid, mode));
                }
        }
        catch (System.Text.Json.JsonException) { }
        return list;
    }

    /// <summary>
    /// Writes one port's VLAN membership.
    /// </summary>
    public async Task<VlanMembershipUpdateResult> UpdateVlanMembershipAsync(int deviceId, VlanPortUpdate update)
    {
        // port is always sent; pvid and mode only when set.
        var body = new Dictionary<string, object?> { ["port"] = update.Port };
        if (update.Pvid.HasValue) body["pvid"] = update.Pvid;
        if (update.Mode.HasValue) body["mode"] = update.Mode;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/vlan-membership")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update VLAN membership for port {update.Port} on device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        return ParseStatusResult(respBody, (s, mt, m) => new VlanMembershipUpdateResult(s, mt, m));
    }

    // ──────── MAC Table ────────

    public async Task<MacTableResult> GetMacTableAsync(int deviceId)
    {
        // Reads dynamic and static MAC entries together with the aging time.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/mac-table");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch MAC table for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Clone elements so they survive the document's dispose.
            var dyn = new List<System.Text.Json.JsonElement>();
            if (el.TryGetProperty("dynamic", out var dArr) && dArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in dArr.EnumerateArray()) dyn.Add(item.Clone());

            // Static entries are collected and cloned exactly like the dynamic ones. A missing
            // array leaves its list empty without affecting the other.
            var sta = new List<System.Text.Json.JsonElement>();
            if (el.TryGetProperty("static", out var sArr) && sArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in sArr.EnumerateArray()) sta.Add(item.Clone());

            // aging_time is the only scalar here; the entry lists stay raw elements for the caller
            // to read.
            var agingTime = el.TryGetProperty("aging_time", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Number ? a.GetInt32() : (int?)null;
            return new MacTableResult(agingTime, dyn, sta);
        }
        catch (System.Text.Json.JsonException) { return new MacTableResult(null, Array.Empty<System.Text.Json.JsonElement>(), Array.Empty<System.Text.Json.JsonElement>()); }
    }

    /// <summary>
    /// Sets the MAC aging time; the value is always sent, since the parameter is not nullable.
    /// </summary>
    public async Task<MacAgingUpdateResult> SetMacAgingAsync(int deviceId, int agingTime)
    {
        // Manager route takes agingTime as a query param (not body).
        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/mac-aging?aging_time={agingTime}");
        // There is no request body, and an int needs no URL escaping in the query string.
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update MAC aging time for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // Read as a {status, msgType, msg} reply through the shared parser.
        return ParseStatusResult(body, (s, mt, m) => new MacAgingUpdateResult(s, mt, m));
    }

    // ──────── Diagnostics ────────

    public async Task<PingResult> PingAsync(int deviceId, PingRequest request)
    {
        // host and count are always sent, so this body is never sparse.
        var payload = new Dictionary<string, object?> { ["host"] = request.Host, ["count"] = request.Count };
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/ping")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to ping {request.Host} from device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Counts use GetInt32 while loss and RTT use GetDouble, so fractional milliseconds are
            // kept. For example, {"transmitted":4,"received":3,"loss_pct":25.0} fills those three
            // fields and leaves the rest null.
            return new PingResult(
                Host:        el.TryGetProperty("host",        out var h)  && h.ValueKind  == System.Text.Json.JsonValueKind.String ? h.GetString()       : null,
                Transmitted: el.TryGetProperty("transmitted", out var tx) && tx.ValueKind == System.Text.Json.JsonValueKind.Number ? tx.GetInt32()    : null,
                Received:    el.TryGetProperty("received",    out var rx) && rx.ValueKind == System.Text.Json.JsonValueKind.Number ? rx.GetInt32()    : null,
                LossPct:     el.TryGetProperty("loss_pct",    out var lp) && lp.ValueKind == System.Text.Json.JsonValueKind.Number ? lp.GetDouble()   : null,
                RttMin:      el.TryGetProperty("rtt_min",     out var n)  && n.ValueKind  == System.Text.Json.JsonValueKind.Number ? n.GetDouble()    : null,
                RttAvg:      el.TryGetProperty("rtt_avg",     out var a)  && a.ValueKind  == System.Text.Json.JsonValueKind.Number ? a.GetDouble()    : null,
                RttMax:      el.TryGetProperty("rtt_max",     out var x)  && x.ValueKind  == System.Text.Json.JsonValueKind.Number ? x.GetDouble()    : null,
                Output:      el.TryGetProperty("output",      out var o)  && o.ValueKind  == System.Text.Json.JsonValueKind.String ? o.GetString()    : null,
                Success:     el.TryGetProperty("success",     out var s)  && (s.ValueKind == System.Text.Json.JsonValueKind.True || s.ValueKind == System.Text.Json.JsonValueKind.False) ? s.GetBoolean() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // On malformed JSON the fallback text lands in Output, the eighth argument, and
            // Success stays null.
            return new PingResult(null, null, null, null, null, null, null, "Unexpected response format.", null);
        }
    }

    /// <summary>
    /// Reads DNS state and hostname; there is no request body.
    /// </summary>
    public async Task<DnsResult> GetDnsAsync(int deviceId)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/dns");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch DNS config for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        // ParseDns is also used by UpdateDnsAsync, so both return the same shape.
        return ParseDns(body);
    }

    /// <summary>
    /// Writes DNS state and hostname.
    /// </summary>
    public async Task<DnsResult> UpdateDnsAsync(int deviceId, DnsUpdate update)
    {
        var body = new Dictionary<string, object?>();
        // Both keys are left out when null; an all-null update sends {} .
        if (update.State != null) body["state"] = update.State;
        if (update.Hostname != null) body["hostname"] = update.Hostname;

        var req = new HttpRequestMessage(HttpMethod.Put, $"/api/switch-config/{deviceId}/dns")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to update DNS config for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(respBody, msg));
        }
        // The reply is parsed as the updated DNS settings plus status/msgType/msg.
        return ParseDns(respBody);
    }

    /// <summary>
    /// Asks the device to resolve a hostname, then decides whether the answer is unroutable, taking
    /// the verdict from the device or from a local check.
    /// </summary>
    public async Task<SwitchDnsResolveResult> ResolveDnsAsync(int deviceId, SwitchDnsResolveRequest request)
    {
        // hostname and timeout are always in the payload.
        var payload = new Dictionary<string, object?>
        {
            ["hostname"] = request.Hostname,
            ["timeout"]  = request.Timeout,
        };
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/dns-resolve")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to resolve DNS for {request.Hostname} via device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // The device may report unroutable DNS answers (e.g. a
            // misconfigured resolver returning a LAN gateway for a hostname)
            // in the response body itself. When it reports nothing, run
            // the same classifier locally.
            var ips = new List<string>();
            // Only string entries in "ips" are kept; numbers or nulls are skipped.
            if (el.TryGetProperty("ips", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var ip in arr.EnumerateArray())
                {
                    if (ip.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var s = ip.GetString();
                        if (s != null) ips.Add(s);
                    }
                }
            }
            // Only a literal JSON true counts as a device verdict. false, a string, or a missing
            // key all read as false.
            bool deviceVerdict = el.TryGetProperty("unroutable", out var unroutableEl)
                && unroutableEl.ValueKind == System.Text.Json.JsonValueKind.True;
            string? deviceReason = el.TryGetProperty("unroutable_reason", out var reasonEl)
                && reasonEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? reasonEl.GetString() : null;
            var deviceIps = new List<string>();
            // Collected with the same string-only filter as ips.
            if (el.TryGetProperty("unroutable_ips", out var udArr) && udArr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var ip in udArr.EnumerateArray())
                {
                    if (ip.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var s = ip.GetString();
                        if (s != null) deviceIps.Add(s);
                    }
                }
            }
            bool unroutable;
            string? unroutableReason;
            IReadOnlyList<string>? unroutableIps;
            if (deviceVerdict || deviceReason != null || deviceIps.Count > 0)
            {
                // Device said something — trust it.
                unroutable = deviceVerdict;
                unroutableReason = deviceReason;
                // The device's list is used even when empty, for example when the device gave only
                // a reason.
                unroutableIps = deviceIps;
            }
            else
            {
                // The classifier receives the parsed ips, and its Unroutable, Reason and
                // UnroutableIps fill the same three result fields as a device verdict would.
                var verdict = ZaltaTro.Core.Diagnostics.DnsAnswerClassifier.Classify(ips);
                unroutable = verdict.Unroutable;
                unroutableReason = verdict.Reason;
                unroutableIps = verdict.UnroutableIps;
            }

            // The remaining fields come straight from the body, each null when missing or
            // mistyped, independent of which verdict path ran.
            return new SwitchDnsResolveResult(
                Ok:         el.TryGetProperty("ok",        out var ok) && (ok.ValueKind  == System.Text.Json.JsonValueKind.True || ok.ValueKind  == System.Text.Json.JsonValueKind.False) ? ok.GetBoolean() : null,
                Hostname:   el.TryGetProperty("hostname",  out var h)  && h.ValueKind   == System.Text.Json.JsonValueKind.String ? h.GetString() : null,
                Ips:        ips,
                PrimaryIp:  el.TryGetProperty("primary_ip",out var p)  && p.ValueKind   == System.Text.Json.JsonValueKind.String ? p.GetString() : null,
                Source:     el.TryGetProperty("source",    out var src) && src.ValueKind == System.Text.Json.JsonValueKind.String ? src.GetString() : null,
                DeviceIp:   el.TryGetProperty("device_ip", out var di) && di.ValueKind  == System.Text.Json.JsonValueKind.String ? di.GetString() : null,
                Unroutable:        unroutable,
                UnroutableReason:  unroutableReason,
                UnroutableIps:     unroutableIps);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON reports a routable result with empty Ips and skips the classifier. Ok
            // being null is the sign that parsing failed.
            return new SwitchDnsResolveResult(null, null, Array.Empty<string>(), null, null, null,
                Unroutable: false, UnroutableReason: null, UnroutableIps: null);
        }
    }

    // ──────── Proxy Diagnostics ────────

    public async Task<SwitchProxyTestResult> ProxyTestAsync(int deviceId, SwitchProxyTestRequest request)
    {
        // target_url, proxy_host, proxy_port and timeout are always sent, even when a value is
        // null.
        var payload = new Dictionary<string, object?>
        {
            ["target_url"]  = request.TargetUrl,
            ["proxy_host"]  = request.ProxyHost,
            ["proxy_port"]  = request.ProxyPort,
            ["timeout"]     = request.Timeout,
        };
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/proxy-test")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // Unlike the other fallbacks, this one does not name the target, only the device and
            // the HTTP status.
            var msg = $"Proxy test failed for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // StatusCode is read from the body: it is the code the device reported for the proxied
            // request. It is separate from the manager's HTTP status, which was already checked
            // above.
            return new SwitchProxyTestResult(
                Ok:         el.TryGetProperty("ok",          out var ok) && (ok.ValueKind == System.Text.Json.JsonValueKind.True || ok.ValueKind == System.Text.Json.JsonValueKind.False) ? ok.GetBoolean() : null,
                Target:     el.TryGetProperty("target",      out var t)  && t.ValueKind  == System.Text.Json.JsonValueKind.String ? t.GetString()  : null,
                StatusCode: el.TryGetProperty("status_code", out var sc) && sc.ValueKind == System.Text.Json.JsonValueKind.Number ? sc.GetInt32()  : null,
                Proxy:      el.TryGetProperty("proxy",       out var p)  && p.ValueKind  == System.Text.Json.JsonValueKind.String ? p.GetString()  : null,
                DeviceIp:   el.TryGetProperty("device_ip",   out var di) && di.ValueKind == System.Text.Json.JsonValueKind.String ? di.GetString() : null,
                Message:    el.TryGetProperty("message",     out var m)  && m.ValueKind  == System.Text.Json.JsonValueKind.String ? m.GetString()  : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // The fallback text goes into Message, with Ok and StatusCode null.
            return new SwitchProxyTestResult(null, null, null, null, null, "Unexpected response format.");
        }
    }

    // ──────── Save Config to Flash ────────

    public async Task<SaveConfigResult> SaveConfigAsync(int deviceId)
    {
        // Asks the device to persist its running config to flash; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Post, $"/api/switch-config/{deviceId}/save-config");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to save config to flash for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Detail accepts any JSON kind and is cloned so it stays usable after parsing.
            // saved_to_flash and save_note are type-checked like other fields.
            return new SaveConfigResult(
                SavedToFlash: el.TryGetProperty("saved_to_flash", out var s) && (s.ValueKind == System.Text.Json.JsonValueKind.True || s.ValueKind == System.Text.Json.JsonValueKind.False) ? s.GetBoolean() : null,
                Detail:       el.TryGetProperty("detail",        out var d) ? d.Clone() : null,
                SaveNote:     el.TryGetProperty("save_note",     out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String ? n.GetString() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // All three fields are null on malformed JSON; no text marks the failure in this
            // result.
            return new SaveConfigResult(null, null, null);
        }
    }

    private static SyslogResult ParseSyslog(string body)
    {
        // Shared by the syslog GET and PUT. On malformed JSON the twelfth and last slot, Msg,
        // receives the fallback text and all settings are null.
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Each boolean requires a JSON true or false and each severity a number, so a device
            // that sends severities as strings yields nulls rather than errors.
            return new SyslogResult(
                LogState:     el.TryGetProperty("logState",     out var ls)  && (ls.ValueKind  == System.Text.Json.JsonValueKind.True || ls.ValueKind  == System.Text.Json.JsonValueKind.False) ? ls.GetBoolean()  : null,
                AggState:     el.TryGetProperty("aggState",     out var as_) && (as_.ValueKind == System.Text.Json.JsonValueKind.True || as_.ValueKind == System.Text.Json.JsonValueKind.False) ? as_.GetBoolean() : null,
                AggAgingTime: el.TryGetProperty("aggAgingTime", out var at)  && at.ValueKind   == System.Text.Json.JsonValueKind.Number ? at.GetInt32()             : null,
                ConsoleState: el.TryGetProperty("consoleState", out var cs)  && (cs.ValueKind  == System.Text.Json.JsonValueKind.True || cs.ValueKind  == System.Text.Json.JsonValueKind.False) ? cs.GetBoolean()  : null,
                RamState:     el.TryGetProperty("ramState",     out var rs)  && (rs.ValueKind  == System.Text.Json.JsonValueKind.True || rs.ValueKind  == System.Text.Json.JsonValueKind.False) ? rs.GetBoolean()  : null,
                FileState:    el.TryGetProperty("fileState",    out var fs)  && (fs.ValueKind  == System.Text.Json.JsonValueKind.True || fs.ValueKind  == System.Text.Json.JsonValueKind.False) ? fs.GetBoolean()  : null,
                ConsoleSev:   el.TryGetProperty("console_sev",  out var cv)  && cv.ValueKind   == System.Text.Json.JsonValueKind.Number ? cv.GetInt32()             : null,
                RamSev:       el.TryGetProperty("ram_sev",      out var rv)  && rv.ValueKind   == System.Text.Json.JsonValueKind.Number ? rv.GetInt32()             : null,
                FileSev:      el.TryGetProperty("file_sev",     out var fv)  && fv.ValueKind   == System.Text.Json.JsonValueKind.Number ? fv.GetInt32()             : null,
                Status:       el.TryGetProperty("status",       out var ss)  && ss.ValueKind   == System.Text.Json.JsonValueKind.String ? ss.GetString()            : null,
                MsgType:      el.TryGetProperty("msgType",      out var m)   && m.ValueKind    == System.Text.Json.JsonValueKind.String ? m.GetString()             : null,
                Msg:          el.TryGetProperty("msg",          out var msg) && msg.ValueKind  == System.Text.Json.JsonValueKind.String ? msg.GetString()           : null);
        }
        catch (System.Text.Json.JsonException) { return new SyslogResult(null, null, null, null, null, null, null, null, null, null, null, "Unexpected response format."); }
    }

    private static DnsResult ParseDns(string body)
    {
        // Shared by the DNS GET and PUT. Malformed JSON fills only Msg, the fifth argument.
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // state is read as a number and hostname as a string; each is null when absent or
            // mistyped.
            return new DnsResult(
                State:    el.TryGetProperty("state",    out var s) && s.ValueKind   == System.Text.Json.JsonValueKind.Number ? s.GetInt32()  : null,
                Hostname: el.TryGetProperty("hostname", out var h) && h.ValueKind   == System.Text.Json.JsonValueKind.String ? h.GetString() : null,
                Status:   el.TryGetProperty("status",   out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String ? st.GetString(): null,
                MsgType:  el.TryGetProperty("msgType",  out var m)  && m.ValueKind  == System.Text.Json.JsonValueKind.String ? m.GetString()  : null,
                Msg:      el.TryGetProperty("msg",      out var ms) && ms.ValueKind == System.Text.Json.JsonValueKind.String ? ms.GetString() : null);
        }
        catch (System.Text.Json.JsonException) { return new DnsResult(null, null, null, null, "Unexpected response format."); }
    }

    private static StpGlobalResult ParseStpGlobal(System.Text.Json.JsonElement g)
    {
        // Every line repeats the Object check, so an Undefined element (no "global" key) or a
        // non-object value yields six nulls instead of an exception.
        bool? enable = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("enable", out var e) && (e.ValueKind == System.Text.Json.JsonValueKind.True || e.ValueKind == System.Text.Json.JsonValueKind.False) ? e.GetBoolean() : null;
        // mode is a string here, while the other global values are numeric or boolean.
        string? mode      = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("mode",       out var m) && m.ValueKind   == System.Text.Json.JsonValueKind.String ? m.GetString()  : null;
        int? pri          = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("pri",        out var p) && p.ValueKind   == System.Text.Json.JsonValueKind.Number ? p.GetInt32()         : null;
        int? helloTime    = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("helloTime",  out var h) && h.ValueKind   == System.Text.Json.JsonValueKind.Number ? h.GetInt32()         : null;
        int? age          = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("age",        out var a) && a.ValueKind   == System.Text.Json.JsonValueKind.Number ? a.GetInt32()         : null;
        int? fwdDelay     = g.ValueKind == System.Text.Json.JsonValueKind.Object && g.TryGetProperty("fwdDelay",   out var f) && f.ValueKind   == System.Text.Json.JsonValueKind.Number ? f.GetInt32()         : null;
        return new StpGlobalResult(enable, mode, pri, helloTime, age, fwdDelay);
    }

    private static StpPortResult ParseStpPort(System.Text.Json.JsonElement p)
    {
        int? port            = p.TryGetProperty("port",            out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32() : null;
        // adminEdge is boolean but p2pAdminLink is numeric, so the two use different kind checks.
        bool? adminEdge      = p.TryGetProperty("adminEdge",       out var ae) && (ae.ValueKind == System.Text.Json.JsonValueKind.True || ae.ValueKind == System.Text.Json.JsonValueKind.False) ? ae.GetBoolean() : null;
        int? p2pAdminLink    = p.TryGetProperty("p2pAdminLink",    out var pa) && pa.ValueKind == System.Text.Json.JsonValueKind.Number ? pa.GetInt32() : null;
        return new StpPortResult(port, adminEdge, p2pAdminLink);
    }

    private static QosPortResult ParseQosPort(System.Text.Json.JsonElement p)
    {
        // cos is numeric, while state, remarkCos and remarkDscp are booleans; each is null on a
        // kind mismatch.
        int? port        = p.TryGetProperty("port",       out var pt)  && pt.ValueKind  == System.Text.Json.JsonValueKind.Number ? pt.GetInt32() : null;
        int? cos         = p.TryGetProperty("cos",        out var c)   && c.ValueKind   == System.Text.Json.JsonValueKind.Number ? c.GetInt32()  : null;
        bool? state      = p.TryGetProperty("state",      out var s)   && (s.ValueKind  == System.Text.Json.JsonValueKind.True || s.ValueKind == System.Text.Json.JsonValueKind.False) ? s.GetBoolean() : null;
        bool? remarkCos  = p.TryGetProperty("remarkCos",  out var rc)  && (rc.ValueKind == System.Text.Json.JsonValueKind.True || rc.ValueKind == System.Text.Json.JsonValueKind.False) ? rc.GetBoolean(): null;
        bool? remarkDscp = p.TryGetProperty("remarkDscp", out var rd)  && (rd.ValueKind == System.Text.Json.JsonValueKind.True || rd.ValueKind == System.Text.Json.JsonValueKind.False) ? rd.GetBoolean(): null;
        return new QosPortResult(port, cos, state, remarkCos, remarkDscp);
    }

    private static QosRateResult ParseQosRate(System.Text.Json.JsonElement r)
    {
        // One rate-limit row, with an enable flag and a numeric rate for each direction.
        int? port        = r.TryGetProperty("port",          out var pt)  && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32()  : null;
        bool? ingressOn  = r.TryGetProperty("ingressEnable", out var ie)  && (ie.ValueKind == System.Text.Json.JsonValueKind.True || ie.ValueKind == System.Text.Json.JsonValueKind.False) ? ie.GetBoolean() : null;
        int? ingressRate = r.TryGetProperty("ingressRate",   out var ir)  && ir.ValueKind == System.Text.Json.JsonValueKind.Number ? ir.GetInt32()  : null;
        bool? egressOn   = r.TryGetProperty("egressEnable",  out var ee)  && (ee.ValueKind == System.Text.Json.JsonValueKind.True || ee.ValueKind == System.Text.Json.JsonValueKind.False) ? ee.GetBoolean() : null;
        int? egressRate  = r.TryGetProperty("egressRate",    out var er)  && er.ValueKind == System.Text.Json.JsonValueKind.Number ? er.GetInt32()  : null;
        return new QosRateResult(port, ingressOn, ingressRate, egressOn, egressRate);
    }

    private static LldpResult ParseLldp(string body)
    {
        try
        {
            // Malformed JSON goes to the catch below, which returns null settings and no
            // neighbors.
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Manager LLDP route nests `prop` + `neighbors` under outer keys
            // (legacy shape kept for AirControl compat). Fall back to a flat
            // mapping if a future manager refactor drops the wrapper.
            var propEl = el.TryGetProperty("prop", out var p) ? p : el;
            // Neighbors are always read from the root, whether or not "prop" exists. localPort and
            // portId go through ToString, so a number arrives as its digits (3 becomes "3") and a
            // string as its text; chassisId and sysName must be JSON strings.
            var nbrs = new List<LldpNeighbor>();
            if (el.TryGetProperty("neighbors", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                    nbrs.Add(new LldpNeighbor(
                        LocalPort:  item.TryGetProperty("localPort",  out var lp) ? lp.ToString() : null,
                        ChassisId:  item.TryGetProperty("chassisId",  out var ci) && ci.ValueKind == System.Text.Json.JsonValueKind.String ? ci.GetString() : null,
                        PortId:     item.TryGetProperty("portId",     out var pi) ? pi.ToString() : null,
                        SysName:    item.TryGetProperty("sysName",    out var sn) && sn.ValueKind == System.Text.Json.JsonValueKind.String ? sn.GetString() : null,
                        Ttl:        item.TryGetProperty("ttl",        out var tt) && tt.ValueKind == System.Text.Json.JsonValueKind.Number ? tt.GetInt32() : null));

            // The settings come from propEl, which is "prop" when present and otherwise the root
            // itself. The Object check guards the TryGetProperty calls on that element.
            return new LldpResult(
                LldpStatus: propEl.ValueKind == System.Text.Json.JsonValueKind.Object && propEl.TryGetProperty("lldpStatus", out var ls) && (ls.ValueKind == System.Text.Json.JsonValueKind.True || ls.ValueKind == System.Text.Json.JsonValueKind.False) ? ls.GetBoolean() : null,
                TlvAdvIntv: propEl.ValueKind == System.Text.Json.JsonValueKind.Object && propEl.TryGetProperty("tlvAdvIntv", out var ti) && ti.ValueKind == System.Text.Json.JsonValueKind.Number ? ti.GetInt32()            : null,
                HoldMulti:  propEl.ValueKind == System.Text.Json.JsonValueKind.Object && propEl.TryGetProperty("holdMulti",  out var hm) && hm.ValueKind == System.Text.Json.JsonValueKind.Number ? hm.GetInt32()            : null,
                Neighbors:  nbrs);
        }
        catch (System.Text.Json.JsonException)
        {
            // An empty neighbor array rather than null, so callers can enumerate the result
            // without a check.
            return new LldpResult(null, null, null, Array.Empty<LldpNeighbor>());
        }
    }

    private static StormPortResult ParseStormPort(System.Text.Json.JsonElement p)
    {
        // Three enable flags pair with three numeric rates: bcEnable with broadcast, umcEnable
        // with unknownMC, uncEnable with unknownUC. action is a separate number.
        int? port       = p.TryGetProperty("port",       out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32()  : null;
        bool? bcEnable  = p.TryGetProperty("bcEnable",   out var be) && (be.ValueKind == System.Text.Json.JsonValueKind.True || be.ValueKind == System.Text.Json.JsonValueKind.False) ? be.GetBoolean() : null;
        int? broadcast  = p.TryGetProperty("broadcast",  out var b)  && b.ValueKind == System.Text.Json.JsonValueKind.Number ? b.GetInt32()         : null;
        bool? umcEnable = p.TryGetProperty("umcEnable",  out var ue) && (ue.ValueKind == System.Text.Json.JsonValueKind.True || ue.ValueKind == System.Text.Json.JsonValueKind.False) ? ue.GetBoolean() : null;
        int? unknownMC  = p.TryGetProperty("unknownMC",  out var u)  && u.ValueKind == System.Text.Json.JsonValueKind.Number ? u.GetInt32()         : null;
        bool? uncEnable = p.TryGetProperty("uncEnable",  out var ue2) && (ue2.ValueKind == System.Text.Json.JsonValueKind.True || ue2.ValueKind == System.Text.Json.JsonValueKind.False) ? ue2.GetBoolean() : null;
        int? unknownUC  = p.TryGetProperty("unknownUC",  out var u2) && u2.ValueKind == System.Text.Json.JsonValueKind.Number ? u2.GetInt32()        : null;
        int? action     = p.TryGetProperty("action",     out var a)  && a.ValueKind == System.Text.Json.JsonValueKind.Number ? a.GetInt32()         : null;
        return new StormPortResult(port, bcEnable, broadcast, umcEnable, unknownMC, uncEnable, unknownUC, action);
    }

    private static PortResult ParsePort(System.Text.Json.JsonElement p)
    {
        // port and descp are type-checked, so a non-numeric port yields null.
        int? port = p.TryGetProperty("port", out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32() : null;
        string? descp = p.TryGetProperty("descp", out var dp) && dp.ValueKind == System.Text.Json.JsonValueKind.String ? dp.GetString() : null;
        // adminStatus and operStatus must be JSON booleans to be read.
        bool? adminStatus = p.TryGetProperty("adminStatus", out var ad) && (ad.ValueKind == System.Text.Json.JsonValueKind.True || ad.ValueKind == System.Text.Json.JsonValueKind.False) ? ad.GetBoolean() : null;
        bool? operStatus = p.TryGetProperty("operStatus", out var os) && (os.ValueKind == System.Text.Json.JsonValueKind.True || os.ValueKind == System.Text.Json.JsonValueKind.False) ? os.GetBoolean() : null;
        // Speed, duplex, flow control and media go through ToString, so numeric codes and text
        // labels both come out as strings. For example, "adminSpeed":1000 gives AdminSpeed "1000".
        return new PortResult(
            Port: port, Descp: descp, AdminStatus: adminStatus, OperStatus: operStatus,
            AdminSpeed:   p.TryGetProperty("adminSpeed",   out var asp) ? asp.ToString() : null,
            AdminDuplex:  p.TryGetProperty("adminDuplex",  out var adx) ? adx.ToString() : null,
            AdminFlowCtrl:p.TryGetProperty("adminFlowCtrl",out var af)  ? af.ToString() : null,
            OperSpeed:    p.TryGetProperty("operSpeed",    out var os2)? os2.ToString() : null,
            OperDuplex:   p.TryGetProperty("operDuplex",   out var od) ? od.ToString() : null,
            Media:        p.TryGetProperty("media",        out var md) ? md.ToString() : null);
    }

    private static PoePortResult ParsePoePort(System.Text.Json.JsonElement p)
    {
        // The fields match the keys UpdatePoeAsync sends, with portType the only string.
        int? port = p.TryGetProperty("port", out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32() : null;
        bool? portEnable = p.TryGetProperty("portEnable", out var pe) && (pe.ValueKind == System.Text.Json.JsonValueKind.True || pe.ValueKind == System.Text.Json.JsonValueKind.False) ? pe.GetBoolean() : null;
        string? portType = p.TryGetProperty("portType", out var pyt) && pyt.ValueKind == System.Text.Json.JsonValueKind.String ? pyt.GetString() : null;
        int? portPowerLimit = p.TryGetProperty("portPowerLimit", out var pl) && pl.ValueKind == System.Text.Json.JsonValueKind.Number ? pl.GetInt32() : null;
        bool? portWatchDog = p.TryGetProperty("portWatchDog", out var pw) && (pw.ValueKind == System.Text.Json.JsonValueKind.True || pw.ValueKind == System.Text.Json.JsonValueKind.False) ? pw.GetBoolean() : null;
        return new PoePortResult(port, portEnable, portType, portPowerLimit, portWatchDog);
    }

    private static TimeResult ParseTime(string body)
    {
        try
        {
            // Shared by the time GET and PUT. Malformed JSON fills only Msg, the seventh argument.
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            int? sntp     = el.TryGetProperty("sntp",     out var s)  && s.ValueKind  == System.Text.Json.JsonValueKind.Number ? s.GetInt32()  : null;
            string? srv   = el.TryGetProperty("srvHost",  out var sh) && sh.ValueKind == System.Text.Json.JsonValueKind.String ? sh.GetString() : null;
            int? port     = el.TryGetProperty("port",     out var pt) && pt.ValueKind == System.Text.Json.JsonValueKind.Number ? pt.GetInt32()  : null;
            // timezone is read as a number; a string offset would read as null.
            int? tz       = el.TryGetProperty("timezone", out var tzEl) && tzEl.ValueKind == System.Text.Json.JsonValueKind.Number ? tzEl.GetInt32()  : null;
            // The four settings are positional, followed by the named status triple common to
            // write replies.
            return new TimeResult(sntp, srv, port, tz,
                Status:  el.TryGetProperty("status",  out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String ? st.GetString() : null,
                MsgType: el.TryGetProperty("msgType", out var m)  && m.ValueKind  == System.Text.Json.JsonValueKind.String ? m.GetString()  : null,
                Msg:     el.TryGetProperty("msg",     out var ms) && ms.ValueKind == System.Text.Json.JsonValueKind.String ? ms.GetString() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            return new TimeResult(null, null, null, null, null, null, "Unexpected response format.");
        }
    }

    /// <summary>
    /// Generic reader for the {status, msgType, msg} reply. The factory picks the result type, so
    /// one parser serves the port, PoE, LLDP, storm, STP, QoS, account, VLAN and MAC-aging writes.
    /// </summary>
    private static T ParseStatusResult<T>(string body, Func<string?, string?, string?, T> factory)
    {
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // For example, {"status":"ok","msg":"done"} calls the factory with ("ok", null,
            // "done").
            return factory(
                el.TryGetProperty("status",  out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String ? st.GetString() : null,
                el.TryGetProperty("msgType", out var mt) && mt.ValueKind == System.Text.Json.JsonValueKind.String ? mt.GetString() : null,
                el.TryGetProperty("msg",     out var m)  && m.ValueKind  == System.Text.Json.JsonValueKind.String ? m.GetString() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON still calls the factory, with the fallback text as msg, so a result
            // object is always returned.
            return factory(null, null, "Unexpected response format.");
        }
    }

    private static SysinfoResult ParseSysinfo(string body)
    {
        try
        {
            var el = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Arguments are positional, in the order hostname, sysDescr, sysName, location,
            // contact, status, msgType, msg.
            return new SysinfoResult(
                el.TryGetProperty("hostname", out var h)  && h.ValueKind  == System.Text.Json.JsonValueKind.String ? h.GetString()  : null,
                el.TryGetProperty("sysDescr", out var sd) && sd.ValueKind == System.Text.Json.JsonValueKind.String ? sd.GetString() : null,
                el.TryGetProperty("sysName",  out var sn) && sn.ValueKind == System.Text.Json.JsonValueKind.String ? sn.GetString() : null,
                el.TryGetProperty("location", out var l)  && l.ValueKind  == System.Text.Json.JsonValueKind.String ? l.GetString()  : null,
                el.TryGetProperty("contact",  out var c)  && c.ValueKind  == System.Text.Json.JsonValueKind.String ? c.GetString()  : null,
                el.TryGetProperty("status",   out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String ? st.GetString() : null,
                el.TryGetProperty("msgType",  out var mt) && mt.ValueKind == System.Text.Json.JsonValueKind.String ? mt.GetString() : null,
                el.TryGetProperty("msg",      out var m)  && m.ValueKind  == System.Text.Json.JsonValueKind.String ? m.GetString()  : null);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only the eighth slot, Msg, is set when the JSON is malformed.
            return new SysinfoResult(null, null, null, null, null, null, null, "Unexpected response format.");
        }
    }

    /// <summary>
    /// POST <c>/api/switch-config/{deviceId}/rollback/{versionId}</c> — push a
    /// previously-stored backup back to the device. The result lists the
    /// sections applied and the per-section errors.
    /// </summary>
    public async Task<RollbackResult> RollbackConfigAsync(int deviceId, int versionId)
    {
        // There is no request body; the device id and the stored version id both go in the path.
        var req = new HttpRequestMessage(HttpMethod.Post,
            $"/api/switch-config/{deviceId}/rollback/{versionId}");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The fallback names both ids, for example "Failed to roll back device 7 to config
            // version 42 (409)".
            var msg = $"Failed to roll back device {deviceId} to config version {versionId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            RolledBackToInfo? rolled = null;
            // rolled_back_to is read only when it is an object; otherwise the result holds null
            // for it.
            if (root.TryGetProperty("rolled_back_to", out var rb) && rb.ValueKind == JsonValueKind.Object)
            {
                rolled = new RolledBackToInfo(
                    Id:           rb.TryGetProperty("id",            out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : null,
                    Version:      rb.TryGetProperty("version",       out var v)  && v.ValueKind  == JsonValueKind.Number ? v.GetInt32()  : null,
                    VersionLabel: rb.TryGetProperty("version_label", out var l)  && l.ValueKind  == JsonValueKind.String ? l.GetString() : null);
            }
            // Only string entries count as applied sections. The ?? "" only satisfies the nullable
            // type, since these elements are already known to be strings.
            IReadOnlyList<string> applied = root.TryGetProperty("applied", out var ap) && ap.ValueKind == JsonValueKind.Array
                ? ap.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList()
                : new List<string>();
            var errs = new List<RollbackSectionError>();
            if (root.TryGetProperty("errors", out var errs1) && errs1.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in errs1.EnumerateArray())
                {
                    // Non-object entries in "errors" are skipped instead of becoming empty rows.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    errs.Add(new RollbackSectionError(
                        Section: item.TryGetProperty("section", out var sec) && sec.ValueKind == JsonValueKind.String ? sec.GetString() : null,
                        Error:   item.TryGetProperty("error",   out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() : null));
                }
            }
            // success stays null when absent, so a missing flag is distinct from an explicit
            // false.
            bool? success = root.TryGetProperty("success", out var sx) && (sx.ValueKind == JsonValueKind.True || sx.ValueKind == JsonValueKind.False)
                ? sx.GetBoolean() : null;
            return new RollbackResult(success, rolled, applied, errs);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null success and empty lists, with no message attached.
            return new RollbackResult(null, null, Array.Empty<string>(), Array.Empty<RollbackSectionError>());
        }
    }

    /// <summary>
    /// GET <c>/api/switch-config/{deviceId}/versions</c> — list the config
    /// versions the manager has stored for this device. Each entry carries
    /// id, version, source, label, author, active flag, creation time and
    /// the captured sections.
    /// </summary>
    public async Task<IReadOnlyList<ConfigVersionEntry>> GetConfigVersionsAsync(int deviceId)
    {
        // Lists the stored config versions for one device; there is no request body.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/switch-config/{deviceId}/versions");
        using var response = await _api.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to fetch config versions for device {deviceId} ({(int)response.StatusCode})";
            throw new SwitchConfigException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }
        try
        {
            var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
            var list = new List<ConfigVersionEntry>();
            // Only an array root yields entries; an object root returns an empty list.
            if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    // Sections keep only string entries, so [ "vlan", 3 ] becomes ["vlan"].
                    var sections = item.TryGetProperty("sections", out var secs) && secs.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? secs.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String).Select(x => x.GetString() ?? "").ToList()
                        : new List<string>();
                    // created_at stays as the raw string; no date parsing happens here. Each field
                    // is checked on its own, so an entry with a bad id is still listed.
                    list.Add(new ConfigVersionEntry(
                        Id:           item.TryGetProperty("id",            out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number ? id.GetInt32() : null,
                        Version:      item.TryGetProperty("version",       out var v)  && v.ValueKind  == System.Text.Json.JsonValueKind.Number ? v.GetInt32()  : null,
                        Source:       item.TryGetProperty("source",        out var s)  && s.ValueKind  == System.Text.Json.JsonValueKind.String ? s.GetString() : null,
                        VersionLabel: item.TryGetProperty("version_label", out var l)  && l.ValueKind  == System.Text.Json.JsonValueKind.String ? l.GetString() : null,
                        CreatedBy:    item.TryGetProperty("created_by",    out var cb) && cb.ValueKind == System.Text.Json.JsonValueKind.String ? cb.GetString() : null,
                        IsActive: item.TryGetProperty("is_active", out var iac) && (iac.ValueKind == System.Text.Json.JsonValueKind.True || iac.ValueKind == System.Text.Json.JsonValueKind.False)
                                ? iac.GetBoolean() : null,
                        CreatedAt:    item.TryGetProperty("created_at",    out var ca) && ca.ValueKind == System.Text.Json.JsonValueKind.String ? ca.GetString() : null,
                        Sections:     sections));
                }
            }
            return list;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON returns an empty list, which looks the same as a device with no
            // stored versions.
            return Array.Empty<ConfigVersionEntry>();
        }
    }

    /// <summary>
    /// Pull the operator-readable message out of an FenvoRixManager error
    /// envelope. The server emits FastAPI-shaped bodies with the message
    /// in any of these places:
    ///   - <c>detail</c> is a string                            (4xx/5xx errors: "..."),
    ///   - <c>detail.message</c>                                (dict detail),
    ///   - <c>detail[*].msg</c> are strings                    (422 validation arrays).
    /// Falls back to the caller-provided string if the body is empty
    /// or doesn't match any of these shapes.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // Any JSON failure, including an empty body, falls through to the fallback. For example,
        // body "" with fallback "Failed to reboot device (502)" returns that fallback unchanged.
        try
        {
            var root = System.Text.Json.JsonDocument.Parse(body).RootElement;
            // Without a "detail" key there is nothing to pull out, so the fallback is used.
            if (root.TryGetProperty("detail", out var detail))
            {
                // Examples: {"detail":"Device offline"} gives "Device offline";
                // {"detail":{"message":"busy"}} gives "busy"; {"detail":[{"msg":"a"},{"msg":"b"}]}
                // gives "a; b". Array items without a string msg are skipped, and any other detail
                // kind gives null.
                string? msg = detail.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Object => detail.TryGetProperty("message", out var inner) ? inner.GetString() : null,
                    System.Text.Json.JsonValueKind.String => detail.GetString(),
                    System.Text.Json.JsonValueKind.Array  => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == System.Text.Json.JsonValueKind.Object
                              && item.TryGetProperty("msg", out var m)
                              && m.ValueKind == System.Text.Json.JsonValueKind.String
                            ? m.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s)))!,
                    _ => null,
                };
                // An empty string counts as no message, so an array whose items all lack msg joins
                // to "" and the fallback is used.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (System.Text.Json.JsonException) { }
        // Reached for malformed JSON, a missing detail, or a detail that yields no text, so the
        // caller's status-bearing message is always the last resort.
        return fallback;
    }

}

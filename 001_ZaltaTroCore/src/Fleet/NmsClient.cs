/*
 * Wraps a REST backend for network management into typed C# results, covering SNMP polling and
 * credentials, alarms, traps, syslog, performance data, reports and self-healing rules. Most
 * readers send a GET through GetJsonAsync, which turns a failed HTTP status into a synthetic
 * {"status":"error","message":...} object so that IsErrorShape can route it to the result type's
 * Empty factory. The remaining readers call the API client directly and report failures as "HTTP
 * <code>" text or, through TryExtractDetailMessage, as the server's detail field. Writes go
 * through SendActionAsync or SendHealingRuleActionAsync, which fold each response into a success
 * or failure result. Parsing is lenient: absent optional keys fall back to empty strings, zeros,
 * nulls or fixed defaults, while a few keys such as "id", "index" or "device_id" are read with
 * GetProperty and must be present.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Concrete <see cref="INmsClient"/> implementation backed by
/// <see cref="FenvoRixApiClient"/>.
/// </summary>
public class NmsClient : INmsClient
{
    /// <summary>
    /// Every request is sent through this one client. The class holds no other state, so no method
    /// relies on another having been called first.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public NmsClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    // ------------------------------------------------------------------
    // SNMP
    // ------------------------------------------------------------------

    public async Task<SnmpSystemInfo> GetSystemAsync(int deviceId)
    {
        // GetJsonAsync returns failed requests as an error-shaped object rather than throwing, so
        // the check below must run before any field is read.
        var data = await GetJsonAsync($"/api/snmp/system/{deviceId}");
        if (IsErrorShape(data, out var err))
            return SnmpSystemInfo.Empty(err);

        // Each string field treats a missing key and a JSON null alike, because GetString returns
        // null for a null value and ?? turns it into empty text. Model alone keeps null, both when
        // its key is absent and when its value is null.
        return new SnmpSystemInfo(
            Description: data.TryGetProperty("description", out var d) ? d.GetString() ?? string.Empty : string.Empty,
            SysObjectId: data.TryGetProperty("sysObjectID", out var o) ? o.GetString() ?? string.Empty : string.Empty,
            Model: data.TryGetProperty("model", out var m) ? m.GetString() : null,
            Uptime: data.TryGetProperty("uptime", out var u) ? u.GetString() ?? string.Empty : string.Empty,
            Name: data.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
            Contact: data.TryGetProperty("contact", out var c) ? c.GetString() ?? string.Empty : string.Empty,
            Location: data.TryGetProperty("location", out var l) ? l.GetString() ?? string.Empty : string.Empty);
    }

    public async Task<IReadOnlyList<SnmpPort>> GetPortsAsync(int deviceId)
    {
        var data = await GetJsonAsync($"/api/snmp/ports/{deviceId}");
        // The ports route is read as a bare array. An error object from GetJsonAsync is not an
        // array, so any failure, including the synthetic one, ends up as an empty list and its
        // message is dropped.
        if (data.ValueKind != JsonValueKind.Array)
            return Array.Empty<SnmpPort>();

        var result = new List<SnmpPort>();
        foreach (var item in data.EnumerateArray())
        {
            // index is required: GetProperty throws KeyNotFoundException when it is missing, which
            // aborts the whole call rather than skipping one port. A missing speed becomes 0.
            result.Add(new SnmpPort(
                Index: item.GetProperty("index").GetInt32(),
                Name: item.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
                Status: item.TryGetProperty("status", out var s) ? s.GetString() ?? string.Empty : string.Empty,
                Speed: item.TryGetProperty("speed", out var sp) ? sp.GetInt64() : 0L));
        }
        return result;
    }

    public async Task<IReadOnlyList<SnmpPortTraffic>> GetTrafficAsync(int deviceId)
    {
        var data = await GetJsonAsync($"/api/snmp/traffic/{deviceId}");
        // Same bare-array contract as GetPortsAsync, so errors also yield an empty list here.
        if (data.ValueKind != JsonValueKind.Array)
            return Array.Empty<SnmpPortTraffic>();

        var result = new List<SnmpPortTraffic>();
        foreach (var item in data.EnumerateArray())
        {
            // Octet counters are read as Int64 and passed on as sent. An absent counter becomes 0,
            // which a consumer cannot tell apart from a real zero.
            result.Add(new SnmpPortTraffic(
                Index: item.GetProperty("index").GetInt32(),
                InOctets: item.TryGetProperty("in_octets", out var i) ? i.GetInt64() : 0L,
                OutOctets: item.TryGetProperty("out_octets", out var o) ? o.GetInt64() : 0L));
        }
        return result;
    }

    public async Task<SnmpPoeStatus> GetPoeAsync(int deviceId)
    {
        var data = await GetJsonAsync($"/api/snmp/poe/{deviceId}");
        // PoE failure can arrive in two forms. The standard envelope, including GetJsonAsync's
        // synthetic one, is checked first; then a plain top-level "error" string is checked, and a
        // null value there falls back to a fixed message.
        if (IsErrorShape(data, out var err))
            return SnmpPoeStatus.Empty(err);

        if (data.TryGetProperty("error", out var plainError))
            return SnmpPoeStatus.Empty(plainError.GetString() ?? "Unknown PoE error");

        var ports = new List<SnmpPoePort>();
        // A missing "ports" key leaves the list empty. When present it must be an array, because
        // EnumerateArray throws on any other kind.
        if (data.TryGetProperty("ports", out var portsElem))
        {
            foreach (var item in portsElem.EnumerateArray())
            {
                // Unlike GetPortsAsync, the PoE port index is read as a string, and it is still
                // required. Enabled is true only when the key exists and holds true.
                ports.Add(new SnmpPoePort(
                    Index: item.GetProperty("index").GetString() ?? string.Empty,
                    Enabled: item.TryGetProperty("enabled", out var e) && e.GetBoolean(),
                    Detection: item.TryGetProperty("detection", out var det) ? det.GetString() ?? string.Empty : string.Empty));
            }
        }

        // TotalPowerMw defaults to 0 when absent.
        return new SnmpPoeStatus(
            TotalPowerMw: data.TryGetProperty("total_power_mw", out var p) ? p.GetInt64() : 0L,
            Ports: ports);
    }

    // ------------------------------------------------------------------
    // Alarms
    // ------------------------------------------------------------------

    public async Task<AlarmsResult> GetAlarmsAsync(int? deviceId = null, string? severity = null)
    {
        var parts = new List<string>();
        if (deviceId.HasValue) parts.Add($"device_id={deviceId.Value}");
        if (!string.IsNullOrEmpty(severity)) parts.Add($"severity={Uri.EscapeDataString(severity)}");
        // The ? is added only when at least one filter exists. For example, deviceId 5 with
        // severity "critical" gives /api/fault/alarms?device_id=5&severity=critical, and both
        // omitted give the bare path. An empty severity string counts as omitted, and the
        // free-text severity is escaped while the integer id is not.
        var path = parts.Count > 0 ? "/api/fault/alarms?" + string.Join("&", parts) : "/api/fault/alarms";

        var data = await GetJsonAsync(path);
        if (IsErrorShape(data, out var err))
            return AlarmsResult.Empty(err);

        var alarms = new List<AlarmEntry>();
        // A missing "alarms" key yields an empty list, not an error.
        if (data.TryGetProperty("alarms", out var alarmsElem))
        {
            foreach (var item in alarmsElem.EnumerateArray())
            {
                // Only "id" is required. device_id falls back to 0, Severity to empty text and
                // both booleans to false, while every other text field stays null when absent.
                alarms.Add(new AlarmEntry(
                    Id: item.GetProperty("id").GetInt32(),
                    DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                    DeviceName: item.TryGetProperty("device_name", out var dn) ? dn.GetString() : null,
                    DeviceIp: item.TryGetProperty("device_ip", out var dip) ? dip.GetString() : null,
                    AlarmType: item.TryGetProperty("alarm_type", out var at) ? at.GetString() : null,
                    Severity: item.TryGetProperty("severity", out var sev) ? sev.GetString() ?? string.Empty : string.Empty,
                    Message: item.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    Source: item.TryGetProperty("source", out var src) ? src.GetString() : null,
                    Acknowledged: item.TryGetProperty("acknowledged", out var ack) && ack.GetBoolean(),
                    AcknowledgedBy: item.TryGetProperty("acknowledged_by", out var ackBy) ? ackBy.GetString() : null,
                    AcknowledgedAt: item.TryGetProperty("acknowledged_at", out var ackAt) ? ackAt.GetString() : null,
                    Cleared: item.TryGetProperty("cleared", out var cl) && cl.GetBoolean(),
                    ClearedAt: item.TryGetProperty("cleared_at", out var claAt) ? claAt.GetString() : null,
                    CreatedAt: item.TryGetProperty("created_at", out var crAt) ? crAt.GetString() : null));
            }
        }

        // When the server omits "total", the number of parsed alarms is used, so Total equals
        // Alarms.Count. When present it is taken as sent and need not match the list length.
        var total = data.TryGetProperty("total", out var totEl) ? totEl.GetInt32() : alarms.Count;
        return new AlarmsResult(Alarms: alarms, Total: total);
    }

    public async Task<FaultActionResult> AcknowledgeAlarmAsync(int alarmId)
    {
        // A bodiless POST; the outcome depends on both the HTTP status and the body's error
        // envelope, as decided in SendActionAsync.
        return await PostActionAsync($"/api/fault/alarms/{alarmId}/acknowledge");
    }

    public async Task<FaultActionResult> ClearAlarmAsync(int alarmId)
    {
        return await PostActionAsync($"/api/fault/alarms/{alarmId}/clear");
    }

    // ------------------------------------------------------------------
    // Traps
    // ------------------------------------------------------------------

    public async Task<TrapsResult> GetTrapsAsync(int? deviceId = null, string? severity = null)
    {
        var parts = new List<string>();
        if (deviceId.HasValue) parts.Add($"device_id={deviceId.Value}");
        if (!string.IsNullOrEmpty(severity)) parts.Add($"severity={Uri.EscapeDataString(severity)}");
        // The filter query is built exactly as in GetAlarmsAsync, against the traps route.
        var path = parts.Count > 0 ? "/api/fault/traps?" + string.Join("&", parts) : "/api/fault/traps";

        var data = await GetJsonAsync(path);
        if (IsErrorShape(data, out var err))
            return TrapsResult.Empty(err);

        var traps = new List<TrapEntry>();
        if (data.TryGetProperty("traps", out var trapsElem))
        {
            foreach (var item in trapsElem.EnumerateArray())
            {
                // Only "id" is required. Varbinds are kept as raw JSON text rather than parsed,
                // and both an explicit null and a missing key give null.
                traps.Add(new TrapEntry(
                    Id: item.GetProperty("id").GetInt32(),
                    DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                    SourceIp: item.TryGetProperty("source_ip", out var ip) ? ip.GetString() : null,
                    TrapOid: item.TryGetProperty("trap_oid", out var oid) ? oid.GetString() : null,
                    Varbinds: item.TryGetProperty("varbinds", out var vb) && vb.ValueKind != JsonValueKind.Null
                        ? vb.GetRawText()
                        : null,
                    Severity: item.TryGetProperty("severity", out var sev) ? sev.GetString() ?? string.Empty : string.Empty,
                    Acknowledged: item.TryGetProperty("acknowledged", out var ack) && ack.GetBoolean(),
                    CreatedAt: item.TryGetProperty("created_at", out var cra) ? cra.GetString() : null));
            }
        }

        // Falls back to the parsed trap count when "total" is absent.
        var total = data.TryGetProperty("total", out var totEl) ? totEl.GetInt32() : traps.Count;
        return new TrapsResult(Traps: traps, Total: total);
    }

    public async Task<TrapStats> GetTrapStatsAsync()
    {
        // Stats bypass GetJsonAsync. A non-success status becomes text such as "HTTP 503" without
        // reading the body, and a 2xx body that is not valid JSON throws from JsonDocument.Parse.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/fault/traps/stats");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return TrapStats.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Every counter defaults to 0 when absent, so a missing key reads the same as a zero
        // count.
        return new TrapStats(
            Total: root.TryGetProperty("total", out var t) ? t.GetInt32() : 0,
            Unacknowledged: root.TryGetProperty("unacknowledged", out var u) ? u.GetInt32() : 0,
            Critical: root.TryGetProperty("critical", out var c) ? c.GetInt32() : 0,
            Last24h: root.TryGetProperty("last_24h", out var l24) ? l24.GetInt32() : 0,
            Last7d: root.TryGetProperty("last_7d", out var l7) ? l7.GetInt32() : 0);
    }

    public async Task<FaultActionResult> AcknowledgeTrapAsync(int trapId)
    {
        return await PostActionAsync($"/api/fault/traps/{trapId}/acknowledge");
    }

    public async Task<FaultActionResult> DeleteTrapAsync(int trapId)
    {
        // Uses the DELETE verb but shares SendActionAsync's success and error handling with the
        // POST actions.
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/fault/traps/{trapId}");
        return await SendActionAsync(request);
    }

    // ------------------------------------------------------------------
    // Syslog
    // ------------------------------------------------------------------

    public async Task<SyslogResult> GetSyslogAsync(int? deviceId = null, int? severity = null, string? search = null)
    {
        var parts = new List<string>();
        if (deviceId.HasValue) parts.Add($"device_id={deviceId.Value}");
        if (severity.HasValue) parts.Add($"severity={severity.Value}");
        if (!string.IsNullOrEmpty(search)) parts.Add("search=" + Uri.EscapeDataString(search));
        // Severity here is an integer level, unlike the string severity used for alarms and traps,
        // so it is written unescaped. The search text is escaped, so "link down" becomes
        // search=link%20down. With deviceId 3 and severity 4 the path is
        // /api/fault/syslog?device_id=3&severity=4.
        var path = parts.Count > 0 ? "/api/fault/syslog?" + string.Join("&", parts) : "/api/fault/syslog";

        var data = await GetJsonAsync(path);
        if (IsErrorShape(data, out var err))
            return SyslogResult.Empty(err);

        var entries = new List<SyslogEntry>();
        if (data.TryGetProperty("entries", out var entriesElem))
        {
            foreach (var item in entriesElem.EnumerateArray())
            {
                // Facility and Severity are checked for JSON null before GetInt32, which throws on
                // a null value. Both end up null when missing or null.
                entries.Add(new SyslogEntry(
                    Id: item.GetProperty("id").GetInt32(),
                    DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                    SourceIp: item.TryGetProperty("source_ip", out var ip) ? ip.GetString() : null,
                    Facility: item.TryGetProperty("facility", out var fac) && fac.ValueKind != JsonValueKind.Null ? fac.GetInt32() : null,
                    Severity: item.TryGetProperty("severity", out var sev) && sev.ValueKind != JsonValueKind.Null ? sev.GetInt32() : null,
                    SeverityName: item.TryGetProperty("severity_name", out var sn) ? sn.GetString() : null,
                    Hostname: item.TryGetProperty("hostname", out var hn) ? hn.GetString() : null,
                    AppName: item.TryGetProperty("app_name", out var an) ? an.GetString() : null,
                    Message: item.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                    CreatedAt: item.TryGetProperty("created_at", out var cra) ? cra.GetString() : null));
            }
        }

        // Falls back to the number of parsed entries when "total" is absent.
        var total = data.TryGetProperty("total", out var totEl) ? totEl.GetInt32() : entries.Count;
        return new SyslogResult(Entries: entries, Total: total);
    }
    // ------------------------------------------------------------------
    // SNMP management
    // ------------------------------------------------------------------

    public async Task<SnmpCredentialsResult> GetCredentialsAsync()
    {
        var data = await GetJsonAsync("/api/snmp/credentials");
        if (IsErrorShape(data, out var err))
            return SnmpCredentialsResult.Empty(err);

        var credentials = new List<SnmpCredential>();
        // Each item goes through ParseCredential, the same parser used for the single-device
        // lookup, so both views share the same defaults.
        if (data.TryGetProperty("credentials", out var credsElem))
            foreach (var item in credsElem.EnumerateArray())
                credentials.Add(ParseCredential(item));

        // Falls back to the parsed credential count when "total" is absent.
        var total = data.TryGetProperty("total", out var totEl) ? totEl.GetInt32() : credentials.Count;
        return new SnmpCredentialsResult(credentials, total);
    }

    public async Task<SnmpCredential?> GetCredentialAsync(int deviceId)
    {
        // Not routed through GetJsonAsync, so that 404 can be told apart from other failures. A
        // missing credential returns null, while any other failure status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/snmp/credentials/{deviceId}");
        var response = await _api.SendAsync(request);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        // The root must be an object carrying device_id, or ParseCredential throws.
        return ParseCredential(doc.RootElement);
    }

    public async Task<FaultActionResult> SaveCredentialAsync(SnmpCredentialWrite credential)
    {
        // Every field is sent, including nulls, which System.Text.Json writes as JSON null under
        // default options. The secrets written here, such as the v3 passwords, are never read back
        // by ParseCredential.
        var body = new Dictionary<string, object?>
        {
            ["device_id"] = credential.DeviceId,
            ["version"] = credential.Version,
            ["community_ro"] = credential.CommunityRo,
            ["community_rw"] = credential.CommunityRw,
            ["v3_username"] = credential.V3Username,
            ["v3_auth_protocol"] = credential.V3AuthProtocol,
            ["v3_auth_password"] = credential.V3AuthPassword,
            ["v3_priv_protocol"] = credential.V3PrivProtocol,
            ["v3_priv_password"] = credential.V3PrivPassword,
            ["v3_security_level"] = credential.V3SecurityLevel,
            ["v3_context_engine_id"] = credential.V3ContextEngineId,
            ["port"] = credential.Port,
            ["poll_interval"] = credential.PollInterval,
            ["enabled"] = credential.Enabled,
        };
        // Serialised to UTF-8 JSON text with an explicit application/json content type.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/snmp/credentials")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // A 2xx reply still fails if its body is the error envelope.
        return await SendActionAsync(request);
    }

    public async Task<FaultActionResult> DeleteCredentialAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/snmp/credentials/{deviceId}");
        return await SendActionAsync(request);
    }

    public async Task<SnmpTestConnectionResult> TestConnectionAsync(SnmpConnectivityParams connectivity)
    {
        // Starts from the shared connectivity fields and adds the target ip, the SNMP version and
        // the v3 context engine id. DiscoverAsync adds only ip, and ScanAsync adds only ip_range.
        var body = BuildConnectivityBody(connectivity);
        body["ip"] = connectivity.Ip;
        body["version"] = connectivity.Version;
        body["v3_context_engine_id"] = connectivity.V3ContextEngineId;

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/snmp/test-connection")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        // An HTTP failure throws. An SNMP-level failure arrives in a successful response with
        // success false and an error text.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // success is false unless the key exists and is true. sys_name and error are checked for
        // JSON null before reading, so either can come back null.
        var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
        var sysName = root.TryGetProperty("sys_name", out var sn) && sn.ValueKind != JsonValueKind.Null ? sn.GetString() : null;
        var error = root.TryGetProperty("error", out var er) && er.ValueKind != JsonValueKind.Null ? er.GetString() : null;
        return new SnmpTestConnectionResult(success, sysName, error);
    }

    public async Task<SnmpDiscoverResult> DiscoverAsync(SnmpConnectivityParams connectivity)
    {
        var body = BuildConnectivityBody(connectivity);
        // Discovery sends only the shared fields plus ip, with no version, because the reply
        // reports which versions answered.
        body["ip"] = connectivity.Ip;

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/snmp/discover")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var versions = new List<string>();
        // Null entries in snmp_versions are skipped, so the list holds only strings. A missing key
        // leaves it empty.
        if (root.TryGetProperty("snmp_versions", out var versElem))
            foreach (var v in versElem.EnumerateArray())
            {
                var s = v.GetString();
                if (s is not null) versions.Add(s);
            }

        // The per-version details under v2c and v3 are kept as raw JSON text, and are null when
        // missing or null. Port defaults to 0 when absent.
        return new SnmpDiscoverResult(
            Ip: root.TryGetProperty("ip", out var ip) ? ip.GetString() ?? string.Empty : string.Empty,
            Port: root.TryGetProperty("port", out var p) ? p.GetInt32() : 0,
            SnmpVersions: versions,
            V2cRaw: root.TryGetProperty("v2c", out var v2c) && v2c.ValueKind != JsonValueKind.Null ? v2c.GetRawText() : null,
            V3Raw: root.TryGetProperty("v3", out var v3) && v3.ValueKind != JsonValueKind.Null ? v3.GetRawText() : null,
            Recommended: root.TryGetProperty("recommended", out var rec) && rec.ValueKind != JsonValueKind.Null ? rec.GetString() : null);
    }

    public async Task<SnmpScanResult> ScanAsync(string ipRange, SnmpConnectivityParams connectivity,
        CancellationToken cancellationToken = default)
    {
        var body = BuildConnectivityBody(connectivity);
        // The range text is passed through unchanged in the body.
        body["ip_range"] = ipRange;

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/snmp/scan")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // The cancellation token reaches only SendAsync; reading the response body afterwards does
        // not observe it.
        var response = await _api.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body's detail field is preferred as the message, so {"detail":"Invalid range"}
            // gives "Invalid range". A non-JSON or detail-less body falls back to text such as
            // "HTTP 400".
            var err = TryExtractDetailMessage(await response.Content.ReadAsStringAsync());
            return SnmpScanResult.Empty(err ?? $"HTTP {(int)response.StatusCode}");
        }
        // default here is the default JsonDocumentOptions, the same parsing as the single-argument
        // overload.
        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync(), default).RootElement;

        var devices = new List<SnmpScanDevice>();
        if (root.TryGetProperty("devices", out var devicesElem))
            foreach (var item in devicesElem.EnumerateArray())
                devices.Add(new SnmpScanDevice(
                    item.TryGetProperty("ip", out var ip) ? ip.GetString() ?? string.Empty : string.Empty,
                    item.TryGetProperty("sys_name", out var sn) && sn.ValueKind != JsonValueKind.Null ? sn.GetString() : null,
                    item.TryGetProperty("version", out var ver) ? ver.GetString() ?? string.Empty : string.Empty,
                    item.TryGetProperty("engine_id", out var eid) && eid.ValueKind != JsonValueKind.Null ? eid.GetString() : null));

        var scanned = root.TryGetProperty("scanned", out var sc) ? sc.GetInt32() : 0;
        // scanned defaults to 0, but found falls back to the number of devices parsed. A response
        // without counts therefore reports found as the list length and scanned as 0.
        var found = root.TryGetProperty("found", out var fo) ? fo.GetInt32() : devices.Count;
        return new SnmpScanResult(scanned, found, devices);
    }

    public async Task<TrafficHistoryResult> GetTrafficHistoryAsync(int deviceId, int hours = 24)
    {
        // hours is an int, so it goes into the query without escaping. Failures become an Empty
        // result through the error envelope.
        var data = await GetJsonAsync($"/api/snmp/metrics/{deviceId}/traffic-history?hours={hours}");
        if (IsErrorShape(data, out var err))
            return TrafficHistoryResult.Empty(err);

        var history = new List<TrafficHistoryEntry>();
        if (data.TryGetProperty("history", out var hist))
            foreach (var item in hist.EnumerateArray())
                history.Add(new TrafficHistoryEntry(
                    Ts: item.TryGetProperty("ts", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                    PortsRaw: item.TryGetProperty("ports", out var p) ? p.GetRawText() : "{}"));

        return new TrafficHistoryResult(history);
    }

    public async Task<PortStatusHistoryResult> GetPortStatusHistoryAsync(int deviceId, int hours = 24)
    {
        // Same shape and handling as GetTrafficHistoryAsync, against the port-status route.
        var data = await GetJsonAsync($"/api/snmp/metrics/{deviceId}/port-status-history?hours={hours}");
        if (IsErrorShape(data, out var err))
            return PortStatusHistoryResult.Empty(err);

        var history = new List<PortStatusHistoryEntry>();
        if (data.TryGetProperty("history", out var hist))
            foreach (var item in hist.EnumerateArray())
                history.Add(new PortStatusHistoryEntry(
                    Ts: item.TryGetProperty("ts", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                    PortsRaw: item.TryGetProperty("ports", out var p) ? p.GetRawText() : "{}"));

        return new PortStatusHistoryResult(history);
    }

    // ------------------------------------------------------------------
    // Performance monitoring
    // ------------------------------------------------------------------

    public async Task<DashboardStatsResult> GetDashboardStatsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/performance/dashboard");
        var response = await _api.SendAsync(request);
        // Failures become "HTTP <code>" without reading any detail from the body.
        if (!response.IsSuccessStatusCode)
            return DashboardStatsResult.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var topPorts = new List<DashboardTopPort>();
        // top_ports and device_summary are both optional arrays. Missing numbers become 0.0 and
        // missing text becomes empty.
        if (root.TryGetProperty("top_ports", out var tp))
            foreach (var item in tp.EnumerateArray())
                topPorts.Add(new DashboardTopPort(
                    DeviceName: item.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? string.Empty : string.Empty,
                    PortName: item.TryGetProperty("port_name", out var pn) ? pn.GetString() ?? string.Empty : string.Empty,
                    InMbps: item.TryGetProperty("in_mbps", out var i) ? i.GetDouble() : 0.0,
                    OutMbps: item.TryGetProperty("out_mbps", out var o) ? o.GetDouble() : 0.0,
                    TotalMbps: item.TryGetProperty("total_mbps", out var t) ? t.GetDouble() : 0.0));

        var deviceSummary = new List<DashboardDeviceSummary>();
        if (root.TryGetProperty("device_summary", out var ds))
            foreach (var item in ds.EnumerateArray())
                deviceSummary.Add(new DashboardDeviceSummary(
                    DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                    DeviceName: item.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? string.Empty : string.Empty,
                    DeviceIp: item.TryGetProperty("device_ip", out var ip) ? ip.GetString() ?? string.Empty : string.Empty,
                    Status: item.TryGetProperty("status", out var st) ? st.GetString() ?? string.Empty : string.Empty,
                    InMbps: item.TryGetProperty("in_mbps", out var i) ? i.GetDouble() : 0.0,
                    OutMbps: item.TryGetProperty("out_mbps", out var o) ? o.GetDouble() : 0.0));

        // Averages for CPU and memory stay null when missing or null, unlike the totals, which
        // default to 0.
        return new DashboardStatsResult(
            TotalDevices: root.TryGetProperty("total_devices", out var td) ? td.GetInt32() : 0,
            OnlineDevices: root.TryGetProperty("online_devices", out var od) ? od.GetInt32() : 0,
            TotalInMbps: root.TryGetProperty("total_in_mbps", out var ti) ? ti.GetDouble() : 0.0,
            TotalOutMbps: root.TryGetProperty("total_out_mbps", out var to) ? to.GetDouble() : 0.0,
            AvgCpuPct: root.TryGetProperty("avg_cpu_pct", out var cpu) && cpu.ValueKind != JsonValueKind.Null ? cpu.GetDouble() : null,
            AvgMemoryPct: root.TryGetProperty("avg_memory_pct", out var mem) && mem.ValueKind != JsonValueKind.Null ? mem.GetDouble() : null,
            TopPorts: topPorts,
            DeviceSummary: deviceSummary);
    }

    public async Task<TopTalkersResult> GetTopTalkersAsync(int limit = 10)
    {
        // limit goes into the query unchanged, 10 by default.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/performance/top-talkers?limit={limit}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return TopTalkersResult.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // This route returns a bare array. Any other root, such as an object, is reported as
        // "Unexpected response shape" rather than as an empty list.
        if (root.ValueKind != JsonValueKind.Array)
            return TopTalkersResult.Empty("Unexpected response shape");

        var talkers = new List<TopTalker>();
        foreach (var item in root.EnumerateArray())
            talkers.Add(new TopTalker(
                DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                DeviceName: item.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? string.Empty : string.Empty,
                DeviceIp: item.TryGetProperty("device_ip", out var ip) ? ip.GetString() ?? string.Empty : string.Empty,
                PortIndex: item.TryGetProperty("port_index", out var pi) ? pi.GetInt32() : 0,
                PortName: item.TryGetProperty("port_name", out var pn) ? pn.GetString() ?? string.Empty : string.Empty,
                InMbps: item.TryGetProperty("in_mbps", out var i) ? i.GetDouble() : 0.0,
                OutMbps: item.TryGetProperty("out_mbps", out var o) ? o.GetDouble() : 0.0,
                TotalMbps: item.TryGetProperty("total_mbps", out var t) ? t.GetDouble() : 0.0));
        return new TopTalkersResult(talkers);
    }

    public async Task<TrafficAnalysisHistoryResult> GetTrafficAnalysisHistoryAsync(int? deviceId, int hours = 24, string resolution = "auto")
    {
        // The query always carries hours and resolution, and device_id is appended only when
        // given. For example, deviceId 7, hours 6 and the default resolution give
        // /api/performance/history?hours=6&resolution=auto&device_id=7.
        var path = $"?hours={hours}&resolution={Uri.EscapeDataString(resolution)}";
        if (deviceId.HasValue) path += $"&device_id={deviceId.Value}";
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/performance/history" + path);
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return TrafficAnalysisHistoryResult.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var history = new List<HistoryDataPoint>();
        if (root.TryGetProperty("history", out var hist))
            foreach (var item in hist.EnumerateArray())
                history.Add(new HistoryDataPoint(
                    Timestamp: item.TryGetProperty("timestamp", out var ts) ? ts.GetString() ?? string.Empty : string.Empty,
                    InMbps: item.TryGetProperty("in_mbps", out var i) ? i.GetDouble() : 0.0,
                    OutMbps: item.TryGetProperty("out_mbps", out var o) ? o.GetDouble() : 0.0));
        return new TrafficAnalysisHistoryResult(history);
    }

    public async Task<PerformanceReportBlob> GenerateReportAsync(PerformanceReportParams parameters)
    {
        // GET with query params; the server returns the generated file directly.
        var path = "?report_type=" + Uri.EscapeDataString(parameters.ReportType);
        // ReportType is required, since Uri.EscapeDataString throws on null. The optional device
        // and dates are appended only when present and non-empty, and the dates are escaped text
        // passed on as given.
        if (parameters.DeviceId.HasValue) path += $"&device_id={parameters.DeviceId.Value}";
        if (!string.IsNullOrEmpty(parameters.StartDate)) path += "&start_date=" + Uri.EscapeDataString(parameters.StartDate!);
        if (!string.IsNullOrEmpty(parameters.EndDate)) path += "&end_date=" + Uri.EscapeDataString(parameters.EndDate!);
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/performance/report" + path);
        var response = await _api.SendAsync(request);
        // The success body is a file, so failure is judged by status alone; only then is the body
        // checked for a JSON detail message.
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync();
            return PerformanceReportBlob.Empty(TryExtractDetailMessage(errBody) ?? $"HTTP {(int)response.StatusCode}");
        }
        // The whole file is read into memory.
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The name comes from Content-Disposition and is null when that header or its filename is
        // missing. Surrounding quote marks are trimmed, so a name that arrives as "perf.pdf" with
        // its quotes ends up as perf.pdf.
        var fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        return new PerformanceReportBlob(bytes, fileName);
    }

    public async Task<SavedReportsResult> GetSavedReportsAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/performance/reports");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return SavedReportsResult.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A bare array is expected here as well; any other root is reported as "Unexpected
        // response shape".
        if (root.ValueKind != JsonValueKind.Array)
            return SavedReportsResult.Empty("Unexpected response shape");

        var reports = new List<SavedReport>();
        foreach (var item in root.EnumerateArray())
            reports.Add(new SavedReport(
                Filename: item.TryGetProperty("filename", out var f) ? f.GetString() ?? string.Empty : string.Empty,
                ReportType: item.TryGetProperty("report_type", out var rt) ? rt.GetString() ?? string.Empty : string.Empty,
                DateRange: item.TryGetProperty("date_range", out var dr) ? dr.GetString() ?? string.Empty : string.Empty,
                GeneratedAt: item.TryGetProperty("generated_at", out var ga) ? ga.GetString() ?? string.Empty : string.Empty,
                SizeKb: item.TryGetProperty("size_kb", out var sk) ? sk.GetDouble() : 0.0));
        return new SavedReportsResult(reports);
    }

    public async Task<PerformanceReportBlob> DownloadReportAsync(string filename)
    {
        // The filename is escaped as a single path segment. A name like "q1 report.pdf" is sent as
        // q1%20report.pdf, and any / becomes %2F rather than a further path level.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/performance/reports/" + Uri.EscapeDataString(filename));
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync();
            return PerformanceReportBlob.Empty(TryExtractDetailMessage(errBody) ?? $"HTTP {(int)response.StatusCode}");
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The blob carries the caller's filename, not one taken from the response headers.
        return new PerformanceReportBlob(bytes, filename);
    }

    public async Task<FaultActionResult> DeleteReportAsync(string filename)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, "/api/performance/reports/" + Uri.EscapeDataString(filename));
        var response = await _api.SendAsync(request);
        // The body is read only on failure, for its detail. On success the status alone decides,
        // unlike SendActionAsync, which also checks the body for an error envelope.
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync();
            return FaultActionResult.Fail(TryExtractDetailMessage(errBody) ?? $"HTTP {(int)response.StatusCode}");
        }
        return FaultActionResult.Ok();
    }

    // ------------------------------------------------------------------
    // Fault management: healing rules + alarm templates
    // ------------------------------------------------------------------

    public async Task<HealingRulesResult> GetHealingRulesAsync()
    {
        var data = await GetJsonAsync("/api/fault/healing-rules");
        if (IsErrorShape(data, out var err))
            return HealingRulesResult.Empty(err);

        var rules = new List<HealingRule>();
        if (data.TryGetProperty("rules", out var rulesElem))
            foreach (var item in rulesElem.EnumerateArray())
                rules.Add(new HealingRule(
                    Id: item.GetProperty("id").GetInt32(),
                    Name: item.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
                    Enabled: item.TryGetProperty("enabled", out var e) && e.GetBoolean(),
                    TriggerType: item.TryGetProperty("trigger_type", out var tt) ? tt.GetString() ?? string.Empty : string.Empty,
                    TriggerParamsJson: item.TryGetProperty("trigger_params", out var tp) && tp.ValueKind != JsonValueKind.Null ? tp.GetRawText() : null,
                    ActionType: item.TryGetProperty("action_type", out var at) ? at.GetString() ?? string.Empty : string.Empty,
                    ActionParamsJson: item.TryGetProperty("action_params", out var ap) && ap.ValueKind != JsonValueKind.Null ? ap.GetRawText() : null,
                    CooldownSeconds: item.TryGetProperty("cooldown_seconds", out var cs) ? cs.GetInt32() : 60,
                    LastTriggered: item.TryGetProperty("last_triggered", out var lt) && lt.ValueKind != JsonValueKind.Null ? lt.GetString() : null,
                    TriggerCount: item.TryGetProperty("trigger_count", out var tc) ? tc.GetInt32() : 0,
                    CreatedAt: item.TryGetProperty("created_at", out var ca) && ca.ValueKind != JsonValueKind.Null ? ca.GetString() : null));
        return new HealingRulesResult(rules);
    }

    /// <summary>
    /// Shared body shape for create/update: name + enabled flag + trigger/action
    /// types, with the JSON-text params sent as objects.
    /// </summary>
    private static Dictionary<string, object?> BuildHealingRuleBody(HealingRuleWrite rule) => new()
    {
        ["name"] = rule.Name,
        ["enabled"] = rule.Enabled,
        ["trigger_type"] = rule.TriggerType,
        ["trigger_params"] = string.IsNullOrWhiteSpace(rule.TriggerParamsJson) ? null
            : JsonSerializer.Deserialize<Dictionary<string, object>>(rule.TriggerParamsJson),
        ["action_type"] = rule.ActionType,
        ["action_params"] = string.IsNullOrWhiteSpace(rule.ActionParamsJson) ? null
            : JsonSerializer.Deserialize<Dictionary<string, object>>(rule.ActionParamsJson),
        ["cooldown_seconds"] = rule.CooldownSeconds,
    };

    public async Task<HealingRuleActionResult> CreateHealingRuleAsync(HealingRuleWrite rule)
    {
        // Create and update share BuildHealingRuleBody. Params text that does not parse as a JSON
        // object throws JsonException there, before anything is sent.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/fault/healing-rules")
        {
            Content = new StringContent(JsonSerializer.Serialize(BuildHealingRuleBody(rule)), Encoding.UTF8, "application/json")
        };
        return await SendHealingRuleActionAsync(request);
    }

    public async Task<HealingRuleActionResult> UpdateHealingRuleAsync(int ruleId, HealingRuleWrite rule)
    {
        // Sends the same body as create, using PUT with the rule id in the path.
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/fault/healing-rules/{ruleId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(BuildHealingRuleBody(rule)), Encoding.UTF8, "application/json")
        };
        return await SendHealingRuleActionAsync(request);
    }

    public async Task<HealingRuleActionResult> DeleteHealingRuleAsync(int ruleId)
    {
        // Like the other rule actions, a 2xx reply counts only if it carries success true.
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/fault/healing-rules/{ruleId}");
        return await SendHealingRuleActionAsync(request);
    }

    public async Task<HealingRuleActionResult> ToggleHealingRuleAsync(int ruleId)
    {
        // Toggle sends no body. The reply may carry the new enabled value, which
        // SendHealingRuleActionAsync passes back.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/fault/healing-rules/{ruleId}/toggle");
        return await SendHealingRuleActionAsync(request);
    }

    /// <summary>
    /// Some fault-management routes return a success flag plus one extra key
    /// (<c>{"success": true, "id": N}</c>) instead of the uniform
    /// <c>{"status":"success","message":...}</c> envelope, so they don't fit the
    /// existing <see cref="FaultActionResult"/> shape.
    /// </summary>
    private async Task<HealingRuleActionResult> SendHealingRuleActionAsync(HttpRequestMessage request)
    {
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync();
            return HealingRuleActionResult.Fail(TryExtractDetailMessage(errBody) ?? $"HTTP {(int)response.StatusCode}");
        }
        // A 2xx body must be valid JSON, or Parse throws.
        var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(), default);
        var root = doc.RootElement;
        // A 2xx response is still a failure unless it carries success: true. A missing or false
        // flag gives the fixed "Unknown error" message, because no detail is read on this path.
        if (!(root.TryGetProperty("success", out var s) && s.GetBoolean()))
            return HealingRuleActionResult.Fail("Unknown error");
        // Both extras are optional. For example, {"success": true, "id": 12} yields Ok(12, null),
        // and {"success": true, "enabled": false} yields Ok(null, false).
        int? id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : null;
        bool? enabled = root.TryGetProperty("enabled", out var e) ? e.GetBoolean() : null;
        return HealingRuleActionResult.Ok(id, enabled);
    }

    public async Task<AlarmTemplatesResult> GetAlarmTemplatesAsync()
    {
        // Unlike the other fault-management endpoints, /api/fault/alarm-templates returns
        // a bare list.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/fault/alarm-templates");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return AlarmTemplatesResult.Empty($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Any root that is not an array is reported as "Unexpected response shape" rather than as
        // an empty list.
        if (root.ValueKind != JsonValueKind.Array)
            return AlarmTemplatesResult.Empty("Unexpected response shape");

        var templates = new List<AlarmTemplate>();
        // Templates carry no id field; ApplyAlarmTemplateAsync addresses one by an integer index
        // instead. cooldown_seconds falls back to 60, the same default as for healing rules.
        foreach (var item in root.EnumerateArray())
            templates.Add(new AlarmTemplate(
                Name: item.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
                TriggerType: item.TryGetProperty("trigger_type", out var tt) ? tt.GetString() ?? string.Empty : string.Empty,
                TriggerParamsJson: item.TryGetProperty("trigger_params", out var tp) && tp.ValueKind != JsonValueKind.Null ? tp.GetRawText() : null,
                ActionType: item.TryGetProperty("action_type", out var at) ? at.GetString() ?? string.Empty : string.Empty,
                ActionParamsJson: item.TryGetProperty("action_params", out var ap) && ap.ValueKind != JsonValueKind.Null ? ap.GetRawText() : null,
                CooldownSeconds: item.TryGetProperty("cooldown_seconds", out var cs) ? cs.GetInt32() : 60));
        return new AlarmTemplatesResult(templates);
    }

    public async Task<ApplyTemplateResult> ApplyAlarmTemplateAsync(int index)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/fault/alarm-templates/{index}/apply");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync();
            return ApplyTemplateResult.Fail(TryExtractDetailMessage(errBody) ?? $"HTTP {(int)response.StatusCode}");
        }
        var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(), default);
        var root = doc.RootElement;
        // A 2xx reply with success false or missing is returned as Success false, not through
        // Fail, and it keeps any rule_id and name it carries.
        var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
        return new ApplyTemplateResult(
            Success: success,
            RuleId: root.TryGetProperty("rule_id", out var rid) ? rid.GetInt32() : null,
            Name: root.TryGetProperty("name", out var nm) ? nm.GetString() : null);
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    private static Dictionary<string, object?> BuildConnectivityBody(SnmpConnectivityParams c) => new()
    {
        ["port"] = c.Port,
        ["community_ro"] = c.CommunityRo,
        ["v3_username"] = c.V3Username,
        ["v3_auth_protocol"] = c.V3AuthProtocol,
        ["v3_auth_password"] = c.V3AuthPassword,
        ["v3_priv_protocol"] = c.V3PrivProtocol,
        ["v3_priv_password"] = c.V3PrivPassword,
        ["v3_security_level"] = c.V3SecurityLevel,
    };

    /// <summary>
    /// Returns the detail field of a JSON error body. A string value is unwrapped, and any other
    /// value, such as an array of validation errors, comes back as raw JSON text. A body that is
    /// not JSON, or that lacks detail, gives null so that callers fall back to "HTTP &lt;code&gt;".
    /// </summary>
    private static string? TryExtractDetailMessage(string body)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var d))
            {
                return d.ValueKind == JsonValueKind.String ? d.GetString() : d.GetRawText();
            }
        }
        catch (JsonException)
        {
            // not JSON — treat as no structured error.
        }
        return null;
    }

    /// <summary>
    /// device_id is required. version defaults to "v2c", including when it is JSON null; port
    /// defaults to 161, the standard SNMP port; poll_interval defaults to 300; and enabled defaults
    /// to false. No password or privacy-protocol fields are read. The arguments are positional, so
    /// their order must match the SnmpCredential constructor.
    /// </summary>
    private static SnmpCredential ParseCredential(JsonElement item)
    {
        return new SnmpCredential(
            item.GetProperty("device_id").GetInt32(),
            item.TryGetProperty("version", out var v) ? v.GetString() ?? "v2c" : "v2c",
            item.TryGetProperty("community_ro", out var cro) ? cro.GetString() : null,
            item.TryGetProperty("community_rw", out var crw) ? crw.GetString() : null,
            item.TryGetProperty("v3_username", out var un) ? un.GetString() : null,
            item.TryGetProperty("v3_auth_protocol", out var ap) ? ap.GetString() : null,
            item.TryGetProperty("v3_security_level", out var sl) ? sl.GetString() : null,
            item.TryGetProperty("v3_context_engine_id", out var ce) ? ce.GetString() : null,
            item.TryGetProperty("port", out var p) ? p.GetInt32() : 161,
            item.TryGetProperty("poll_interval", out var pi) ? pi.GetInt32() : 300,
            item.TryGetProperty("enabled", out var e) && e.GetBoolean(),
            item.TryGetProperty("device_name", out var dn) ? dn.GetString() : null,
            item.TryGetProperty("device_ip", out var dip) ? dip.GetString() : null,
            item.TryGetProperty("created_at", out var ca) && ca.ValueKind != JsonValueKind.Null ? ca.GetString() : null,
            item.TryGetProperty("updated_at", out var ua) && ua.ValueKind != JsonValueKind.Null ? ua.GetString() : null);
    }

    /// <summary>
    /// Serves action routes that need only a bodiless POST.
    /// </summary>
    private async Task<FaultActionResult> PostActionAsync(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        return await SendActionAsync(request);
    }

    private async Task<FaultActionResult> SendActionAsync(HttpRequestMessage request)
    {
        var response = await _api.SendAsync(request);
        // A failed status becomes "HTTP <code>" without reading the body for a detail message.
        if (!response.IsSuccessStatusCode)
            return FaultActionResult.Fail($"HTTP {(int)response.StatusCode}");

        var json = await response.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json);
        // A 2xx body must be JSON. It counts as success unless it is the {"status":"error"}
        // envelope, so {"status":"success","message":"..."} or any other object gives Ok.
        if (IsErrorShape(doc.RootElement, out var err))
            return FaultActionResult.Fail(err);
        return FaultActionResult.Ok();
    }

    private async Task<JsonElement> GetJsonAsync(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var response = await _api.SendAsync(request);
        // The body is read before the status check because the failure path needs it too.
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? serverError = null;
            try
            {
                var errDoc = JsonDocument.Parse(json);
                if (errDoc.RootElement.ValueKind == JsonValueKind.Object
                    && errDoc.RootElement.TryGetProperty("detail", out var d))
                    serverError = d.ValueKind == JsonValueKind.String || d.ValueKind == JsonValueKind.Null
                        ? d.GetString()
                        : d.GetRawText();
            }
            catch (JsonException) { /* parse failure handled by fallback below */ }

            // For example, a 404 with {"detail":"Device not found"} yields "Device not found",
            // while a 502 with a non-JSON page fails to parse and yields "Request failed (502)".
            var msg = serverError ?? $"Request failed ({(int)response.StatusCode})";
            // The failure is re-expressed as the same envelope the server uses, so callers handle
            // server-reported and HTTP-level errors with one IsErrorShape check. Serialising an
            // anonymous object escapes the message, so quotes inside it cannot break the JSON.
            var syntheticError = JsonSerializer.Serialize(new { status = "error", message = msg });
            return JsonDocument.Parse(syntheticError).RootElement;
        }

        // On success the body must be valid JSON. A parse failure throws JsonException to the
        // caller instead of becoming an error object.
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>
    /// Detects the <c>{"status":"error","message":...}</c> envelope, which
    /// <see cref="GetJsonAsync"/> also synthesises for failed requests.
    /// </summary>
    private static bool IsErrorShape(JsonElement doc, out string errorMessage)
    {
        // Only an object whose status is exactly "error" matches. Any other status, a missing
        // status key, or a non-object root such as an array is treated as data.
        if (doc.ValueKind == JsonValueKind.Object
            && doc.TryGetProperty("status", out var status)
            && status.GetString() == "error")
        {
            // A missing or null message falls back to "Unknown error", so a match never yields a
            // null message.
            errorMessage = doc.TryGetProperty("message", out var m) ? m.GetString() ?? "Unknown error" : "Unknown error";
            return true;
        }

        // Empty text on no match; callers read the message only when true is returned.
        errorMessage = string.Empty;
        return false;
    }
}

/*
 * Wraps an HTTP API for sub-access-points grouped under a controller serial (acSn): it lists them,
 * reads their counts, reads and writes WiFi radio settings, and tracks and lists the commands the
 * server issues. Every request goes through the injected FenvoRixApiClient, and the body is always
 * read as a string before the status is checked. A non-success status becomes a
 * SubApConfigException carrying the HTTP code and a message from ExtractDetailMessage. Each write
 * method builds a loosely typed dictionary and hands it to PostAsync, which serializes it, posts
 * it and maps the reply to a SubApCommandResult. ParseRadio and BuildRadio/BuildVap use the same
 * snake_case keys in opposite directions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

public class SubApConfigClient : ISubApConfigClient
{
    /// <summary>
    /// Relative prefix for every route. acSn, apMac and commId are interpolated after it exactly as
    /// given.
    /// </summary>
    private const string BasePath = "/api/subap-config";
    /// <summary>
    /// The only instance state. Nothing is cached, so each public call makes exactly one request.
    /// </summary>
    private readonly FenvoRixApiClient _client;

    public SubApConfigClient(FenvoRixApiClient api)
    {
        _client = api;
    }

    /// <summary>
    /// Expects a body like {"ac_sn":..,"aps":[..],"count":..}; each field is read independently
    /// with a default, so a partial reply still produces a result.
    /// </summary>
    public async Task<SubApListResult> GetSubApsAsync(string acSn)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"{BasePath}/{acSn}/aps"));
        var raw = await response.Content.ReadAsStringAsync();
        // The body is already read at this point, so a 404 with {"detail":"not found"} throws with
        // StatusCode 404 and message "not found" instead of the generic fallback text.
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(raw, $"Failed to list sub-APs for {acSn} ({(int)response.StatusCode})"));
        }

        // A success reply that is not valid JSON is caught below and returns an empty list with
        // count 0 instead of throwing.
        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            var aps = new List<SubApInfo>();
            // A missing or non-array "aps" leaves the list empty without failing.
            if (doc.TryGetProperty("aps", out var apsEl) && apsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in apsEl.EnumerateArray())
                {
                    // Missing or null string fields become "". Online and HasWifiConfig are true
                    // only for the JSON literal true, so "true" as a string or 1 reads as false.
                    aps.Add(new SubApInfo(
                        ApMac: item.TryGetProperty("ap_mac", out var apMac) ? apMac.GetString() ?? "" : "",
                        Model: item.TryGetProperty("model", out var model) ? model.GetString() ?? "" : "",
                        Sn: item.TryGetProperty("sn", out var sn) ? sn.GetString() ?? "" : "",
                        Online: item.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True,
                        ConfigSource: item.TryGetProperty("config_source", out var cs) ? cs.GetString() ?? "" : "",
                        HasWifiConfig: item.TryGetProperty("has_wifi_config", out var hw) && hw.ValueKind == JsonValueKind.True));
                }
            }

            // Falls back to the requested acSn when the reply omits ac_sn or sets it to null.
            var acSnOut = doc.TryGetProperty("ac_sn", out var acOut) ? acOut.GetString() ?? acSn : acSn;
            // The server's count is used when present, so it can differ from aps.Count. Only when
            // "count" is absent is it the number of parsed entries.
            var count = doc.TryGetProperty("count", out var cnt) ? cnt.GetInt32() : aps.Count;
            return new SubApListResult(acSnOut, aps, count);
        }
        catch (JsonException)
        {
            return new SubApListResult(acSn, Array.Empty<SubApInfo>(), 0);
        }
    }

    /// <summary>
    /// Same request, error and fallback pattern as GetSubApsAsync, against the stats route.
    /// </summary>
    public async Task<SubApStats> GetSubApStatsAsync(string acSn)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"{BasePath}/{acSn}/aps/stats"));
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(raw, $"Failed to get sub-AP stats for {acSn} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            var byModel = new Dictionary<string, int>();
            // by_model maps model name to count. For example {"X":3,"Y":2} gives two entries. The
            // indexer assignment means a repeated key keeps its last value.
            if (doc.TryGetProperty("by_model", out var byModelEl) && byModelEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var kv in byModelEl.EnumerateObject())
                {
                    byModel[kv.Name] = kv.Value.GetInt32();
                }
            }
            // Each total defaults to 0 on its own. Total is taken from the server, not recomputed
            // from Online plus Offline.
            return new SubApStats(
                Total: doc.TryGetProperty("total", out var t) ? t.GetInt32() : 0,
                Online: doc.TryGetProperty("online", out var o) ? o.GetInt32() : 0,
                Offline: doc.TryGetProperty("offline", out var of) ? of.GetInt32() : 0,
                ByModel: byModel);
        }
        catch (JsonException)
        {
            // Invalid JSON on a success status yields all-zero stats and an empty model map.
            return new SubApStats(0, 0, 0, new Dictionary<string, int>());
        }
    }

    public async Task<SubApWifiResult> GetSubApWifiAsync(string acSn, string apMac, bool live = false)
    {
        // false sends no query parameter at all, leaving the choice to the server, not sending
        // live=false.
        var query = live ? "?live=true" : "";
        var response = await _client.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"{BasePath}/{acSn}/aps/{apMac}/wifi{query}"));
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(raw, $"Failed to get WiFi config for {apMac} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            var radios = new List<RadioConfig>();
            // Radios sit under wifi.radios. If either level is missing, or radios is not an array,
            // the list is empty.
            if (doc.TryGetProperty("wifi", out var wifi) && wifi.TryGetProperty("radios", out var radiosEl)
                && radiosEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in radiosEl.EnumerateArray())
                {
                    radios.Add(ParseRadio(r));
                }
            }

            // lastCmd stays null unless last_command is a JSON object. Inside it, each field
            // becomes null independently when it is missing or has the wrong kind.
            SubApLastCommandInfo? lastCmd = null;
            if (doc.TryGetProperty("last_command", out var lc) && lc.ValueKind == JsonValueKind.Object)
            {
                var commId = lc.TryGetProperty("comm_id", out var cid) && cid.ValueKind == JsonValueKind.String
                    ? cid.GetString()
                    : null;
                int? status = lc.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Number
                    ? st.GetInt32()
                    : null;
                // DateTime.TryParse uses the current culture. An unparseable string gives null,
                // not an exception.
                DateTime? updated = lc.TryGetProperty("updated_at", out var up)
                    && up.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(up.GetString(), out var dt)
                    ? dt
                    : null;
                lastCmd = new SubApLastCommandInfo(commId, status, updated);
            }

            // The echoed ac_sn and ap_mac fall back to the arguments. Source defaults to "", and
            // EmptyReason is null unless it is a string.
            return new SubApWifiResult(
                AcSn: doc.TryGetProperty("ac_sn", out var ac) ? ac.GetString() ?? acSn : acSn,
                ApMac: doc.TryGetProperty("ap_mac", out var ap) ? ap.GetString() ?? apMac : apMac,
                Radios: radios,
                Source: doc.TryGetProperty("source", out var src) ? src.GetString() ?? "" : "",
                EmptyReason: doc.TryGetProperty("empty_reason", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null,
                LastCommand: lastCmd);
        }
        catch (JsonException)
        {
            // On an invalid JSON body, Source is set to "empty" with no reason and no last
            // command.
            return new SubApWifiResult(acSn, apMac, Array.Empty<RadioConfig>(), "empty", null, null);
        }
    }

    /// <summary>
    /// Fetches one command by its comm id and parses it with the same ParseCommandStatus used for
    /// lists.
    /// </summary>
    public async Task<SubApCommandStatus> GetCommandStatusAsync(string commId)
    {
        var response = await _client.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"{BasePath}/commands/{commId}"));
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(raw, $"Failed to get command status for {commId} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            return ParseCommandStatus(doc);
        }
        catch (JsonException)
        {
            // Unlike the list and stats methods, invalid JSON here throws. The exception carries
            // the success code, for example 200, because a single status has no empty form to
            // return.
            throw new SubApConfigException((int)response.StatusCode, $"Command status response for {commId} was not valid JSON.");
        }
    }

    public async Task<IReadOnlyList<SubApCommandStatus>> GetAcCommandsAsync(string acSn, int limit = 50, int? status = null)
    {
        // limit is always sent and status only when supplied. For example, limit 20 with status 2
        // gives "?limit=20&status=2", and the defaults give "?limit=50".
        var query = $"?limit={limit}" + (status.HasValue ? $"&status={status}" : "");
        var response = await _client.SendAsync(new HttpRequestMessage(
            HttpMethod.Get, $"{BasePath}/{acSn}/commands{query}"));
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode,
                ExtractDetailMessage(raw, $"Failed to list commands for {acSn} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            var list = new List<SubApCommandStatus>();
            // Expects a top-level array. An object reply yields an empty list, not an error.
            if (doc.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in doc.EnumerateArray())
                {
                    list.Add(ParseCommandStatus(item));
                }
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<SubApCommandStatus>();
        }
    }

    /// <summary>
    /// Produces {"wifi":{"radios":[...],"system":{...}},"reboot_after_apply":bool}. The "system"
    /// key is left out entirely when request.System is null.
    /// </summary>
    public Task<SubApCommandResult> PushSubApWifiAsync(string acSn, string apMac, SubApWifiPushRequest request)
    {
        var payload = new Dictionary<string, object>
        {
            ["radios"] = request.Radios.Select(BuildRadio).ToList(),
        };
        if (request.System is not null)
        {
            payload["system"] = BuildSystem(request.System);
        }
        var body = new Dictionary<string, object>
        {
            ["wifi"] = payload,
            ["reboot_after_apply"] = request.RebootAfterApply,
        };
        return PostAsync($"{acSn}/aps/{apMac}/wifi", body, $"push WiFi config to {apMac}");
    }

    /// <summary>
    /// Posts the given comm_id to the revert route for this sub-AP. The reply is read like any
    /// other write.
    /// </summary>
    public Task<SubApCommandResult> RevertSubApWifiAsync(string acSn, string apMac, string commId)
    {
        var payload = new Dictionary<string, object>
        {
            ["comm_id"] = commId,
        };
        return PostAsync($"{acSn}/aps/{apMac}/revert", payload, $"revert WiFi config for {apMac}");
    }

    /// <summary>
    /// Only non-null fields are sent. If both are null, the body is {}.
    /// </summary>
    public Task<SubApCommandResult> RenameSubApAsync(string acSn, string apMac, SubApRenameRequest request)
    {
        var payload = new Dictionary<string, object>();
        if (request.Name is not null) payload["name"] = request.Name;
        if (request.WebloginPwd is not null) payload["weblogin_pwd"] = request.WebloginPwd;
        return PostAsync($"{acSn}/aps/{apMac}/rename", payload, $"rename sub-AP {apMac}");
    }

    /// <summary>
    /// Sends an empty JSON object {} as the body, so the request still carries JSON content.
    /// </summary>
    public Task<SubApCommandResult> RebootSubApAsync(string acSn, string apMac)
    {
        var emptyPayload = new Dictionary<string, object>();
        return PostAsync($"{acSn}/aps/{apMac}/reboot", emptyPayload, $"reboot sub-AP {apMac}");
    }

    /// <summary>
    /// The list is serialized as a JSON array under ap_macs. Its Count appears only in the error
    /// text.
    /// </summary>
    public Task<SubApCommandResult> RebootSubApsBatchAsync(string acSn, IReadOnlyList<string> apMacs)
    {
        var payload = new Dictionary<string, object>
        {
            ["ap_macs"] = apMacs,
        };
        return PostAsync($"{acSn}/reboot-subaps", payload, $"batch-reboot {apMacs.Count} sub-AP(s) under {acSn}");
    }

    /// <summary>
    /// hour is included only when set. For example, Enable=true with Hour=3 gives
    /// {"enable":true,"hour":3}, and Enable=false with no hour gives {"enable":false}.
    /// </summary>
    public Task<SubApCommandResult> SetAcRebootScheduleAsync(string acSn, AcRebootScheduleRequest request)
    {
        var payload = new Dictionary<string, object> { ["enable"] = request.Enable };
        if (request.Hour.HasValue) payload["hour"] = request.Hour.Value;
        return PostAsync($"{acSn}/reboot-schedule", payload, $"set reboot schedule for {acSn}");
    }

    /// <summary>
    /// Same optional-field rule as RenameSubApAsync, applied to the controller itself.
    /// </summary>
    public Task<SubApCommandResult> RenameAcAsync(string acSn, AcRenameRequest request)
    {
        var payload = new Dictionary<string, object>();
        if (request.Name is not null) payload["name"] = request.Name;
        if (request.WebloginPwd is not null) payload["weblogin_pwd"] = request.WebloginPwd;
        return PostAsync($"{acSn}/rename", payload, $"rename AC {acSn}");
    }

    public Task<SubApCommandResult> SetAcRemoteLoginAsync(string acSn, bool enable)
    {
        var payload = new Dictionary<string, object> { ["enable"] = enable };
        return PostAsync($"{acSn}/remote-login", payload, $"set remote-login for {acSn}");
    }

    /// <summary>
    /// Shared by every write. actionDescription is used only to build the fallback error message,
    /// e.g. "Failed to reboot sub-AP x (500)".
    /// </summary>
    private async Task<SubApCommandResult> PostAsync(
        string route, Dictionary<string, object> payload, string actionDescription)
    {
        // The values are typed as object, so System.Text.Json serializes each one by its runtime
        // type. The nested dictionaries and lists from BuildRadio become JSON objects and arrays.
        var json = JsonSerializer.Serialize(payload);
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}/{route}")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        var response = await _client.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SubApConfigException(
                (int)response.StatusCode, ExtractDetailMessage(raw, $"Failed to {actionDescription} ({(int)response.StatusCode})"));
        }

        try
        {
            var doc = JsonDocument.Parse(raw).RootElement;
            // Success is true only for the literal true. Status defaults to 1 and AckStatus to
            // "pending" when absent. All other strings default to "".
            return new SubApCommandResult(
                Success: doc.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                CommId: doc.TryGetProperty("comm_id", out var c) ? c.GetString() ?? "" : "",
                Message: doc.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                AcMac: doc.TryGetProperty("ac_mac", out var ac) ? ac.GetString() ?? "" : "",
                ApMac: doc.TryGetProperty("ap_mac", out var ap) ? ap.GetString() ?? "" : "",
                Status: doc.TryGetProperty("status", out var st) ? st.GetInt32() : 1,
                AckStatus: doc.TryGetProperty("ack_status", out var ack) ? ack.GetString() ?? "pending" : "pending",
                RebootCommId: doc.TryGetProperty("reboot_comm_id", out var rc) ? rc.GetString() ?? "" : "",
                RebootStatus: doc.TryGetProperty("reboot_status", out var rs) ? rs.GetString() ?? "" : "");
        }
        catch (JsonException)
        {
            // A success status with a non-JSON body is returned as Success true, Status 1 and
            // "pending", with every id empty.
            return new SubApCommandResult(true, "", "", "", "", 1, "pending", "", "");
        }
    }

    /// <summary>
    /// Every radio and VAP field is read as a JSON string, including numeric-looking ones. Defaults
    /// are channel "auto", power "20", vlan_id "0", enable "1" and ssid_hide "0". The optional
    /// fields become null unless they are strings, which lets BuildRadio drop them again when a
    /// read config is pushed back.
    /// </summary>
    private static RadioConfig ParseRadio(JsonElement r)
    {
        var vapList = new List<VapConfig>();
        if (r.TryGetProperty("vap", out var vaps) && vaps.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in vaps.EnumerateArray())
            {
                vapList.Add(new VapConfig(
                    Id: v.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    Ssid: v.TryGetProperty("ssid", out var ssid) ? ssid.GetString() ?? "" : "",
                    Encode: v.TryGetProperty("encode", out var enc) ? enc.GetString() ?? "" : "",
                    Password: v.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "",
                    VlanId: v.TryGetProperty("vlan_id", out var vid) ? vid.GetString() ?? "0" : "0",
                    Enable: v.TryGetProperty("enable", out var en) ? en.GetString() ?? "1" : "1",
                    SsidHide: v.TryGetProperty("ssid_hide", out var sh) ? sh.GetString() ?? "0" : "0",
                    Bssid: v.TryGetProperty("bssid", out var bs) && bs.ValueKind == JsonValueKind.String ? bs.GetString() : null));
            }
        }

        return new RadioConfig(
            Radioid: r.TryGetProperty("radioid", out var rid) ? rid.GetString() ?? "" : "",
            Channel: r.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "auto" : "auto",
            Power: r.TryGetProperty("power", out var pwr) ? pwr.GetString() ?? "20" : "20",
            Vap: vapList,
            Phymode: r.TryGetProperty("phymode", out var pm) && pm.ValueKind == JsonValueKind.String ? pm.GetString() : null,
            TxpowerPercent: r.TryGetProperty("txpower_percent", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null,
            CountryCode: r.TryGetProperty("country_code", out var cc) && cc.ValueKind == JsonValueKind.String ? cc.GetString() : null,
            MaxSta: r.TryGetProperty("max_sta", out var ms) && ms.ValueKind == JsonValueKind.String ? ms.GetString() : null,
            UserIsolate: r.TryGetProperty("user_isolate", out var ui) && ui.ValueKind == JsonValueKind.String ? ui.GetString() : null,
            ShortGi: r.TryGetProperty("short_gi", out var sg) && sg.ValueKind == JsonValueKind.String ? sg.GetString() : null,
            BeaconInterval: r.TryGetProperty("beacon_interval", out var bi) && bi.ValueKind == JsonValueKind.String ? bi.GetString() : null,
            CoverageThreshold: r.TryGetProperty("coverage_threshold", out var ct) && ct.ValueKind == JsonValueKind.String ? ct.GetString() : null,
            FragmentThreshold: r.TryGetProperty("fragment_threshold", out var ft) && ft.ValueKind == JsonValueKind.String ? ft.GetString() : null,
            RtsThreshold: r.TryGetProperty("rts_threshold", out var rt) && rt.ValueKind == JsonValueKind.String ? rt.GetString() : null,
            Bandwidth: r.TryGetProperty("bandwidth", out var bw) && bw.ValueKind == JsonValueKind.String ? bw.GetString() : null);
    }

    /// <summary>
    /// Writes the same keys ParseRadio reads. The four core keys are always sent, and each optional
    /// key only when it is non-null.
    /// </summary>
    private static Dictionary<string, object> BuildRadio(RadioConfig radio)
    {
        var dict = new Dictionary<string, object>
        {
            ["radioid"] = radio.Radioid,
            ["channel"] = radio.Channel,
            ["power"] = radio.Power,
            ["vap"] = radio.Vap.Select(BuildVap).ToList(),
        };
        if (radio.Phymode is not null) dict["phymode"] = radio.Phymode;
        if (radio.TxpowerPercent is not null) dict["txpower_percent"] = radio.TxpowerPercent;
        if (radio.CountryCode is not null) dict["country_code"] = radio.CountryCode;
        if (radio.MaxSta is not null) dict["max_sta"] = radio.MaxSta;
        if (radio.UserIsolate is not null) dict["user_isolate"] = radio.UserIsolate;
        if (radio.ShortGi is not null) dict["short_gi"] = radio.ShortGi;
        if (radio.BeaconInterval is not null) dict["beacon_interval"] = radio.BeaconInterval;
        if (radio.CoverageThreshold is not null) dict["coverage_threshold"] = radio.CoverageThreshold;
        if (radio.FragmentThreshold is not null) dict["fragment_threshold"] = radio.FragmentThreshold;
        if (radio.RtsThreshold is not null) dict["rts_threshold"] = radio.RtsThreshold;
        if (radio.Bandwidth is not null) dict["bandwidth"] = radio.Bandwidth;
        return dict;
    }

    /// <summary>
    /// All seven core VAP keys are always sent, and bssid only when it is set.
    /// </summary>
    private static Dictionary<string, object> BuildVap(VapConfig vap)
    {
        var dict = new Dictionary<string, object>
        {
            ["id"] = vap.Id,
            ["ssid"] = vap.Ssid,
            ["encode"] = vap.Encode,
            ["password"] = vap.Password,
            ["vlan_id"] = vap.VlanId,
            ["enable"] = vap.Enable,
            ["ssid_hide"] = vap.SsidHide,
        };
        if (vap.Bssid is not null) dict["bssid"] = vap.Bssid;
        return dict;
    }

    /// <summary>
    /// Can return an empty dictionary when all three fields are null. PushSubApWifiAsync still
    /// includes it as "system":{}, because it checks only that System itself is non-null.
    /// </summary>
    private static Dictionary<string, object> BuildSystem(DeviceSystemConfig system)
    {
        var dict = new Dictionary<string, object>();
        if (system.RebootEnable is not null) dict["reboot_enable"] = system.RebootEnable;
        if (system.RebootSchedule is not null) dict["reboot_schedule"] = system.RebootSchedule;
        if (system.WebPassword is not null) dict["web_password"] = system.WebPassword;
        return dict;
    }

    /// <summary>
    /// Used for single and listed commands. The defaults are Id 0, Status 1 (matching PostAsync's
    /// default) and RetryCount 0. Timestamps are null when they are missing, not strings, or
    /// unparseable.
    /// </summary>
    private static SubApCommandStatus ParseCommandStatus(JsonElement doc)
    {
        return new SubApCommandStatus(
            Id: doc.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
            AcMac: doc.TryGetProperty("ac_mac", out var ac) ? ac.GetString() ?? "" : "",
            TargetApMac: doc.TryGetProperty("target_ap_mac", out var tap) ? tap.GetString() ?? "" : "",
            CommId: doc.TryGetProperty("comm_id", out var ci) ? ci.GetString() ?? "" : "",
            CommandType: doc.TryGetProperty("command_type", out var ct) ? ct.GetString() ?? "" : "",
            Status: doc.TryGetProperty("status", out var st) ? st.GetInt32() : 1,
            StatusMessage: doc.TryGetProperty("status_message", out var sm) && sm.ValueKind == JsonValueKind.String ? sm.GetString() : null,
            RetryCount: doc.TryGetProperty("retry_count", out var rc) ? rc.GetInt32() : 0,
            CreatedAt: doc.TryGetProperty("created_at", out var ca) && ca.ValueKind == JsonValueKind.String && DateTime.TryParse(ca.GetString(), out var cat) ? cat : null,
            UpdatedAt: doc.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.String && DateTime.TryParse(ua.GetString(), out var uat) ? uat : null);
    }

    /// <summary>
    /// Accepts three shapes of "detail": an object with "message", a plain string, or an array of
    /// objects whose "msg" strings are joined with "; ". For example,
    /// [{"msg":"a"},{"x":1},{"msg":"b"}] gives "a; b".
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.TryGetProperty("detail", out var detail))
            {
                // An object without "message" matches no arm but the discard, so msg is null.
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m)
                        => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var m)
                            && m.ValueKind == JsonValueKind.String
                                ? m.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty or null message, such as an array with no usable msg entries, falls
                // through to the fallback.
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
        }
        catch (JsonException) { }
        // Also reached when the body is not JSON at all, for example an HTML error page, or has no
        // "detail" property.
        return fallback;
    }
}

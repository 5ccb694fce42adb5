/*
 * Wraps the server's self-healing and recovery HTTP endpoints behind typed async methods that all
 * send through the one injected client. Each method builds a request, sends it, and on a
 * non-success status turns the response body into error text, using the server's "detail" when one
 * can be found and otherwise "HTTP <code>". Successful bodies are parsed with JsonDocument and
 * mapped field by field into records through the GetString, GetInt and GetDouble helpers, which
 * yield null rather than failing on a missing or mistyped field. A JsonException becomes a
 * "Malformed response from server" result or an empty list. Action posts share PostActionAsync,
 * and rule writes share SendRuleActionAsync.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Calls the server-side self-healing endpoints under <c>/api/healing</c>
/// and <c>/api/recovery</c>.
///
/// Every network/parse path folds into the <c>Result</c>'s error message
/// rather than throwing — the status model is "show the reason, don't
/// crash".
/// </summary>
public class SelfHealingClient : ISelfHealingClient
{
    /// <summary>
    /// The class's only state. Every request goes through this client, and nothing else is cached
    /// between calls, so the methods can be called in any order.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public SelfHealingClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// GET <c>/api/healing/logs?limit=N</c>.
    /// </summary>
    public async Task<HealingLogsResult> GetLogsAsync(int limit = 50)
    {
        // The limit is put into the query string unchecked, so a limit of 0 or a negative value is
        // sent exactly as given.
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, $"/api/healing/logs?limit={limit}"));

        // The body is read only on this failure branch. For example, a 404 whose body has no
        // usable detail becomes the error text "HTTP 404".
        if (!response.IsSuccessStatusCode)
            return HealingLogsResult.Empty(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            // A JSON object or scalar root is refused here before enumeration, because
            // EnumerateArray works only on an array root.
            if (root.ValueKind != JsonValueKind.Array)
                return HealingLogsResult.Empty("Unexpected response shape");

            var events = new List<HealingEvent>();
            foreach (var item in root.EnumerateArray())
            {
                // Only id is read strictly with GetProperty and GetInt32. Every other field goes
                // through the tolerant helpers, and TriggerType, Action and Result are forced to
                // empty strings so they are never null.
                events.Add(new HealingEvent(
                    Id: item.GetProperty("id").GetInt32(),
                    Ts: GetString(item, "ts"),
                    DeviceName: GetString(item, "device_name"),
                    DeviceIp: GetString(item, "device_ip"),
                    DeviceId: GetInt(item, "device_id"),
                    SwitchName: GetString(item, "switch_name"),
                    SwitchIp: GetString(item, "switch_ip"),
                    SwitchId: GetInt(item, "switch_id"),
                    Port: GetInt(item, "port"),
                    TriggerType: GetString(item, "trigger_type") ?? string.Empty,
                    Action: GetString(item, "action") ?? string.Empty,
                    Result: GetString(item, "result") ?? string.Empty,
                    Details: GetString(item, "details"),
                    DurationSec: GetDouble(item, "duration_sec")));
            }

            // An empty JSON array gives Success true with an empty list, which callers can tell
            // apart from a failure because that carries Success false and a message.
            return new HealingLogsResult(events, Success: true, ErrorMessage: null);
        }
        catch (JsonException)
        {
            return HealingLogsResult.Empty("Malformed response from server");
        }
    }

    /// <summary>GET <c>/api/healing/stats</c>.</summary>
    public async Task<HealingStats> GetStatsAsync()
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, "/api/healing/stats"));

        if (!response.IsSuccessStatusCode)
            return HealingStats.Empty(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            // Missing counters become 0, and a missing uptime_improvement shows as "—".
            // BackupSuccessRate stays nullable, so an absent rate is not shown as 0.
            return new HealingStats(
                TotalEvents: GetInt(root, "total_events") ?? 0,
                AutoRecovered: GetInt(root, "auto_recovered") ?? 0,
                Failed: GetInt(root, "failed") ?? 0,
                CostSaved: GetInt(root, "cost_saved") ?? 0,
                AvgRecoverySec: GetDouble(root, "avg_recovery_sec") ?? 0,
                UptimeImprovement: GetString(root, "uptime_improvement") ?? "—",
                HealedToday: GetInt(root, "healed_today") ?? 0,
                InProgress: GetInt(root, "in_progress") ?? 0,
                BackupSuccessRate: GetDouble(root, "backup_success_rate"),
                Success: true,
                ErrorMessage: null,
                Other: GetInt(root, "other") ?? 0);
        }
        catch (JsonException)
        {
            return HealingStats.Empty("Malformed response from server");
        }
    }

    /// <summary>
    /// GET <c>/api/healing/pending-actions</c>, optionally narrowed to one
    /// device with <paramref name="deviceId"/>.
    /// </summary>
    public async Task<PendingActionsResult> GetPendingActionsAsync(
        int? deviceId = null, int limit = 50)
    {
        // The property pattern unwraps the nullable id. For example, deviceId 7 with limit 50
        // gives "?device_id=7&limit=50", and a null deviceId gives "?limit=50".
        var query = deviceId is { } id
            ? $"?device_id={id}&limit={limit}"
            : $"?limit={limit}";
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, "/api/healing/pending-actions" + query));

        if (!response.IsSuccessStatusCode)
            return PendingActionsResult.Empty(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            if (root.ValueKind != JsonValueKind.Array)
                return PendingActionsResult.Empty("Unexpected response shape");

            var actions = new List<PendingHealingAction>();
            foreach (var item in root.EnumerateArray())
            {
                // The payload is kept as raw JSON text for any non-null kind, so an object keeps
                // its braces and a string keeps its quotes. DeviceId falls back to 0 when it is
                // missing.
                actions.Add(new PendingHealingAction(
                    Id: item.GetProperty("id").GetInt32(),
                    DeviceId: GetInt(item, "device_id") ?? 0,
                    DeviceName: GetString(item, "device_name"),
                    ActionType: GetString(item, "action_type") ?? string.Empty,
                    PayloadJson: item.TryGetProperty("payload", out var payloadEl)
                        && payloadEl.ValueKind != JsonValueKind.Null
                            ? payloadEl.GetRawText()
                            : null,
                    Status: GetString(item, "status") ?? string.Empty,
                    HealingEventId: GetInt(item, "healing_event_id"),
                    CreatedAt: GetString(item, "created_at"),
                    ExecutedAt: GetString(item, "executed_at"),
                    ExpiredAt: GetString(item, "expired_at")));
            }

            return new PendingActionsResult(actions, Success: true, ErrorMessage: null);
        }
        catch (JsonException)
        {
            return PendingActionsResult.Empty("Malformed response from server");
        }
    }

    /// <summary>
    /// GET <c>/api/recovery/configs/{deviceId}</c>. Any failure yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RecoveryConfigBackup>> GetRecoveryBackupsAsync(int deviceId)
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, $"/api/recovery/configs/{deviceId}"));

        // Unlike the other GET methods, this one carries no error text, so to a caller a failed
        // request looks the same as a device with no backups.
        if (!response.IsSuccessStatusCode)
            return Array.Empty<RecoveryConfigBackup>();

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<RecoveryConfigBackup>();

            // ToArray runs the lazy Select inside the try, so a JsonException raised while mapping
            // is caught by the handler below. IsActive is true only for a JSON true, so 1 or
            // "true" read as false.
            return root.EnumerateArray()
                .Select(item => new RecoveryConfigBackup(
                    Id: GetInt(item, "id") ?? 0,
                    Version: GetInt(item, "version") ?? 0,
                    Source: GetString(item, "source"),
                    VersionLabel: GetString(item, "version_label"),
                    CreatedBy: GetInt(item, "created_by"),
                    IsActive: item.TryGetProperty("is_active", out var activeEl)
                              && activeEl.ValueKind == JsonValueKind.True,
                    CreatedAt: GetString(item, "created_at")))
                .ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<RecoveryConfigBackup>();
        }
    }

    /// <summary>POST <c>/api/recovery/backup/{deviceId}</c>.</summary>
    public async Task<RecoveryBackupResult> CreateRecoveryBackupAsync(int deviceId)
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Post, $"/api/recovery/backup/{deviceId}"));

        // The body is read before the status check because both branches need it. Passing it
        // straight to ExtractDetailMessage avoids the second read that ExtractErrorAsync would do.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return RecoveryBackupResult.Fail(
                ExtractDetailMessage(body) ?? $"HTTP {(int)response.StatusCode}");

        try
        {
            var json = JsonDocument.Parse(body).RootElement;
            // Success here reflects only the HTTP status. Message and ConfigId may still be null
            // if the server left them out.
            return new RecoveryBackupResult(
                Success: true,
                Message: GetString(json, "message"),
                ConfigId: GetInt(json, "config_id"),
                ErrorMessage: null);
        }
        catch (JsonException)
        {
            return RecoveryBackupResult.Fail("Malformed response from server");
        }
    }

    /// <summary>POST <c>/api/recovery/adopt/{deviceId}</c>.</summary>
    public async Task<HealingActionResult> AdoptDeviceAsync(int deviceId)
        => await PostActionAsync($"/api/recovery/adopt/{deviceId}", body: null);

    /// <summary>
    /// GET <c>/api/recovery/events?limit=N</c>. Failures return the failure
    /// state rather than throwing.
    /// </summary>
    public async Task<AdoptionEventsResult> GetAdoptionEventsAsync(int limit = 50)
    {
        // Unlike the healing log, this reader defaults a missing or unparseable id to 0 instead of
        // reading it strictly.
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, $"/api/recovery/events?limit={limit}"));

        if (!response.IsSuccessStatusCode)
            return AdoptionEventsResult.Empty(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            if (root.ValueKind != JsonValueKind.Array)
                return AdoptionEventsResult.Empty("Unexpected response shape");

            var events = new List<AdoptionEvent>();
            foreach (var item in root.EnumerateArray())
            {
                events.Add(new AdoptionEvent(
                    Id: GetInt(item, "id") ?? 0,
                    DeviceId: GetInt(item, "device_id"),
                    EventType: GetString(item, "event_type") ?? string.Empty,
                    OldMac: GetString(item, "old_mac"),
                    NewMac: GetString(item, "new_mac"),
                    Port: GetInt(item, "port"),
                    Detail: GetString(item, "detail"),
                    CreatedAt: GetString(item, "created_at")));
            }

            return new AdoptionEventsResult(events, Success: true, ErrorMessage: null);
        }
        catch (JsonException)
        {
            return AdoptionEventsResult.Empty("Malformed response from server");
        }
    }

    /// <summary>POST <c>/api/healing/poe-restart</c>.</summary>
    public async Task<HealingActionResult> PoeRestartAsync(int switchId, int port,
                                                          string reason = "Manual PoE restart")
    {
        // The keys are the server's field names. PostActionAsync serializes this dictionary to a
        // JSON object such as {"switch_id":3,"port":12,"reason":"..."}.
        var body = new Dictionary<string, object?>
        {
            ["switch_id"] = switchId,
            ["port"] = port,
            ["reason"] = reason
        };
        return await PostActionAsync("/api/healing/poe-restart", body);
    }

    /// <summary>POST <c>/api/healing/device-reboot</c>.</summary>
    public async Task<HealingActionResult> DeviceRebootAsync(int deviceId,
                                                            string reason = "Manual device reboot")
    {
        // The reboot body carries device_id and reason only, serialized by PostActionAsync.
        var body = new Dictionary<string, object?>
        {
            ["device_id"] = deviceId,
            ["reason"] = reason
        };
        return await PostActionAsync("/api/healing/device-reboot", body);
    }

    /// <summary>POST <c>/api/healing/auto-heal/{deviceId}</c>.</summary>
    public async Task<HealingActionResult> AutoHealAsync(int deviceId)
        => await PostActionAsync($"/api/healing/auto-heal/{deviceId}", body: null);

    /// <summary>
    /// POST <c>/api/healing/vpn-reconnect</c>.
    /// </summary>
    public async Task<HealingActionResult> VpnReconnectAsync(string tunnelName, string remoteIp,
                                                            string reason = "Auto VPN reconnect")
    {
        // The tunnel name and remote IP are sent as the caller gives them, with no format check in
        // this method.
        var body = new Dictionary<string, object?>
        {
            ["tunnel_name"] = tunnelName,
            ["remote_ip"] = remoteIp,
            ["reason"] = reason
        };
        return await PostActionAsync("/api/healing/vpn-reconnect", body);
    }

    /// <summary>POST <c>/api/healing/config-restore/{deviceId}</c>.</summary>
    public async Task<HealingActionResult> ConfigRestoreAsync(int deviceId,
                                                             string reason = "Config auto-restore")
        => await PostActionAsync($"/api/healing/config-restore/{deviceId}", body: null);

    /// <summary>POST <c>/api/healing/camera-recovery/{deviceId}</c>.</summary>
    public async Task<HealingActionResult> CameraRecoveryAsync(int deviceId)
        => await PostActionAsync($"/api/healing/camera-recovery/{deviceId}", body: null);

    /// <summary>
    /// Shared action plumbing: a null <paramref name="body"/> sends no content,
    /// otherwise the dictionary serializes to JSON.
    /// </summary>
    private async Task<HealingActionResult> PostActionAsync(string path,
                                                           Dictionary<string, object?>? body)
    {
        // A new request is built on every call because an HttpRequestMessage cannot be sent twice.
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        if (body is not null)
        {
            // The content is sent as UTF-8 with an application/json media type. Without a body,
            // the POST is sent with no content at all.
            request.Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        var response = await _api.SendAsync(request);
        // The body is read whatever the status, because the error branch needs it for the detail
        // text and the success branch parses it.
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            return HealingActionResult.Fail(
                ExtractDetailMessage(responseBody) ?? $"HTTP {(int)response.StatusCode}");

        try
        {
            var json = JsonDocument.Parse(responseBody).RootElement;

            // status "triggered" carries no synchronous `result`, so the
            // status itself stands in as the result when the field is absent.
            var status = GetString(json, "status");
            var result = GetString(json, "result")
                ?? (status == "triggered" ? "triggered" : null);

            // Success means only that the HTTP call succeeded. The server's own outcome is in
            // Result, which may be null when neither result nor status "triggered" came back.
            return new HealingActionResult(
                Success: true,
                EventId: GetInt(json, "event_id"),
                Result: result,
                DurationSec: GetDouble(json, "duration_sec"),
                Message: GetString(json, "message"),
                ErrorMessage: null);
        }
        catch (JsonException)
        {
            return HealingActionResult.Fail("Malformed response from server");
        }
    }

    /// <summary>GET <c>/api/healing/rules</c>.</summary>
    public async Task<SelfHealingRulesResult> GetRulesAsync()
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, "/api/healing/rules"));

        if (!response.IsSuccessStatusCode)
            return SelfHealingRulesResult.Empty(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;

            if (root.ValueKind != JsonValueKind.Array)
                return SelfHealingRulesResult.Empty("Unexpected response shape");

            var rules = new List<SelfHealingRule>();
            foreach (var item in root.EnumerateArray())
            {
                // Enabled goes through IsTruthy, so true or 1 enables the rule, while false, 0, a
                // missing field or a string such as "1" leaves it off. A missing cooldown_seconds
                // becomes 60.
                rules.Add(new SelfHealingRule(
                    Id: item.GetProperty("id").GetInt32(),
                    Name: GetString(item, "name") ?? string.Empty,
                    Enabled: item.TryGetProperty("enabled", out var enabledEl) && IsTruthy(enabledEl),
                    TriggerType: GetString(item, "trigger_type") ?? string.Empty,
                    ActionType: GetString(item, "action_type") ?? string.Empty,
                    ActionParamsJson: item.TryGetProperty("action_params", out var paramsEl)
                        && paramsEl.ValueKind != JsonValueKind.Null
                            ? paramsEl.GetRawText()
                            : null,
                    CooldownSeconds: GetInt(item, "cooldown_seconds") ?? 60));
            }

            return new SelfHealingRulesResult(rules, Success: true, ErrorMessage: null);
        }
        catch (JsonException)
        {
            return SelfHealingRulesResult.Empty("Malformed response from server");
        }
    }

    /// <summary>POST <c>/api/healing/rules</c>.</summary>
    public async Task<SelfHealingRuleActionResult> CreateRuleAsync(SelfHealingRuleWrite rule)
    {
        // Create and update send the same body from BuildRuleBody and differ only in verb and
        // path.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/healing/rules")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(BuildRuleBody(rule)), Encoding.UTF8, "application/json")
        };
        return await SendRuleActionAsync(request);
    }

    /// <summary>PUT <c>/api/healing/rules/{id}</c> — same body as create.</summary>
    public async Task<SelfHealingRuleActionResult> UpdateRuleAsync(int ruleId,
                                                                  SelfHealingRuleWrite rule)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/healing/rules/{ruleId}")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(BuildRuleBody(rule)), Encoding.UTF8, "application/json")
        };
        return await SendRuleActionAsync(request);
    }

    /// <summary>DELETE <c>/api/healing/rules/{id}</c>.</summary>
    public async Task<SelfHealingRuleActionResult> DeleteRuleAsync(int ruleId)
    {
        // The DELETE carries no content. The rule id in the path is the only input.
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/healing/rules/{ruleId}");
        return await SendRuleActionAsync(request);
    }

    /// <summary>The create/update body, in the server's field names.</summary>
    private static Dictionary<string, object?> BuildRuleBody(SelfHealingRuleWrite rule)
        => new()
        {
            ["name"] = rule.Name,
            ["trigger_type"] = rule.TriggerType,
            ["action"] = rule.ActionType,
            ["target_type"] = rule.TargetType,
            ["cooldown_sec"] = rule.CooldownSeconds,
            ["max_retries"] = rule.MaxRetries,
            ["enabled"] = rule.Enabled
        };

    /// <summary>Shared rule-action plumbing: only the status code matters.</summary>
    private async Task<SelfHealingRuleActionResult> SendRuleActionAsync(
        HttpRequestMessage request)
    {
        // On success the body is never read, and the shared Ok result is returned.
        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only when the status is a failure, to look for a server detail
            // before falling back to the status code.
            var body = await response.Content.ReadAsStringAsync();
            return SelfHealingRuleActionResult.Fail(
                ExtractDetailMessage(body) ?? $"HTTP {(int)response.StatusCode}");
        }
        return SelfHealingRuleActionResult.Ok;
    }

    /// <summary>POST <c>/api/healing/simulate</c>.</summary>
    public async Task<SimulateHealResult> SimulateAsync()
    {
        var response = await _api.SendAsync(
            new HttpRequestMessage(HttpMethod.Post, "/api/healing/simulate"));

        if (!response.IsSuccessStatusCode)
            return SimulateHealResult.Fail(await ExtractErrorAsync(response));

        try
        {
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;
            // A missing or unparseable "healed" count gives 0 while Success stays true.
            return new SimulateHealResult(true, GetInt(root, "healed") ?? 0, null);
        }
        catch (JsonException)
        {
            return SimulateHealResult.Fail("Malformed response from server");
        }
    }

    /// <summary>
    /// GETs /api/healing/devices. A failure status, a non-array root or malformed JSON all give an
    /// empty list with no error text. The constructor arguments are positional: id, name, ip,
    /// device_type, status, uplink_switch_id, uplink_port, switch_name, switch_ip.
    /// </summary>
    public async Task<IReadOnlyList<HealableDevice>> GetHealableDevicesAsync()
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/healing/devices"));
        if (!response.IsSuccessStatusCode) return Array.Empty<HealableDevice>();
        try
        {
            var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<HealableDevice>();
            var list = new List<HealableDevice>();
            foreach (var item in root.EnumerateArray())
                list.Add(new HealableDevice(item.GetProperty("id").GetInt32(), GetString(item, "name") ?? string.Empty,
                    GetString(item, "ip"), GetString(item, "device_type"), GetString(item, "status"),
                    GetInt(item, "uplink_switch_id"), GetInt(item, "uplink_port"),
                    GetString(item, "switch_name"), GetString(item, "switch_ip")));
            return list;
        }
        catch (JsonException) { return Array.Empty<HealableDevice>(); }
    }

    /// <summary>
    /// GETs /api/healing/switches, handling failures the same way as the device list. The
    /// positional arguments are id, name, ip and model, and a missing name becomes an empty string.
    /// </summary>
    public async Task<IReadOnlyList<HealingSwitch>> GetSwitchesAsync()
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/healing/switches"));
        if (!response.IsSuccessStatusCode) return Array.Empty<HealingSwitch>();
        try
        {
            var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            if (root.ValueKind != JsonValueKind.Array) return Array.Empty<HealingSwitch>();
            var list = new List<HealingSwitch>();
            foreach (var item in root.EnumerateArray())
                list.Add(new HealingSwitch(item.GetProperty("id").GetInt32(), GetString(item, "name") ?? string.Empty,
                    GetString(item, "ip"), GetString(item, "model")));
            return list;
        }
        catch (JsonException) { return Array.Empty<HealingSwitch>(); }
    }

    // ─── JSON field helpers ──────────────────────────────────────────────

    /// <summary>Boolean-ish: accepts true/false and 0/1.</summary>
    private static bool IsTruthy(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
        _ => false
    };

    /// <summary>
    /// String-typed property: value, or null when missing / JSON null /
    /// non-string.
    /// </summary>
    private static string? GetString(JsonElement obj, string propertyName)
    {
        // A missing property, a JSON null, a number or a boolean all give null. A present empty
        // string is returned as is.
        if (!obj.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return null;

        return value.GetString();
    }

    /// <summary>
    /// Int32-typed property. Tolerates a JSON number or a numeric string;
    /// null when missing / JSON null / unparseable.
    /// </summary>
    private static int? GetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
            return null;

        switch (value.ValueKind)
        {
            // Only numbers that fit in Int32 pass. For example, 3.5 or 3000000000 fall through to
            // null, a string "42" parses to 42, and "abc" gives null.
            case JsonValueKind.Number when value.TryGetInt32(out var n):
                return n;
            case JsonValueKind.String when int.TryParse(value.GetString(), out var s):
                return s;
            default:
                return null;
        }
    }

    /// <summary>Double-typed property. Same tolerance as <see cref="GetInt"/>.</summary>
    private static double? GetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
            return null;

        switch (value.ValueKind)
        {
            // Strings are parsed with the invariant culture, so "1.5" gives 1.5 on any machine.
            // "1,5" fails and gives null, because the Float style does not allow thousands
            // separators.
            case JsonValueKind.Number when value.TryGetDouble(out var d):
                return d;
            case JsonValueKind.String when double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s):
                return s;
            default:
                return null;
        }
    }

    // ─── Envelope readers ────────────────────────────────────────────────

    /// <summary>
    /// Pulls <c>{ "detail": ... }</c> out of a response body. The detail may
    /// be a plain string, an object carrying its reason in a <c>message</c>
    /// field, or a validation list of <c>{"msg": "..."}</c> entries.
    /// </summary>
    private static string? ExtractDetailMessage(string body)
    {
        try
        {
            // A body that is not JSON, such as an HTML error page, throws a JsonException here.
            // The handler below returns null, so callers fall back to the status code.
            var root = JsonDocument.Parse(body).RootElement;
            // Only an object root can be searched by TryGetProperty. An array or scalar root
            // has no detail and returns null.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("detail", out var detail))
                return null;

            switch (detail.ValueKind)
            {
                // A "message" that is present but not a JSON string yields null.
                case JsonValueKind.Object:  // {"status":"conflict","message":"..."}
                    return detail.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;

                case JsonValueKind.String:  // plain detail string
                    return detail.GetString();

                case JsonValueKind.Array:   // validation list [{"msg": "..."}]
                    // The usable msg entries are joined with "; ". For example,
                    // [{"msg":"a"},{"msg":"b"},{"loc":[]}] gives "a; b". A list with no usable msg
                    // gives an empty string rather than null, so the callers' "HTTP <code>"
                    // fallback does not apply.
                    return string.Join("; ",
                        detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object &&
                                item.TryGetProperty("msg", out var msg) &&
                                msg.ValueKind == JsonValueKind.String
                                    ? msg.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s)));

                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used by the GET paths and SimulateAsync, which have not read the body before checking the
    /// status. It reads the body once and applies the same fallback as the POST paths.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // For example, a 500 with {"detail":"db down"} gives "db down", while a 502 with a
        // non-JSON body gives "HTTP 502".
        return ExtractDetailMessage(body) ?? $"HTTP {(int)response.StatusCode}";
    }
}

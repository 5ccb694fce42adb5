/*
 * Wraps a backend HTTP API for PON equipment in typed async calls: ONU profile create, read,
 * update, delete and assign, ONU power history, per-device diagnostic reads, and device write
 * actions such as VLAN changes, port admin state, ONU reboot and saving config. Every method
 * builds an HttpRequestMessage with a relative path, sends it through the shared
 * FenvoRixApiClient, and on a non-success status throws PonException with the numeric status and a
 * message from ExtractDetailMessage. Successful bodies are read leniently through the private
 * TryGet helpers, so absent or mistyped fields become null or defaults. Malformed JSON yields an
 * empty or default result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Holds no state besides the injected API client and caches nothing between calls, so no method
/// depends on an earlier call having been made.
/// </summary>
public class PonClient : IPonClient
{
    /// <summary>
    /// Sender for every request. The requests built here carry only a relative path and, where
    /// needed, a JSON body, so resolving the full address is left to this client.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// Only stores the client; no request is sent during construction.
    /// </summary>
    public PonClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Lists all ONU profiles. The body is read before the status check so that a failure's JSON
    /// detail can go into the exception message. Array items that are not objects are skipped
    /// without notice.
    /// </summary>
    public async Task<IReadOnlyList<OnuProfile>> GetProfilesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/onu-profiles");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Fallback example: a 500 reply whose body has no usable detail throws PonException(500,
        // "Failed to fetch ONU profiles (500)").
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ONU profiles ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // A root of null, an object or a scalar is treated the same as an empty list, so
            // callers cannot tell "no profiles" from an unexpected reply shape.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<OnuProfile>();
            }

            var result = new List<OnuProfile>();
            foreach (var entry in root.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    // ParseProfile defaults a missing id to 0 and a missing name to empty, so an
                    // item like {} still produces a profile instead of being dropped.
                    result.Add(ParseProfile(entry));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            // Unparseable JSON after a 2xx status also gives an empty list instead of an error.
            return Array.Empty<OnuProfile>();
        }
    }

    /// <summary>
    /// Fetches one profile by id; non-success statuses throw, e.g. a 404 with no detail gives
    /// "Failed to fetch ONU profile 5 (404)" for id 5.
    /// </summary>
    public async Task<OnuProfile> GetProfileAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/onu-profiles/{id}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ONU profile {id} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // The root is read as the profile object itself; a root id that is missing or
            // non-numeric becomes 0, not the id that was requested.
            return ParseProfile(root);
        }
        catch (JsonException)
        {
            // On malformed JSON the result is a placeholder carrying the requested id, an empty
            // name, all four flags false and every optional field null.
            return new OnuProfile(id, string.Empty, null, null, null, null, false, false, false, false, null, null, null);
        }
    }

    /// <summary>
    /// Creates a profile by POSTing the fields of OnuProfileCreate as snake_case JSON and returns
    /// the id found in the reply's "id" property.
    /// </summary>
    public async Task<int> CreateProfileAsync(OnuProfileCreate profile)
    {
        // BuildProfilePayload is shared with UpdateProfileAsync, so both send the same ten keys;
        // null optional values are written as explicit JSON nulls, not left out.
        var payload = BuildProfilePayload(
            profile.Name,
            profile.Description,
            profile.VlanId,
            profile.DownstreamMbps,
            profile.UpstreamMbps,
            profile.MulticastEnabled,
            profile.IgmpSnooping,
            profile.DhcpSnooping,
            profile.VoipPriority,
            profile.ConfigJson);

        // StringContent with UTF-8 and "application/json" sets the Content-Type the body is sent
        // under; the same request shape repeats in every method here that sends a body.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/onu-profiles")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create ONU profile {profile.Name} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Example: a reply {"id": 42, "name": "Home"} returns 42.
            if (root.TryGetProperty("id", out var idProp))
            {
                return idProp.GetInt32();
            }
        }
        catch (JsonException)
        {
            // ignore
        }

        // Reached both when the reply is not valid JSON and when it lacks "id", so 0 means the
        // create succeeded but its id is unknown.
        return 0;
    }

    /// <summary>
    /// Sends every field of OnuProfileUpdate with PUT, nulls included, so each update carries the
    /// full key set. Nothing is returned on success.
    /// </summary>
    public async Task UpdateProfileAsync(int id, OnuProfileUpdate update)
    {
        var payload = BuildProfilePayload(
            update.Name,
            update.Description,
            update.VlanId,
            update.DownstreamMbps,
            update.UpstreamMbps,
            update.MulticastEnabled,
            update.IgmpSnooping,
            update.DhcpSnooping,
            update.VoipPriority,
            update.ConfigJson);

        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/onu-profiles/{id}")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        // The body is read only on failure, where it is needed for the error message; a successful
        // reply's content is never looked at.
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to update ONU profile {id} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }
    }

    /// <summary>
    /// Deletes a profile by id; any 2xx status counts as success and the reply body is ignored.
    /// </summary>
    public async Task DeleteProfileAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/onu-profiles/{id}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete ONU profile {id} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }
    }

    /// <summary>
    /// Assigns the profile profileId to the ONU identified by onuSn, and reports what the backend
    /// says it did.
    /// </summary>
    public async Task<AssignResult> AssignProfileAsync(int profileId, string onuSn)
    {
        var payload = new Dictionary<string, object?>
        {
            ["onu_sn"] = onuSn
        };

        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/onu-profiles/{profileId}/assign")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to assign profile {profileId} to ONU {onuSn} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // Missing fields fall back to the request's own values: no "onu_sn" keeps onuSn, no
            // usable "profile_id" keeps profileId, no "status" gives an empty string. pushed is
            // true only for a literal JSON true, so "true" as a string or 1 reads as false.
            // Example: a reply {"status":"ok"} for profile 7 and ONU "A1" gives ("ok", "A1", 7,
            // null, false).
            return new AssignResult(
                TryGetString(root, "status") ?? string.Empty,
                TryGetString(root, "onu_sn") ?? onuSn,
                TryGetInt(root, "profile_id") ?? profileId,
                TryGetString(root, "olt_sn"),
                root.TryGetProperty("pushed", out var pushed) && pushed.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            // Malformed JSON gives the same request echo with an empty status and pushed false,
            // which looks the same as a valid reply that simply had no status or pushed field.
            return new AssignResult(string.Empty, onuSn, profileId, null, false);
        }
    }

    /// <summary>
    /// Fetches the optical power history of one ONU; mac is placed into the path and days into the
    /// days query parameter as given, with no escaping applied here.
    /// </summary>
    public async Task<IReadOnlyList<PowerTrendPoint>> GetPowerTrendAsync(string mac, int days = 7)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/olt/onu/{mac}/power-trend?days={days}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch power trend for ONU {mac} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // The points come from the "history" property of a reply object; an absent or
            // non-array history yields an empty list.
            if (!root.TryGetProperty("history", out var history) || history.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<PowerTrendPoint>();
            }

            var result = new List<PowerTrendPoint>();
            foreach (var entry in history.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    // Every field is nullable, so an entry with none of the keys still adds a
                    // point of all nulls. recorded_at stays a string and is not parsed as a date;
                    // readings accept JSON numbers or numeric strings, e.g. "-21.5" becomes -21.5.
                    result.Add(new PowerTrendPoint(
                        TryGetString(entry, "recorded_at"),
                        TryGetDouble(entry, "rx_power"),
                        TryGetDouble(entry, "tx_power"),
                        TryGetDouble(entry, "bias_ma"),
                        TryGetDouble(entry, "temperature")));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<PowerTrendPoint>();
        }
    }

    /// <summary>
    /// Reads a device's MAC address table. The reply must be a top-level array; any other shape
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<OltMacTableEntry>> GetOltMacTableAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/mac-table/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch MAC table for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<OltMacTableEntry>();
            }

            var result = new List<OltMacTableEntry>();
            foreach (var entry in root.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    // vlan defaults to 0 and the text fields to empty strings when missing. aging
                    // and port are kept as the server's text, while a vlan sent as "100" still
                    // parses to 100 through TryGetInt.
                    result.Add(new OltMacTableEntry(
                        TryGetInt(entry, "vlan") ?? 0,
                        TryGetString(entry, "mac") ?? string.Empty,
                        TryGetString(entry, "type") ?? string.Empty,
                        TryGetString(entry, "port") ?? string.Empty,
                        TryGetString(entry, "aging") ?? string.Empty));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<OltMacTableEntry>();
        }
    }

    /// <summary>
    /// Reads a device's ARP table with the same array-or-empty rule as the MAC table; ip, mac and
    /// interface default to empty strings.
    /// </summary>
    public async Task<IReadOnlyList<ArpTableEntry>> GetArpTableAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/arp/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ARP table for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ArpTableEntry>();
            }

            var result = new List<ArpTableEntry>();
            foreach (var entry in root.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    result.Add(new ArpTableEntry(
                        TryGetString(entry, "ip") ?? string.Empty,
                        TryGetString(entry, "mac") ?? string.Empty,
                        TryGetString(entry, "interface") ?? string.Empty));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<ArpTableEntry>();
        }
    }

    /// <summary>
    /// Reads PON port optics and per-ONU receive power from one reply object holding two
    /// independent arrays, "ports" and "onu_rx".
    /// </summary>
    public async Task<PonOpticalResult> GetPonOpticalAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/pon-optical/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch PON optical diagnostics for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;

            var ports = new List<PonOpticalPort>();
            // Either array may be absent or not an array; that part becomes an empty list while
            // the other is still read.
            if (root.TryGetProperty("ports", out var portsProp) && portsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in portsProp.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // tx_status and rx_status default to "unknown" when missing or not strings,
                    // and numeric readings to null, so an entry holding only "port" still appears.
                    ports.Add(new PonOpticalPort(
                        TryGetString(entry, "port") ?? string.Empty,
                        TryGetDouble(entry, "tx_power"),
                        TryGetDouble(entry, "rx_power"),
                        TryGetDouble(entry, "temperature"),
                        TryGetDouble(entry, "voltage"),
                        TryGetDouble(entry, "tx_bias"),
                        TryGetString(entry, "tx_status") ?? "unknown",
                        TryGetString(entry, "rx_status") ?? "unknown"));
                }
            }

            var onus = new List<OnuRxPower>();
            if (root.TryGetProperty("onu_rx", out var onuProp) && onuProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in onuProp.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // ONU status defaults to "critical" when missing, unlike port status, which
                    // defaults to "unknown". onu_id defaults to 0, so ONUs without a usable id all
                    // share 0.
                    onus.Add(new OnuRxPower(
                        TryGetString(entry, "pon_port") ?? string.Empty,
                        TryGetInt(entry, "onu_id") ?? 0,
                        TryGetDouble(entry, "rx_power"),
                        TryGetString(entry, "status") ?? "critical"));
                }
            }

            return new PonOpticalResult(ports, onus);
        }
        catch (JsonException)
        {
            // A parse failure gives two empty lists, which looks the same as a reply with no ports
            // and no ONUs.
            return new PonOpticalResult(Array.Empty<PonOpticalPort>(), Array.Empty<OnuRxPower>());
        }
    }

    /// <summary>
    /// Reads per-ONU optical details for a device from the "onu_optical" array, together with an
    /// unavailable flag and its reason.
    /// </summary>
    public async Task<OnuOpticalInfoResult> GetOnuOpticalInfoAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/onu-optical-info/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ONU optical-info for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;

            var entries = new List<OnuOpticalInfoEntry>();
            if (root.TryGetProperty("onu_optical", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in arr.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    entries.Add(new OnuOpticalInfoEntry(
                        TryGetString(entry, "pon_port") ?? string.Empty,
                        TryGetInt(entry, "onu_id") ?? 0,
                        TryGetDouble(entry, "rx_power_onu_side_dbm"),
                        TryGetDouble(entry, "rx_power_olt_side_dbm"),
                        TryGetDouble(entry, "tx_power_dbm"),
                        TryGetDouble(entry, "temperature"),
                        TryGetDouble(entry, "power_feed_voltage"),
                        TryGetDouble(entry, "laser_bias_current")));
                }
            }

            // unavailable is true only for a literal JSON true, so a missing flag, false or the
            // string "true" all give false; reason is null unless sent as a JSON string.
            var unavailable = root.TryGetProperty("unavailable", out var u) && u.ValueKind == JsonValueKind.True;
            var reason = TryGetString(root, "unavailable_reason");

            return new OnuOpticalInfoResult(entries, unavailable, reason);
        }
        catch (JsonException)
        {
            // Malformed JSON reports no entries with unavailable false and no reason, unlike
            // GetOnuTrafficStatsAsync, which marks its parse failure.
            return new OnuOpticalInfoResult(Array.Empty<OnuOpticalInfoEntry>(), false, null);
        }
    }

    /// <summary>
    /// Reads the range settings of each PON port from the "ports" array of the reply.
    /// </summary>
    public async Task<PonRangeResult> GetPonRangeAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/pon-range/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch PON range config for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            var ports = new List<PonRangePort>();
            if (root.TryGetProperty("ports", out var prop) && prop.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in prop.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // available follows the same literal-true rule. Distances are whole numbers:
                    // 20 or "20" give 20, while 20.5 or "20 km" give null. raw_cli_output is
                    // passed on unchanged.
                    var available = entry.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.True;
                    ports.Add(new PonRangePort(
                        TryGetString(entry, "port") ?? string.Empty,
                        TryGetInt(entry, "min_distance_km"),
                        TryGetInt(entry, "max_distance_km"),
                        available,
                        TryGetString(entry, "raw_cli_output")));
                }
            }

            return new PonRangeResult(ports);
        }
        catch (JsonException)
        {
            return new PonRangeResult(Array.Empty<PonRangePort>());
        }
    }

    /// <summary>
    /// Reads per-ONU traffic counters for a device. Each "onu_stats" entry yields four typed 64-bit
    /// counters plus a text map of its other fields, so counters the typed record does not name are
    /// still kept.
    /// </summary>
    public async Task<OnuTrafficStatsResult> GetOnuTrafficStatsAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/onu-statistics/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch ONU traffic counters for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;

            var stats = new List<OnuTrafficStat>();
            if (root.TryGetProperty("onu_stats", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in arr.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // A new map for each entry. If one JSON object repeats a key, the later value
                    // wins because the indexer overwrites.
                    var rawCounters = new Dictionary<string, string>();
                    foreach (var prop in entry.EnumerateObject())
                    {
                        // These two keys are the entry's identity and are already passed on
                        // separately. The typed rx/tx counters are not excluded, so they appear
                        // both typed and in the map.
                        if (prop.Name is "pon_port" or "onu_id")
                        {
                            continue;
                        }
                        // Strings are stored without quotes; numbers and every other kind keep
                        // their raw JSON text. Example: {"rx_bytes": 1200, "crc": "3", "up": true,
                        // "x": null} maps to rx_bytes "1200", crc "3", up "true", x "null".
                        rawCounters[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                            JsonValueKind.Number => prop.Value.GetRawText(),
                            _ => prop.Value.GetRawText()
                        };
                    }

                    // TryGetLong takes integral numbers within Int64 range or numeric strings; a
                    // counter such as 1.5e3 gives null rather than a rounded value.
                    stats.Add(new OnuTrafficStat(
                        TryGetString(entry, "pon_port") ?? string.Empty,
                        TryGetInt(entry, "onu_id") ?? 0,
                        TryGetLong(entry, "rx_bytes"),
                        TryGetLong(entry, "rx_packets"),
                        TryGetLong(entry, "tx_bytes"),
                        TryGetLong(entry, "tx_packets"),
                        rawCounters));
                }
            }

            // is_fallback follows the literal-true rule, and fallback_reason is passed on only as
            // a JSON string; both come straight from the reply.
            var isFallback = root.TryGetProperty("is_fallback", out var isFb) && isFb.ValueKind == JsonValueKind.True;
            var fallbackReason = TryGetString(root, "fallback_reason");

            return new OnuTrafficStatsResult(stats, isFallback, fallbackReason);
        }
        catch (JsonException)
        {
            // Malformed/unexpected JSON — return a fallback result.
            return new OnuTrafficStatsResult(Array.Empty<OnuTrafficStat>(), true, "parse_error");
        }
    }

    /// <summary>
    /// Reads a device's GE optical diagnostics from a top-level array. Every reading is kept as
    /// text: TryGetString returns only JSON strings, so a reading sent as a JSON number becomes an
    /// empty string here, unlike the double readings of GetPonOpticalAsync.
    /// </summary>
    public async Task<IReadOnlyList<GeOpticalEntry>> GetGeOpticalAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/ge-optical/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch GE optical diagnostics for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<GeOpticalEntry>();
            }

            var result = new List<GeOpticalEntry>();
            foreach (var entry in root.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    result.Add(new GeOpticalEntry(
                        TryGetString(entry, "port") ?? string.Empty,
                        TryGetString(entry, "temperature") ?? string.Empty,
                        TryGetString(entry, "voltage") ?? string.Empty,
                        TryGetString(entry, "tx_bias") ?? string.Empty,
                        TryGetString(entry, "tx_power") ?? string.Empty,
                        TryGetString(entry, "rx_power") ?? string.Empty));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<GeOpticalEntry>();
        }
    }

    /// <summary>
    /// Returns the device's running configuration as one string taken from "config".
    /// </summary>
    public async Task<RunningConfigResult> GetRunningConfigAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/config/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch running config for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // A missing or non-string "config" and unparseable JSON both give an empty string, so
            // an empty result does not show that the device has no config.
            return new RunningConfigResult(TryGetString(root, "config") ?? string.Empty);
        }
        catch (JsonException)
        {
            return new RunningConfigResult(string.Empty);
        }
    }

    /// <summary>
    /// Reads a device's alarm and event log from a top-level array, keeping timestamp, level, type
    /// and message as strings with empty defaults, in the order the server sent them.
    /// </summary>
    public async Task<IReadOnlyList<OltAlarmEvent>> GetAlarmsAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/alarms/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch alarm/event log for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<OltAlarmEvent>();
            }

            var result = new List<OltAlarmEvent>();
            foreach (var entry in root.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    result.Add(new OltAlarmEvent(
                        TryGetString(entry, "timestamp") ?? string.Empty,
                        TryGetString(entry, "level") ?? string.Empty,
                        TryGetString(entry, "type") ?? string.Empty,
                        TryGetString(entry, "message") ?? string.Empty));
                }
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<OltAlarmEvent>();
        }
    }

    /// <summary>
    /// Reads DBA profiles from the "dba" array. id defaults to 0; fixed, assured and maximum are
    /// kept as strings with empty defaults.
    /// </summary>
    public async Task<DbaProfilesResult> GetDbaProfilesAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/profiles/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch DBA profiles for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            var dba = new List<DbaProfile>();
            if (root.TryGetProperty("dba", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in arr.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    dba.Add(new DbaProfile(
                        TryGetInt(entry, "id") ?? 0,
                        TryGetString(entry, "name") ?? string.Empty,
                        TryGetString(entry, "type") ?? string.Empty,
                        TryGetString(entry, "fixed") ?? string.Empty,
                        TryGetString(entry, "assured") ?? string.Empty,
                        TryGetString(entry, "maximum") ?? string.Empty));
                }
            }

            return new DbaProfilesResult(dba);
        }
        catch (JsonException)
        {
            return new DbaProfilesResult(Array.Empty<DbaProfile>());
        }
    }

    /// <summary>
    /// Reads SNMP packet counts and the agent state for a device.
    /// </summary>
    public async Task<SnmpInfoResult> GetSnmpInfoAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/pon/snmp/{deviceId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch SNMP info for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode, ExtractDetailMessage(text, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            // agent_enabled has three values: true or false for JSON booleans, and null when the
            // key is missing or holds anything else, such as "yes" or 1. Null therefore means
            // unknown, not disabled.
            bool? agentEnabled = null;
            if (root.TryGetProperty("agent_enabled", out var ae))
            {
                agentEnabled = ae.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }

            // Packet counts go through TryGetInt, so a value above 2147483647 comes back null
            // instead of wrapping around.
            return new SnmpInfoResult(
                TryGetInt(root, "packets_input"),
                TryGetInt(root, "packets_output"),
                agentEnabled);
        }
        catch (JsonException)
        {
            // Malformed JSON leaves all three values unknown.
            return new SnmpInfoResult(null, null, null);
        }
    }

    /// <summary>
    /// Creates a VLAN on a device by POSTing vlan_id and name.
    /// </summary>
    public async Task<PonWriteResult> CreateVlanAsync(int deviceId, VlanCreate request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["vlan_id"] = request.VlanId,
            ["name"] = request.Name
        };

        var http = new HttpRequestMessage(HttpMethod.Post, $"/api/pon/{deviceId}/vlan")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json")
        };

        var response = await _api.SendAsync(http);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to create VLAN {request.VlanId} on device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        // ParseWriteResult reads the 2xx body, so a reply saying success false still returns
        // normally; callers must check the returned success flag as well as catching PonException.
        return ParseWriteResult(text);
    }

    /// <summary>
    /// Deletes a VLAN by id; the request has no body and all of its input is in the path.
    /// </summary>
    public async Task<PonWriteResult> DeleteVlanAsync(int deviceId, int vlanId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/pon/{deviceId}/vlan/{vlanId}");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to delete VLAN {vlanId} from device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// Sends the tagged and untagged port sets of one VLAN with PUT; both keys are always present,
    /// even when a value is null.
    /// </summary>
    public async Task<PonWriteResult> UpdateVlanPortsAsync(int deviceId, int vlanId, VlanPortsUpdate request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["tagged_ports"] = request.TaggedPorts,
            ["untagged_ports"] = request.UntaggedPorts
        };

        var http = new HttpRequestMessage(HttpMethod.Put, $"/api/pon/{deviceId}/vlan/{vlanId}/ports")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json")
        };

        var response = await _api.SendAsync(http);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to update ports for VLAN {vlanId} on device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// Sets a port's admin state with PUT, sending port_name, port_type and enable in one body; the
    /// fallback message names the port.
    /// </summary>
    public async Task<PonWriteResult> SetPortAdminAsync(int deviceId, PortAdminUpdate request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["port_name"] = request.PortName,
            ["port_type"] = request.PortType,
            ["enable"] = request.Enable
        };

        var http = new HttpRequestMessage(HttpMethod.Put, $"/api/pon/{deviceId}/port-admin")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json")
        };

        var response = await _api.SendAsync(http);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to set admin state for port {request.PortName} on device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// POSTs seven ONU settings in one body, addressed by pon_port and onu_id; every key is sent,
    /// even when its value is null.
    /// </summary>
    public async Task<PonWriteResult> SetOnuProfileAsync(int deviceId, OnuProfileSet request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["pon_port"] = request.PonPort,
            ["onu_id"] = request.OnuId,
            ["profile_name"] = request.ProfileName,
            ["vlan_id"] = request.VlanId,
            ["tcont_id"] = request.TcontId,
            ["eth_port"] = request.EthPort,
            ["vlan_mode"] = request.VlanMode
        };

        var http = new HttpRequestMessage(HttpMethod.Post, $"/api/pon/{deviceId}/onu-profile")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json")
        };

        var response = await _api.SendAsync(http);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to set ONU profile for {request.PonPort}/{request.OnuId} on device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// Asks the backend to reboot one ONU addressed by pon_port and onu_id; the method returns once
    /// the backend replies, and the returned success flag still needs checking.
    /// </summary>
    public async Task<PonWriteResult> RebootOnuAsync(int deviceId, OnuReboot request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["pon_port"] = request.PonPort,
            ["onu_id"] = request.OnuId
        };

        var http = new HttpRequestMessage(HttpMethod.Post, $"/api/pon/{deviceId}/onu-reboot")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json")
        };

        var response = await _api.SendAsync(http);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to reboot ONU {request.OnuId} on {request.PonPort} for device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// Persists the device's configuration. The POST carries no content at all, so no Content-Type
    /// is sent.
    /// </summary>
    public async Task<PonWriteResult> WriteMemoryAsync(int deviceId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/pon/{deviceId}/write-memory");
        var response = await _api.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to write memory (persist config) on device {deviceId} ({(int)response.StatusCode})";
            throw new PonException((int)response.StatusCode,
                ExtractDetailMessage(text, fallback));
        }

        return ParseWriteResult(text);
    }

    /// <summary>
    /// Used by every device write action after the status check has passed. Valid JSON without a
    /// literal true "success" reads as failure, e.g. {"message":"queued"} gives (false, "queued").
    /// </summary>
    private static PonWriteResult ParseWriteResult(string body)
    {
        // Tolerant parse: the backend contract is {success, message}; if the
        // body is empty or not valid JSON, assume success based purely on
        // the 2xx status we already verified upstream.
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            var message = TryGetString(root, "message");
            return new PonWriteResult(success, message);
        }
        catch (JsonException)
        {
            return new PonWriteResult(true, null);
        }
    }

    /// <summary>
    /// Maps profile fields to the backend's snake_case keys in one place, so create and update send
    /// identical keys; the four booleans are always sent and never null.
    /// </summary>
    private static Dictionary<string, object?> BuildProfilePayload(
        string name,
        string? description,
        int? vlanId,
        int? downstreamMbps,
        int? upstreamMbps,
        bool multicastEnabled,
        bool igmpSnooping,
        bool dhcpSnooping,
        bool voipPriority,
        string? configJson)
    {
        return new Dictionary<string, object?>
        {
            ["name"] = name,
            ["description"] = description,
            ["vlan_id"] = vlanId,
            ["downstream_mbps"] = downstreamMbps,
            ["upstream_mbps"] = upstreamMbps,
            ["multicast_enabled"] = multicastEnabled,
            ["igmp_snooping"] = igmpSnooping,
            ["dhcp_snooping"] = dhcpSnooping,
            ["voip_priority"] = voipPriority,
            ["config_json"] = configJson
        };
    }

    /// <summary>
    /// Builds an OnuProfile from one JSON object. Each flag is true only for a literal JSON true,
    /// so a missing flag and "true" as a string both read as false. Example:
    /// {"id":"3","name":"Home"} gives id 3, name "Home", no description and all flags false.
    /// </summary>
    private static OnuProfile ParseProfile(JsonElement entry)
    {
        return new OnuProfile(
            TryGetInt(entry, "id") ?? 0,
            TryGetString(entry, "name") ?? string.Empty,
            TryGetString(entry, "description"),
            TryGetInt(entry, "vlan_id"),
            TryGetInt(entry, "downstream_mbps"),
            TryGetInt(entry, "upstream_mbps"),
            entry.TryGetProperty("multicast_enabled", out var me) && me.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("igmp_snooping", out var igmp) && igmp.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("dhcp_snooping", out var dhcp) && dhcp.ValueKind == JsonValueKind.True,
            entry.TryGetProperty("voip_priority", out var voip) && voip.ValueKind == JsonValueKind.True,
            TryGetString(entry, "config_json"),
            TryGetString(entry, "created_at"),
            TryGetString(entry, "updated_at"));
    }

    /// <summary>
    /// Reads an optional int that may arrive as a JSON number or as a numeric string; a missing
    /// key, any other kind, and out-of-range or fractional values all give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        switch (prop.ValueKind)
        {
            case JsonValueKind.Number:
                // TryGetInt32 fails for 3.5 or 3000000000, so these give null rather than a
                // cut-down value.
                return prop.TryGetInt32(out var i) ? i : null;
            case JsonValueKind.String:
                // "42" parses to 42, while "42.0" and an empty string give null.
                return int.TryParse(prop.GetString(), out var s) ? s : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Like TryGetInt, but for doubles. A numeric string is parsed with the invariant culture, so
    /// "1.5" reads the same whatever the machine's locale.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        switch (prop.ValueKind)
        {
            case JsonValueKind.Number:
                return prop.TryGetDouble(out var d) ? d : null;
            case JsonValueKind.String:
                return double.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// The Int64 counterpart of TryGetInt, used for traffic counters; the null rules are the same,
    /// so 3000000000 fits here but not in TryGetInt.
    /// </summary>
    private static long? TryGetLong(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var prop))
        {
            return null;
        }

        switch (prop.ValueKind)
        {
            case JsonValueKind.Number:
                // A fractional or exponent number such as 12.0 or 1e3 fails TryGetInt64 and gives
                // null.
                return prop.TryGetInt64(out var l) ? l : null;
            case JsonValueKind.String:
                return long.TryParse(prop.GetString(), out var s) ? s : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns only real JSON strings; a number, boolean or null under the key gives null, so
    /// {"port": 1} reads as no port.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString();
        }

        return null;
    }

    /// <summary>
    /// Builds the exception message from an error body by trying the "detail" property in three
    /// shapes, and uses the caller's fallback text whenever none of them yields text.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // An object gives its "message"; a string gives itself; an array gives each item's
                // string "msg" joined by "; ", skipping items without one. Example:
                // [{"msg":"a"},{"loc":1},{"msg":"b"}] becomes "a; b".
                var resolved = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var msg)
                        ? msg.GetString()
                        : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp)
                                && msgProp.ValueKind == JsonValueKind.String
                                    ? msgProp.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };

                // An empty result, such as an array with no usable msg, is treated like no detail
                // at all.
                if (!string.IsNullOrEmpty(resolved))
                {
                    return resolved;
                }
            }
        }
        catch (JsonException)
        {
            // fall through
        }

        // Reached for empty bodies, non-JSON bodies such as HTML error pages, objects without
        // "detail", and details that came out empty.
        return fallback;
    }
}

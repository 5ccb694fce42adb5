using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Fetches devices from multiple FenvoRix backend endpoints
/// and normalises them into a single typed list for the Fleet view.
///
/// Endpoint sources:
/// <list type="bullet">
///   <item><c>/api/sites</c> — physical sites the operator has enrolled.</item>
///   <item><c>/api/devices</c> — generic SNMP/ping/ssh devices (NAS, router, etc.).</item>
///   <item><c>/api/routers</c> — specialised router list.</item>
///   <item><c>/api/ups</c>, <c>/api/bmc</c>, <c>/api/pdu</c> — specialised power devices.</item>
///   <item><c>/api/wlc</c> — wireless controllers / APs.</item>
///   <item><c>/api/sdwan</c> — SD-WAN edge devices.</item>
///   <item><c>/api/voip</c> — VoIP / PBX endpoints.</item>
///   <item><c>/api/env-sensors</c> — temperature / humidity / flood sensors.</item>
///   <item><c>/api/kvm</c> — KVM over IP.</item>
///   <item><c>/api/lb</c> — load balancers.</item>
/// </list>
///
/// Each entry is mapped by JSON key so the client doesn't need versioned model
/// classes for every different shape — the Fleet view sorts, icons, and filters
/// based on <see cref="UnifiedDevice.DeviceClass"/> and <see cref="UnifiedDevice.Status"/>.
/// </summary>
public class UnifiedDeviceClient : IUnifiedDeviceClient
{
    private readonly FenvoRixApiClient _api;

    // Specialised list endpoints. A failed request (e.g. endpoint not
    // enrolled on this tenant) collapses to an empty list so the view never
    // breaks just because a device class isn't in use.
    private static readonly string[] SpecializedEndpoints = new[]
    {
        "routers",
        "ups",
        "bmc",
        "pdu",
        "wlc",
        "sdwan",
        "voip",
        "env-sensors",
        "kvm",
        "lb",
    };

    // Substring (lower case) found in driver type, model or name → vendor label.
    private static readonly (string Needle, string Label)[] VendorLookup = new[]
    {
        ("synology", "Synology"),
        ("qnap", "QNAP"),
        ("cisco", "Cisco"),
        ("mikrotik", "MikroTik"),
        ("netgear", "Netgear"),
        ("ubiquiti", "Ubiquiti"),
        ("unifi", "Ubiquiti"),
        ("alcatel", "Alcatel-Lucent"),
        ("aldatec", "AldaTec"),
        ("dell", "Dell"),
        ("juniper", "Juniper"),
    };

    public UnifiedDeviceClient(FenvoRixApiClient api) => _api = api;

    // -------------------------------------------------------------- fetch

    public async Task<UnifiedDeviceResult> GetUnifiedDevicesAsync()
    {
        // Parallel-fetch all endpoint arrays. TryFetchArrayAsync swallows failures
        // and returns an empty list so this never throws on a tenant that
        // doesn't have a particular device class enrolled.
        var sitesTask = TryFetchArrayAsync("/api/sites");
        var devicesTask = TryFetchArrayAsync("/api/devices");
        var specializedTasks = SpecializedEndpoints
            .Select(name => TryFetchArrayAsync($"/api/{name}"))
            .ToArray();

        // This await does not throw on a failed endpoint, because TryFetchArrayAsync turns every
        // failure into an empty list.
        await Task.WhenAll(new[] { sitesTask, devicesTask }.Concat(specializedTasks));

        // Sites first — they're not rendered in the fleet list but the caller
        // may want the site count and name map. A row without a numeric id is
        // skipped; a missing name falls back to "Site #id".
        var sites = new List<UnifiedSite>();
        foreach (var s in await sitesTask)
        {
            // Site rows without an integer id are skipped entirely, so they never appear in the
            // site list or the name map.
            if (s.TryGetProperty("id", out var idProp)
                && idProp.ValueKind == JsonValueKind.Number
                && idProp.TryGetInt32(out var id))
            {
                // A name that is JSON null or not a string gets the same "Site #id" label as a
                // missing one.
                var nameStr = s.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String
                    ? (nameProp.GetString() ?? $"Site #{id}")
                    : $"Site #{id}";
                sites.Add(new UnifiedSite(id, nameStr));
            }
        }
        var siteNames = sites.ToDictionary(s => s.Id, s => s.Name);

        // Merge device arrays. Each source gets a synthetic DeviceClass so the
        // Fleet view can filter and icon without re-parsing JSON.
        var rawDevices = new List<UnifiedDevice>();

        foreach (var item in await devicesTask)
        {
            rawDevices.Add(NormalizeDevice(item, "devices", siteNames));
        }

        var specializedLists = await Task.WhenAll(specializedTasks);

        // specializedLists is in the same order as SpecializedEndpoints, because Task.WhenAll
        // keeps input order, so index i names the source of list i.
        for (int i = 0; i < SpecializedEndpoints.Length; i++)
        {
            var source = SpecializedEndpoints[i];
            foreach (var item in specializedLists[i])
            {
                rawDevices.Add(NormalizeDevice(item, source, siteNames));
            }
        }

        // If no endpoint returned any device, also probe /api/power/nas-status
        // as a fallback source.
        if (rawDevices.Count == 0)
        {
            // The fallback source is queried only when every other endpoint came back empty, so
            // its devices never mix with the others.
            var fallback = await TryFetchArrayAsync("/api/power/nas-status");
            foreach (var item in fallback)
            {
                rawDevices.Add(NormalizeDevice(item, "power-nas", siteNames));
            }
        }

        // Alerts count — /api/fault/alarms is best-effort and degrades to the
        // non-online device count on endpoint failure so the StatusBar tile still
        // reflects something real.
        var alertsCount = await TryFetchAlertsCountAsync(rawDevices);

        return new UnifiedDeviceResult(
            rawDevices,
            sites,
            Total: rawDevices.Count,
            Online: rawDevices.Count(d => d.Status == "online"),
            Offline: rawDevices.Count(d => d.Status == "offline"),
            Unknown: rawDevices.Count(d => d.Status == "unknown"),
            Alerts: alertsCount);
    }

    public async Task<DevicePingResult> PingDeviceAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/ping");
        using var response = await _api.SendAsync(request);

        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var msg = $"Failed to ping device {deviceId} ({(int)response.StatusCode})";
            // The error message uses the body's "detail" when it has a usable one, and otherwise
            // the status-code message built above.
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(body, msg));
        }

        // The body is parsed only after the status check, so an error page that is not JSON never
        // reaches this parse.
        var root = JsonDocument.Parse(body).RootElement;
        // If the response has no numeric device_id, the requested id is reported instead.
        var pingedId = root.TryGetProperty("device_id", out var idProp)
            && idProp.ValueKind == JsonValueKind.Number
            && idProp.TryGetInt32(out var parsedId)
                ? parsedId
                : deviceId;
        // Only a JSON true counts as reachable; false, a string "true" or a missing field all give
        // false.
        var reachable = root.TryGetProperty("reachable", out var reachableProp)
            && reachableProp.ValueKind == JsonValueKind.True;
        // A missing or non-numeric latency_ms stays null rather than becoming 0.
        double? latency = root.TryGetProperty("latency_ms", out var latencyProp)
            && latencyProp.ValueKind == JsonValueKind.Number
                ? latencyProp.GetDouble()
                : null;

        return new DevicePingResult(pingedId, reachable, latency);
    }

    // -------------------------------------------------------------- helpers

    private async Task<List<JsonElement>> TryFetchArrayAsync(string path)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            using var response = await _api.SendAsync(request);
            // An error status is treated like an empty endpoint, so the caller cannot tell "no
            // devices" from "request failed".
            if (!response.IsSuccessStatusCode) return new List<JsonElement>();

            var body = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(body);
            // The returned elements still point into doc, so doc must stay undisposed while they
            // are in use. A body that is valid JSON but not an array yields no devices.
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement>();
        }
        catch
        {
            return new List<JsonElement>();
        }
    }

    private async Task<int> TryFetchAlertsCountAsync(IReadOnlyList<UnifiedDevice> devices)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, "/api/fault/alarms?limit=200");
            using var response = await _api.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // Endpoint unavailable — fall back to offline + unknown count
                // so the StatusBar still reports something real.
                return devices.Count(d => d.Status != "online");
            }

            var body = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(body);
            // Both a bare array and an {"alarms": [...]} wrapper are accepted. Any other shape
            // falls back to the non-online device count.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                return doc.RootElement.GetArrayLength();

            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("alarms", out var wrapper)
                && wrapper.ValueKind == JsonValueKind.Array)
                return wrapper.GetArrayLength();

            return devices.Count(d => d.Status != "online");
        }
        catch
        {
            return devices.Count(d => d.Status != "online");
        }
    }

    private static UnifiedDevice NormalizeDevice(
        JsonElement item,
        string source,
        IReadOnlyDictionary<int, string> siteNames)
    {
        // Numeric id comes from "id" or, failing that, from "device_id".
        int? id = null;
        // "id" wins over "device_id" whenever it is a number that fits in an int. A non-integral
        // or out-of-range id falls through to "device_id".
        if (item.TryGetProperty("id", out var idProp)
            && idProp.ValueKind == JsonValueKind.Number
            && idProp.TryGetInt32(out var num))
        {
            id = num;
        }
        else if (item.TryGetProperty("device_id", out var devIdProp)
            && devIdProp.ValueKind == JsonValueKind.Number
            && devIdProp.TryGetInt32(out var devNum))
        {
            id = devNum;
        }

        string? ip = Str("ip");
        // Name falls back from name to hostname to ip, so an item with none of these keys still
        // gets a displayable label.
        string name = Str("name") ?? Str("hostname") ?? ip ?? "Unnamed device";

        int? siteId = null;
        if (item.TryGetProperty("site_id", out var siteIdProp)
            && siteIdProp.ValueKind == JsonValueKind.Number
            && siteIdProp.TryGetInt32(out var sid))
        {
            siteId = sid;
        }

        var deviceClass = CategorizeDevice(item);
        var vendor = InferVendor(item);
        var status = NormalizeStatus(Str("status"));

        // Timestamps differ between endpoints. Vendored endpoints use
        // `last_seen` / `verified_at`; the generic `/api/devices` endpoint uses
        // `updated_at` / `created_at`. We pick the first non-null value so the
        // UI can render "Last seen: never" for unverified entries.
        var lastSeen = Str("last_seen")
            ?? Str("lastSeen")
            ?? Str("verified_at")
            ?? Str("updated_at")
            ?? Str("created_at");

        // A missing model becomes an empty string, never null.
        var model = Str("model") ?? Str("nas_model") ?? "";

        // Build the stable key. We deliberately include the source name so two
        // different device types can't collide on `id` alone. When no id
        // exists, fall back to IP, then name.
        var fallbackKey = id?.ToString() ?? ip ?? name;
        var key = $"{source}-{fallbackKey}";

        return new UnifiedDevice(
            Key: key,
            Source: source,
            Id: id,
            Name: name,
            Ip: ip,
            Type: deviceClass,
            Vendor: vendor,
            Status: status,
            SiteId: siteId,
            SiteLabel: siteId is int knownSiteId && siteNames.TryGetValue(knownSiteId, out var sname)
                ? sname
                : siteId is int unknownSiteId ? $"Site #{unknownSiteId}" : "Unassigned",
            LastSeen: lastSeen,
            Model: model,
            Pingable: source == "devices" && id.HasValue);

        // --- local helpers --------------- ---

        string? Str(string prop)
        {
            // Only JSON strings are read here. A numeric "ip" or "name" counts as absent and moves
            // the chain on to the next candidate.
            return item.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
        }
    }

    private static string CategorizeDevice(JsonElement item)
    {
        // Check the explicit device-type hint ("device_type" or "type"), then
        // model and vendor. Fallback is "IoT".
        string Lower(string prop) => item.TryGetProperty(prop, out var p)
            && p.ValueKind == JsonValueKind.String
            ? p.GetString()!.ToLowerInvariant()
            : "";

        // Each field falls back to its alternate key only when the first is missing, non-string or
        // empty, so a blank "device_type" still lets "type" decide.
        var type = Lower("device_type") is { Length: > 0 } t ? t : Lower("type");
        var model = Lower("model") is { Length: > 0 } m ? m : Lower("nas_model");
        var vendor = Lower("vendor") is { Length: > 0 } v ? v : Lower("nas_vendor");

        // WLC is distinct from AP — the fleet view icons them differently.
        if (type.Contains("wireless_controller") || type.Contains("wireless controller") || type.Contains("wlc"))
            return "Wireless Controller";
        // This must stay below the wireless-controller test, because "wireless_controller" also
        // contains "controller" and would otherwise be classed as Router.
        if (type.Contains("router") || type.Contains("gateway") || type.Contains("controller"))
            return "Router";
        if (type.Contains("switch"))            return "Switch";
        // "ap" is matched exactly, not as a substring, since many type strings contain those two
        // letters.
        if (type.Contains("wifi") || type == "ap" || type.Contains("wireless"))
            return "AP";
        // NAS is the only class that also looks at vendor and model; every later class is decided
        // by the type hint alone.
        if (type.Contains("nas") || vendor.Contains("qnap") || vendor.Contains("synology") || model.Contains("nas"))
            return "NAS";
        if (type.Contains("nvr"))                 return "NVR";
        if (type.Contains("camera"))              return "Camera";
        if (type.Contains("olt") || type.Contains("onu") || type.Contains("pon"))
            return "PON";
        if (type.Contains("ups") || type.Contains("power"))
            return "UPS";
        if (type.Contains("server") || type.Contains("bmc") || type.Contains("ipmi"))
            return "Server";

        // SD-WAN edge devices.
        if (type.Contains("sd-wan") || type.Contains("sdwan"))
            return "SD-WAN";

        // VoIP / PBX / SIP devices.
        if (type.Contains("voip") || type.Contains("pbx") || type.Contains("sip"))
            return "VoIP";

        // Environmental sensors.
        if (type.Contains("env") || type.Contains("sensor") || type.Contains("temperature") || type.Contains("humidity"))
            return "Env-Sensor";

        // Remote management.
        if (type.Contains("kvm"))
            return "KVM";

        // Load balancers.
        if (type.Contains("load") || type.Contains("balancer") || type.Contains("lb"))
            return "LoadBalancer";

        // Any item whose type matches none of the tests above, including one with no type at all,
        // lands here.
        return "IoT";
    }

    private static string InferVendor(JsonElement item)
    {
        string Str(string prop) => item.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

        var vendorStr = Str("vendor") is { Length: > 0 } v ? v : Str("nas_vendor");
        // A whitespace-only vendor is ignored here, and the name is then guessed from other
        // fields.
        if (!string.IsNullOrWhiteSpace(vendorStr))
            return vendorStr;

        // Fallback: infer vendor from driver_type, model or name.
        var driverType = Str("driver_type");
        var model = Str("model");
        var deviceName = Str("name");

        // For example, driver_type "synology_dsm", model "" and name "Backup" combine to
        // "synology_dsm  backup", which matches the "synology" needle.
        var combined = $"{driverType} {model} {deviceName}".ToLowerInvariant();

        // The first match in table order wins, so entries listed earlier take precedence when
        // several needles appear.
        foreach (var (needle, label) in VendorLookup)
        {
            if (combined.Contains(needle))
                return label;
        }

        // This label is returned when neither an explicit vendor nor any needle matches.
        return "FenvoRix";
    }

    private static string NormalizeStatus(string? raw)
    {
        // Matching ignores case and surrounding whitespace, so " UP " counts as online. Null,
        // empty or unlisted values such as "partial" become "unknown".
        var r = (raw ?? "").Trim().ToLowerInvariant();
        if (r is "online" or "healthy" or "ok" or "up")  return "online";
        if (r is "offline" or "down" or "failed")         return "offline";
        return "unknown"; // partial/unknown
    }

    /// <summary>
    /// Pulls a user-facing message out of a backend error body. The `detail`
    /// field can take three shapes:
    ///   • plain string  → used as is
    ///   • {message, ...} object → the `message` value is used
    ///   • array of `{loc, msg, type}` objects (validation errors) → the `msg`
    ///     values are joined with "; "
    /// Anything else, or an unparseable body, yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("detail", out var detailElement))
                return fallback;

            // A "message" or "detail" value that is not a string would make GetString throw an
            // InvalidOperationException, which the JsonException catch below does not handle.
            string? msg = detailElement.ValueKind switch
            {
                JsonValueKind.Object => detailElement.TryGetProperty("message", out var msgProp)
                    ? msgProp.GetString()
                    : null,
                JsonValueKind.String => detailElement.GetString(),
                JsonValueKind.Array => string.Join(
                    "; ",
                    detailElement.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var itemMsg)
                            && itemMsg.ValueKind == JsonValueKind.String
                                ? itemMsg.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                _ => null,
            };

            return string.IsNullOrEmpty(msg) ? fallback : msg;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}

/// <summary>
/// Site row as read from /api/sites: id and name.
/// </summary>
public record UnifiedSite(int Id, string Name);

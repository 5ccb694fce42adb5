/*
 * Reads and writes NAS data over HTTP through a shared FenvoRixApiClient and turns loosely typed
 * JSON into NAS records. Most calls hand a path to SendObjectAsync or GetArrayAsync, which check
 * the status, demand an object or array root, and clone elements so they outlive the parsed
 * document. A non-success status becomes a NasException that carries the HTTP code and the body's
 * detail or error string when one exists. An unparseable or wrongly shaped success body becomes a
 * NasException with code 200. The TryGet helpers return null for missing or mistyped fields, and
 * the record builders substitute defaults such as 0, an empty string or "unknown".
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Infra;

public class NasClient : INasClient
{
    /// <summary>
    /// Every request in this class goes through this client's SendAsync with a relative path.
    /// </summary>
    private FenvoRixApiClient _api;

    public NasClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<NasModels> GetModelsAsync()
    {
        // A missing or non-object qnap or synology section yields an empty NasVendorModels with
        // count 0 rather than an error.
        var root = await GetObjectAsync("/nas/models", "Failed to fetch NAS models").ConfigureAwait(continueOnCapturedContext: false);
        return new NasModels(ReadVendorModels(root, "qnap"), ReadVendorModels(root, "synology"));
    }

    public async Task<IReadOnlyList<NasDevice>> GetDevicesAsync()
    {
        // Each array element is mapped through ReadDevice; an empty array gives an empty list.
        return (from item in await GetArrayAsync("/api/power/nas-status", "Failed to fetch NAS devices").ConfigureAwait(continueOnCapturedContext: false)
            select ReadDevice(item)).ToArray();
    }

    public async Task<NasDevice> GetDeviceAsync(int deviceId)
    {
        // The whole device list is fetched and filtered locally, so each single lookup costs a
        // full list request.
        var devices = await GetDevicesAsync().ConfigureAwait(continueOnCapturedContext: false);
        var found = devices.FirstOrDefault(device => device.DeviceId == deviceId);
        if (found is null)
        {
            // The 404 is raised locally when the id is absent, even though the server itself
            // answered with success.
            throw new NasException(404, $"NAS device {deviceId} not found");
        }

        return found;
    }

    public async Task<int> AddDeviceAsync(NasDeviceCreate device)
    {
        // Anonymous-type property names serialize as written, so these lowercase keys are sent
        // as-is, with type always fixed to "nas".
        var content = JsonSerializer.Serialize(new
        {
            name = device.Name,
            type = "nas",
            ip = device.Ip,
            vendor = device.Vendor,
            model = device.Model
        });

        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/power/devices");
        httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, "application/json");
        var response = await _api.SendAsync(httpRequestMessage).ConfigureAwait(continueOnCapturedContext: false);
        // The body is read before the status check so that an error body's detail or error text
        // can become the exception message.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            throw new NasException((int)response.StatusCode, ExtractDetailMessage(text, $"Failed to add NAS device ({(int)response.StatusCode})"));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // The new id is taken from the response's id field; a numeric string such as "42" also
            // works, and a missing or non-integer id returns 0 instead of throwing.
            return TryGetInt(document.RootElement, "id") ?? 0;
        }
        catch (JsonException ex)
        {
            // Code 200 marks a success response whose body could not be parsed, not an HTTP
            // failure.
            throw new NasException(200, "Failed to add NAS device: failed to parse response: " + ex.Message);
        }
    }

    public async Task<NasDiscoveryResult> DiscoverAsync(int siteId)
    {
        // The site id travels as a query string on a body-less POST.
        var root = await SendObjectAsync(HttpMethod.Post, $"/api/power/nas-discover?site_id={siteId}", $"Failed to discover NAS devices for site {siteId}")
            .ConfigureAwait(continueOnCapturedContext: false);
        // A missing or non-array devices property gives an empty device array rather than an
        // error.
        var devices = ((!root.TryGetProperty("devices", out var devicesElement) || devicesElement.ValueKind != JsonValueKind.Array)
            ? Array.Empty<NasDiscoveredNasDevice>()
            : (from item in devicesElement.EnumerateArray()
               select ReadDiscoveredDevice(item)).ToArray());
        // Response values take priority: site_id falls back to the requested id, and found falls
        // back to the parsed device count, so three devices and no found field give 3.
        return new NasDiscoveryResult(TryGetInt(root, "site_id") ?? siteId, ReadStringArray(root, "scanned_subnets"),
            TryGetInt(root, "found") ?? devices.Length, devices, TryGetString(root, "note"));
    }

    public async Task<IReadOnlyList<NasAlert>> GetAlertsAsync()
    {
        // device_name and metric default to empty strings; the remaining alert fields stay null
        // when absent or mistyped.
        return (from item in await GetArrayAsync("/api/power/nas-alerts", "Failed to fetch NAS alerts").ConfigureAwait(continueOnCapturedContext: false)
            select new NasAlert(TryGetString(item, "device_name") ?? string.Empty, TryGetString(item, "ip"),
                TryGetString(item, "metric") ?? string.Empty, TryGetDouble(item, "value"), TryGetString(item, "unit"),
                TryGetString(item, "recorded_at"), TryGetDouble(item, "threshold"), TryGetInt(item, "device_id"))).ToArray();
    }

    public async Task<IReadOnlyList<NasBackupJob>> GetBackupJobsAsync(int? deviceId = null)
    {
        // A device id is appended as a path segment, so 7 gives /api/power/nas-backup-jobs/7; with
        // no id the unscoped path is used.
        string path = (!deviceId.HasValue)
            ? "/api/power/nas-backup-jobs"
            : $"/api/power/nas-backup-jobs/{deviceId.Value}";

        // size_bytes is read as a long so large sizes fit; a missing id or device_id becomes 0.
        return (from item in await GetArrayAsync(path, "Failed to fetch NAS backup jobs").ConfigureAwait(continueOnCapturedContext: false)
            select new NasBackupJob(TryGetInt(item, "id") ?? 0, TryGetInt(item, "device_id") ?? 0,
                TryGetString(item, "job_name") ?? string.Empty, TryGetString(item, "job_type") ?? string.Empty, TryGetString(item, "status") ?? string.Empty,
                TryGetString(item, "last_run"), TryGetString(item, "next_run"), TryGetLong(item, "size_bytes"),
                TryGetInt(item, "duration_seconds"), TryGetString(item, "error_message"), TryGetString(item, "created_at"), TryGetString(item, "updated_at"))).ToArray();
    }

    public async Task<NasCapabilities> GetCapabilitiesAsync()
    {
        var root = await GetObjectAsync("/nas/capabilities", "Failed to fetch NAS capabilities").ConfigureAwait(continueOnCapturedContext: false);
        // Keys compare case-insensitively, so integration entries that differ only by case
        // overwrite each other and the later one wins.
        var values = new Dictionary<string, NasIntegrationCapability>(StringComparer.OrdinalIgnoreCase);
        // An integration value that is not an object leaves the dictionary empty.
        if (root.TryGetProperty("integration", out var element) && element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var item = property.Value;
                values[property.Name] = new NasIntegrationCapability(TryGetString(item, "library"), TryGetString(item, "auth"), TryGetString(item, "protocol"));
            }
        }

        return new NasCapabilities(ReadStringArray(root, "monitoring"), ReadStringArray(root, "storage"),
            ReadStringArray(root, "alerts"), ReadStringArray(root, "discovery"), ReadStringArray(root, "backup"),
            values, ReadStringArray(root, "coming_soon"));
    }

    private async Task<JsonElement> GetObjectAsync(string path, string fallback)
    {
        return await SendObjectAsync(HttpMethod.Get, path, fallback).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task<JsonElement> SendObjectAsync(HttpMethod method, string path, string fallback)
    {
        // The request carries no body; the status is checked only after the full body text has
        // been read.
        var response = await _api.SendAsync(new HttpRequestMessage(method, path)).ConfigureAwait(continueOnCapturedContext: false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            // The fallback message includes the status code, such as "Failed to fetch NAS models
            // (500)", and is used when the body has no string detail or error.
            throw new NasException((int)response.StatusCode, ExtractDetailMessage(text, $"{fallback} ({(int)response.StatusCode})"));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // The document is disposed when the using scope ends, so an uncloned root would throw
            // ObjectDisposedException when read later.
            var clone = document.RootElement.Clone();
            if (clone.ValueKind != JsonValueKind.Object)
            {
                // This NasException is not a JsonException, so it passes the catch below
                // unchanged.
                throw new NasException(200, fallback + ": response must be a JSON object");
            }

            return clone;
        }
        catch (JsonException ex)
        {
            throw new NasException(200, fallback + ": failed to parse response: " + ex.Message);
        }
    }

    /// <summary>
    /// Status handling matches SendObjectAsync, but the root must be an array and each element is
    /// cloned on its own.
    /// </summary>
    private async Task<IReadOnlyList<JsonElement>> GetArrayAsync(string path, string fallback)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, path)).ConfigureAwait(continueOnCapturedContext: false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            throw new NasException((int)response.StatusCode, ExtractDetailMessage(text, $"{fallback} ({(int)response.StatusCode})"));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                throw new NasException(200, fallback + ": response must be a JSON array");
            }

            // Every element is cloned before the document is disposed, so the returned list stays
            // readable.
            return (from item in root.EnumerateArray()
                select item.Clone()).ToArray();
        }
        catch (JsonException ex)
        {
            throw new NasException(200, fallback + ": failed to parse response: " + ex.Message);
        }
    }

    private static NasDevice ReadDevice(JsonElement item)
    {
        // A missing or non-array volumes property gives an empty array, while missing disks below
        // give null, so consumers see the two absences differently.
        var volumes = item.TryGetProperty("volumes", out var volumesElement) && volumesElement.ValueKind == JsonValueKind.Array
            ? (from volume in volumesElement.EnumerateArray()
                select new NasVolume(TryGetString(volume, "name") ?? string.Empty, TryGetString(volume, "status"),
                    TryGetDouble(volume, "used_pct"), TryGetDouble(volume, "total_bytes"), TryGetDouble(volume, "used_bytes"),
                    TryGetDouble(volume, "free_bytes"), TryGetString(volume, "raid_type"), TryGetString(volume, "raid_status"),
                    TryGetDouble(volume, "rebuild_progress_pct"), TryGetIntArray(volume, "member_disk_slots"))).ToArray()
            : Array.Empty<NasVolume>();
        var disks = (item.TryGetProperty("disks", out var disksElement) && disksElement.ValueKind == JsonValueKind.Array)
            ? (from disk in disksElement.EnumerateArray()
                select new NasDisk(TryGetInt(disk, "slot"), TryGetString(disk, "name"), TryGetString(disk, "status"),
                    TryGetString(disk, "smart_status"), TryGetDouble(disk, "temperature_c"), TryGetString(disk, "model"),
                    TryGetString(disk, "serial"), TryGetDouble(disk, "capacity_bytes"), TryGetString(disk, "capacity_label"),
                    TryGetString(disk, "disk_type"))).ToArray()
            : null;
        // String fields default to an empty string or "unknown" and device_id defaults to 0;
        // numeric metrics stay null when absent.
        return new NasDevice(TryGetInt(item, "device_id") ?? 0, TryGetString(item, "name") ?? string.Empty,
            TryGetString(item, "ip") ?? string.Empty, TryGetString(item, "vendor") ?? "unknown", TryGetString(item, "model") ?? "unknown",
            TryGetString(item, "status") ?? "unknown", TryGetDouble(item, "cpu_usage"), TryGetDouble(item, "memory_usage"),
            TryGetInt(item, "disk_count"), TryGetString(item, "disk_health"), TryGetInt(item, "temperature"), TryGetInt(item, "uptime_hours"),
            volumes, TryGetString(item, "poll_source"), disks, TryGetString(item, "serial_number"), TryGetString(item, "firmware_version"),
            TryGetDouble(item, "cpu_temperature_c"), TryGetString(item, "uptime_human"));
    }

    private static NasDiscoveredNasDevice ReadDiscoveredDevice(JsonElement item)
    {
        return new NasDiscoveredNasDevice(TryGetString(item, "ip"), TryGetString(item, "vendor"), TryGetString(item, "model"), TryGetInt(item, "port"));
    }

    private static NasVendorModels ReadVendorModels(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            // The placeholder used when a vendor section is missing or not an object.
            return new NasVendorModels(0, Array.Empty<string>(), null, null, null);
        }

        return new NasVendorModels(TryGetInt(value, "count") ?? 0, ReadStringArray(value, "models"),
            TryGetString(value, "api_library"), TryGetInt(value, "api_port"), TryGetString(value, "snmp_enterprise_oid"));
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        // Non-string entries are skipped, so ["a", 1, "b"] yields a and b.
        return (from value in element.EnumerateArray()
            where value.ValueKind == JsonValueKind.String
            select value.GetString()).ToArray();
    }

    private static string? TryGetString(JsonElement item, string property)
    {
        // A present value of any type other than string, such as a number, gives null.
        return (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) ? null : value.GetString();
    }

    private static int? TryGetInt(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value)) return null;
        // Accepts JSON integers and numeric strings; fractions such as 3.5 or values outside the
        // int range fail and give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed)) return parsed;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out parsed)) return parsed;
        return null;
    }

    private static IReadOnlyList<int>? TryGetIntArray(JsonElement item, string property)
    {
        // Unlike TryGetInt, this reads only JSON numbers, never numeric strings.
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array) return null;
        var result = new System.Collections.Generic.List<int>();
        foreach (var entry in value.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Number && entry.TryGetDouble(out var d))
            {
                // Entries are read as doubles and truncated toward zero, so 2.9 becomes 2;
                // non-number entries are skipped, and a present array always yields a list,
                // possibly empty.
                result.Add((int)d);
            }
        }
        return result;
    }

    private static long? TryGetLong(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value)) return null;
        // This follows TryGetInt with a 64-bit range, so byte counts above about 2.1 billion still
        // parse.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed)) return parsed;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out parsed)) return parsed;
        return null;
    }

    private static double? TryGetDouble(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed)) return parsed;
        // Strings parse with the invariant culture and Float style, so "1.5" and "1e3" read the
        // same on any machine locale.
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return parsed;
        return null;
    }

    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A string detail is preferred over a string error; a null GetString result also falls
            // back.
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String) return detail.GetString() ?? fallback;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String) return error.GetString() ?? fallback;
        }
        catch (JsonException)
        {
        }

        return fallback;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Typed HTTP client for the FenvoRix NVR endpoints (<c>/api/nvr/...</c>)
/// and the NVR child-camera endpoint (<c>/api/devices/{id}/children</c>).
///
/// All requests go through the shared <see cref="FenvoRixApiClient"/>.
///
/// Error mapping:
///   * Non-2xx → <see cref="NvrException"/> carrying the statusCode + the
///     platform's <c>detail</c> message (or a fallback message when the body
///     carries none).
///   * For the child-camera list, a 2xx whose body is not valid JSON or not a
///     JSON array → <see cref="NvrResponseFormatException"/>.
///   * Other read paths degrade an unparseable 2xx body to an empty result.
/// </summary>
public class NvrClient : INvrClient
{
    /// <summary>
    /// The only instance state: it is assigned once in the constructor and every request in this
    /// class goes through its SendAsync, so the class adds no locking or caching of its own around
    /// it.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// Build a client that pipes requests through the shared
    /// <see cref="FenvoRixApiClient"/>.
    /// </summary>
    public NvrClient(FenvoRixApiClient api)
    {
        // The reference is stored as given with no null check, so a null argument only shows up
        // when the first request is sent.
        _api = api;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<NvrDevice>> GetNvrListAsync()
    {
        // The path is relative and carries no host; this GET has no body or query, so the whole
        // NVR list comes back in one response.
        HttpRequestMessage request = new(HttpMethod.Get, "/api/nvr");

        HttpResponseMessage response = await _api.SendAsync(request);
        // The body is read before the status check because both branches need it: the error branch
        // mines it for a detail message and the success branch parses it.
        string body = await response.Content.ReadAsStringAsync();

        // Any non-2xx status throws. For example a 503 whose body has no usable detail yields
        // NvrException(503, "Failed to fetch NVR list (503)").
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch NVR list ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // JsonDocument.Parse throws JsonException for malformed text, including an empty body;
            // the catch below turns that into an empty list rather than an error.
            JsonElement root = JsonDocument.Parse(body).RootElement;
            // A well-formed root that is not an array, such as an object, also yields an empty
            // list here, unlike GetChildCamerasAsync, which throws for the same case.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<NvrDevice>();
            }
            List<NvrDevice> parsed = new();
            foreach (JsonElement item in root.EnumerateArray())
            {
                // Non-object entries such as numbers or nulls are skipped, so the result can be
                // shorter than the JSON array.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // A missing or non-numeric id becomes 0 and a missing name becomes the empty
                // string; the other text fields stay null. TryGetInt also accepts numeric strings,
                // so "id":"7" gives 7. HasAuthKey is true only for a JSON true literal: 1 or
                // "true" read as false.
                parsed.Add(new NvrDevice(
                    Id: TryGetInt(item, "id") ?? 0,
                    Name: TryGetString(item, "name") ?? string.Empty,
                    Sn: TryGetString(item, "sn"),
                    Status: TryGetString(item, "status"),
                    CloudPort: TryGetInt(item, "cloud_port"),
                    DeviceCode: TryGetString(item, "device_code"),
                    HasAuthKey: item.TryGetProperty("has_auth_key", out var hasAuthKey) && hasAuthKey.ValueKind == JsonValueKind.True,
                    DriverType: TryGetString(item, "driver_type")));
            }
            // The list keeps the order of the JSON array, minus skipped entries.
            return parsed;
        }
        catch (JsonException)
        {
            // An unparseable body here is treated as an empty list.
            return Array.Empty<NvrDevice>();
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// List the NVR's child cameras from
    /// <c>GET /api/devices/{nvrId}/children</c>.
    ///
    /// Non-2xx → <see cref="NvrException"/>; a 2xx body that is not a JSON
    /// array → <see cref="NvrResponseFormatException"/>.
    /// </summary>
    public async Task<IReadOnlyList<FleetDevice>> GetChildCamerasAsync(int nvrId)
    {
        // This endpoint lives under /api/devices rather than /api/nvr, and its items map onto the
        // fleet device record instead of an NVR DTO.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/devices/{nvrId}/children");

        HttpResponseMessage response = await _api.SendAsync(request);
        // Read before the status check so the error path can extract a detail message and the
        // success path can parse the same text.
        string body = await response.Content.ReadAsStringAsync();

        // Error mapping matches the other calls: a non-2xx status becomes NvrException carrying
        // the status code and detail or fallback message.
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch child cameras for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        JsonElement root;
        // Parsing is split out of the array handling so that a JsonException is reported with the
        // HTTP status and the parser's message, instead of being swallowed as in GetNvrListAsync.
        try
        {
            root = JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException ex)
        {
            // A 2xx whose body isn't valid JSON (e.g. an HTML page served on 200)
            // is reported as a classified format failure.
            throw new NvrResponseFormatException(
                (int)response.StatusCode,
                $"NVR {nvrId} returned a {(int)response.StatusCode} whose body is not valid JSON: {ex.Message}");
        }

        // Here a non-array root is an error rather than an empty result; the exception names the
        // actual value kind, for example "Object" or "String".
        if (root.ValueKind != JsonValueKind.Array)
        {
            // Valid JSON, but not the channel list this endpoint promises — still a
            // format failure worth naming rather than silently treating as "empty".
            throw new NvrResponseFormatException(
                (int)response.StatusCode,
                $"NVR {nvrId} returned a {(int)response.StatusCode} but the channel list was {root.ValueKind}, not an array.");
        }

        // Only object entries become FleetDevice records; each uses 0 for a missing id and the
        // empty string for missing name, mac and status, while ip, model, device_type, rtsp_url
        // and nvr_channel_number stay null when absent.
        List<FleetDevice> parsed = new();
        foreach (JsonElement item in root.EnumerateArray())
        {
            // Skipping non-objects keeps TryGetProperty calls, which need an object, away from
            // scalar array items.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // FleetDevice is positional; only the identity / network / status
            // fields plus rtsp_url and nvr_channel_number come from this endpoint,
            // everything else stays empty.
            parsed.Add(new FleetDevice(
                TryGetInt(item, "id") ?? 0,
                TryGetString(item, "name") ?? string.Empty,
                TryGetString(item, "mac") ?? string.Empty,
                TryGetString(item, "ip"),
                TryGetString(item, "status") ?? string.Empty,
                TryGetString(item, "model"),
                TryGetString(item, "device_type"),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                false,
                null,
                TryGetString(item, "rtsp_url"),
                TryGetInt(item, "nvr_channel_number"),
                null));
        }

        // An empty JSON array gives an empty list without an exception.
        return parsed;
    }

    /// <summary>
    /// POST a PTZ command: <c>POST /api/nvr/{nvrId}/channels/{channel}/ptz</c>
    /// with <c>{action, speed}</c>.
    ///
    /// On any non-2xx the call throws <see cref="NvrException"/> with
    /// the status code and the platform's <c>detail</c> message (when present).
    /// </summary>
    public async Task PtzMoveAsync(int nvrId, int channel, string action, int speed = 5)
    {
        // The anonymous object keeps its property names as written, so action "left" with the
        // default speed produces {"action":"left","speed":5}; neither value is validated on this
        // side.
        string json = JsonSerializer.Serialize(new { action, speed });
        // The JSON body is attached as UTF-8 with an application/json content type, matching every
        // other write in this class.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/ptz")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage response = await _api.SendAsync(request);
        // The body is read only on failure, because a successful PTZ command returns nothing to
        // the caller.
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to send PTZ command to NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>Move the channel's PTZ camera to a stored preset.</summary>
    public async Task PtzGotoPresetAsync(int nvrId, int channel, int presetId)
    {
        // The preset id travels in the path, so this POST carries no body at all.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/ptz-presets/{presetId}/goto");
        HttpResponseMessage response = await _api.SendAsync(request);
        // A non-2xx status is mapped to NvrException; a 2xx body, if any, is never read.
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to goto PTZ preset {presetId} on NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>Start a PTZ patrol on the channel.</summary>
    public async Task StartPatrolAsync(int nvrId, int channel, int patrolId)
    {
        // Like the preset call, the patrol id is in the path and the POST has no body; stopping
        // uses the same shape with a different final segment.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/ptz-patrols/{patrolId}/start");
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to start PTZ patrol {patrolId} on NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>Stop a PTZ patrol on the channel.</summary>
    public async Task StopPatrolAsync(int nvrId, int channel, int patrolId)
    {
        // Mirror of StartPatrolAsync with a stop segment; the error message names the patrol, NVR
        // and channel so failures can be told apart in logs.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/ptz-patrols/{patrolId}/stop");
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to stop PTZ patrol {patrolId} on NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>List the channel's stored PTZ presets.</summary>
    public async Task<IReadOnlyList<NvrPtzListItem>> GetPtzPresetsAsync(int nvrId, int channel)
    {
        // Presets and patrols share one parser; only the key holding the list in the envelope
        // differs ("PresetInfos" here).
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/ptz-presets");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch PTZ presets for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        // Parsing is lenient: an unparseable or oddly shaped 2xx body gives an empty list instead
        // of an exception.
        return ParsePtzList(body, "PresetInfos");
    }

    /// <summary>Save (create or rename) a PTZ preset on the channel.</summary>
    public async Task SavePtzPresetAsync(int nvrId, int channel, int presetId, string name)
    {
        // PUT serializes {"name":...}; a null name is sent as {"name":null} rather than being
        // omitted.
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/ptz-presets/{presetId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        // Success returns nothing, so the response body is read only to build the error message.
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to save PTZ preset {presetId} for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>List the channel's PTZ patrols.</summary>
    public async Task<IReadOnlyList<NvrPtzListItem>> GetPtzPatrolsAsync(int nvrId, int channel)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/ptz-patrols");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch PTZ patrols for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        // Same parser as presets, reading the "PatrolInfos" array instead.
        return ParsePtzList(body, "PatrolInfos");
    }

    /// <summary>
    /// Parse a preset / patrol list out of the response envelope. Entries
    /// without an ID are skipped; an unparseable body yields an empty list.
    /// </summary>
    private static IReadOnlyList<NvrPtzListItem> ParsePtzList(string body, string listKey)
    {
        try
        {
            // The envelope is unwrapped first; a body without Response.Data gives an empty object,
            // which then fails the list-key check below and returns an empty list.
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // The list key must exist and hold an array; a missing key, or one holding an object
            // or string, yields an empty list rather than an error.
            if (data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty(listKey, out JsonElement list) ||
                list.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<NvrPtzListItem>();
            }
            List<NvrPtzListItem> items = new();
            foreach (JsonElement item in list.EnumerateArray())
            {
                // Scalar entries are skipped so the property reads below only see objects.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Property lookup is case-sensitive, so "ID" is tried first and "Id" second. For
                // example {"Id":"3","Name":"Gate"} becomes (3, "Gate"), while an entry with
                // neither key, or a non-numeric value, is dropped.
                int? id = TryGetInt(item, "ID") ?? TryGetInt(item, "Id");
                if (id.HasValue)
                {
                    items.Add(new NvrPtzListItem(id.Value, TryGetString(item, "Name")));
                }
            }
            return items;
        }
        catch (JsonException)
        {
            // A malformed body is treated as no presets or patrols rather than an error.
            return Array.Empty<NvrPtzListItem>();
        }
    }

    /// <summary>
    /// Read the NVR's device identity (name, model, serial, firmware,
    /// hardware, channel count, MAC).
    /// </summary>
    public async Task<NvrDeviceInfo> GetDeviceInfoAsync(int nvrId)
    {
        // Only the HTTP status decides whether this throws; once it succeeds, every later failure
        // degrades to null fields.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/device-info");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch device info for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // Without a Response.Data envelope, GetResponseData returns an empty object, so every
            // field below reads null without an exception.
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            string? name = TryGetString(data, "DeviceName");
            string? model = TryGetString(data, "DeviceModel");
            string? serial = TryGetString(data, "SerialNumber");
            // Firmware prefers FirmwareVersion and falls back to SoftwareVersion, so devices that
            // report either key fill the same field.
            string? firmware = TryGetString(data, "FirmwareVersion")
                ?? TryGetString(data, "SoftwareVersion");
            string? hardware = TryGetString(data, "HardwareVersion");
            // The channel count comes from VideoInputNum, or ChannelNum when that is missing;
            // either may be a JSON number or a numeric string.
            int? channels = TryGetInt(data, "VideoInputNum") ?? TryGetInt(data, "ChannelNum");
            string? mac = TryGetString(data, "MAC");
            return new NvrDeviceInfo(name, model, serial, firmware, hardware, channels, mac);
        }
        catch (JsonException)
        {
            // A malformed body yields a DTO whose seven fields are all null, so callers cannot
            // tell it apart from a body with no known keys.
            return new NvrDeviceInfo(null, null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Read the device's clock + timezone. Read-only.
    /// </summary>
    public async Task<NvrTime> GetTimeAsync(int nvrId)
    {
        // Read-only endpoint; nothing in this class writes the clock or timezone.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/time");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch time for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // The timezone key is "Timezone" with a lower-case z, and the case-sensitive lookup
            // will not match other spellings. DST uses TryGetOneAsTrue, so 1 or true gives true, 0
            // or false gives false, and a missing key gives null.
            return new NvrTime(
                LocalTime: TryGetString(data, "LocalTime"),
                TimeZone: TryGetString(data, "Timezone"),
                DstEnabled: TryGetOneAsTrue(data, "DSTEnabled"));
        }
        catch (JsonException)
        {
            return new NvrTime(null, null, null);
        }
    }

    /// <summary>
    /// Read the NTP configuration. An unparseable body normalizes to an empty DTO.
    /// </summary>
    public async Task<NvrNtp> GetNtpAsync(int nvrId)
    {
        // Reads the NTP block from the same envelope shape as the other configuration reads.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/ntp");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch NTP config for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // Enabled accepts 1 or a JSON boolean; SyncInterval accepts a number or a numeric
            // string, for example "3600" gives 3600.
            return new NvrNtp(
                NtpEnabled: TryGetOneAsTrue(data, "Enabled"),
                NtpServer: TryGetString(data, "ServerAddr"),
                SyncInterval: TryGetInt(data, "SyncInterval"));
        }
        catch (JsonException)
        {
            return new NvrNtp(null, null, null);
        }
    }

    /// <summary>
    /// Write the NTP configuration.
    /// </summary>
    public async Task SetNtpAsync(int nvrId, NvrNtp ntp)
    {
        // Enabled is sent as an integer: true becomes 1, while false and null both become 0, so an
        // unset flag is written as disabled rather than left out. ServerAddr and SyncInterval go
        // out as JSON null when unset.
        Dictionary<string, object?> body = new()
        {
            ["Enabled"] = (ntp.NtpEnabled == true) ? 1 : 0,
            ["ServerAddr"] = ntp.NtpServer,
            ["SyncInterval"] = ntp.SyncInterval,
        };
        // PUT with PascalCase keys, the same spelling GetNtpAsync reads, so a DTO read from the
        // device can be written back unchanged.
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/ntp")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set NTP config for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>
    /// Read the recording storage / disk inventory. Surfaces each physical
    /// disk and its capacity.
    /// </summary>
    public async Task<NvrStorage> GetStorageAsync(int nvrId)
    {
        // Disk details can arrive in three body shapes; the first shape found wins and the others
        // are ignored.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/storage");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch storage for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            JsonElement detail = default;
            bool hasDetail = false;
            // A flat detail_infos object at the root is checked first, then Body.DetailInfos, and
            // only then the usual Response.Data envelope.
            if (root.TryGetProperty("detail_infos", out JsonElement preUnwrapped) &&
                preUnwrapped.ValueKind == JsonValueKind.Object)
            {
                detail = preUnwrapped;
                hasDetail = true;
            }
            else if (root.TryGetProperty("Body", out JsonElement soapBody) &&
                     soapBody.ValueKind == JsonValueKind.Object &&
                     soapBody.TryGetProperty("DetailInfos", out JsonElement soapDetail) &&
                     soapDetail.ValueKind == JsonValueKind.Object)
            {
                detail = soapDetail;
                hasDetail = true;
            }
            else
            {
                // In the envelope case, the data block counts as found only when it is an object;
                // GetResponseData supplies an empty object when the envelope is absent, which then
                // yields no disks.
                detail = GetResponseData(root);
                hasDetail = detail.ValueKind == JsonValueKind.Object;
            }

            List<NvrDisk> disks = new();
            if (hasDetail)
            {
                JsonElement containers = default;
                bool hasContainers = false;
                // ContainerInfos is preferred; LocalHDDList is used only when ContainerInfos is
                // missing or not an array. When neither array exists, the result is an empty disk
                // list.
                if (detail.TryGetProperty("ContainerInfos", out JsonElement ci) &&
                    ci.ValueKind == JsonValueKind.Array)
                {
                    containers = ci;
                    hasContainers = true;
                }
                else if (detail.TryGetProperty("LocalHDDList", out JsonElement hl) &&
                         hl.ValueKind == JsonValueKind.Array)
                {
                    containers = hl;
                    hasContainers = true;
                }
                if (hasContainers)
                {
                    foreach (JsonElement disk in containers.EnumerateArray())
                    {
                        if (disk.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        // Capacities may be numbers or numeric strings; a missing total counts as
                        // 0.
                        double total = TryGetDouble(disk, "TotalCapacity") ?? 0.0;
                        // Free space comes from FreeCapacity, else RemainCapacity, else 0.
                        double free = TryGetDouble(disk, "FreeCapacity")
                            ?? TryGetDouble(disk, "RemainCapacity")
                            ?? 0.0;
                        // Used space is clamped at zero, so free space reported above the total
                        // never gives a negative value. For example, total 4096 and free 1024 give
                        // used 3072.
                        double used = Math.Max(0.0, total - free);
                        // The disk status code is kept as a nullable int; a missing or non-numeric
                        // Status leaves both normal and the reported status null.
                        int? status = TryGetInt(disk, "Status");
                        // Codes 2 and 3 map to not normal; any other integer, such as 0 or 1, maps
                        // to normal.
                        bool? normal = status is null
                            ? null
                            : status is not (2 or 3);
                        // The name falls back to Manufacturer when Name is absent. Both sizes are
                        // divided by 1024, so 4096 and 3072 become TotalGb 4.0 and UsedGb 3.0, and
                        // the status text is "Fault" for codes 2 or 3, "Normal" for other codes,
                        // or null when no code was given.
                        disks.Add(new NvrDisk(
                            Name: TryGetString(disk, "Name") ?? TryGetString(disk, "Manufacturer"),
                            TotalGb: total / 1024.0,
                            UsedGb: used / 1024.0,
                            Status: status is null ? null : (normal == true ? "Normal" : "Fault")));
                    }
                }
            }
            return new NvrStorage(disks);
        }
        catch (JsonException)
        {
            // A malformed body yields storage with no disks rather than an error.
            return new NvrStorage(Array.Empty<NvrDisk>());
        }
    }

    /// <summary>
    /// Read the system capability flags. These gate which console controls are
    /// available on an older or restricted device.
    /// </summary>
    public async Task<NvrCapabilities> GetSystemCapabilitiesAsync(int nvrId)
    {
        // Every flag is nullable so a caller can tell a missing capability key (null) from an
        // explicit false or 0.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/system-capabilities");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch system capabilities for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            int? diskNums = null;
            // DiskNums is the only value read from the nested DeviceCapabilities object; when that
            // object is missing or not an object, the disk count stays null.
            if (data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("DeviceCapabilities", out JsonElement deviceCaps) &&
                deviceCaps.ValueKind == JsonValueKind.Object)
            {
                diskNums = TryGetInt(deviceCaps, "DiskNums");
            }
            // Each IsSupport flag goes through TryGetOneAsTrue, so 1 or true means supported, any
            // other integer or false means not supported, and a missing key gives null.
            return new NvrCapabilities(
                Snapshot: TryGetOneAsTrue(data, "IsSupportSnapshot"),
                CloudUpgrade: TryGetOneAsTrue(data, "IsSupportCloudUpgrade"),
                Redundancy: TryGetOneAsTrue(data, "IsSupportRedundancy"),
                AutoH265: TryGetOneAsTrue(data, "IsSupportAutoSwitchH265"),
                AutoAddDevice: TryGetOneAsTrue(data, "SupportAutoAddDevice"),
                ShieldLinkage: TryGetOneAsTrue(data, "SupportShieldLinkage"),
                DiskCount: diskNums,
                AudioChannels: TryGetInt(data, "AudioChannelNum"));
        }
        catch (JsonException)
        {
            // A malformed body gives all eight capabilities as null, the same as "unknown".
            return new NvrCapabilities(null, null, null, null, null, null, null, null);
        }
    }

    /// <summary>Read per-channel image settings.</summary>
    public async Task<NvrImageSettings> GetImageSettingsAsync(int nvrId, int channel)
    {
        // Reads the per-channel image block from the Response.Data envelope.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/image");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch image settings for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // The numeric fields accept numbers or numeric strings, but Mirror, Flip and
            // WdrEnabled use TryGetBool, which takes only JSON true or false; a device sending 1
            // for these reads as null.
            return new NvrImageSettings(
                Brightness: TryGetInt(data, "Brightness"),
                Contrast: TryGetInt(data, "Contrast"),
                Saturation: TryGetInt(data, "Saturation"),
                Sharpness: TryGetInt(data, "Sharpness"),
                Mirror: TryGetBool(data, "MirrorEnabled"),
                Flip: TryGetBool(data, "FlipEnabled"),
                WdrEnabled: TryGetBool(data, "WDREnabled"),
                WdrLevel: TryGetInt(data, "WDRLevel"));
        }
        catch (JsonException)
        {
            // A malformed body gives all eight settings as null.
            return new NvrImageSettings(null, null, null, null, null, null, null, null);
        }
    }

    /// <summary>Write per-channel image settings. Null fields are sent as JSON null.</summary>
    public async Task SetImageSettingsAsync(int nvrId, int channel, NvrImageSettings settings)
    {
        // The write keys are lower snake_case, unlike the PascalCase keys read by
        // GetImageSettingsAsync; every key is always present, and unset values are sent as JSON
        // null rather than omitted.
        Dictionary<string, object?> body = new()
        {
            ["brightness"] = settings.Brightness,
            ["contrast"] = settings.Contrast,
            ["saturation"] = settings.Saturation,
            ["sharpness"] = settings.Sharpness,
            ["mirror"] = settings.Mirror,
            ["flip"] = settings.Flip,
            ["wdr_enabled"] = settings.WdrEnabled,
            ["wdr_level"] = settings.WdrLevel,
        };
        // PUT to the same path the read uses, with the JSON body in UTF-8.
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/image")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set image settings for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>Read per-channel OSD settings, including the channel name to overlay.</summary>
    public async Task<NvrOsd> GetOsdAsync(int nvrId, int channel)
    {
        // Reads the on-screen display block for one channel.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/osd");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch OSD for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // Name must be a JSON string; the two toggles must be JSON booleans, and other value
            // kinds read as null.
            return new NvrOsd(
                Name: TryGetString(data, "Name"),
                DateEnabled: TryGetBool(data, "DateEnabled"),
                TimeEnabled: TryGetBool(data, "TimeEnabled"));
        }
        catch (JsonException)
        {
            // A malformed body gives all three fields as null.
            return new NvrOsd(null, null, null);
        }
    }

    /// <summary>Write per-channel OSD settings.</summary>
    public async Task SetOsdAsync(int nvrId, int channel, NvrOsd osd)
    {
        // Like the image write, keys are snake_case and null values are sent explicitly as JSON
        // null.
        Dictionary<string, object?> body = new()
        {
            ["name"] = osd.Name,
            ["date_enabled"] = osd.DateEnabled,
            ["time_enabled"] = osd.TimeEnabled,
        };
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/osd")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set OSD for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>
    /// Read the channel's video streams and their current encoding.
    /// </summary>
    public async Task<IReadOnlyList<NvrVideoStream>> GetVideoEncodingAsync(int nvrId, int channel)
    {
        // Returns one entry per stream that carries an ID; it does not return encoding details
        // beyond the format code and name.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/encoding");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch encoding for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            List<NvrVideoStream> streams = new();
            // Without a VideoStreamInfos array, for example when the envelope is absent, the
            // result is an empty list.
            if (data.TryGetProperty("VideoStreamInfos", out JsonElement streamInfos) &&
                streamInfos.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement s in streamInfos.EnumerateArray())
                {
                    // Streams with no ID, or a non-numeric one, are skipped because the DTO
                    // requires an id.
                    int? id = TryGetInt(s, "ID");
                    if (id is null)
                    {
                        continue;
                    }
                    // A missing or non-object VideoEncodeInfo keeps the stream but leaves both
                    // format fields null.
                    JsonElement? enc = s.TryGetProperty("VideoEncodeInfo", out JsonElement ve) &&
                                       ve.ValueKind == JsonValueKind.Object
                        ? ve
                        : null;
                    streams.Add(new NvrVideoStream(
                        id.Value,
                        enc is null ? null : TryGetInt(enc.Value, "EncodeFormat"),
                        enc is null ? null : TryGetString(enc.Value, "EncodeFormatName")));
                }
            }
            return streams;
        }
        catch (JsonException)
        {
            // A malformed body yields no streams.
            return Array.Empty<NvrVideoStream>();
        }
    }

    /// <summary>
    /// Set the encoding format on a specific stream of the channel.
    /// </summary>
    public async Task SetVideoEncodeFormatAsync(int nvrId, int channel, int streamId, int encodeFormat)
    {
        // Only the stream id and format code are sent; the call changes one stream's format and
        // nothing else. The format code is passed through as given.
        Dictionary<string, object?> body = new()
        {
            ["stream_id"] = streamId,
            ["encode_format"] = encodeFormat,
        };
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/encoding")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set encoding for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>Read the channel's recording schedule + pre/post record times.</summary>
    public async Task<NvrRecordSchedule> GetRecordScheduleAsync(int nvrId, int channel)
    {
        // Reads the enable flag, pre/post record times and the raw weekly plan for one channel.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/record-schedule");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch record schedule for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // The WeekPlan value is cloned so the element stays valid apart from the parsed
            // document; SetRecordScheduleAsync can then send it back verbatim. Any value kind is
            // kept, including arrays and JSON null.
            JsonElement? weekPlan = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("WeekPlan", out JsonElement wp)
                ? wp.Clone()
                : null;
            // Pre- and post-record times stay null unless a RecordRule object is present.
            int? pre = null;
            int? post = null;
            if (data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("RecordRule", out JsonElement rule) &&
                rule.ValueKind == JsonValueKind.Object)
            {
                // Both times accept numbers or numeric strings, for example "5" gives 5.
                pre = TryGetInt(rule, "PreRecordTime");
                post = TryGetInt(rule, "PostRecordTime");
            }
            return new NvrRecordSchedule(
                Enabled: TryGetOneAsTrue(data, "Enabled"),
                PreRecordSeconds: pre,
                PostRecordSeconds: post,
                WeekPlanRaw: weekPlan);
        }
        catch (JsonException)
        {
            // A malformed body gives all four fields null, including the raw week plan.
            return new NvrRecordSchedule(null, null, null, null);
        }
    }

    /// <summary>
    /// Set the channel's overall record-enable and pre/post-record times.
    ///
    /// The per-timeslot WeekPlan grid is not edited here: the update body
    /// round-trips the channel's existing WeekPlan verbatim (when available), so
    /// enabling recording and adjusting pre/post times does not disturb the
    /// schedule.
    /// </summary>
    public async Task SetRecordScheduleAsync(int nvrId, int channel, NvrRecordSchedule schedule)
    {
        // Round-trip the existing WeekPlan verbatim via System.Text.Json.Nodes so unknown or
        // reshaped fields are never dropped or rewritten by a typed DTO round-trip.
        Dictionary<string, object?> updateDict = new()
        {
            ["Enabled"] = schedule.Enabled is null ? null : (schedule.Enabled.Value ? 1 : 0),
            ["RecordRule"] = new Dictionary<string, object?>
            {
                ["PreRecordTime"] = schedule.PreRecordSeconds ?? 0,
                ["PostRecordTime"] = schedule.PostRecordSeconds ?? 0,
            },
        };
        // The dictionary becomes a JsonObject so that WeekPlan can be attached as a parsed node. A
        // null Enabled is sent as JSON null, but null pre/post times become 0; for example, Pre
        // null and Post 10 send {"PreRecordTime":0,"PostRecordTime":10}.
        JsonObject body = JsonSerializer.SerializeToNode(updateDict)!.AsObject();
        // The stored WeekPlan is re-parsed from its raw text and sent unchanged. When the schedule
        // carries none, the key is still sent, with a JSON null value.
        body["WeekPlan"] = schedule.WeekPlanRaw is JsonElement wp
            ? JsonNode.Parse(wp.GetRawText())
            : null;

        // ToJsonString writes the assembled node tree, so the reused WeekPlan is not re-shaped by
        // any typed model.
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/record-schedule")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set record schedule for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>Read the channel's motion-detection state + sensitivity.</summary>
    public async Task<NvrMotionDetection> GetMotionDetectionAsync(int nvrId, int channel)
    {
        // Reads the motion-detection Rule object for one channel.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/motion-detection");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch motion detection for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // A missing Rule falls back to an empty object, so both fields then read null instead
            // of throwing.
            JsonElement rule = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("Rule", out JsonElement r)
                ? r
                : JsonDocument.Parse("{}").RootElement;
            // Enabled follows the 1-or-boolean rule; Sensitivity accepts a number or a numeric
            // string.
            return new NvrMotionDetection(
                Enabled: TryGetOneAsTrue(rule, "Enabled"),
                Sensitivity: TryGetInt(rule, "Sensitivity"));
        }
        catch (JsonException)
        {
            return new NvrMotionDetection(null, null);
        }
    }

    /// <summary>Set the channel's motion-detection enable + sensitivity.</summary>
    public async Task SetMotionDetectionAsync(int nvrId, int channel, NvrMotionDetection motion)
    {
        // The write nests values under Rule, matching the read. Enabled becomes 1, 0 or JSON null,
        // and a null Sensitivity is sent as JSON null.
        Dictionary<string, object?> body = new()
        {
            ["Rule"] = new Dictionary<string, object?>
            {
                ["Enabled"] = motion.Enabled is null ? null : (motion.Enabled.Value ? 1 : 0),
                ["Sensitivity"] = motion.Sensitivity,
            },
        };
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/motion-detection")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set motion detection for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>
    /// List the channel's supported smart rules — only the rules whose
    /// IsSupport / SupportCfg capability is true.
    /// </summary>
    public async Task<IReadOnlyList<NvrSmartCapability>> GetSmartCapabilitiesAsync(int nvrId, int channel)
    {
        // Each top-level property of the data object is treated as one capability entry, keyed by
        // its name.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/smart-capabilities");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch smart capabilities for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            List<NvrSmartCapability> capabilities = new();
            if (data.ValueKind == JsonValueKind.Object)
            {
                // The property names are taken as they appear and are not checked against
                // ValidSmartRuleNames.
                foreach (JsonProperty prop in data.EnumerateObject())
                {
                    // Properties whose value is not an object carry no flags and are skipped.
                    if (prop.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    bool? isSupport = TryGetOneAsTrue(prop.Value, "IsSupport");
                    bool? supportCfg = TryGetOneAsTrue(prop.Value, "SupportCfg");
                    // An entry is kept when either flag reads true. For example
                    // {"FaceDetection":{"IsSupport":1,"SupportCfg":0}} yields ("FaceDetection",
                    // true, false), while an entry with both flags 0 is dropped.
                    if (isSupport == true || supportCfg == true)
                    {
                        capabilities.Add(new NvrSmartCapability(prop.Name, isSupport, supportCfg));
                    }
                }
            }
            return capabilities;
        }
        catch (JsonException)
        {
            // A malformed body yields no capabilities.
            return Array.Empty<NvrSmartCapability>();
        }
    }

    /// <summary>
    /// List the channel's supported alarm types — those whose IsSupportCfg,
    /// SupportCfg or IsSupport flag is true.
    /// </summary>
    public async Task<IReadOnlyList<NvrAlarmCapability>> GetAlarmCapabilitiesAsync(int nvrId, int channel)
    {
        // Same per-property scan as smart capabilities, with three possible support flags.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/alarm-capabilities");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch alarm capabilities for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            List<NvrAlarmCapability> capabilities = new();
            if (data.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty prop in data.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    bool? isSupportCfg = TryGetOneAsTrue(prop.Value, "IsSupportCfg");
                    bool? supportCfg = TryGetOneAsTrue(prop.Value, "SupportCfg");
                    bool? isSupport = TryGetOneAsTrue(prop.Value, "IsSupport");
                    // Any one of the three flags reading true keeps the entry; the flags
                    // themselves are not stored, and the second record value is always true.
                    if (isSupportCfg == true || supportCfg == true || isSupport == true)
                    {
                        capabilities.Add(new NvrAlarmCapability(prop.Name, true));
                    }
                }
            }
            return capabilities;
        }
        catch (JsonException)
        {
            // A malformed body yields no alarm types.
            return Array.Empty<NvrAlarmCapability>();
        }
    }

    /// <summary>Read the NVR's alarm-exception settings as name/value rows.</summary>
    public async Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmExceptionsAsync(int nvrId)
    {
        // The response data is returned as flat name/value rows rather than a typed DTO.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/alarm-exceptions");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch alarm exceptions for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // A body without the envelope unwraps to an empty object, which flattens to no rows.
            return FlattenDataObject(GetResponseData(JsonDocument.Parse(body).RootElement));
        }
        catch (JsonException)
        {
            return Array.Empty<NvrAlarmInfoRow>();
        }
    }

    /// <summary>Read the NVR's alarm linkage actions as name/value rows.</summary>
    public async Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmLinkageAsync(int nvrId)
    {
        // Same flattening as the alarm-exception read, against the linkage endpoint.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/alarm-linkage");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch alarm linkage actions for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return FlattenDataObject(GetResponseData(JsonDocument.Parse(body).RootElement));
        }
        catch (JsonException)
        {
            return Array.Empty<NvrAlarmInfoRow>();
        }
    }

    /// <summary>Read the channel's custom alarms as name/value rows.</summary>
    public async Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmCustomAsync(int nvrId, int channel)
    {
        // Channel-scoped version of the same name/value flattening.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/alarm-custom");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch custom alarms for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return FlattenDataObject(GetResponseData(JsonDocument.Parse(body).RootElement));
        }
        catch (JsonException)
        {
            return Array.Empty<NvrAlarmInfoRow>();
        }
    }

    /// <summary>
    /// Read the NVR's user accounts, one row per user. Password-like fields
    /// are never surfaced.
    /// </summary>
    public async Task<IReadOnlyList<NvrAlarmInfoRow>> GetUsersAsync(int nvrId)
    {
        // Users come back as one row per account, with a filtered field list as the value.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/users");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch users for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // ParseUserList handles both the expected user-list shape and an unfamiliar object,
            // which it flattens instead.
            return ParseUserList(GetResponseData(JsonDocument.Parse(body).RootElement));
        }
        catch (JsonException)
        {
            return Array.Empty<NvrAlarmInfoRow>();
        }
    }

    /// <summary>Read the device identity of the camera behind one channel.</summary>
    public async Task<NvrChannelDeviceInfo> GetChannelDeviceInfoAsync(int nvrId, int channel)
    {
        // Reads the identity of the camera connected to one channel, rather than of the NVR
        // itself.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/device-info");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch channel device info for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(body).RootElement);
            // As in GetDeviceInfoAsync, firmware falls back from FirmwareVersion to
            // SoftwareVersion; the other values are strings or null.
            return new NvrChannelDeviceInfo(
                TryGetString(data, "DeviceName"),
                TryGetString(data, "DeviceModel"),
                TryGetString(data, "SerialNumber"),
                TryGetString(data, "FirmwareVersion") ?? TryGetString(data, "SoftwareVersion"),
                TryGetString(data, "Manufacturer"),
                TryGetString(data, "MAC"));
        }
        catch (JsonException)
        {
            // A malformed body gives all six fields as null.
            return new NvrChannelDeviceInfo(null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Search the channel's recordings between two instants. An optional
    /// event-type bitmask narrows the search; the relation between types is
    /// only sent together with a bitmask.
    /// </summary>
    public async Task<NvrRecordingSearchResult> SearchRecordingsAsync(
        int nvrId,
        int channel,
        DateTime begin,
        DateTime end,
        int? eventTypeBitmask = null,
        int? relationOfTypes = null)
    {
        // Both instants become Unix seconds with their Kind ignored, so a DateTime meant as local
        // time is sent as if it were UTC.
        Dictionary<string, object?> body = new()
        {
            ["Begin"] = ToUnixSeconds(begin),
            ["End"] = ToUnixSeconds(end),
        };
        // Types is added only when a bitmask is given, and RelationOfTypes only alongside it; a
        // relation without a bitmask is dropped silently.
        if (eventTypeBitmask.HasValue)
        {
            body["Types"] = eventTypeBitmask.Value;
            if (relationOfTypes.HasValue)
            {
                body["RelationOfTypes"] = relationOfTypes.Value;
            }
        }
        // The search is a POST whose JSON body holds the time window and optional filters.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/recordings/search")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        string respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to search recordings for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(respBody).RootElement);
            // Nums is the count the device reports and may differ from the number of RecordInfos
            // entries returned; a missing count reads as 0.
            int total = TryGetInt(data, "Nums") ?? 0;
            List<NvrRecordingFile> files = new();
            if (data.TryGetProperty("RecordInfos", out JsonElement infos) &&
                infos.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement info in infos.EnumerateArray())
                {
                    // Missing Begin or End read as 0 and therefore convert to 1970-01-01 00:00:00
                    // UTC.
                    long fileBegin = TryGetLong(info, "Begin") ?? 0;
                    long fileEnd = TryGetLong(info, "End") ?? 0;
                    // File names stay null when missing; the record type is read as a long, with 0
                    // as the default.
                    files.Add(new NvrRecordingFile(
                        TryGetString(info, "FileName"),
                        TryGetLong(info, "RecordType") ?? 0,
                        FromUnixSeconds(fileBegin),
                        FromUnixSeconds(fileEnd)));
                }
            }
            return new NvrRecordingSearchResult(total, files);
        }
        catch (JsonException)
        {
            // A malformed body yields a result with total 0 and no files.
            return new NvrRecordingSearchResult(0, Array.Empty<NvrRecordingFile>());
        }
    }

    /// <summary>
    /// Resolve the playable URL for a recording segment found by
    /// <see cref="SearchRecordingsAsync"/>. FileName identifies the segment;
    /// Begin/End are sent when supplied. Returns null when no URL comes back.
    /// </summary>
    public async Task<string?> GetRecordUrlAsync(int nvrId, int channel, string fileName, DateTime? begin, DateTime? end)
    {
        // Each field is sent only when supplied, so a call with an empty file name and no times
        // posts {}.
        Dictionary<string, object?> body = new();
        if (!string.IsNullOrEmpty(fileName))
        {
            body["FileName"] = fileName;
        }
        // Times go through the same UTC-as-given conversion used by the search.
        if (begin.HasValue)
        {
            body["Begin"] = ToUnixSeconds(begin.Value);
        }
        if (end.HasValue)
        {
            body["End"] = ToUnixSeconds(end.Value);
        }
        // POST to the URL-resolution endpoint; the reply is expected inside the Response.Data
        // envelope.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/recordings/url")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        string respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to resolve recording URL for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        try
        {
            JsonElement data = GetResponseData(JsonDocument.Parse(respBody).RootElement);
            string? url = TryGetString(data, "URL");
            // A missing, non-string or empty URL all come back as null, the same as a malformed
            // body.
            return string.IsNullOrEmpty(url) ? null : url;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Merge recording segments into one downloadable clip on the server and
    /// return its bytes, the merge strategy reported in the
    /// <c>X-Merge-Strategy</c> header ("unknown" when absent) and the file
    /// name from Content-Disposition (null when absent).
    /// </summary>
    public async Task<NvrMergeExportResult> MergeExportRecordingsAsync(
        int nvrId,
        int channel,
        IReadOnlyList<NvrMergeSegmentRange> segments)
    {
        // Each segment becomes {"begin":...,"end":...} in Unix seconds; an empty list still sends
        // {"segments":[]}.
        Dictionary<string, object?> body = new()
        {
            ["segments"] = segments.Select(s => new Dictionary<string, object?>
            {
                ["begin"] = ToUnixSeconds(s.Begin),
                ["end"] = ToUnixSeconds(s.End),
            }).ToList(),
        };
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/channels/{channel}/recordings/merge-export")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // merge-export returns the clip file directly, not a JSON envelope.
        HttpResponseMessage response = await _api.SendAsync(request);
        // The body is read as text only on failure, because a successful reply is the binary clip.
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to merge-export {segments.Count} recordings for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        // The whole clip is buffered into memory before returning.
        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
        // Only the first value of the X-Merge-Strategy header is used; a missing header gives
        // "unknown".
        string strategy = response.Headers.TryGetValues("X-Merge-Strategy", out var strategies)
            ? strategies.FirstOrDefault() ?? "unknown"
            : "unknown";
        // The extended filename* value is preferred over the plain filename; both are null when
        // there is no Content-Disposition header.
        string? filename = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName;
        return new NvrMergeExportResult(bytes, strategy, filename);
    }

    /// <summary>
    /// Translate a <see cref="DateTime"/> into Unix epoch seconds, treating
    /// the value as UTC whatever its Kind.
    /// </summary>
    private static long ToUnixSeconds(DateTime dt)
    {
        // SpecifyKind changes the Kind label without shifting the clock value. For example
        // 1970-01-01 00:01:00 of any Kind gives 60.
        return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }

    private static DateTime FromUnixSeconds(long seconds)
    {
        // The result has Kind Utc; for example 60 gives 1970-01-01 00:01:00.
        // DateTimeOffset.FromUnixTimeSeconds throws ArgumentOutOfRangeException for values outside
        // the range DateTimeOffset supports.
        return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }

    /// <summary>
    /// Read a JSON element's field as a long. Accepts both a JSON number and
    /// a numeric string.
    /// </summary>
    private static long? TryGetLong(JsonElement obj, string propertyName)
    {
        // A missing property reads as null.
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }
        switch (el.ValueKind)
        {
            // Numbers must be whole and fit in 64 bits; 1.5 reads as null.
            case JsonValueKind.Number when el.TryGetInt64(out long n):
                return n;
            // Numeric strings parse with default integer styles, so "42" and " 42 " both read as
            // 42, while "4.2" reads as null.
            case JsonValueKind.String when long.TryParse(el.GetString(), out long parsed):
                return parsed;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads one smart rule's status. The name is checked against ValidSmartRuleNames, an ordinal,
    /// case-sensitive match, before any request, so an unknown name throws NvrException(400)
    /// without touching the network. Only listed names reach the URL path. The _unsupported marker
    /// is read from the top level of the body, and areas come from Areas.PolygonInfoList. A
    /// malformed 2xx body reports the rule as unsupported with no areas.
    /// </summary>
    public async Task<NvrSmartRuleStatus> GetSmartRuleAsync(int nvrId, int channel, string ruleName)
    {
        // Validation runs before any request is built, so an unknown name never reaches the
        // server.
        if (!ValidSmartRuleNames.Contains(ruleName))
        {
            throw new NvrException(400, $"Unknown smart rule: {ruleName}");
        }
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/nvr/{nvrId}/channels/{channel}/smart/{ruleName}");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch smart rule {ruleName} for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement data = JsonDocument.Parse(body).RootElement;
            // The _unsupported marker is read from the top level before the envelope is unwrapped,
            // and it counts only when it is a JSON true literal.
            bool unsupported = data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("_unsupported", out JsonElement findings) &&
                findings.ValueKind == JsonValueKind.True;

            // Without an envelope, this is an empty object, so Enabled reads null and no areas are
            // found.
            JsonElement resolved = GetResponseData(data);
            // Smart-rule payloads may wrap the rule fields inside a `Rule`
            // sub-object; fall back to the top level when it is absent.
            JsonElement ruleObj = resolved.ValueKind == JsonValueKind.Object && resolved.TryGetProperty("Rule", out JsonElement r)
                ? r
                : resolved;

            // Areas are read from the unwrapped data, not from the Rule sub-object.
            IReadOnlyList<NvrSmartRuleArea> areas = ParseSmartRuleAreas(resolved);
            return new NvrSmartRuleStatus(
                RuleName: ruleName,
                Enabled: TryGetOneAsTrue(ruleObj, "Enabled"),
                Unsupported: unsupported,
                Areas: areas);
        }
        catch (JsonException)
        {
            // Unlike the other reads, a malformed body is reported as unsupported instead of as
            // empty or unknown.
            return new NvrSmartRuleStatus(ruleName, null, true, Array.Empty<NvrSmartRuleArea>());
        }
    }

    /// <summary>
    /// Set a smart rule's enable and (optionally) per-area config in one
    /// write. Per-area edits ride under <c>Areas.PolygonInfoList</c>.
    /// When <paramref name="areaEdits"/> is null or empty, the
    /// payload carries only the rule-level <c>Enabled</c> flag.
    ///
    /// <para>
    /// Each supplied <see cref="NvrSmartRuleArea"/> maps 1:1 onto a
    /// <c>PolygonInfoList</c> entry carrying its ID, enable flag and the
    /// sensitivity / percentage / time-threshold values that are set.
    /// Polygon geometry is not sent.
    /// </para>
    /// </summary>
    public async Task SetSmartRuleAsync(
        int nvrId,
        int channel,
        string ruleName,
        bool enabled,
        IReadOnlyList<NvrSmartRuleArea>? areaEdits = null)
    {
        // Same name check as the read, so a write to an unlisted rule fails locally with status
        // 400.
        if (!ValidSmartRuleNames.Contains(ruleName))
        {
            throw new NvrException(400, $"Unknown smart rule: {ruleName}");
        }
        object body;
        // The pattern matches only a non-null list with at least one item; null and empty lists
        // both fall to the Enabled-only body.
        if (areaEdits is { Count: > 0 })
        {
            // Anonymous property names are kept as written, so the body looks like
            // {"Rule":{"Enabled":1},"Areas":{"PolygonInfoList":[...]}}, with one list entry per
            // supplied area, in order.
            body = new
            {
                Rule = new { Enabled = enabled ? 1 : 0 },
                Areas = new
                {
                    PolygonInfoList = areaEdits.Select(BuildAreaEditPayload).ToArray(),
                },
            };
        }
        else
        {
            // With no area edits, only {"Rule":{"Enabled":0 or 1}} is sent.
            body = new
            {
                Rule = new { Enabled = enabled ? 1 : 0 },
            };
        }
        // The rule name goes into the path as given; the check above limits it to the fixed set of
        // names.
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/nvr/{nvrId}/channels/{channel}/smart/{ruleName}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string respBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to set smart rule {ruleName} for NVR {nvrId} channel {channel} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
    }

    /// <summary>
    /// Walk the smart-rule payload's <c>Areas.PolygonInfoList</c>
    /// and lift each polygon onto an <see cref="NvrSmartRuleArea"/>.
    /// Missing Areas falls back to an empty list.
    /// </summary>
    private static IReadOnlyList<NvrSmartRuleArea> ParseSmartRuleAreas(JsonElement data)
    {
        // Any missing or wrongly typed level (Areas, PolygonInfoList, or the list not being an
        // array) gives an empty list.
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("Areas", out JsonElement areas) ||
            areas.ValueKind != JsonValueKind.Object ||
            !areas.TryGetProperty("PolygonInfoList", out JsonElement list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<NvrSmartRuleArea>();
        }

        List<NvrSmartRuleArea> parsed = new();
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A missing ID becomes 0 and a missing Enabled becomes false, while the three
            // thresholds stay null when absent. Polygon geometry is not read.
            parsed.Add(new NvrSmartRuleArea(
                Id: TryGetInt(item, "ID") ?? 0,
                Enabled: TryGetOneAsTrue(item, "Enabled") ?? false,
                Sensitivity: TryGetInt(item, "Sensitivity"),
                Percentage: TryGetInt(item, "Percentage"),
                TimeThreshold: TryGetInt(item, "TimeThreshold")));
        }
        return parsed;
    }

    /// <summary>
    /// Build the per-area body fragment for a smart-rule PUT: the area ID,
    /// its enable flag and whichever per-area values are set.
    /// </summary>
    private static Dictionary<string, object?> BuildAreaEditPayload(NvrSmartRuleArea area)
    {
        // ID and Enabled are always sent; Enabled becomes 1 or 0.
        Dictionary<string, object?> entry = new()
        {
            ["ID"] = area.Id,
            ["Enabled"] = area.Enabled ? 1 : 0,
        };
        // Each optional value is added only when set, so an area with ID 4, enabled and
        // Sensitivity 60 sends {"ID":4,"Enabled":1,"Sensitivity":60}.
        if (area.Sensitivity is { } sensitivity)
        {
            entry["Sensitivity"] = sensitivity;
        }
        if (area.Percentage is { } percentage)
        {
            entry["Percentage"] = percentage;
        }
        if (area.TimeThreshold is { } timeThreshold)
        {
            entry["TimeThreshold"] = timeThreshold;
        }
        return entry;
    }

    /// <summary>
    /// Flatten a response data object into name/value rows. A non-object
    /// data block yields an empty list.
    /// </summary>
    private static IReadOnlyList<NvrAlarmInfoRow> FlattenDataObject(JsonElement data)
    {
        // Non-object data, such as an array, yields no rows.
        if (data.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<NvrAlarmInfoRow>();
        }
        List<NvrAlarmInfoRow> rows = new();
        // Rows follow the order of properties in the body, with one row per property.
        foreach (JsonProperty prop in data.EnumerateObject())
        {
            // Strings lose their quotes, null becomes empty, and everything else is kept as raw
            // JSON text: 5 becomes "5", true becomes "true", and a nested object becomes its JSON
            // text.
            string value = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                JsonValueKind.Null => string.Empty,
                _ => prop.Value.GetRawText(),
            };
            rows.Add(new NvrAlarmInfoRow(prop.Name, value));
        }
        return rows;
    }

    /// <summary>
    /// Turns UserDetailInfoList into one row per user, keyed by the user name or by a 1-based
    /// position marker, with the other fields joined into one value string. Fields whose names
    /// match a sensitive marker are left out. When the list is missing, the data object is
    /// flattened instead.
    /// </summary>
    private static IReadOnlyList<NvrAlarmInfoRow> ParseUserList(JsonElement data)
    {
        // Without a UserDetailInfoList array, the whole data object is flattened into plain rows.
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("UserDetailInfoList", out JsonElement list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            // Fall back to FlattenDataObject so an unfamiliar shape still surfaces rows.
            return FlattenDataObject(data);
        }

        List<NvrAlarmInfoRow> rows = new();
        // The counter advances for every entry, non-objects included, so "#n" labels match 1-based
        // positions in the array.
        int idx = 0;
        foreach (JsonElement user in list.EnumerateArray())
        {
            idx++;
            if (user.ValueKind != JsonValueKind.Object)
            {
                // A non-object entry is shown by its raw JSON text under its position label.
                rows.Add(new NvrAlarmInfoRow($"#{idx}", user.GetRawText()));
                continue;
            }
            string? name = null;
            List<string> rest = new();
            foreach (JsonProperty prop in user.EnumerateObject())
            {
                // UserName becomes the row key and is not repeated in the value; it is taken only
                // when it is a JSON string.
                if (prop.NameEquals("UserName") && prop.Value.ValueKind == JsonValueKind.String)
                {
                    name = prop.Value.GetString();
                    continue;
                }
                // Any server-side password field that happens to be present is skipped.
                if (IsSensitiveFieldName(prop.Name))
                {
                    continue;
                }
                // Values are rendered the same way FlattenDataObject renders them.
                string value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                    JsonValueKind.Null => string.Empty,
                    _ => prop.Value.GetRawText(),
                };
                // Each field is written as "Name: value"; for example Level 1 becomes "Level: 1".
                rest.Add($"{prop.Name}: {value}");
            }
            // A missing, empty or whitespace name falls back to the position label, for example
            // "#2".
            string keyName = string.IsNullOrWhiteSpace(name) ? $"#{idx}" : name;
            // Fields are joined with two spaces, so {"UserName":"admin","Level":1,"Enabled":true}
            // gives ("admin", "Level: 1  Enabled: true").
            rows.Add(new NvrAlarmInfoRow(keyName, string.Join("  ", rest)));
        }
        return rows;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so "UserPwdHint" matches "pwd" and
    /// "PasswordHash" matches both "password" and "hash".
    /// </summary>
    private static bool IsSensitiveFieldName(string propertyName)
    {
        foreach (string marker in SensitiveUserFieldMarkers)
        {
            if (propertyName.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unwrap the platform's <c>{"Response": {"Data": {...}}}</c>
    /// envelope into the inner Data object. Returns an empty object
    /// when the response isn't in that shape.
    /// </summary>
    private static JsonElement GetResponseData(JsonElement root)
    {
        // Both levels must be objects; a Data value that is an array or a string counts as absent.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("Response", out JsonElement resp) &&
            resp.ValueKind == JsonValueKind.Object &&
            resp.TryGetProperty("Data", out JsonElement data) &&
            data.ValueKind == JsonValueKind.Object)
        {
            return data;
        }
        // A fresh empty object stands in for a missing envelope, so callers can call
        // TryGetProperty on it and get nothing back instead of an exception.
        return JsonDocument.Parse("{}").RootElement;
    }

    /// <summary>
    /// Read a boolean-ish field as a <see cref="bool"/>. Accepts JSON
    /// booleans and the integer 1 (true) / any other integer (false).
    /// </summary>
    private static bool? TryGetOneAsTrue(JsonElement obj, string propertyName)
    {
        // A non-object input, including the empty default, reads as null instead of throwing.
        if (obj.ValueKind != JsonValueKind.Object ||
            !obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // Only whole numbers that fit in 32 bits are considered: 1 gives true, 0 or 2 give
            // false, and 1.5 gives null. Strings such as "1" also give null.
            case JsonValueKind.Number:
                if (el.TryGetInt32(out int n))
                {
                    return n == 1;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Reboot the NVR via <c>POST /api/nvr/{nvrId}/reboot</c>. A non-2xx
    /// surfaces as <see cref="NvrException"/> with the platform's detail message.
    /// </summary>
    public async Task RebootAsync(int nvrId)
    {
        // The reboot POST has no body; success returns nothing.
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/reboot");
        HttpResponseMessage response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string errBody = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to reboot NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(errBody, fallback));
        }
    }

    /// <summary>
    /// Register an NVR with FenvoRix (<c>POST /api/nvr</c>) and return the
    /// registration details: id, name, serial, cloud port, auth key and the
    /// setup destination / port.
    ///
    /// <para>
    /// When <paramref name="autoAdoptViaPreclaim"/> is true the request also
    /// carries <c>auto_adopt_via_preclaim</c> and the supplied
    /// <paramref name="syncAgentInstanceId"/>.
    /// </para>
    /// </summary>
    public async Task<NvrRegistrationResult> RegisterAsync(
        string name,
        string sn,
        string ip,
        bool autoAdoptViaPreclaim = false,
        string? syncAgentInstanceId = null)
    {
        // A null ip is sent as the empty string, while name and sn are sent as given.
        Dictionary<string, object?> body = new()
        {
            ["name"] = name,
            ["sn"] = sn,
            ["ip"] = ip ?? "",
        };
        // The two pre-claim keys are added together and only when the flag is set; a null instance
        // id is then sent as JSON null.
        if (autoAdoptViaPreclaim)
        {
            body["auto_adopt_via_preclaim"] = true;
            body["syncagent_instance_id"] = syncAgentInstanceId;
        }
        HttpRequestMessage request = new(HttpMethod.Post, "/api/nvr")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(request);
        // Read before the status check because it serves both the error message and the
        // registration result.
        string respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to register NVR {sn} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        // Flat response body: {id,name,sn,cloud_port,auth_key,setup:{destination,port},…}.
        using JsonDocument doc = JsonDocument.Parse(respBody);
        // This parse is strict: malformed JSON, a missing key or a wrong value type throws a
        // JsonException, KeyNotFoundException or InvalidOperationException to the caller, rather
        // than being converted to defaults.
        JsonElement root = doc.RootElement;
        // The nested setup object supplies the destination and port.
        JsonElement setup = root.GetProperty("setup");
        // A JSON null for name or sn falls back to the values passed in, and a null auth_key or
        // destination becomes the empty string.
        return new NvrRegistrationResult(
            Id: root.GetProperty("id").GetInt32(),
            Name: root.GetProperty("name").GetString() ?? name,
            Sn: root.GetProperty("sn").GetString() ?? sn,
            CloudPort: root.GetProperty("cloud_port").GetInt32(),
            AuthKey: root.GetProperty("auth_key").GetString() ?? "",
            SetupDestination: setup.GetProperty("destination").GetString() ?? "",
            SetupPort: setup.GetProperty("port").GetInt32());
    }

    /// <summary>
    /// Sync the NVR's camera channels (<c>POST /api/nvr/{nvrId}/sync-channels</c>)
    /// and return the per-outcome counts. Missing counts read as 0.
    /// </summary>
    public async Task<NvrSyncChannelsResult> SyncChannelsAsync(int nvrId)
    {
        HttpRequestMessage request = new(HttpMethod.Post, $"/api/nvr/{nvrId}/sync-channels");
        HttpResponseMessage response = await _api.SendAsync(request);
        // Read first so it can feed the error message or the count parsing.
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to sync channels for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // A missing count reads as 0; a present value must be a JSON number, or GetInt32 throws.
        int GetInt(string prop) => root.TryGetProperty(prop, out JsonElement v) ? v.GetInt32() : 0;
        // The channel count is read from the "channels" key; the other counts come from keys named
        // after each outcome.
        return new NvrSyncChannelsResult(
            ChannelsFound: GetInt("channels"),
            Created: GetInt("created"),
            Updated: GetInt("updated"),
            Linked: GetInt("linked"),
            Skipped: GetInt("skipped"),
            Cleaned: GetInt("cleaned"));
    }

    /// <summary>
    /// Read the camera-source link for one channel.
    ///
    /// GET /api/nvr/{id}/channels/{ch}/source
    /// → { nvr_id, channel_id, configured, device?, camera_device_id?,
    /// last_verified_at, revision }
    /// device (configured links only): { Address, Port, LoginName, AccessProtocol }.
    /// </summary>
    public async Task<NvrChannelSourceInfo> GetChannelSourceAsync(int nvrId, int channelId)
    {
        // Reads the camera-source link for one channel, using channelId in the path.
        HttpRequestMessage request = new(
            HttpMethod.Get,
            $"/api/nvr/{nvrId}/channels/{channelId}/source");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch channel source for NVR {nvrId} channel {channelId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // Configured is true only for a JSON true literal; a missing key or any other value reads
        // as false.
        bool configured = root.TryGetProperty("configured", out JsonElement cfg)
                          && cfg.ValueKind == JsonValueKind.True;
        // Device details are read only when device is an object; otherwise the four device fields
        // below stay null.
        JsonElement? device = root.TryGetProperty("device", out JsonElement dev)
                              && dev.ValueKind == JsonValueKind.Object
            ? dev
            : null;
        DateTime? verified = null;
        // The timestamp is parsed with DateTime.TryParse under the current culture; an unparseable
        // or non-string value leaves it null.
        if (root.TryGetProperty("last_verified_at", out JsonElement lva)
            && lva.ValueKind == JsonValueKind.String
            && DateTime.TryParse(lva.GetString(), out DateTime parsed))
        {
            verified = parsed;
        }
        // nvr_id and channel_id fall back to the arguments when absent, and revision to 0;
        // camera_device_id is read only when it is a JSON number.
        return new NvrChannelSourceInfo(
            NvrId: root.TryGetProperty("nvr_id", out JsonElement n) ? n.GetInt32() : nvrId,
            ChannelId: root.TryGetProperty("channel_id", out JsonElement c) ? c.GetInt32() : channelId,
            Configured: configured,
            DeviceAddress: device is { } d ? TryGetString(d, "Address") : null,
            DevicePort: device is { } d2 ? TryGetInt(d2, "Port") : null,
            DeviceLoginName: device is { } d3 ? TryGetString(d3, "LoginName") : null,
            DeviceAccessProtocol: device is { } d4 ? TryGetInt(d4, "AccessProtocol") : null,
            CameraDeviceId: root.TryGetProperty("camera_device_id", out JsonElement cd)
                            && cd.ValueKind == JsonValueKind.Number
                ? cd.GetInt32()
                : null,
            LastVerifiedAt: verified,
            Revision: root.TryGetProperty("revision", out JsonElement rev) ? rev.GetInt32() : 0);
    }

    /// <summary>
    /// Parse a channel-operation response: { operation_id, nvr_id, channel_id,
    /// operation_type, state, error_code?, error_detail?, created_at?,
    /// completed_at? }. A missing state reads as "outcome_unknown".
    /// </summary>
    private static NvrChannelOperationStatus ParseChannelOperation(
        JsonElement doc,
        int fallbackNvrId,
        int fallbackChannelId)
    {
        // Accepts only string values; anything missing, non-string or unparseable under the
        // current culture gives null.
        DateTime? ParseOptionalDate(string prop)
        {
            if (!doc.TryGetProperty(prop, out JsonElement v) || v.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return DateTime.TryParse(v.GetString(), out DateTime p) ? p : null;
        }
        // A missing state, or a JSON null one, reads as "outcome_unknown"; a missing operation_id
        // reads as 0 and nvr_id and channel_id fall back to the caller's values. The error fields
        // are kept only when they are strings.
        return new NvrChannelOperationStatus(
            OperationId: doc.TryGetProperty("operation_id", out JsonElement op) ? op.GetInt32() : 0,
            State: doc.TryGetProperty("state", out JsonElement s) ? (s.GetString() ?? "outcome_unknown") : "outcome_unknown",
            NvrId: doc.TryGetProperty("nvr_id", out JsonElement n) ? n.GetInt32() : fallbackNvrId,
            ChannelId: doc.TryGetProperty("channel_id", out JsonElement c) ? c.GetInt32() : fallbackChannelId,
            OperationType: doc.TryGetProperty("operation_type", out JsonElement t) ? (t.GetString() ?? "") : "",
            ErrorCode: doc.TryGetProperty("error_code", out JsonElement ec) && ec.ValueKind == JsonValueKind.String
                       ? ec.GetString()
                       : null,
            ErrorDetail: doc.TryGetProperty("error_detail", out JsonElement ed) && ed.ValueKind == JsonValueKind.String
                         ? ed.GetString()
                         : null,
            CreatedAt: ParseOptionalDate("created_at"),
            CompletedAt: ParseOptionalDate("completed_at"));
    }

    /// <summary>
    /// Add or replace the camera-source link for a channel
    /// (PUT /api/nvr/{id}/channels/{ch}/source). Returns the resulting
    /// channel operation, pollable via <see cref="GetChannelOperationAsync"/>.
    /// </summary>
    public async Task<NvrChannelOperationStatus> PutChannelSourceAsync(
        int nvrId,
        int channelId,
        NvrChannelSourceWriteRequest request)
    {
        // Every key is always sent; a null password secret is sent as the empty string rather than
        // omitted.
        Dictionary<string, object?> body = new()
        {
            ["camera_device_id"] = request.CameraDeviceId,
            ["source_address"] = request.DeviceAddress,
            ["source_port"] = request.DevicePort,
            ["access_protocol"] = request.DeviceAccessProtocol,
            ["login_name"] = request.DeviceLoginName,
            ["password"] = request.DevicePasswordSecret ?? "",
        };
        // PUT replaces the whole link, and the reply is parsed as a channel operation that can be
        // polled later.
        HttpRequestMessage httpRequest = new(
            HttpMethod.Put,
            $"/api/nvr/{nvrId}/channels/{channelId}/source")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await _api.SendAsync(httpRequest);
        string respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to add/replace channel source for NVR {nvrId} channel {channelId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(respBody);
        // The path's ids are passed as fallbacks in case the reply omits nvr_id or channel_id.
        return ParseChannelOperation(doc.RootElement, nvrId, channelId);
    }

    /// <summary>
    /// Update the channel-source link (PATCH /api/nvr/{id}/channels/{ch}/source).
    /// The password is only sent when the request says one was provided.
    /// </summary>
    public async Task<NvrChannelOperationStatus> PatchChannelSourceAsync(
        int nvrId,
        int channelId,
        NvrChannelSourceWriteRequest request)
    {
        // Unlike the PUT, the password key is left out unless the request marks a password as
        // provided.
        Dictionary<string, object?> body = new()
        {
            ["camera_device_id"] = request.CameraDeviceId,
            ["source_address"] = request.DeviceAddress,
            ["source_port"] = request.DevicePort,
            ["access_protocol"] = request.DeviceAccessProtocol,
            ["login_name"] = request.DeviceLoginName,
        };
        if (request.DevicePasswordProvided)
        {
            // When marked as provided, a null secret is sent as the empty string.
            body["password"] = request.DevicePasswordSecret ?? "";
        }
        HttpRequestMessage httpRequest = new(
            HttpMethod.Patch,
            $"/api/nvr/{nvrId}/channels/{channelId}/source")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // The reply is parsed strictly; malformed JSON throws instead of degrading.
        HttpResponseMessage response = await _api.SendAsync(httpRequest);
        string respBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to update channel source for NVR {nvrId} channel {channelId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(respBody, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(respBody);
        return ParseChannelOperation(doc.RootElement, nvrId, channelId);
    }

    /// <summary>
    /// Remove the camera-source link for a channel
    /// (DELETE /api/nvr/{id}/channels/{ch}/source).
    /// </summary>
    public async Task<NvrChannelOperationStatus> RemoveChannelSourceAsync(int nvrId, int channelId)
    {
        // The DELETE has no body; it still returns an operation status parsed from the reply.
        HttpRequestMessage request = new(
            HttpMethod.Delete,
            $"/api/nvr/{nvrId}/channels/{channelId}/source");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to remove channel source for NVR {nvrId} channel {channelId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(body);
        return ParseChannelOperation(doc.RootElement, nvrId, channelId);
    }

    /// <summary>
    /// Poll the status of a channel operation
    /// (GET /api/nvr/{id}/channel-operations/{opId}).
    /// </summary>
    public async Task<NvrChannelOperationStatus> GetChannelOperationAsync(int nvrId, int operationId)
    {
        // The poll is keyed by operation id alone, so the path has no channel.
        HttpRequestMessage request = new(
            HttpMethod.Get,
            $"/api/nvr/{nvrId}/channel-operations/{operationId}");
        HttpResponseMessage response = await _api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch channel operation {operationId} for NVR {nvrId} ({(int)response.StatusCode})";
            throw new NvrException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        using JsonDocument doc = JsonDocument.Parse(body);
        // Channel 0 is the fallback because this call has no channel id of its own; a reply
        // without channel_id reports 0.
        return ParseChannelOperation(doc.RootElement, nvrId, 0);
    }

    /// <summary>Read a field as an int; accepts a JSON number or a numeric string.</summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        // A missing property reads as null.
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }
        switch (el.ValueKind)
        {
            // Numbers must be whole and fit in 32 bits; 3000000000 or 2.5 read as null.
            case JsonValueKind.Number when el.TryGetInt32(out int n):
                return n;
            // Numeric strings are accepted, so "42" gives 42 and "abc" gives null.
            case JsonValueKind.String when int.TryParse(el.GetString(), out int parsed):
                return parsed;
            default:
                return null;
        }
    }

    /// <summary>Read a field as a string; non-string values read as null.</summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        // Only JSON strings are returned; a number such as 5, a boolean or null gives null.
        if (!obj.TryGetProperty(propertyName, out JsonElement el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return el.GetString();
    }

    /// <summary>Read a field as a double; accepts a JSON number or a numeric string.</summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        // A missing property reads as null.
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }
        switch (el.ValueKind)
        {
            // Both JSON numbers and numeric strings are accepted. The string form is parsed with
            // the invariant culture.
            case JsonValueKind.Number when el.TryGetDouble(out double n):
                return n;
            // NumberStyles.Float with the invariant culture accepts "1.5" and "1e3" but not "1,5",
            // which reads as null.
            case JsonValueKind.String when double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed):
                return parsed;
            default:
                return null;
        }
    }

    /// <summary>Read a field as a JSON boolean; anything else reads as null.</summary>
    private static bool? TryGetBool(JsonElement obj, string propertyName)
    {
        // Unlike TryGetOneAsTrue, 1 and 0 are not read as booleans here and give null.
        if (!obj.TryGetProperty(propertyName, out JsonElement el))
        {
            return null;
        }
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Pull the platform's error message out of an error body:
    /// <c>detail</c> as a string, <c>detail.message</c>, or the joined
    /// <c>msg</c> entries of a <c>detail</c> array. Falls back to
    /// <paramref name="fallback"/> when none is found or the body isn't JSON.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // Malformed text, including an empty body, throws JsonException, which is caught below
            // and leads to the fallback.
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("detail", out JsonElement detail))
            {
                // A string detail is used as is; an object detail gives its message; an array
                // detail joins the string msg values of its object items with "; ", so
                // [{"msg":"a"},{"msg":"b"}] gives "a; b". Items without a string msg are dropped.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out JsonElement msg) ? msg.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                                        && item.TryGetProperty("msg", out JsonElement m)
                                        && m.ValueKind == JsonValueKind.String
                            ? m.GetString()
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty or missing message falls through to the caller's fallback text, which
                // includes the status code.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
        }
        return fallback;
    }

    /// <summary>
    /// Smart-rule names accepted by the smart-rule read / write methods.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ValidSmartRuleNames = new[]
    {
        "FaceDetection", "IntrusionDetection", "CrossLineDetection", "LeaveZone", "AccessZone", "SmartMotionDetection",
        "SafetyHat", "WorkClothes", "PhoneDetection", "DeepmoveDetection", "FightDetection", "FallDetection", "StayDetection",
        "ClimbingDetection", "SleepingDetection", "PlayPhoneDetection", "PeopleGathering", "PeopleDispersing", "FastMoving", "HeatMap",
        "MaskDetection", "OffDutyDetection", "ReflectiveClothes", "ChefDetection",
    };

    /// <summary>
    /// Markers are matched case-insensitively as substrings by IsSensitiveFieldName, so their
    /// casing here does not matter, and a field is hidden when its name contains any one of them.
    /// </summary>
    private static readonly string[] SensitiveUserFieldMarkers = new[]
    {
        "password",
        "pwd",
        "passwd",
        "secret",
        "token",
        "credential",
        "apikey",
        "authkey",
        "hash",
    };
}

/*
 * Wraps the backend's device endpoints behind typed async calls: each public method builds a
 * request with a relative path, sends it through _api, and maps the JSON reply into records with
 * lenient fallbacks for missing fields. Paged device lists go through _devicesCache, keyed by
 * page, page size and site; a realtime event or a camera registration clears every entry, and
 * bypassCache drops a single key before the lookup. GetAllDevicesAsync walks pages through that
 * same cached path, and ReportDevicesAsync runs a reachability preflight before posting the adopt
 * batch. Most calls throw DeviceListException with the server's detail text or a fallback message
 * on a failing status, while the list, adopt, camera-registration and type-summary calls use
 * EnsureSuccessStatusCode instead.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.Core.Fleet;

/// <inheritdoc cref="IDeviceListClient"/>
public class DeviceListClient : IDeviceListClient
{
    /// <summary>
    /// Page size GetAllDevicesAsync always requests; a returned page shorter than this is treated
    /// as the last page, so the value also decides when paging stops.
    /// </summary>
    private const int MaximumPageSize = 1000;

    /// <summary>
    /// Entry lifetime handed to _devicesCache when it is created below; it is the only place the
    /// cache's expiry is set.
    /// </summary>
    private static readonly TimeSpan DevicesCacheTtl = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Every request in this class uses a relative path such as /api/devices, so resolving it
    /// against a server is left to this client.
    /// </summary>
    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// Used only by the adopt preflight in ReportDevicesAsync; when no probe is injected it is
    /// TcpReachabilityProbe.Default.
    /// </summary>
    private readonly IDeviceReachabilityProbe _reachabilityProbe;
    /// <summary>
    /// Timeout in milliseconds passed to the adopt preflight; both shorter constructors and the
    /// default parameter give 1500.
    /// </summary>
    private readonly int _preflightTimeoutMs;

    /// <summary>
    /// Chains with no events client, so no handler is attached and the cache is cleared only by
    /// bypassCache or by RegisterOnvifCameraAsync.
    /// </summary>
    public DeviceListClient(FenvoRixApiClient api) : this(api, eventsClient: null)
    {
    }

    /// <summary>
    /// Supplies the default probe and the 1500 ms preflight timeout, keeping the optional event
    /// subscription.
    /// </summary>
    public DeviceListClient(FenvoRixApiClient api, IEventsWebSocketClient? eventsClient)
        : this(api, eventsClient, reachabilityProbe: null, preflightTimeoutMs: 1500)
    {
    }

    /// <summary>
    /// Field initialisers run before this body, so _devicesCache already exists when the event
    /// handler below is attached to it; the handler ignores the event's payload and clears every
    /// cached page.
    /// </summary>
    public DeviceListClient(
        FenvoRixApiClient api,
        IEventsWebSocketClient? eventsClient,
        IDeviceReachabilityProbe? reachabilityProbe,
        int preflightTimeoutMs = 1500)
    {
        _api = api;
        _reachabilityProbe = reachabilityProbe ?? TcpReachabilityProbe.Default;
        _preflightTimeoutMs = preflightTimeoutMs;
        if (eventsClient != null)
        {
            // Realtime device events make the cached device list stale, so drop it whenever one lands.
            eventsClient.EventReceived += _ => _devicesCache.Clear();
        }
    }

    // Short-TTL cache for the polled GET /api/devices list; realtime events invalidate it.
    private readonly TtlMemoryCache<(int Page, int PageSize, int? SiteId), IReadOnlyList<FleetDevice>> _devicesCache
        = new(DevicesCacheTtl);

    /// <summary>
    /// Returns one 1-based page of devices through the cache. onlyOnline and bypassCache are not
    /// part of the cache key, so a filtered and an unfiltered read of the same page share one entry
    /// and one fetch.
    /// </summary>
    public async Task<IReadOnlyList<FleetDevice>> GetDevicesAsync(
        int page = 1, int pageSize = 100, int? siteId = null, bool bypassCache = false, bool onlyOnline = false)
    {
        // Example: (1, 100, null) and (1, 100, 7) are separate entries, as are (1, 100, null) and
        // (1, 1000, null), even though the first 100 devices may overlap.
        var key = (page, pageSize, siteId);
        // Only this key's entry is dropped; other pages and other site filters keep theirs.
        if (bypassCache)
        {
            _devicesCache.Invalidate(key);
        }
        // The lambda captures page, pageSize and siteId, so whatever fetch the cache runs for this
        // key asks the server for exactly that page.
        var devices = await _devicesCache.GetOrAddAsync(key, () => FetchDevicesAsync(page, pageSize, siteId));
        // The cached page stays whole; the online filter is applied to each read of it.
        if (!onlyOnline) return devices;
        // One timestamp is taken before filtering so every device on the page is judged against
        // the same instant.
        var nowUtc = DateTime.UtcNow;
        // Builds a new list and leaves the cached page untouched. A filtered page can hold fewer
        // than pageSize items even when later pages exist, so its length cannot mark the last page
        // the way GetAllDevicesAsync uses it.
        return devices.Where(d => DeviceOnline.IsOnline(d, OnlineWindow.AssumedDefault(), nowUtc)).ToList();
    }

    /// <summary>
    /// Returns null for any element that is not a JSON string, including numbers and JSON null, so
    /// a timestamp sent as epoch seconds becomes null rather than a value.
    /// </summary>
    private static DateTime? TryParseDateTime(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // TryGetDateTime accepts only ISO 8601 forms; any other text falls through to the looser
        // parse below.
        if (element.TryGetDateTime(out var direct))
        {
            return direct;
        }

        // Invariant culture keeps the result independent of the machine's locale, and
        // RoundtripKind makes text ending in Z come back with Kind Utc and text with no zone come
        // back Unspecified. Unparseable text yields null, so one bad timestamp does not fail a
        // whole device list.
        return DateTime.TryParse(
            element.GetString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Turns the 1-based page into limit/offset query parameters, sends the GET and maps a bare
    /// JSON array of device objects; this is the only method that fills the device cache.
    /// </summary>
    private async Task<IReadOnlyList<FleetDevice>> FetchDevicesAsync(
        int page, int pageSize, int? siteId)
    {
        // Example: page 3 with pageSize 100 gives offset 200 and limit 100; page 1 gives offset 0
        // for any page size.
        var skip = (page - 1) * pageSize;
        var url = $"/api/devices?limit={pageSize}&offset={skip}";
        if (siteId.HasValue)
        {
            // site_id is appended only when given, so a null siteId sends no site filter at all.
            url += $"&site_id={siteId.Value}";
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await _api.SendAsync(request);
        // A failing status throws HttpRequestException here rather than DeviceListException, so
        // callers of the list methods see a different exception type from most other calls.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var list = new List<FleetDevice>();

        // EnumerateArray throws InvalidOperationException when the root is not an array, for
        // example an error object returned with a success status.
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Each item goes through ParseFleetDevice, the same mapping GetDeviceByIdAsync uses,
            // so both paths produce identical records for identical JSON.
            list.Add(ParseFleetDevice(item));
        }

        return list;
    }

    /// <summary>
    /// Maps one device object field by field; a missing field yields the record's fallback of 0,
    /// empty string, null or false instead of throwing. Fields checked for Number or String kind
    /// also fall back when the value is JSON null, while fields read without a kind check accept a
    /// string or null and any other kind makes GetString throw.
    /// </summary>
    private static FleetDevice ParseFleetDevice(JsonElement item)
    {
        // Shared and IsCrossSubnet are true only for a literal JSON true, so false, null, a
        // missing field or the string "true" all give false. HasStoredCredential is true only for
        // a non-blank string password, and the password text itself is not kept on the record. The
        // three timestamps go through TryParseDateTime, so a malformed one becomes null.
        return new FleetDevice(
            Id: item.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number ? idProp.GetInt32() : 0,
            Name: item.TryGetProperty("name", out var nameProp) ? (nameProp.GetString() ?? "") : "",
            Mac: item.TryGetProperty("mac", out var macProp) ? (macProp.GetString() ?? "") : "",
            Ip: item.TryGetProperty("ip", out var ipProp) ? ipProp.GetString() : null,
            Status: item.TryGetProperty("status", out var statusProp) ? (statusProp.GetString() ?? "") : "",
            Model: item.TryGetProperty("model", out var modelProp) ? modelProp.GetString() : null,
            DeviceType: item.TryGetProperty("device_type", out var deviceTypeProp) ? deviceTypeProp.GetString() : null,
            Sn: item.TryGetProperty("sn", out var snProp) ? snProp.GetString() : null,
            OwnerEmail: item.TryGetProperty("owner_email", out var ownerEmailProp) ? ownerEmailProp.GetString() : null,
            ConnectionMethod: item.TryGetProperty("connection_method", out var connectionMethodProp) ? connectionMethodProp.GetString() : null,
            CreatedAt: item.TryGetProperty("created_at", out var createdAtProp) ? TryParseDateTime(createdAtProp) : null,
            ApMode: item.TryGetProperty("ap_mode", out var apModeProp) ? apModeProp.GetString() : null,
            Port: item.TryGetProperty("port", out var portProp) && portProp.ValueKind == JsonValueKind.Number ? portProp.GetInt32() : null,
            Username: item.TryGetProperty("username", out var usernameProp) ? usernameProp.GetString() : null,
            Notes: item.TryGetProperty("notes", out var notesProp) ? notesProp.GetString() : null,
            InstallLocation: item.TryGetProperty("install_location", out var installLocationProp) ? installLocationProp.GetString() : null,
            Shared: item.TryGetProperty("shared", out var sharedProp) && sharedProp.ValueKind == JsonValueKind.True,
            SharePermission: item.TryGetProperty("share_permission", out var sharePermissionProp) ? sharePermissionProp.GetString() : null,
            UpdatedAt: item.TryGetProperty("updated_at", out var updatedAtProp) ? TryParseDateTime(updatedAtProp) : null,
            SiteId: item.TryGetProperty("site_id", out var siteIdProp) && siteIdProp.ValueKind == JsonValueKind.Number ? siteIdProp.GetInt32() : null,
            ProtocolVersion: item.TryGetProperty("protocol_version", out var protocolVersionProp) ? protocolVersionProp.GetString() : null,
            OfflineReasonFromServer: item.TryGetProperty("offline_reason", out var offlineReasonProp) && offlineReasonProp.ValueKind == JsonValueKind.String ? offlineReasonProp.GetString() : null,
            OfflineReasonDetail: item.TryGetProperty("offline_reason_detail", out var offlineReasonDetailProp) && offlineReasonDetailProp.ValueKind == JsonValueKind.String ? offlineReasonDetailProp.GetString() : null,
            DriverType: item.TryGetProperty("driver_type", out var driverTypeProp) && driverTypeProp.ValueKind == JsonValueKind.String ? driverTypeProp.GetString() : null,
            CloudPrtId: item.TryGetProperty("cloud_prtid", out var cloudPrtIdProp) && cloudPrtIdProp.ValueKind == JsonValueKind.String ? cloudPrtIdProp.GetString() : null,
            CloudCltId: item.TryGetProperty("cloud_cltid", out var cloudCltIdProp) && cloudCltIdProp.ValueKind == JsonValueKind.String ? cloudCltIdProp.GetString() : null,
            HasStoredCredential: item.TryGetProperty("password", out var passwordProp) && passwordProp.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(passwordProp.GetString()),
            IsCrossSubnet: item.TryGetProperty("is_cross_subnet", out var isCrossSubnetProp) && isCrossSubnetProp.ValueKind == JsonValueKind.True,
            LastSeen: item.TryGetProperty("last_seen", out var lastSeenProp) ? TryParseDateTime(lastSeenProp) : null,
            ControllerSn: item.TryGetProperty("controller_sn", out var controllerSnProp) && controllerSnProp.ValueKind == JsonValueKind.String ? controllerSnProp.GetString() : null);
    }

    /// <summary>
    /// Fetches one device directly, bypassing the list cache, and reads the body before checking
    /// the status so an error reply's detail text can be placed in DeviceListException.
    /// </summary>
    public async Task<FleetDevice> GetDeviceByIdAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/{deviceId}");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to get device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        // The body is expected to be a single device object and is mapped with the same rules as
        // list items.
        using var doc = JsonDocument.Parse(responseBody);
        return ParseFleetDevice(doc.RootElement);
    }

    /// <summary>
    /// Reports devices for adoption in one batch. The preflight first splits the input; only
    /// plan.ToSend is posted, and the server's accepted and skipped entries are then merged with
    /// the preflight's blocked entries into one result list.
    /// </summary>
    public async Task<IReadOnlyList<ReportDeviceResult>> ReportDevicesAsync(IReadOnlyList<ReportDeviceRequest> devices)
    {
        var plan = await AdoptReachabilityPreflight.PlanAsync(
            devices, _reachabilityProbe, _preflightTimeoutMs);
        // When nothing passed the preflight, no request is sent and plan.Blocked alone is the
        // result.
        if (plan.ToSend.Count == 0)
        {
            return plan.Blocked;
        }

        // Each device is sent as just mac, ip, name and sn, wrapped in a devices array beside the
        // approval flag.
        var requestBody = new Dictionary<string, object>
        {
            ["devices"] = plan.ToSend.Select(d => new Dictionary<string, object>
            {
                ["mac"] = d.Mac,
                ["ip"] = d.Ip,
                ["name"] = d.Name,
                ["sn"] = d.Sn
            }).ToList(),
            ["report_for_approval"] = true // Use the new flow by default
        };

        var json = JsonSerializer.Serialize(requestBody);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/adopt")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        using var response = await _api.SendAsync(request);
        // A failing status throws HttpRequestException here, and the blocked results gathered by
        // the preflight are not returned in that case.
        response.EnsureSuccessStatusCode();

        var responseJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseJson);
        var results = new List<ReportDeviceResult>();

        // Accepted devices: mac is required and a missing one throws KeyNotFoundException,
        // device_id is read only when present, and ReachabilityUnverified comes from looking the
        // mac the server echoes up in plan.UnverifiedMacs.
        if (doc.RootElement.TryGetProperty("devices", out var devicesArray))
        {
            foreach (var d in devicesArray.EnumerateArray())
            {
                results.Add(new ReportDeviceResult(
                    DeviceId: d.TryGetProperty("device_id", out var id) ? id.GetInt32() : null,
                    Mac: d.GetProperty("mac").GetString()!,
                    Name: d.TryGetProperty("name", out var n) ? n.GetString() : null,
                    DeviceType: d.TryGetProperty("device_type", out var dt) ? dt.GetString() : null,
                    Model: d.TryGetProperty("model", out var m) ? m.GetString() : null,
                    PendingXadminApproval: d.TryGetProperty("pending_xadmin_approval", out var pending) && pending.ValueKind == JsonValueKind.True,
                    SkipReason: null,
                    ReachabilityUnverified: plan.UnverifiedMacs.Contains(d.GetProperty("mac").GetString()!)));
            }
        }

        // Server-side skips carry no id or metadata; a missing reason is reported as "unknown",
        // while a reason sent as JSON null comes through as null.
        if (doc.RootElement.TryGetProperty("skipped_details", out var skipped))
        {
            foreach (var skip in skipped.EnumerateArray())
            {
                results.Add(new ReportDeviceResult(
                    DeviceId: null,
                    Mac: skip.GetProperty("mac").GetString()!,
                    Name: null, DeviceType: null, Model: null,
                    PendingXadminApproval: false,
                    SkipReason: skip.TryGetProperty("reason", out var r) ? r.GetString() : "unknown",
                    ReachabilityUnverified: false));
            }
        }

        // Probe-blocked drops are reported per-device in the same shape as other skips, so the
        // batch never fails atomically because one target was unreachable.
        results.AddRange(plan.Blocked);

        // The list holds server-accepted devices first, then server-skipped, then
        // preflight-blocked, so it does not follow the order of the input.
        return results;
    }

    /// <summary>
    /// Registers a camera in two requests: a POST creates the device record with device_type camera
    /// and returns its id, then a PUT to that id sets rtsp_url.
    /// </summary>
    public async Task<RegisterOnvifCameraResult> RegisterOnvifCameraAsync(string name, string ip, string rtspUrl)
    {
        
        var createReq = new Dictionary<string, object>
        {
            ["name"] = name,
            ["device_type"] = "camera",
            ["ip"] = ip
        };
        
        var createJson = JsonSerializer.Serialize(createReq);
        using var createContent = new StringContent(createJson, Encoding.UTF8, "application/json");
        using var createRequest = new HttpRequestMessage(HttpMethod.Post, "/api/devices") { Content = createContent };
        
        using var createResponse = await _api.SendAsync(createRequest);
        // If creation fails, no update is sent and the cache is left alone.
        createResponse.EnsureSuccessStatusCode();
        
        var createResponseJson = await createResponse.Content.ReadAsStringAsync();
        using var createDoc = JsonDocument.Parse(createResponseJson);
        // The new id is required; a reply without an id throws KeyNotFoundException before the PUT
        // is sent.
        var deviceId = createDoc.RootElement.GetProperty("id").GetInt32();

        var updateReq = new Dictionary<string, object>
        {
            ["rtsp_url"] = rtspUrl
        };

        var updateJson = JsonSerializer.Serialize(updateReq);
        using var updateContent = new StringContent(updateJson, Encoding.UTF8, "application/json");
        using var updateRequest = new HttpRequestMessage(HttpMethod.Put, $"/api/devices/{deviceId}") { Content = updateContent };

        using var updateResponse = await _api.SendAsync(updateRequest);
        // If this update fails, the exception leaves the already created device in place and skips
        // the cache clear below.
        updateResponse.EnsureSuccessStatusCode();

        // Clears every cached page rather than one key, because the new device may appear on any
        // page or any site list.
        _devicesCache.Clear();
        return new RegisterOnvifCameraResult(deviceId, name);
    }

    public async Task<IReadOnlyList<FleetDevice>> GetAllDevicesAsync(bool bypassCache = false)
    {
        // Shares GetDevicesAsync, so paging, query shape, deserialisation and the cache live in one place.
        // Exceptions propagate (callers decide how to degrade).
        var all = new List<FleetDevice>();
        // Pages are 1-based and always requested at MaximumPageSize with no site filter, so each
        // page is its own cache entry; bypassCache drops each page's entry just before that page
        // is requested.
        var page = 1;
        while (true)
        {
            var batch = await GetDevicesAsync(page, MaximumPageSize, bypassCache: bypassCache);
            all.AddRange(batch);
            // A short page ends the loop. Example: 2,300 devices give pages of 1000, 1000 and 300,
            // which is three requests; exactly 2,000 devices need a third request that returns 0
            // items, and an empty first page returns an empty list after one request.
            if (batch.Count < MaximumPageSize)
            {
                break;
            }
            page++;
        }
        return all;
    }

    /// <summary>
    /// Lists devices that have no site. Items that are not objects are skipped, and an id read
    /// without a kind check means a present but non-numeric id throws while a missing one gives 0.
    /// </summary>
    public async Task<SitelessDevicesResult> GetSitelessDevicesAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/devices/siteless");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to fetch siteless devices ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        var devices = new List<SitelessDevice>();
        if (root.TryGetProperty("devices", out var devicesProp) && devicesProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in devicesProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                devices.Add(new SitelessDevice(
                    Id: item.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0,
                    Name: item.TryGetProperty("name", out var nameProp) ? (nameProp.GetString() ?? "") : ""));
            }
        }

        // Example: three device objects and no total give Total 3; three objects with total 50
        // keep 50, so Total and the list length can differ.
        var total = root.TryGetProperty("total", out var totalProp) && totalProp.TryGetInt32(out var t)
            ? t
            : devices.Count;

        return new SitelessDevicesResult(total, devices);
    }

    /// <summary>
    /// Returns the ONU rows of one OLT device as string dictionaries keyed by the JSON field names,
    /// so callers see whatever columns the server sends without a fixed schema.
    /// </summary>
    public async Task<OltOnuListResult> GetOltOnusAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/olt/{deviceId}/onus");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to fetch ONUs for OLT {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        var onus = new List<OltOnu>();
        if (root.TryGetProperty("onus", out var onusProp) && onusProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in onusProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A property name repeated within one object keeps its later value, since the
                // indexer overwrites.
                var row = new Dictionary<string, string>();
                foreach (var prop in item.EnumerateObject())
                {
                    // Strings keep their text, JSON null becomes empty, and every other kind keeps
                    // its raw JSON text: the number 42 becomes "42", true becomes "true", and a
                    // nested object stays as its JSON source.
                    row[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString() ?? "",
                        JsonValueKind.Null => "",
                        _ => prop.Value.GetRawText()
                    };
                }

                onus.Add(new OltOnu(row));
            }
        }

        // Falls back to the requested id when device_id is missing or not an int32; ip becomes
        // empty when missing or null, and total falls back to the parsed row count.
        var responseDeviceId = root.TryGetProperty("device_id", out var deviceIdProp) && deviceIdProp.TryGetInt32(out var resolvedDeviceId)
            ? resolvedDeviceId
            : deviceId;

        var responseIp = root.TryGetProperty("ip", out var ipProp) ? (ipProp.GetString() ?? "") : "";

        var total = root.TryGetProperty("total", out var totalProp) && totalProp.TryGetInt32(out var t)
            ? t
            : onus.Count;

        return new OltOnuListResult(responseDeviceId, responseIp, onus, total);
    }

    /// <summary>
    /// Sets site_id on many devices in one batch-update call, with site_id as the only entry in the
    /// updates object. This method leaves _devicesCache untouched, unlike RegisterOnvifCameraAsync.
    /// </summary>
    public async Task<BatchUpdateResult> AssignSiteToDevicesAsync(IReadOnlyList<int> deviceIds, int siteId)
    {
        // deviceIds is serialised as a JSON array; an empty list still sends the request.
        var payload = new Dictionary<string, object>
        {
            ["device_ids"] = deviceIds,
            ["updates"] = new Dictionary<string, object>
            {
                ["site_id"] = siteId
            }
        };
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/batch-update")
        {
            Content = content
        };

        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to assign site to devices ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        var results = new List<BatchUpdateEntry>();
        // Per-device outcomes: a missing device_id becomes 0, a missing status becomes empty, and
        // error is kept only when it is a JSON string.
        if (root.TryGetProperty("results", out var resultsProp) && resultsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in resultsProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                results.Add(new BatchUpdateEntry(
                    DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : 0,
                    Status: item.TryGetProperty("status", out var statusProp) ? (statusProp.GetString() ?? "") : "",
                    Error: item.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String
                        ? errorProp.GetString()
                        : null));
            }
        }

        // updated falls back to 0 rather than to results.Count when it is absent or not an int32.
        var updated = root.TryGetProperty("updated", out var updatedProp) && updatedProp.TryGetInt32(out var count)
            ? count
            : 0;

        return new BatchUpdateResult(updated, results);
    }

    /// <summary>
    /// Asks the server to verify one device and returns the overall verified_status plus the step
    /// outcomes in the order the server lists them; non-object step items are skipped.
    /// </summary>
    public async Task<DeviceVerifyResult> VerifyDeviceAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/verify");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to verify device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        var steps = new List<DeviceVerifyStep>();
        if (root.TryGetProperty("steps", out var stepsProp) && stepsProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in stepsProp.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                steps.Add(new DeviceVerifyStep(
                    Step: item.TryGetProperty("step", out var stepProp) ? (stepProp.GetString() ?? "") : "",
                    Status: item.TryGetProperty("status", out var statusProp) ? (statusProp.GetString() ?? "") : "",
                    Detail: item.TryGetProperty("detail", out var detailProp) && detailProp.ValueKind == JsonValueKind.String
                        ? detailProp.GetString()
                        : null));
            }
        }

        // device_id falls back to the argument when absent. verified_at stays a raw string rather
        // than going through TryParseDateTime, and is null unless it is a JSON string.
        var responseDeviceId = root.TryGetProperty("device_id", out var deviceIdProp) ? deviceIdProp.GetInt32() : deviceId;
        var verifiedStatus = root.TryGetProperty("verified_status", out var statusRootProp) ? (statusRootProp.GetString() ?? "") : "";
        var verifiedAt = root.TryGetProperty("verified_at", out var verifiedAtProp) && verifiedAtProp.ValueKind == JsonValueKind.String
            ? verifiedAtProp.GetString()
            : null;

        return new DeviceVerifyResult(responseDeviceId, verifiedStatus, verifiedAt, steps);
    }

    /// <summary>
    /// The reply's root must be a JSON array, or EnumerateArray throws InvalidOperationException.
    /// Non-object items are skipped, and missing id, version or device_id fall back to 0, 0 or the
    /// requested device id.
    /// </summary>
    public async Task<IReadOnlyList<ConfigVersion>> GetConfigVersionsAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/devices/{deviceId}/config-versions");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to fetch config versions for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var versions = new List<ConfigVersion>();

        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            versions.Add(new ConfigVersion(
                Id: item.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                DeviceId: item.TryGetProperty("device_id", out var did) ? did.GetInt32() : deviceId,
                Version: item.TryGetProperty("version", out var v) ? v.GetInt32() : 0,
                Source: item.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.String ? src.GetString() : null,
                VersionLabel: item.TryGetProperty("version_label", out var vl) && vl.ValueKind == JsonValueKind.String ? vl.GetString() : null,
                CreatedBy: item.TryGetProperty("created_by", out var cb) && cb.ValueKind == JsonValueKind.String ? cb.GetString() : null,
                IsActive: item.TryGetProperty("is_active", out var ia) && ia.ValueKind == JsonValueKind.True,
                CreatedAt: item.TryGetProperty("created_at", out var ca) && ca.ValueKind == JsonValueKind.String ? ca.GetString() : null));
        }

        return versions;
    }

    /// <summary>
    /// Posts a snapshot request carrying only a label; config_data and created_by go out as
    /// explicit JSON nulls, because the dictionary holds null entries and JsonSerializer writes
    /// them.
    /// </summary>
    public async Task<ConfigVersion> SaveConfigVersionAsync(int deviceId, string versionLabel)
    {
        var payload = new Dictionary<string, object?>
        {
            ["config_data"] = null,
            ["version_label"] = versionLabel,
            ["created_by"] = null
        };
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/config-versions")
        {
            Content = content
        };

        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to save config version for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // The record is built partly from the arguments: DeviceId is the requested id, and Source,
        // CreatedBy and CreatedAt are null in every case here, even if the reply carries them.
        return new ConfigVersion(
            Id: root.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0,
            DeviceId: deviceId,
            Version: root.TryGetProperty("version", out var vProp) ? vProp.GetInt32() : 0,
            Source: null,
            VersionLabel: root.TryGetProperty("version_label", out var lProp) && lProp.ValueKind == JsonValueKind.String ? lProp.GetString() : null,
            CreatedBy: null,
            IsActive: root.TryGetProperty("is_active", out var actProp) && actProp.ValueKind == JsonValueKind.True,
            CreatedAt: null);
    }

    /// <summary>
    /// Rolls one device back to a stored version and reads the version number, its label and the
    /// push outcome from the reply.
    /// </summary>
    public async Task<ConfigRollbackResult> RollbackConfigVersionAsync(int deviceId, int versionId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/devices/{deviceId}/config-versions/{versionId}/rollback");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to roll back config version {versionId} for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // Prefer push_success/push_detail; accept the bare success/detail shapes too.
        var pushSuccess = root.TryGetProperty("push_success", out var ps)
            ? ps.ValueKind == JsonValueKind.True
            : (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True);
        // The text follows the same precedence as the flag: push_detail if present, else detail,
        // else null. Example: a reply with push_success false and success true gives PushSuccess
        // false, because push_success is present and wins.
        var pushDetail = root.TryGetProperty("push_detail", out var pd)
            ? pd.GetString()
            : (root.TryGetProperty("detail", out var d) ? d.GetString() : null);

        return new ConfigRollbackResult(
            Version: root.TryGetProperty("version", out var vProp) ? vProp.GetInt32() : 0,
            VersionLabel: root.TryGetProperty("version_label", out var lProp) && lProp.ValueKind == JsonValueKind.String ? lProp.GetString() : null,
            PushSuccess: pushSuccess,
            PushDetail: pushDetail);
    }

    /// <summary>
    /// Files a device report. Null request fields are sent as JSON nulls, except notes, which is
    /// sent as an empty string when null.
    /// </summary>
    public async Task<DeviceReportResult> SubmitDeviceReportAsync(DeviceReportRequest request)
    {
        var payload = new Dictionary<string, object?>
        {
            ["device_id"] = request.DeviceId,
            ["device_name"] = request.DeviceName,
            ["device_model"] = request.DeviceModel,
            ["device_ip"] = request.DeviceIp,
            ["device_sn"] = request.DeviceSn,
            ["site_id"] = request.SiteId,
            ["status_type"] = request.StatusType,
            ["reporter_email"] = request.ReporterEmail,
            ["notes"] = request.Notes ?? "",
            ["request_support_access"] = request.RequestSupportAccess
        };
        var json = JsonSerializer.Serialize(payload);
        using var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/device-reports")
        {
            Content = httpContent
        };

        using var response = await _api.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to submit device report ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // id is read as a JSON string, and a missing id gives empty string; StatusType falls back
        // to request.StatusType when status_type is missing or null.
        return new DeviceReportResult(
            Id: root.TryGetProperty("id", out var idProp) ? (idProp.GetString() ?? "") : "",
            StatusType: root.TryGetProperty("status_type", out var stProp) ? (stProp.GetString() ?? request.StatusType) : request.StatusType);
    }

    /// <summary>
    /// Deletes one device and returns its id and name from the reply, falling back to the requested
    /// id. _devicesCache is not cleared here.
    /// </summary>
    public async Task<DeviceDeleteResult> DeleteDeviceAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/devices/{deviceId}");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to delete device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        // The success reply is parsed as JSON, so an empty success body makes Parse throw
        // JsonException after the delete has been sent.
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        return new DeviceDeleteResult(
            DeviceId: root.TryGetProperty("device_id", out var idProp) ? idProp.GetInt32() : deviceId,
            Name: root.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String ? nameProp.GetString() : null);
    }

    /// <summary>
    /// Requests a PoE power cycle through the guided-recovery endpoint; the reply names the switch
    /// and port, with SwitchId 0 when absent and the port read as a string.
    /// </summary>
    public async Task<PoeCycleResult> PoeCycleAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/ai/guided-recovery/{deviceId}/poe-cycle");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to PoE-cycle device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        return new PoeCycleResult(
            DeviceId: root.TryGetProperty("device_id", out var idProp) ? idProp.GetInt32() : deviceId,
            SwitchId: root.TryGetProperty("switch_id", out var swProp) ? swProp.GetInt32() : 0,
            Port: root.TryGetProperty("port", out var portProp) ? portProp.GetString() : null);
    }

    /// <summary>
    /// Fetches VPN setup data for one device: credentials from the vpn object, instruction lines
    /// from instructions.en, and the device name, model and router URL from the root.
    /// </summary>
    public async Task<VpnSetupResult> GetVpnSetupAsync(int deviceId)
    {
        var request_body = new Dictionary<string, object?>
        {
            ["device_id"] = deviceId
        };
        var json = JsonSerializer.Serialize(request_body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/claim/vpn-setup") { Content = content };

        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to fetch VPN setup guide for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // default(JsonElement) has ValueKind Undefined, so when vpn is missing or not an object
        // every credential check below fails and each field becomes an empty string.
        var vpnNode = root.TryGetProperty("vpn", out var vpn) && vpn.ValueKind == JsonValueKind.Object ? vpn : default;

        var credentials = new VpnCredentials(
            Protocol: vpnNode.ValueKind == JsonValueKind.Object && vpnNode.TryGetProperty("protocol", out var proto) ? (proto.GetString() ?? "") : "",
            ServerLan: vpnNode.ValueKind == JsonValueKind.Object && vpnNode.TryGetProperty("server_lan", out var lan) ? (lan.GetString() ?? "") : "",
            ServerWan: vpnNode.ValueKind == JsonValueKind.Object && vpnNode.TryGetProperty("server_wan", out var wan) ? (wan.GetString() ?? "") : "",
            Username: vpnNode.ValueKind == JsonValueKind.Object && vpnNode.TryGetProperty("username", out var user) ? (user.GetString() ?? "") : "",
            Password: vpnNode.ValueKind == JsonValueKind.Object && vpnNode.TryGetProperty("password", out var pass) ? (pass.GetString() ?? "") : "");

        var instructions = new List<string>();
        // Only the en array is read; other keys under instructions are ignored, and non-string
        // items are dropped while the remaining lines keep their order.
        if (root.TryGetProperty("instructions", out var instructionsNode)
            && instructionsNode.ValueKind == JsonValueKind.Object
            && instructionsNode.TryGetProperty("en", out var enProp)
            && enProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in enProp.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    instructions.Add(item.GetString()!);
                }
            }
        }

        // RouterVpnUrl is empty rather than null when it is absent or not a string, whereas Model
        // is null in that case.
        return new VpnSetupResult(
            DeviceId: root.TryGetProperty("device_id", out var did) ? did.GetInt32() : deviceId,
            DeviceName: root.TryGetProperty("device_name", out var dname) ? (dname.GetString() ?? "") : "",
            Model: root.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String ? model.GetString()! : null,
            Vpn: credentials,
            Instructions: instructions,
            RouterVpnUrl: root.TryGetProperty("router_vpn_url", out var routerVpnUrlProp) && routerVpnUrlProp.ValueKind == JsonValueKind.String ? (routerVpnUrlProp.GetString() ?? "") : "");
    }

    /// <summary>
    /// Returns raw image bytes. The body is read as text only on a failing status, to extract the
    /// error detail, and as bytes otherwise, so it is read exactly once either way.
    /// </summary>
    public async Task<byte[]> GetWhatsAppQrAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/claim/{deviceId}/whatsapp-qr");
        using var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var fallbackMessage = $"Failed to generate WhatsApp QR for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Sends a PATCH holding only the fields the request sets, so a null property is left out
    /// instead of being sent as null. Example: a request with only Name and Port set sends just
    /// name and port, and an all-null request sends an empty object.
    /// </summary>
    public async Task UpdateDeviceAsync(int deviceId, DeviceUpdateRequest request)
    {
        var payloadDict = new Dictionary<string, object?>();

        if (request.Name != null) payloadDict["name"] = request.Name;
        if (request.Ip != null) payloadDict["ip"] = request.Ip;
        if (request.Port.HasValue) payloadDict["port"] = request.Port.Value;
        if (request.Username != null) payloadDict["username"] = request.Username;
        if (request.Password != null) payloadDict["password"] = request.Password;
        if (request.Notes != null) payloadDict["notes"] = request.Notes;
        if (request.InstallLocation != null) payloadDict["install_location"] = request.InstallLocation;
        if (request.Status != null) payloadDict["status"] = request.Status;
        if (request.ApMode != null) payloadDict["ap_mode"] = request.ApMode;
        if (request.DriverType != null) payloadDict["driver_type"] = request.DriverType;
        if (request.ProtocolVersion != null) payloadDict["protocol_version"] = request.ProtocolVersion;

        var json = JsonSerializer.Serialize(payloadDict);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Patch, $"/api/devices/{deviceId}") { Content = content };

        using var response = await _api.SendAsync(req);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallbackMessage = $"Failed to update device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallbackMessage));
        }
    }

    /// <summary>
    /// Reads the adopt link of one device; url is required and a reply without it throws
    /// KeyNotFoundException, while mac, ip and name are optional.
    /// </summary>
    public async Task<ClaimQrInfo> GetClaimQrInfoAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/claim/qr/{deviceId}");
        using var response = await _api.SendAsync(request);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch adopt link for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        return new ClaimQrInfo(
            Url: root.GetProperty("url").GetString() ?? "",
            Mac: root.TryGetProperty("mac", out var mac) ? mac.GetString() : null,
            Ip: root.TryGetProperty("ip", out var ip) ? ip.GetString() : null,
            Name: root.TryGetProperty("name", out var name) ? name.GetString() : null);
    }

    /// <summary>
    /// Same failure handling as the other QR image call: the body is read as text only on error,
    /// and otherwise comes back as image bytes.
    /// </summary>
    public async Task<byte[]> GetClaimQrImageAsync(int deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/claim/qr/{deviceId}/image");
        using var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to generate adopt QR for device {deviceId} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(responseBody, fallback));
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Server runs the WiFi scan and picks channels/TX power; the result says whether it was pushed.</summary>
    public async Task<ThinApAutoOptimizeResult> AutoOptimizeThinApAsync(string serialNumber)
    {
        // Null, empty or whitespace serials are rejected before any request. The serial is
        // percent-escaped into the path, so "AB/12" becomes "AB%2F12" and stays one path segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(serialNumber);
        // The body is an empty JSON object; the request carries no choices of its own.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "/api/devices/" + Uri.EscapeDataString(serialNumber) + "/thin-ap/auto-optimize")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        using var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to auto-optimize Thin AP {serialNumber} ({(int)response.StatusCode})";
            throw new DeviceListException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // All four fields are required and strictly typed: a missing one throws
        // KeyNotFoundException and a wrong kind throws InvalidOperationException, unlike the
        // lenient parsing elsewhere in this class.
        return new ThinApAutoOptimizeResult(
            Channel2G: root.GetProperty("channel_2g").GetInt32(),
            Channel5G: root.GetProperty("channel_5g").GetInt32(),
            TxPowerDbm: root.GetProperty("tx_power_dbm").GetInt32(),
            Pushed: root.GetProperty("pushed").GetBoolean());
    }

    /// <summary>
    /// Returns a count per device type from a flat JSON object; a non-numeric value counts as 0,
    /// and a root that is not an object gives an empty dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> GetDeviceTypeSummaryAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/devices/type-summary");
        using var response = await _api.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var result = new Dictionary<string, int>();
        if (doc.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = prop.Value.ValueKind == JsonValueKind.Number ? prop.Value.GetInt32() : 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds an error message from a failed reply's body by trying three detail shapes in turn: an
    /// object with message, a plain string, or an array of objects with string msg fields joined by
    /// "; ". Example: a detail array holding msg "a", an item without msg, and msg "b" gives "a;
    /// b".
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which is caught below so
            // the fallback is used.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m) => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("msg", out var msg)
                            && msg.ValueKind == JsonValueKind.String
                                ? msg.GetString()
                                : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };

                // An empty result, such as an array with no msg entries or a null message, also
                // falls through, so the caller's fallback text is returned.
                if (!string.IsNullOrEmpty(message))
                {
                    return message!;
                }
            }
        }
        catch (JsonException)
        {
            // Fall through to fallback message.
        }

        return fallback;
    }
}

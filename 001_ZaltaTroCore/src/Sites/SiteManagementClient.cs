/*
 * Wraps the site, template and device-adoption HTTP endpoints. Each public method builds a
 * request, with a JSON body where one is needed, sends it through the injected API client and
 * turns the reply into a result record. Every method checks the status code first. On a
 * non-success status it throws SiteManagementException with that code and a message that
 * ExtractDetailMessage pulls from the error body, or a per-call fallback text. Success replies are
 * read through the TryGetInt, TryGetBool and TryGetString helpers, which return null instead of
 * throwing when a field is missing or has the wrong kind, so each caller picks its own default
 * with ??. The class keeps no state beyond the client reference, so its methods can be called in
 * any order.
 */
using System.Text;
using System.Text.Json;
using ZaltaTro.Core;

namespace ZaltaTro.Core.Sites;

/// <summary>
/// Concrete <see cref="ISiteManagementClient"/> backed by the
/// fenvorix API. All requests go through the shared
/// <see cref="FenvoRixApiClient"/>.
///
/// Errors: non-2xx responses are translated into
/// <see cref="SiteManagementException"/> carrying the HTTP status
/// and the backend's FastAPI <c>detail</c> message (or a generic
/// fallback message if the server returned a non-JSON error).
/// </summary>
public class SiteManagementClient : ISiteManagementClient
{
    /// <summary>
    /// Set once in the constructor and used by every method for sending; no other field exists, so
    /// instances hold no per-call state.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// The client is stored as given with no null check, so a null argument only shows up when the
    /// first method reaches SendAsync.
    /// </summary>
    public SiteManagementClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public async Task<SiteDetail> GetDetailAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/sites/{id}");
        var response = await _api.SendAsync(request);
        // The body is read before the status check because it serves both cases: the error message
        // on failure and the parsed detail on success.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to fetch site {id} ({(int)response.StatusCode})"));
        }
        try
        {
            // The document is disposed when the block ends, so ParseSiteDetail must copy every
            // value it needs into the returned record before that, which it does by reading
            // strings and numbers out immediately.
            using var doc = JsonDocument.Parse(body);
            return ParseSiteDetail(doc.RootElement);
        }
        catch (JsonException)
        {
            // The status code passed here is the success code, since the request worked and only
            // the body could not be parsed.
            throw new SiteManagementException(
                (int)response.StatusCode,
                $"Site {id} response was not valid JSON");
        }
    }

    /// <inheritdoc />
    public async Task<int> CreateAsync(SiteCreate site)
    {
        // The anonymous object's property names are the snake_case wire names themselves because
        // no naming policy is set; with default serializer options, null fields are still written
        // as explicit JSON nulls.
        var json = JsonSerializer.Serialize(new
        {
            name = site.Name,
            description = site.Description,
            template_id = site.TemplateId,
            address = site.Address,
            city = site.City,
            country = site.Country,
            timezone = site.Timezone,
            contact_name = site.ContactName,
            contact_phone = site.ContactPhone,
            contact_email = site.ContactEmail,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/sites")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to create site ({(int)response.StatusCode})"));
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing, non-integer or non-parsable id yields 0, and so does an unparsable body
            // in the catch below, so a caller cannot tell these cases apart from the return value
            // alone.
            return TryGetInt(doc.RootElement, "id") ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task UpdateAsync(int id, SiteUpdate update)
    {
        // Only non-null fields are placed in the payload, so null means leave unchanged and a
        // field cannot be cleared to null through this method; an empty string is still sent. An
        // update with every field null sends an empty object.
        var payload = new Dictionary<string, object?>();
        if (update.Name != null) payload["name"] = update.Name;
        if (update.Description != null) payload["description"] = update.Description;
        if (update.Address != null) payload["address"] = update.Address;
        if (update.City != null) payload["city"] = update.City;
        if (update.Country != null) payload["country"] = update.Country;
        if (update.Timezone != null) payload["timezone"] = update.Timezone;
        if (update.ContactName != null) payload["contact_name"] = update.ContactName;
        if (update.ContactPhone != null) payload["contact_phone"] = update.ContactPhone;
        if (update.ContactEmail != null) payload["contact_email"] = update.ContactEmail;

        var json = JsonSerializer.Serialize(payload);
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/sites/{id}")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        // The body is only read on failure, because nothing in a success reply is used.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to update site {id} ({(int)response.StatusCode})"));
        }
    }

    /// <inheritdoc />
    public async Task<SiteScanResult> RunSiteScanAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/sites/{id}/scan");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to scan site {id} ({(int)response.StatusCode})"));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Response shape:
            //   subnets_scanned: string[] — subnets the server scanned.
            //   live_hosts: Array<{ip, mac?, name?}> — hosts observed;
            //       rows without an ip are ignored.
            var subnets = new List<string>();
            // A missing or non-array subnets_scanned yields an empty list instead of an error.
            if (root.TryGetProperty("subnets_scanned", out var subnetsEl) &&
                subnetsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in subnetsEl.EnumerateArray())
                {
                    // Non-string and blank entries are dropped; for example ["a", "", 5] produces
                    // the single subnet "a".
                    if (s.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(s.GetString()))
                    {
                        subnets.Add(s.GetString()!);
                    }
                }
            }

            var hosts = new List<SiteScanHost>();
            if (root.TryGetProperty("live_hosts", out var hostsEl) &&
                hostsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var h in hostsEl.EnumerateArray())
                {
                    // Non-object rows are skipped so that TryGetString is only ever called on
                    // objects.
                    if (h.ValueKind != JsonValueKind.Object)
                        continue;
                    // The ip must be a non-blank JSON string; a numeric or blank ip drops the
                    // whole row, while mac and name stay null when absent or not strings.
                    var ip = TryGetString(h, "ip");
                    if (string.IsNullOrWhiteSpace(ip))
                        continue;
                    hosts.Add(new SiteScanHost(
                        Ip: ip ?? string.Empty,
                        Mac: TryGetString(h, "mac"),
                        Name: TryGetString(h, "name")));
                }
            }

            // Both lists may be empty, as when the server scanned nothing or returned neither
            // array.
            return new SiteScanResult(subnets, hosts);
        }
        catch (JsonException)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                $"Site {id} scan response was not valid JSON");
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Single-device adopt. Posts a 1-item devices array and reads the
    /// adopted count (falling back to the length of the returned
    /// device list) and the skip reasons from the reply.
    /// </remarks>
    public async Task<AdoptDiscoveredHostResult> AdoptDiscoveredHostAsync(
        string mac,
        string? ip,
        string? name)
    {
        // The ip key is always written and becomes JSON null when ip is null, while name is left
        // out entirely when it is blank.
        var device = new Dictionary<string, object?>
        {
            ["mac"] = mac,
            ["ip"] = ip,
        };
        if (!string.IsNullOrWhiteSpace(name))
        {
            device["name"] = name;
        }

        // Sends one device with no site_id key, unlike the batch overload, which always includes
        // site_id even when it is null.
        var json = JsonSerializer.Serialize(new
        {
            devices = new object[] { device },
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/adopt")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to adopt discovered host {mac} ({(int)response.StatusCode})"));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The count is resolved in three steps: an integer adopted field first, then, if that
            // gives 0 or is missing, the length of a devices array, then the length of adopted
            // when it is itself an array. For example {"adopted":[x,y]} gives null from TryGetInt,
            // no devices array, and finally 2.
            var adopted = TryGetInt(root, "adopted") ?? 0;
            if (adopted == 0
                && root.TryGetProperty("devices", out var devicesEl)
                && devicesEl.ValueKind == JsonValueKind.Array)
            {
                adopted = devicesEl.GetArrayLength();
            }
            // This step runs only while the count is still 0, so a non-empty devices array always
            // takes precedence over an array-valued adopted.
            if (adopted == 0
                && root.TryGetProperty("adopted", out var adoptedEl)
                && adoptedEl.ValueKind == JsonValueKind.Array)
            {
                adopted = adoptedEl.GetArrayLength();
            }

            var reasons = new List<string>();
            // skipped_details is preferred, and skipped is read only when skipped_details is
            // absent or not an array; in both, entries without a non-blank string reason are
            // dropped.
            if (root.TryGetProperty("skipped_details", out var detailsEl)
                && detailsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in detailsEl.EnumerateArray())
                {
                    var reason = TryGetString(el, "reason");
                    if (!string.IsNullOrWhiteSpace(reason))
                        reasons.Add(reason!);
                }
            }
            else if (root.TryGetProperty("skipped", out var skippedEl)
                && skippedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in skippedEl.EnumerateArray())
                {
                    var reason = TryGetString(el, "reason");
                    if (!string.IsNullOrWhiteSpace(reason))
                        reasons.Add(reason!);
                }
            }

            // AdoptedCount can be 0 with an empty reason list when the reply has none of the
            // fields read above.
            return new AdoptDiscoveredHostResult(AdoptedCount: adopted, SkipReasons: reasons);
        }
        catch (JsonException)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                $"Adopt response for {mac} was not valid JSON");
        }
    }

    /// <inheritdoc />
    public async Task<AdoptDiscoveredHostBatchResult> AdoptDiscoveredHostAsync(
        IReadOnlyList<DiscoveredHostToAdopt> devices,
        int? siteId)
    {
        // Each device becomes its own dictionary, so the key set varies per entry: mac and ip
        // always, name only when non-blank.
        var devicesPayload = devices.Select(d =>
        {
            // Omit the name key entirely when the device has no name
            // rather than emitting an explicit JSON null.
            var entry = new Dictionary<string, object?>
            {
                ["mac"] = d.Mac,
                ["ip"] = d.Ip,
            };
            if (!string.IsNullOrWhiteSpace(d.Name))
            {
                entry["name"] = d.Name;
            }
            return entry;
        }).ToList();

        // A null site_id lets the server resolve the site.
        var json = JsonSerializer.Serialize(new
        {
            devices = devicesPayload,
            site_id = siteId,
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/adopt")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // The error fallback message uses devices.Count, so an empty list still sends the request
        // and reports 0 hosts on failure.
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to adopt {devices.Count} discovered host(s) ({(int)response.StatusCode})"));
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var adopted = new List<AdoptedDeviceItem>();
            // Only entries with a non-blank string mac are kept; DeviceId and SiteId stay null
            // when absent or not integers.
            if (root.TryGetProperty("devices", out var adoptedEl)
                && adoptedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in adoptedEl.EnumerateArray())
                {
                    var mac = TryGetString(el, "mac");
                    if (string.IsNullOrWhiteSpace(mac)) continue;
                    adopted.Add(new AdoptedDeviceItem(
                        Mac: mac,
                        Ip: TryGetString(el, "ip"),
                        Name: TryGetString(el, "name"),
                        DeviceId: TryGetInt(el, "device_id"),
                        SiteId: TryGetInt(el, "site_id")));
                }
            }

            var skipped = new List<SkippedDeviceItem>();
            // Unlike the single-host overload there is no fallback to a skipped array, and every
            // entry is kept, with a missing mac or reason becoming an empty string.
            if (root.TryGetProperty("skipped_details", out var skippedEl)
                && skippedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in skippedEl.EnumerateArray())
                {
                    var mac = TryGetString(el, "mac") ?? string.Empty;
                    var reason = TryGetString(el, "reason") ?? string.Empty;
                    skipped.Add(new SkippedDeviceItem(Mac: mac, Reason: reason));
                }
            }

            // The site id in the result is the argument, not a value from the reply, so a null
            // siteId stays null here even when the server resolved a site.
            return new AdoptDiscoveredHostBatchResult(siteId, adopted, skipped);
        }
        catch (JsonException)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                "Batch adopt response was not valid JSON");
        }
    }

    /// <inheritdoc />
    public async Task ArchiveAsync(int id)
    {
        // The archive is sent as a DELETE with no body, and nothing in a success reply is read.
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/sites/{id}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to archive site {id} ({(int)response.StatusCode})"));
        }
    }

    // ── Template binding ──────────────────────────────────────────────

    /// <inheritdoc />
    public async Task BindTemplateAsync(int id, string templateId)
    {
        // The template id is the only body field; the site id travels in the path.
        var json = JsonSerializer.Serialize(new { template_id = templateId });
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/sites/{id}/bind-template")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to bind template to site {id} ({(int)response.StatusCode})"));
        }
    }

    /// <inheritdoc />
    public async Task UnbindTemplateAsync(int id)
    {
        // Unbinding sends no body at all; the path alone names the site.
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/sites/{id}/unbind-template");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to unbind template from site {id} ({(int)response.StatusCode})"));
        }
    }

    /// <inheritdoc />
    public async Task SyncTemplateAsync(int id)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/sites/{id}/sync-template");
        // Like the other template calls, success is judged from the status code alone and the
        // reply body is ignored.
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to sync template for site {id} ({(int)response.StatusCode})"));
        }
    }

    /// <inheritdoc />
    public async Task<TemplateDrift> GetDriftAsync(int id)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/sites/{id}/drift");
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to fetch drift for site {id} ({(int)response.StatusCode})"));
        }
        // A reply whose bound flag is false, missing or not a boolean is reported as not bound,
        // and drifted and diffs are then ignored.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Server shape: {bound, drifted, diffs[{key,
            // template_value, site_value, type}]}
            if (!(TryGetBool(root, "bound") ?? false))
                return new TemplateDrift(false, false, Array.Empty<TemplateDriftDiff>());

            // A missing drifted flag reads as false even when diffs are present.
            var drifted = TryGetBool(root, "drifted") ?? false;
            var diffs = new List<TemplateDriftDiff>();
            if (root.TryGetProperty("diffs", out var diffsEl)
                && diffsEl.ValueKind == JsonValueKind.Array)
            {
                // Every element is handed to ParseDriftDiff without a kind check, so the diff list
                // has one entry per array element.
                foreach (var d in diffsEl.EnumerateArray())
                    diffs.Add(ParseDriftDiff(d));
            }
            return new TemplateDrift(true, drifted, diffs);
        }
        catch (JsonException)
        {
            // Unparsable JSON yields the same result as a site with no template, so callers cannot
            // tell the two apart.
            return new TemplateDrift(false, false, Array.Empty<TemplateDriftDiff>());
        }
    }

    /// <inheritdoc />
    public async Task<BulkApplyResult> BulkApplyTemplateAsync(
        IReadOnlyList<int> siteIds,
        string templateId)
    {
        // The site ids are sent as a JSON number array in list order, with duplicates passed
        // through as given.
        var json = JsonSerializer.Serialize(new
        {
            site_ids = siteIds,
            template_id = templateId,
        });
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            "/api/sites/bulk-apply-template")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to bulk-apply template to {siteIds.Count} site(s) ({(int)response.StatusCode})"));
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Missing or non-integer totals default to 0 instead of falling back to siteIds.Count.
            var total = TryGetInt(root, "total") ?? 0;
            var updated = TryGetInt(root, "updated") ?? 0;
            var skipped = new List<int>();
            if (root.TryGetProperty("skipped", out var skippedEl)
                && skippedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in skippedEl.EnumerateArray())
                {
                    // Only integer entries are kept; for example [3, "4", 2.5] yields just [3].
                    if (s.ValueKind == JsonValueKind.Number
                        && s.TryGetInt32(out var id))
                        skipped.Add(id);
                }
            }
            return new BulkApplyResult(total, updated, skipped);
        }
        catch (JsonException)
        {
            // Unparsable JSON reports every requested site as skipped; for three ids the result is
            // total 3, updated 0 and all three ids skipped.
            return new BulkApplyResult(siteIds.Count, 0, siteIds.ToList());
        }
    }

    // ── Discovery report write-back to site dashboard ─────────────────

    /// <inheritdoc />
    /// <remarks>
    /// Posts the agent-supplied discovery list to
    /// <c>/api/sites/{siteId}/discovery-report</c>.
    /// </remarks>
    public async Task<DiscoveryReportPushResult> PushDiscoveryReportAsync(
        int siteId,
        string agent,
        IReadOnlyList<DiscoveryReportDeviceToPush> devices,
        CancellationToken cancellationToken = default)
    {
        // Wire shape:
        //   {agent: "...", devices: [{mac, ip, model, hostname}]}
        var payloadDevices = devices.Select(d => new Dictionary<string, object?>
        {
            ["mac"] = d.Mac,
            ["ip"] = d.Ip,
            ["model"] = d.Model,
            ["hostname"] = d.Hostname,
        }).ToList();

        // The shorthand agent member serializes under the key agent, matching the wire shape
        // above.
        var json = JsonSerializer.Serialize(new
        {
            agent,
            devices = payloadDevices,
        });
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/sites/{siteId}/discovery-report")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // The token is passed to both the send and the body read, so cancellation can stop either
        // step.
        var response = await _api.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                ExtractDetailMessage(
                    body,
                    $"Failed to push discovery report for site {siteId} ({(int)response.StatusCode})"));
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Each field falls back to what was sent: Ok true, the argument site id and the number
            // of devices pushed, so a success reply of {} reports ok with those values.
            return new DiscoveryReportPushResult(
                Ok: TryGetBool(root, "ok") ?? true,
                SiteId: TryGetInt(root, "site_id") ?? siteId,
                DeviceCount: TryGetInt(root, "device_count") ?? devices.Count);
        }
        catch (JsonException)
        {
            throw new SiteManagementException(
                (int)response.StatusCode,
                $"Discovery report response for site {siteId} was not valid JSON");
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────

    private static SiteDetail ParseSiteDetail(JsonElement doc)
    {
        // Top-level fields are flat; health breakdown comes from
        // `health.{device_count,online_count,online_pct}`.
        var deviceCount = 0;
        // These stay 0 unless a health object is present, so a site without health data shows 0
        // devices, 0 online and 0 percent.
        var onlineCount = 0;
        var onlinePct = 0;

        // A health field that is missing or not an object leaves all three counts at 0; since
        // TryGetInt accepts numeric strings, "online_pct": "75" reads as 75.
        if (doc.TryGetProperty("health", out var health)
            && health.ValueKind == JsonValueKind.Object)
        {
            deviceCount = TryGetInt(health, "device_count") ?? 0;
            onlineCount = TryGetInt(health, "online_count") ?? 0;
            onlinePct = TryGetInt(health, "online_pct") ?? 0;
        }

        // Payloads that omit the field are treated as measurable.
        var measurable = TryGetBool(doc, "measurable") ?? true;
        // The reason is read whether or not measurable is true, so it can be non-null on a
        // measurable site if the server sends one.
        var unmeasurableReason = TryGetString(doc, "unmeasurable_reason");

        // Only Id, Name, Online and the counts get non-null defaults; every other field stays null
        // when absent or of the wrong JSON kind, so callers must treat them as optional.
        return new SiteDetail(
            Id: TryGetInt(doc, "id") ?? 0,
            Name: TryGetString(doc, "name") ?? string.Empty,
            Location: TryGetString(doc, "location"),
            Status: TryGetString(doc, "status"),
            Online: TryGetBool(doc, "online") ?? false,
            TemplateId: TryGetString(doc, "template_id"),
            TemplateVersion: TryGetInt(doc, "template_version"),
            IsSynced: TryGetBool(doc, "is_synced"),
            Address: TryGetString(doc, "address"),
            City: TryGetString(doc, "city"),
            Country: TryGetString(doc, "country"),
            Timezone: TryGetString(doc, "timezone"),
            ContactName: TryGetString(doc, "contact_name"),
            ContactPhone: TryGetString(doc, "contact_phone"),
            ContactEmail: TryGetString(doc, "contact_email"),
            LastSeen: TryGetString(doc, "last_seen"),
            CreatedAt: TryGetString(doc, "created_at"),
            DeviceCount: deviceCount,
            OnlineCount: onlineCount,
            OnlinePct: onlinePct,
            Measurable: measurable,
            UnmeasurableReason: unmeasurableReason);
    }

    /// <summary>
    /// Map the server's drift.diffs[] shape into the app-side
    /// TemplateDriftDiff the UI renders. Server emits key/type/
    /// template_value/site_value; UI wants field/expected/actual/
    /// severity. key is surfaced in the field slot.
    /// </summary>
    private static TemplateDriftDiff ParseDriftDiff(JsonElement diff)
    {
        // The field name is taken from the first string among key, field and path; for example
        // {"path":"a.b"} yields "a.b", and none of the three yields an empty string.
        var field = TryGetString(diff, "key")
            ?? TryGetString(diff, "field")
            ?? TryGetString(diff, "path")
            ?? string.Empty;
        // The server's type value fills the severity slot unchanged, with no mapping between sets
        // of values.
        var severity = TryGetString(diff, "type") ?? string.Empty;
        // An absent template_value and an explicit null both become an empty string, so the two
        // cannot be told apart in the result.
        var expected = diff.TryGetProperty("template_value", out var tv)
            ? FormatDriftValue(tv)
            : string.Empty;
        var actual = diff.TryGetProperty("site_value", out var sv)
            ? FormatDriftValue(sv)
            : string.Empty;
        return new TemplateDriftDiff(field, expected, actual, severity);
    }

    /// <summary>
    /// Render an arbitrary drift value as a display string. Strings
    /// pass through; nested objects/arrays serialize to JSON for
    /// readability; scalars use their natural text.
    /// </summary>
    private static string FormatDriftValue(JsonElement value)
    {
        // Numbers fall to GetRawText, so their text is kept exactly as sent, for example 1.50
        // stays "1.50"; objects and arrays get a fresh indented-serializer option set on each
        // call.
        return value.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Object or JsonValueKind.Array =>
                JsonSerializer.Serialize(
                    value,
                    new JsonSerializerOptions { WriteIndented = true }),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => value.GetRawText(),
        };
    }

    /// <summary>
    /// Read an Int32 property from a JSON object, accepting either a number
    /// or a numeric string (e.g. <c>"online_count": "1"</c>). Returns
    /// <c>null</c> when the property is absent or not parseable as an integer.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        // A missing property returns null at once, before any kind check.
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;

        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // Numbers that do not fit Int32 or have a fraction return null; for example
                // 3000000000 and 2.5 both give null.
                if (el.TryGetInt32(out var num)) return num;
                break;
            case JsonValueKind.String:
                var s = el.GetString();
                // int.TryParse uses the current culture with integer style, so surrounding
                // whitespace and a sign are accepted, for example " -12 " gives -12, while "1.0"
                // gives null.
                if (int.TryParse(s, out var parsed)) return parsed;
                break;
        }
        return null;
    }

    /// <summary>
    /// Read a JSON boolean property from a JSON object. Returns
    /// <c>null</c> when the property is absent or not a boolean.
    /// </summary>
    private static bool? TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;

        // Only JSON true and false count; the string "true" and the numbers 0 and 1 all return
        // null.
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
            return null;
        // Values of any other kind are not converted, so "name": 5 reads as null rather than "5".
        if (el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    /// <summary>
    /// Pull a human-readable message out of a FastAPI error envelope.
    /// Server emits {"detail": {"code", "message"}} for HTTPException
    /// payloads, but {"detail": "..."} for some validation errors and
    /// {"detail": [{"loc", "msg", ...}, ...]} for 422 responses. Fall
    /// back to <paramref name="fallback"/> if the body isn't JSON or
    /// doesn't match any of those shapes.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        // An empty or non-JSON body makes Parse throw JsonException, which lands in the catch
        // below and returns the fallback.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // An object detail gives its message field, a string detail gives itself, and an
                // array detail joins the string msg fields of its object items with "; "; for
                // example [{"msg":"a"},{"msg":"b"}, 3] gives "a; b".
                string? msg = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var m)
                        => m.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        detail.EnumerateArray()
                              .Select(item =>
                                  item.ValueKind == JsonValueKind.Object
                                  && item.TryGetProperty("msg", out var msgEl)
                                  && msgEl.ValueKind == JsonValueKind.String
                                  ? msgEl.GetString()
                                  : null)
                              .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, as from an array with no usable msg items or an object without
                // message, falls through to the fallback instead of returning an empty message.
                if (!string.IsNullOrEmpty(msg))
                    return msg;
            }
        }
        catch (JsonException)
        {
            // Fall through to raw fallback.
        }
        // Reached when the body is not JSON, has no detail field, or detail produced no text.
        return fallback;
    }
}

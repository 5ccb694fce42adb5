using System.Net.Http.Json;
using System.Text;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Thin wrapper over <see cref="FenvoRixApiClient"/> exposing the BE's
/// baseline capture + report endpoints to the Desktop UI.
///
/// Every method throws <see cref="BaselineException"/> on any non-2xx
/// response, using the API's <c>detail</c> text when it can be extracted
/// and a default message otherwise. Malformed 2xx payloads fall back to
/// empty or default results rather than throwing.
/// </summary>
public class BaselineClient : IBaselineClient
{
    private readonly FenvoRixApiClient _api;

    /// <summary>
    /// Maximum rows requested by <see cref="ListAsync"/> by default.
    /// </summary>
    public const int MaxListLimit = 100;

    public BaselineClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// POST <c>/api/site/{siteId}/baseline</c> with a body of the form
    /// <c>{"name":"","description":"","require_online":false}</c>.
    /// Empty strings are sent rather than omitting fields.
    /// <c>require_online</c> is hard-coded to <c>false</c> so partial
    /// captures are tolerated. Returns the new snapshot id, or 0 when the
    /// response carries none.
    /// </summary>
    public async Task<int> CaptureAsync(int siteId)
    {
        var body = new Dictionary<string, object?>
        {
            ["name"] = string.Empty,
            ["description"] = string.Empty,
            ["require_online"] = false
        };

        // The body is built from a dictionary rather than BaselineCaptureRequest so the empty
        // strings go on the wire as "" instead of being null or omitted.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/site/{siteId}/baseline")
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        // Per-request CTS so a long-running capture gets its own deadline.
        // On timeout the capture may still be running server-side, so the
        // message tells the user to check the baseline list before retrying.
        using var cts = new System.Threading.CancellationTokenSource(CaptureTimeout);

        HttpResponseMessage response;
        try
        {
            // The linked token only bounds this send; the body read below is not covered by the
            // capture deadline.
            response = await _api.SendAsync(request, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Status 0 marks a client-side timeout, distinct from any HTTP status, so callers can
            // tell "no response" apart from a server rejection.
            throw new BaselineException(0,
                $"Baseline capture did not respond within {CaptureTimeout.TotalSeconds:F0}s " +
                "(client-side timeout; the capture may still be running server-side -- check the site's baseline list before retrying)");
        }

        // The body is read before the status check so a failing response's detail text can feed
        // the error message.
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to capture baseline for site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        // Only the id is needed; a payload that isn't valid JSON yields 0.
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // GetInt32 throws FormatException, not JsonException, when "id" is fractional or out
            // of int range, so that case escapes the catch below and propagates to the caller.
            return root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Per-call deadline for baseline capture.
    /// </summary>
    public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// GET <c>/api/site/{siteId}/baseline/{baselineId}/report?format=json</c>
    /// and flatten the response into a <see cref="BaselineReport"/>. The
    /// summary fields are individually defaulted so a partial or changed
    /// response shape degrades to default values rather than throwing.
    /// </summary>
    public async Task<BaselineReport> GetReportAsync(int siteId, int baselineId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site/{siteId}/baseline/{baselineId}/report?format=json");

        var response = await _api.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch baseline report {baselineId} for site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;

            int totalDevices = 0;
            int online = 0;
            int offline = 0;
            int vlanCount = 0;
            double totalPoeWatts = 0;
            string? healthStatus = null;
            string? byTypeRaw = null;
            string? vlansRaw = null;

            // A missing or non-object summary leaves every counter at 0 and the strings null.
            if (root.TryGetProperty("summary", out var summary) && summary.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                totalDevices  = TryGetInt(summary, "total_devices") ?? 0;
                online        = TryGetInt(summary, "online") ?? 0;
                offline       = TryGetInt(summary, "offline") ?? 0;
                totalPoeWatts = TryGetDouble(summary, "total_poe_watts") ?? 0;
                vlanCount     = TryGetInt(summary, "vlan_count") ?? 0;
                healthStatus  = TryGetString(summary, "health_status");

                // Kept as raw JSON text whatever its kind; a JSON null here becomes the string
                // "null", not a C# null.
                if (summary.TryGetProperty("by_type", out var byType)) byTypeRaw  = byType.GetRawText();
                if (summary.TryGetProperty("vlans",    out var vlans))  vlansRaw   = vlans.GetRawText();
            }

            var devices = new List<BaselineReportDevice>();
            if (root.TryGetProperty("devices", out var devicesEl) && devicesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var d in devicesEl.EnumerateArray())
                {
                    // Non-object array entries are skipped rather than producing all-null rows.
                    if (d.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    devices.Add(new BaselineReportDevice(
                        Mac:        TryGetString(d, "mac"),
                        Name:       TryGetString(d, "name"),
                        Type:       TryGetString(d, "type"),
                        Model:      TryGetString(d, "model"),
                        Ip:         TryGetString(d, "ip"),
                        Firmware:   TryGetString(d, "firmware"),
                        Status:     TryGetString(d, "status"),
                        SwitchPort: TryGetString(d, "switch_port"),
                        PoeWatts:   TryGetDouble(d, "poe_watts"),
                        PoeStatus:  TryGetString(d, "poe_status"),
                        Vlan:       TryGetInt(d, "vlan")));
                }
            }

            return new BaselineReport(
                SnapshotId:      TryGetInt(root, "snapshot_id") ?? baselineId,
                SiteId:          TryGetInt(root, "site_id") ?? siteId,
                BaselineName:    TryGetString(root, "baseline_name"),
                CapturedBy:      TryGetString(root, "captured_by"),
                CapturedAt:      TryGetString(root, "captured_at"),
                GeneratedAt:     TryGetString(root, "generated_at"),
                TotalDevices:    totalDevices,
                Online:          online,
                Offline:         offline,
                TotalPoeWatts:   totalPoeWatts,
                VlanCount:       vlanCount,
                HealthStatus:    healthStatus,
                ByTypeRaw:       byTypeRaw,
                VlansRaw:        vlansRaw,
                Devices:         devices);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only a JSON syntax error lands here; individual bad fields are already absorbed by
            // the TryGet helpers.
            return BaselineReport.Empty(siteId, baselineId);
        }
    }

    /// <summary>
    /// GET <c>/api/site/{site_id}/baseline/{snapshot_id}/deviation</c> and
    /// flatten the four-number summary into a <see cref="BaselineDeviation"/>.
    /// Only a JSON <c>true</c> counts for <c>poe_changed</c>; other
    /// representations are treated as false.
    /// </summary>
    public async Task<BaselineDeviation> GetDeviationAsync(int siteId, int snapshotId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site/{siteId}/baseline/{snapshotId}/deviation");

        var response = await _api.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch baseline deviation for snapshot {snapshotId} at site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;

            return new BaselineDeviation(
                DeviationCount: TryGetInt(root, "deviation_count") ?? 0,
                Disappeared:    TryGetInt(root, "disappeared")     ?? 0,
                Degraded:       TryGetInt(root, "degraded")        ?? 0,
                Added:          TryGetInt(root, "added")           ?? 0,
                PoeChanged:     root.TryGetProperty("poe_changed", out var pc) && pc.ValueKind == System.Text.Json.JsonValueKind.True);
        }
        catch (System.Text.Json.JsonException)
        {
            return BaselineDeviation.Empty();
        }
    }

    /// <summary>
    /// GET <c>/api/baseline/compare?from_id=A&amp;to_id=B</c> — the
    /// baseline-to-baseline diff endpoint. Returns what changed between two
    /// captures: added and removed devices, the PoE delta and the raw
    /// config changes.
    ///
    /// Defensive parsing: every field falls back to a "0 / —" default
    /// rather than throwing on a malformed payload, matching
    /// <see cref="GetReportAsync"/>'s tolerance.
    /// </summary>
    public async Task<BaselineDiff> CompareAsync(int baselineIdA, int baselineIdB)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/baseline/compare?from_id={baselineIdA}&to_id={baselineIdB}");

        var response = await _api.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to compare baselines {baselineIdA} and {baselineIdB} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;

            string? configChangesRaw = null;
            // Captured as raw text in any JSON kind, including null or an empty array;
            // interpretation is left to the caller.
            if (root.TryGetProperty("config_changes", out var cc))
                configChangesRaw = cc.GetRawText();

            return new BaselineDiff(
                FromId:                 TryGetInt(root, "from_id") ?? baselineIdA,
                ToId:                   TryGetInt(root, "to_id")   ?? baselineIdB,
                AddedDevices:           ParseDiffDevices(root, "added_devices"),
                RemovedDevices:         ParseDiffDevices(root, "removed_devices"),
                PoeDeltaW:              TryGetDouble(root, "poe_delta_w") ?? 0,
                ConfigChangesRaw:       configChangesRaw);
        }
        catch (System.Text.Json.JsonException)
        {
            // Tolerate wire-shape drift: never throw on parse — return the
            // zero-state diff instead.
            return BaselineDiff.Empty(baselineIdA, baselineIdB);
        }
    }

    /// <summary>
    /// GET <c>/api/site/{site_id}/baseline?limit=N</c> and flatten each row into
    /// a <see cref="BaselineListItem"/>. Defensive parsing: missing fields fall
    /// back to a safe default rather than throwing — matching the rest of this
    /// client's tolerance, so a snapshot whose <c>name</c> column is null still
    /// renders as a usable row.
    /// </summary>
    public async Task<IReadOnlyList<BaselineListItem>> ListAsync(int siteId, int limit = MaxListLimit)
    {
        // limit is passed through unchecked; a value above MaxListLimit or at or below zero goes
        // to the server as given.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site/{siteId}/baseline?limit={limit}");

        var response = await _api.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to list baselines for site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // A non-array root, such as an object wrapping the list, is treated as no rows rather
            // than an error.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<BaselineListItem>();
            }

            var items = new List<BaselineListItem>();
            foreach (var e in root.EnumerateArray())
            {
                if (e.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                // Store the summary's raw text, whatever its JSON kind, and
                // let the caller decide how to extract counters.
                string? summaryRaw = null;
                if (e.TryGetProperty("summary", out var s))
                {
                    summaryRaw = s.GetRawText();
                }

                items.Add(new BaselineListItem(
                    Id:          TryGetInt(e, "id") ?? 0,
                    SiteId:      TryGetInt(e, "site_id") ?? siteId,
                    Name:        TryGetString(e, "name"),
                    Description: TryGetString(e, "description"),
                    CapturedBy:  TryGetString(e, "captured_by"),
                    Status:      TryGetString(e, "status"),
                    SummaryRaw:  summaryRaw,
                    CreatedAt:   TryGetString(e, "created_at"),
                    CapturedAt:  TryGetString(e, "captured_at"),
                    DeviceCount: TryGetInt(e, "device_count") ?? 0));
            }

            return items;
        }
        catch (System.Text.Json.JsonException)
        {
            // Tolerate malformed lists rather than rethrow — return an empty list.
            return Array.Empty<BaselineListItem>();
        }
    }

    /// <summary>
    /// GET <c>/api/baseline/reports</c> (all accessible sites) or
    /// <c>/api/baseline/reports?site_id=N</c> (one site).
    /// Defensive parsing follows the rest of this client: a missing field
    /// falls back to a default rather than throwing, and a fully malformed
    /// payload yields an empty list rather than a stack trace.
    /// </summary>
    public async Task<IReadOnlyList<BaselineReportSummary>> ListReportsAsync(int? siteId = null)
    {
        // siteId 0 is still sent as site_id=0; only null selects the unscoped endpoint.
        var url = siteId is null
            ? "/api/baseline/reports"
            : $"/api/baseline/reports?site_id={siteId.Value}";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await _api.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var scope = siteId is null ? "accessible sites" : $"site {siteId.Value}";
            var fallback = $"Failed to list baseline reports for {scope} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(payload);
            var root = doc.RootElement;

            if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<BaselineReportSummary>();
            }

            var items = new List<BaselineReportSummary>();
            foreach (var e in root.EnumerateArray())
            {
                if (e.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                items.Add(new BaselineReportSummary(
                    SnapshotId:   TryGetInt(e, "snapshot_id") ?? 0,
                    SiteId:       TryGetInt(e, "site_id") ?? 0,
                    SnapshotDate: TryGetString(e, "snapshot_date"),
                    DeviceCount:  TryGetInt(e, "device_count") ?? 0,
                    PoeTotalW:    TryGetDouble(e, "poe_total_w"),
                    HealthScore:  TryGetDouble(e, "health_score"),
                    CreatedBy:    TryGetString(e, "created_by")));
            }

            return items;
        }
        catch (System.Text.Json.JsonException)
        {
            return Array.Empty<BaselineReportSummary>();
        }
    }

    /// <summary>
    /// DELETE <c>/api/site/{siteId}/baseline/{snapshotId}</c>. Any non-2xx
    /// response (such as 404 for a missing snapshot) surfaces as a
    /// <see cref="BaselineException"/> carrying the HTTP status so the UI
    /// can show a specific message.
    /// </summary>
    public async Task DeleteAsync(int siteId, int snapshotId)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/site/{siteId}/baseline/{snapshotId}");

        // On success the body is never read; DELETE results carry no payload the client needs.
        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, solely to extract a detail message.
            var payload = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete baseline {snapshotId} for site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }
    }

    /// <summary>
    /// GET <c>/api/site/{siteId}/baseline/{snapshotId}/report?format=pdf</c> —
    /// the BE's rendered PDF report. Returns the raw bytes so the caller can
    /// save them as-is.
    /// </summary>
    public async Task<byte[]> DownloadReportPdfAsync(int siteId, int snapshotId)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/site/{siteId}/baseline/{snapshotId}/report?format=pdf");

        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to download baseline {snapshotId} PDF report for site {siteId} ({(int)response.StatusCode})";
            throw new BaselineException((int)response.StatusCode, ExtractDetailMessage(payload, fallback));
        }

        // The bytes are returned without checking the content type, so whatever a 2xx response
        // carries is handed back.
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Parse a <c>baseline-compare</c> device array into diff rows.
    /// </summary>
    private static IReadOnlyList<BaselineDiffDevice> ParseDiffDevices(
        System.Text.Json.JsonElement doc, string propertyName)
    {
        // A missing key and a non-array value both give an empty list, so "no changes" and "field
        // absent" look the same.
        if (!doc.TryGetProperty(propertyName, out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return Array.Empty<BaselineDiffDevice>();

        var items = new List<BaselineDiffDevice>();
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            items.Add(new BaselineDiffDevice(
                Mac:            TryGetString(e, "mac"),
                Name:           TryGetString(e, "name"),
                DeviceType:     TryGetString(e, "device_type"),
                Model:          TryGetString(e, "model"),
                Ip:             TryGetString(e, "ip"),
                FirmwareVersion: TryGetString(e, "firmware_version"),
                StatusAtCapture: TryGetString(e, "status_at_capture"),
                PoeWatts:       TryGetDouble(e, "poe_watts"),
                VlanId:         TryGetInt(e, "vlan_id")));
        }
        return items;
    }

    private static int? TryGetInt(System.Text.Json.JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number when v.TryGetInt32(out var i) => i,
            System.Text.Json.JsonValueKind.String when int.TryParse(v.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static double? TryGetDouble(System.Text.Json.JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number when v.TryGetDouble(out var d) => d,
            System.Text.Json.JsonValueKind.String when double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    private static string? TryGetString(System.Text.Json.JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v)) return null;
        // Numbers and booleans are not converted to text; any non-string kind yields null.
        return v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Extract a human-readable detail string from a FastAPI/Pydantic error
    /// body, falling back to <paramref name="fallback"/> when parsing fails.
    /// The common shapes of <c>detail</c> are handled:
    /// 1. <c>{"detail":"string"}</c> → use the string directly
    /// 2. <c>{"detail":[{"msg":"...","loc":[...]}, ...]}</c> → join every msg with "; "
    /// 3. <c>{"detail":{"message":"..."}}</c> → use that string
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            // An empty body makes Parse throw JsonException, which routes to the fallback.
            var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A root that is not an object, such as a JSON array, makes TryGetProperty throw
            // InvalidOperationException, which is not caught here.
            if (root.TryGetProperty("detail", out var detail))
            {
                string? text = detail.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Object
                        => detail.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null,
                    System.Text.Json.JsonValueKind.String => detail.GetString(),
                    System.Text.Json.JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                              .Select(item => item.ValueKind == System.Text.Json.JsonValueKind.Object
                                  && item.TryGetProperty("msg", out var msg) && msg.ValueKind == System.Text.Json.JsonValueKind.String
                                      ? msg.GetString()
                                      : null)
                              .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null
                };
                // An empty or whitespace-free empty detail string counts as absent, so the
                // fallback message still names the operation and status.
                if (!string.IsNullOrEmpty(text)) return text;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Non-JSON body — fall through to fallback.
        }
        return fallback;
    }
}

// ─── Baseline DTOs ─────────────────────────────────────────────────────────

/// <summary>
/// Shape of a <c>POST /api/site/{siteId}/baseline</c> response: the snapshot
/// id plus the fields the BE echoes back.
/// </summary>
public record BaselineCaptureResult(
    int Id,
    int SiteId,
    string? Name,
    string? Status,
    string? SummaryRaw,
    string? CreatedAt);

/// <summary>
/// Request body for <c>POST /api/site/{siteId}/baseline</c>. <see cref="RequireOnline"/>
/// defaults to false so a capture still snapshots whatever responded rather
/// than failing on one unreachable device.
/// </summary>
public record BaselineCaptureRequest(
    string? Name = null,
    string? Description = null,
    bool RequireOnline = false);

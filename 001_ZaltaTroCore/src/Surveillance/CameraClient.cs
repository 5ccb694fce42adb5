using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;


namespace ZaltaTro.Core.Surveillance;


/// <summary>
/// API client for the core's video surveillance routes: camera listing, snapshots, photo upload,
/// NVR alarm events, frame search, uplink/PoE health, the RTSP relay, and per-camera configuration
/// documents. Every call goes through the authenticated <see cref="FenvoRixApiClient"/>.
/// </summary>
public class CameraClient : ICameraClient
{
    private readonly FenvoRixApiClient api;


    /// <summary>
    /// Binds this client to the core's authenticated <see cref="FenvoRixApiClient"/>.
    /// </summary>
    /// <param name="api">The admin API client.</param>
    public CameraClient(FenvoRixApiClient api)
    {
        // Every request goes through this shared client, which supplies the base address and
        // authentication. That is why all routes here are relative.
        this.api = api;
    }


    /// <summary>
    /// Lists the cameras/NVRs registered with the core (<c>GET /api/cameras</c>).
    /// </summary>
    /// <returns>The camera inventory in the order the core returned it; empty when the body is not a JSON array.</returns>
    public async Task<IReadOnlyList<Camera>> GetCamerasAsync()
    {
        HttpRequestMessage request = new(HttpMethod.Get, "/api/cameras");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so a failure can carry the core's detail text.
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch cameras ({(int)response.StatusCode})";
            // The status code travels with the exception so callers can branch on, for example,
            // 404 versus 401.
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            // An object or other non-array 200 body yields no cameras rather than an error.
            if (root.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<Camera>();
            }
            List<Camera> result = new();
            foreach (JsonElement entry in root.EnumerateArray())
            {
                // Non-object rows are skipped, so the result can be shorter than the JSON array.
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // A missing or non-integer id becomes 0 and a missing name becomes "". Other text
                // fields stay null when absent or not strings.
                result.Add(new Camera(
                    TryGetInt(entry, "id") ?? 0,
                    TryGetString(entry, "name") ?? string.Empty,
                    TryGetString(entry, "ip"),
                    TryGetString(entry, "model"),
                    TryGetString(entry, "device_type"),
                    TryGetString(entry, "status"),
                    TryGetString(entry, "last_seen"),
                    TryGetString(entry, "rtsp_url"),
                    entry.TryGetProperty("has_photo", out JsonElement hasPhoto) && hasPhoto.ValueKind == JsonValueKind.True,
                    ParseNvrChannel(entry)));
            }
            return result;
        }
        catch (JsonException)
        {
            // A non-JSON 200 surfaces as "no cameras" rather than a crash.
            return Array.Empty<Camera>();
        }
    }


    /// <summary>
    /// Captures a fresh JPEG snapshot from the camera (<c>GET /api/cameras/{id}/snapshot</c>).
    /// </summary>
    /// <param name="cameraId">The camera to capture from.</param>
    /// <param name="cancellationToken">Cancels the underlying request.</param>
    /// <returns>The captured JPEG bytes.</returns>
    public async Task<byte[]> CaptureSnapshotAsync(int cameraId, CancellationToken cancellationToken = default)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/snapshot");
        HttpResponseMessage response = await api.SendAsync(request, cancellationToken);
        // On failure only, the body is read as text for the error message; on success it is read
        // as raw JPEG bytes.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to capture snapshot for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }


    /// <summary>
    /// Uploads a JPEG photo for the camera (<c>POST /api/cameras/{id}/photo</c>) as a multipart
    /// body with one part named <c>file</c>.
    /// </summary>
    /// <param name="cameraId">The camera to attach the photo to.</param>
    /// <param name="jpegBytes">JPEG bytes to upload.</param>
    /// <param name="fileName">Filename for the multipart part.</param>
    public async Task UploadPhotoAsync(int cameraId, byte[] jpegBytes, string fileName)
    {
        using MultipartFormDataContent content = new();
        using ByteArrayContent fileContent = new(jpegBytes);
        // The part is labelled image/jpeg whatever the bytes are; no content sniffing is done
        // here.
        fileContent.Headers.ContentType = new("image/jpeg");
        // The part name "file" is the field the photo route reads; renaming it changes the request
        // contract.
        content.Add(fileContent, "file", fileName);

        HttpRequestMessage request = new(HttpMethod.Post, $"/api/cameras/{cameraId}/photo") { Content = content };
        HttpResponseMessage response = await api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to upload photo for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    /// <summary>
    /// Lists the alarm events recorded for a camera (<c>GET /api/cameras/{id}/events</c>). The body
    /// carries the NVR alarm XML as a string under <c>raw</c>.
    /// </summary>
    /// <param name="cameraId">The camera to fetch events for.</param>
    /// <returns>The recorded alarm events; empty when the body holds no readable alarm XML.</returns>
    public async Task<IReadOnlyList<AiDetectionEvent>> GetAiEventsAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/events");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch AI events for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // Only a string "raw" is used; a missing or non-string value means no events.
            string? raw = TryGetString(JsonDocument.Parse(body).RootElement, "raw");
            if (raw is null)
            {
                return Array.Empty<AiDetectionEvent>();
            }
            // Malformed alarm XML inside a valid JSON body also ends as an empty list, via
            // ParseAlarmXml.
            return ParseAlarmXml(raw);
        }
        catch (JsonException)
        {
            return Array.Empty<AiDetectionEvent>();
        }
    }


    /// <summary>
    /// Searches recorded frames by a text query (<c>POST /api/ai/search</c>).
    /// </summary>
    /// <param name="query">The query, forwarded verbatim.</param>
    /// <param name="topK">How many matches to return.</param>
    /// <returns>The matches; empty on a missing or non-array <c>results</c> bucket or a non-JSON 200 body.</returns>
    public async Task<IReadOnlyList<CameraSearchHit>> SearchFramesAsync(string query, int topK = 20)
    {
        // The wire name is top_k, in snake case; the value is forwarded unchecked, so zero or a
        // negative number goes to the core as is.
        string requestBody = JsonSerializer.Serialize(new { query, top_k = topK });
        HttpRequestMessage request = new(HttpMethod.Post, "/api/ai/search")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to search camera frames ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            // A missing or non-array results bucket means no matches, not an error.
            if (!root.TryGetProperty("results", out JsonElement results) || results.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<CameraSearchHit>();
            }
            List<CameraSearchHit> hits = new();
            foreach (JsonElement entry in results.EnumerateArray())
            {
                // Non-object entries are skipped and do not advance the index used by the id
                // fallback.
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // The id fallback below is built from the device id and the timestamp, or from the
                // hit's index in the list when there is no timestamp. For example, device 7 with
                // timestamp 1700000000 gives "7:1700000000", and the fourth hit with neither id
                // nor timestamp gives "0:3". Ids are only unique if the core sends distinct
                // timestamps per device.
                int deviceId = TryGetInt(entry, "device_id") ?? 0;
                hits.Add(new CameraSearchHit(
                    TryGetFlexibleString(entry, "id") ?? $"{deviceId}:{TryGetFlexibleString(entry, "timestamp") ?? hits.Count.ToString()}",
                    deviceId,
                    TryGetDouble(entry, "score") ?? 0d,
                    TryGetStringArray(entry, "labels"),
                    TryGetFlexibleString(entry, "timestamp"),
                    TryGetString(entry, "snapshot_path")));
            }
            return hits;
        }
        catch (JsonException)
        {
            return Array.Empty<CameraSearchHit>();
        }
    }


    /// <summary>
    /// Fetches the JPEG saved for a search hit (<c>GET /api/ai/snapshots/{path}</c>) — see
    /// <see cref="CameraSearchHit.SnapshotPath"/>.
    /// </summary>
    /// <param name="snapshotPath">The value of <see cref="CameraSearchHit.SnapshotPath"/> verbatim.</param>
    /// <param name="cancellationToken">Cancels the underlying request.</param>
    /// <returns>The JPEG bytes.</returns>
    /// <exception cref="CameraException">The core answered with a non-success status.</exception>
    public async Task<byte[]> GetSnapshotAsync(string snapshotPath, CancellationToken cancellationToken = default)
    {
        // The whole snapshot path is escaped as a single data segment, so any '/' inside it is
        // sent as %2F rather than as extra route segments. Pass the path exactly as it came from
        // the search hit; pre-escaping it would double-encode it.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/ai/snapshots/{Uri.EscapeDataString(snapshotPath)}");
        HttpResponseMessage response = await api.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            string fallback = $"Failed to fetch AI search snapshot '{snapshotPath}' ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }


    /// <summary>
    /// Retrieves the switch port and uplink state for a camera (<c>GET /api/camera/{id}/uplink-health</c>).
    /// A non-object or non-JSON 200 body yields an <c>unknown</c> status.
    /// </summary>
    /// <param name="deviceId">The camera device id to check.</param>
    /// <returns>The camera's uplink state — never null.</returns>
    public async Task<CameraUplinkHealth> GetUplinkHealthAsync(int deviceId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/camera/{deviceId}/uplink-health");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch uplink health for device {deviceId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // The requested id is kept so the caller can still match this result to its
                // device.
                return new CameraUplinkHealth(deviceId, null, null, null, "unknown", null, null);
            }
            return new CameraUplinkHealth(
                TryGetInt(root, "device_id") ?? deviceId,
                TryGetInt(root, "switch_id"),
                TryGetString(root, "switch_port"),
                TryGetString(root, "uplink_port"),
                TryGetString(root, "uplink_status") ?? "unknown",
                root.TryGetProperty("uplink_carrier", out JsonElement carrier) &&
                    (carrier.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? carrier.GetBoolean()
                    : null,
                TryGetInt(root, "errors"));
        }
        catch (JsonException)
        {
            return new CameraUplinkHealth(deviceId, null, null, null, "unknown", null, null);
        }
    }


    /// <summary>
    /// Retrieves a live PoE sample for one switch port (<c>GET /api/switch/{id}/port/{port}/poe</c>).
    /// A non-object or non-JSON 200 body yields an <c>unknown</c> status with no readings.
    /// </summary>
    /// <param name="switchId">The switch owning the port.</param>
    /// <param name="port">The port number.</param>
    /// <returns>The port's PoE sample — never null.</returns>
    public async Task<SwitchPortPoe> GetSwitchPortPoeAsync(int switchId, int port)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/switch/{switchId}/port/{port}/poe");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch switch PoE status for switch {switchId} port {port} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // Same shape as the non-JSON case below: no readings and an "unknown" status.
                return new SwitchPortPoe(port, null, "unknown", null);
            }
            return new SwitchPortPoe(
                TryGetInt(root, "port") ?? port,
                TryGetDouble(root, "watts"),
                TryGetString(root, "status") ?? "unknown",
                TryGetDouble(root, "max_watts"));
        }
        catch (JsonException)
        {
            return new SwitchPortPoe(port, null, "unknown", null);
        }
    }


    /// <summary>
    /// Retrieves the core's WAN-side RTSP relay identity — host, port, credentials, URL base and
    /// the per-stream paths (<c>GET /api/rtsp-relay</c>).
    /// </summary>
    /// <returns>The relay identity — never null.</returns>
    public async Task<RtspRelayInfo> GetRtspRelayInfoAsync()
    {
        HttpRequestMessage request = new(HttpMethod.Get, "/api/rtsp-relay");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch RTSP WAN relay info ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // Empty relay: blank strings, port 0 and no streams. Callers should treat host ==
                // "" as "no relay" rather than expect null.
                return new RtspRelayInfo(string.Empty, 0, string.Empty, string.Empty, string.Empty, Array.Empty<RtspRelayStream>());
            }
            List<RtspRelayStream> streams = new();
            if (root.TryGetProperty("streams", out JsonElement streamsElement) && streamsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement entry in streamsElement.EnumerateArray())
                {
                    // Non-object stream entries are skipped, so the stream count can be smaller
                    // than the JSON array length.
                    if (entry.ValueKind == JsonValueKind.Object)
                    {
                        streams.Add(new RtspRelayStream(
                            TryGetString(entry, "path") ?? string.Empty,
                            entry.TryGetProperty("is_sub", out JsonElement isSub) && isSub.ValueKind == JsonValueKind.True,
                            TryGetString(entry, "url") ?? string.Empty));
                    }
                }
            }
            return new RtspRelayInfo(
                TryGetString(root, "host") ?? string.Empty,
                TryGetInt(root, "port") ?? 0,
                TryGetString(root, "username") ?? string.Empty,
                TryGetString(root, "token") ?? string.Empty,
                TryGetString(root, "url_base") ?? string.Empty,
                streams);
        }
        catch (JsonException)
        {
            return new RtspRelayInfo(string.Empty, 0, string.Empty, string.Empty, string.Empty, Array.Empty<RtspRelayStream>());
        }
    }


    /// <summary>
    /// Decodes the NVR alarm XML — each <c>&lt;alarm&gt;</c> under the root element, read from its
    /// <c>id</c>/<c>timestamp</c>/<c>type</c>/<c>channel</c>/<c>signal</c> attributes. Malformed XML
    /// yields an empty list.
    /// </summary>
    private static IReadOnlyList<AiDetectionEvent> ParseAlarmXml(string raw)
    {
        try
        {
            XElement? alarms = XDocument.Parse(raw).Root;
            if (alarms is null)
            {
                return Array.Empty<AiDetectionEvent>();
            }
            List<AiDetectionEvent> results = new();
            // Only direct children of the root named exactly "alarm" without a namespace are read;
            // deeper or namespaced alarm elements are ignored. Document order is preserved.
            foreach (XElement alarm in alarms.Elements("alarm"))
            {
                results.Add(new AiDetectionEvent(
                    (string?)alarm.Attribute("id"),
                    (string?)alarm.Attribute("timestamp"),
                    (string?)alarm.Attribute("type"),
                    (string?)alarm.Attribute("channel"),
                    (string?)alarm.Attribute("signal")));
            }
            return results;
        }
        catch (System.Xml.XmlException)
        {
            return Array.Empty<AiDetectionEvent>();
        }
    }


    // MARK: - Private helpers

    /// <summary>
    /// Reads the optional <c>nvr_channel</c> object of a camera row; null unless both
    /// <c>parent_nvr_id</c> and <c>channel_id</c> are present.
    /// </summary>
    private static CameraNvrChannel? ParseNvrChannel(JsonElement entry)
    {
        if (!entry.TryGetProperty("nvr_channel", out JsonElement channel) || channel.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        int? parentNvrId = TryGetInt(channel, "parent_nvr_id");
        int? channelId = TryGetInt(channel, "channel_id");
        // Both ids are required; a channel missing either one is reported as no NVR channel at
        // all, not as a partial one.
        if (parentNvrId is null || channelId is null)
        {
            return null;
        }
        return new CameraNvrChannel(
            parentNvrId.Value,
            TryGetString(channel, "parent_nvr_name"),
            channelId.Value,
            TryGetInt(channel, "channel_status"));
    }


    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string of digits, such as 5 or "5". A fractional
    /// or out-of-range number like 3.5 or 3000000000 yields null rather than throwing, and so does
    /// an unparseable string.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out int number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out int parsed) => parsed,
            _ => null,
        };
    }


    /// <summary>
    /// Only literal JSON true or false count; strings and numbers give null.
    /// </summary>
    private static bool? TryGetBool(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }


    /// <summary>
    /// Strict: a number or boolean under this name gives null rather than its text.
    /// </summary>
    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }


    /// <summary>
    /// Reads a property as a string, accepting a JSON number as its raw text.
    /// </summary>
    private static string? TryGetFlexibleString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }
        // A number is returned as its raw JSON text, so 1.50 stays "1.50" and 17 becomes "17".
        // Booleans, arrays, objects and null give null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            _ => null,
        };
    }


    /// <summary>
    /// String values are parsed with the invariant culture, so "0.75" reads the same on every
    /// machine locale. A comma-decimal string like "0,75" does not parse as 0.75.
    /// </summary>
    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out double number) => number,
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => null,
        };
    }


    /// <summary>
    /// Reads a string array, skipping non-string and blank entries.
    /// </summary>
    private static IReadOnlyList<string> TryGetStringArray(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        List<string> result = new();
        foreach (JsonElement item in value.EnumerateArray())
        {
            // Whitespace-only labels are dropped, so the label list can be shorter than the JSON
            // array.
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            {
                result.Add(item.GetString()!);
            }
        }
        return result;
    }


    /// <summary>
    /// Pulls the error text out of a <c>detail</c> field (an object's <c>message</c>, a plain string,
    /// or a list of <c>msg</c> entries joined with "; "); falls back to <paramref name="fallback"/>.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out JsonElement detail))
            {
                // An array detail joins every string msg with "; ". For example,
                // [{"msg":"a"},{"msg":"b"}] gives "a; b". Entries without a string msg are
                // dropped, and if none remain the joined text is empty.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out JsonElement inner) && inner.ValueKind == JsonValueKind.String ? inner.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object &&
                                        item.TryGetProperty("msg", out JsonElement msg) &&
                                        msg.ValueKind == JsonValueKind.String
                            ? msg.GetString()
                            : null)
                        .Where(text => !string.IsNullOrEmpty(text))),
                    _ => null,
                };
                // An empty or missing message falls through to the caller's fallback, so the
                // thrown text is never blank.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
        }
        // This is also reached when the body is not JSON, for example an HTML error page.
        return fallback;
    }


    // MARK: - Configurations: AI perimeter / line crossing


    /// <summary>
    /// Reads a camera's AI perimeter zone XML (<c>GET /api/cameras/{id}/ai/perimeter</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public Task<string> GetAiPerimeterConfigAsync(int cameraId) =>
        GetAiZoneConfigAsync(cameraId, "perimeter");


    /// <summary>
    /// Saves a camera's AI perimeter zone XML (<c>PUT /api/cameras/{id}/ai/perimeter</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public Task SetAiPerimeterConfigAsync(int cameraId, string xmlData) =>
        SetAiZoneConfigAsync(cameraId, "perimeter", xmlData);


    /// <summary>
    /// Reads a camera's AI line-crossing zone XML (<c>GET /api/cameras/{id}/ai/linecrossing</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public Task<string> GetAiLineCrossingConfigAsync(int cameraId) =>
        GetAiZoneConfigAsync(cameraId, "linecrossing");


    /// <summary>
    /// Saves a camera's AI line-crossing zone XML (<c>PUT /api/cameras/{id}/ai/linecrossing</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public Task SetAiLineCrossingConfigAsync(int cameraId, string xmlData) =>
        SetAiZoneConfigAsync(cameraId, "linecrossing", xmlData);


    // MARK: - Configurations: OSD overlay


    /// <summary>
    /// Reads a camera's OSD overlay XML (<c>GET /api/cameras/{id}/osd</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public async Task<string> GetOsdConfigAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/osd");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch OSD config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // The body must carry the document as a string under "data"; anything else returns ""
            // rather than throwing. An empty string therefore cannot be told apart from an absent
            // configuration.
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Saves a camera's OSD overlay XML (<c>PUT /api/cameras/{id}/osd</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public async Task SetOsdConfigAsync(int cameraId, string xmlData)
    {
        // The XML travels as a JSON string under "data", so the serializer escapes quotes and
        // angle brackets; the document is not validated here.
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/osd")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set OSD config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    // MARK: - Configurations: Image


    /// <summary>
    /// Reads a camera's image settings XML (<c>GET /api/cameras/{id}/image</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public async Task<string> GetImageConfigAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/image");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch image config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Saves a camera's image settings XML (<c>PUT /api/cameras/{id}/image</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public async Task SetImageConfigAsync(int cameraId, string xmlData)
    {
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/image")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set image config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    // MARK: - Configurations: Motion detection


    /// <summary>
    /// Reads a camera's motion detection XML (<c>GET /api/cameras/{id}/motion</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public async Task<string> GetMotionConfigAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/motion");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch motion config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Saves a camera's motion detection XML (<c>PUT /api/cameras/{id}/motion</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public async Task SetMotionConfigAsync(int cameraId, string xmlData)
    {
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/motion")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set motion config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    // MARK: - Configurations: Video rotation


    /// <summary>
    /// Reads a camera channel's video rotation (<c>GET /api/cameras/{id}/video/rotation?ch=N</c>).
    /// </summary>
    /// <param name="cameraId">The camera to query.</param>
    /// <param name="ch">Channel number.</param>
    /// <returns>The rotation reading — never null; both fields nullable.</returns>
    public async Task<VideoRotationState> GetVideoRotationAsync(int cameraId, int ch = 0)
    {
        // The channel goes in the query string on reads but in the JSON body on writes.
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/video/rotation?ch={ch}");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch video rotation for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // Either field is null when absent or of the wrong JSON type.
            JsonElement root = JsonDocument.Parse(body).RootElement;
            return new VideoRotationState(
                TryGetInt(root, "rotate"),
                TryGetBool(root, "corridor_mode"));
        }
        catch (JsonException)
        {
            return new VideoRotationState(null, null);
        }
    }


    /// <summary>
    /// Sets a camera channel's rotation (<c>PUT /api/cameras/{id}/video/rotation</c>) and returns
    /// the reading from the response.
    /// </summary>
    /// <param name="cameraId">The camera to act on.</param>
    /// <param name="rotate">Rotation value.</param>
    /// <param name="ch">Channel number.</param>
    /// <returns>The rotation reported in the response.</returns>
    public async Task<VideoRotationState> SetVideoRotationAsync(int cameraId, int rotate, int ch = 0)
    {
        // The body keys are ch and rotate; the rotate value is not range-checked here.
        string requestBody = JsonSerializer.Serialize(new { ch, rotate });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/video/rotation")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set video rotation for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            // The response's own reading is preferred over the requested value, so a core that
            // adjusts the value is reported faithfully.
            JsonElement root = JsonDocument.Parse(body).RootElement;
            return new VideoRotationState(
                TryGetInt(root, "rotate"),
                TryGetBool(root, "corridor_mode"));
        }
        catch (JsonException)
        {
            // Echo the requested value when the success body is not JSON; rotate 1/3 means corridor mode.
            return new VideoRotationState(rotate, rotate is 1 or 3);
        }
    }


    // MARK: - Configurations: Network


    /// <summary>
    /// Reads a camera's network settings XML (<c>GET /api/cameras/{id}/network</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public async Task<string> GetNetworkConfigAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/network");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch network config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Saves a camera's network settings XML (<c>PUT /api/cameras/{id}/network</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public async Task SetNetworkConfigAsync(int cameraId, string xmlData)
    {
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/network")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set network config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    // MARK: - Configurations: Privacy mask


    /// <summary>
    /// Reads a camera's privacy mask XML (<c>GET /api/cameras/{id}/mask</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <returns>The <c>data</c> string, or empty when absent or the body is not JSON.</returns>
    public async Task<string> GetMaskConfigAsync(int cameraId)
    {
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/mask");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch mask config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Saves a camera's privacy mask XML (<c>PUT /api/cameras/{id}/mask</c>).
    /// </summary>
    /// <param name="cameraId">The camera owning the configuration.</param>
    /// <param name="xmlData">The XML document.</param>
    public async Task SetMaskConfigAsync(int cameraId, string xmlData)
    {
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/mask")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set mask config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }


    /// <summary>
    /// Shared GET path for the AI zone endpoints (<c>/api/cameras/{id}/ai/{zoneKind}</c>).
    /// </summary>
    private async Task<string> GetAiZoneConfigAsync(int cameraId, string zoneKind)
    {
        // zoneKind is inserted into the path unescaped; the callers only pass "perimeter" or
        // "linecrossing".
        HttpRequestMessage request = new(HttpMethod.Get, $"/api/cameras/{cameraId}/ai/{zoneKind}");
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The zone kind appears in the error text so perimeter and line-crossing failures stay
            // distinguishable.
            string fallback = $"Failed to fetch {zoneKind} config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        try
        {
            return TryGetString(JsonDocument.Parse(body).RootElement, "data") ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Shared PUT path for the AI zone endpoints; the body is <c>{ "data": &lt;XML document&gt; }</c>.
    /// </summary>
    private async Task SetAiZoneConfigAsync(int cameraId, string zoneKind, string xmlData)
    {
        // Same {"data": ...} envelope as the other configuration writes.
        string requestBody = JsonSerializer.Serialize(new { data = xmlData });
        HttpRequestMessage request = new(HttpMethod.Put, $"/api/cameras/{cameraId}/ai/{zoneKind}")
        {
            Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response = await api.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to set {zoneKind} config for camera {cameraId} ({(int)response.StatusCode})";
            throw new CameraException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }
}

using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Infra-board inventory client over <c>FenvoRixApiClient</c>: list, add, poll, and
/// delete for device kinds sharing one CRUD shape under <c>/api/&lt;segment&gt;</c>.
/// <see cref="InfraDevice.Status"/> derives from <c>is_online</c> (<c>"unknown"</c>
/// when absent or not a boolean); the native <c>status</c> string is kept separately.
/// Instantiate once per API segment.
/// </summary>
public class InfraDeviceClient : IInfraDeviceClient
{
    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// Drives both the URL and the per-kind payload rules in AddAsync; the "pdu" and "bmc" checks
    /// compare against this exact text.
    /// </summary>
    private readonly string _apiPathSegment;

    public InfraDeviceClient(FenvoRixApiClient api, string apiPathSegment)
    {
        _api = api;
        _apiPathSegment = apiPathSegment;
    }

    /// <summary>
    /// Fetches <c>GET /api/&lt;segment&gt;</c> and maps each row to an
    /// <see cref="InfraDevice"/>, tolerating missing or non-numeric metric columns
    /// as <c>null</c>. A non-2xx response throws an
    /// <see cref="InfraDeviceException"/> carrying <paramref name="kind"/> in the
    /// fallback message.
    /// </summary>
    public async Task<IReadOnlyList<InfraDevice>> GetListAsync(string kind)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/{_apiPathSegment}"
        );
        var response = await _api.SendAsync(request);
        // The body is read before the status check because the error path needs it to extract a
        // detail message.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to fetch {kind} device list ({(int)response.StatusCode})";
            throw new InfraDeviceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            // The JsonDocument is not disposed here; any JsonElement read from it must be used
            // before the document goes out of scope.
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A success body that is not an object, or has no "items" array, is treated as an
            // empty inventory rather than an error.
            if (
                root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array
            )
            {
                return Array.Empty<InfraDevice>();
            }

            var result = new List<InfraDevice>();
            foreach (var item in items.EnumerateArray())
            {
                // Non-object entries in the array are skipped silently, so the result can hold
                // fewer rows than the server sent.
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                result.Add(new InfraDevice(
                    Id: TryGetInt(item, "id") ?? 0,
                    Name: TryGetString(item, "name") ?? string.Empty,
                    Ip: TryGetString(item, "ip"),
                    Status: DeriveStatus(item),
                    RawStatus: TryGetString(item, "status"),
                    TotalLoadAmps: TryGetDouble(item, "total_load_amps"),
                    TotalPowerWatts: TryGetDouble(item, "total_power_watts"),
                    ActiveConnections: TryGetInt(item, "active_connections"),
                    BackendUp: TryGetInt(item, "backend_up"),
                    BackendTotal: TryGetInt(item, "backend_total"),
                    Wan1Status: TryGetString(item, "wan1_status"),
                    Wan2Status: TryGetString(item, "wan2_status"),
                    HealthSummary: TryGetString(item, "health_summary"),
                    PowerState: TryGetString(item, "power_state"),
                    ActiveCalls: TryGetInt(item, "active_calls"),
                    RegisteredExtensions: TryGetInt(item, "registered_extensions"),
                    Vendor: TryGetString(item, "vendor"),
                    RequestsPerSec: TryGetDouble(item, "requests_per_sec"),
                    CpuPercent: TryGetDouble(item, "cpu_percent"),
                    MemPercent: TryGetDouble(item, "mem_percent"),
                    LastPolled: TryGetString(item, "last_polled")
                ));
            }
            return result;
        }
        catch (JsonException)
        {
            // The server returned a success status but the list body did not
            // parse as JSON — nothing meaningful to recover to.
            return Array.Empty<InfraDevice>();
        }
    }

    /// <summary>
    /// Registers a new device. Returns the created row's <c>id</c>. Throws
    /// <see cref="ArgumentException"/> for a blank <see cref="InfraDeviceCreate.Ip"/>
    /// (and a BMC-only blank/empty <c>Username</c>/<c>Password</c>) before any HTTP
    /// call; throws <see cref="InfraDeviceException"/> on a non-2xx response.
    /// </summary>
    public async Task<int> AddAsync(string kind, InfraDeviceCreate device)
    {
        if (string.IsNullOrWhiteSpace(device.Ip))
        {
            throw new ArgumentException("An IP address is required.", nameof(device));
        }
        // BMC-only local validation: reject a blank credential before sending.
        if (_apiPathSegment == "bmc" && string.IsNullOrWhiteSpace(device.Username))
        {
            throw new ArgumentException("A BMC username is required.", nameof(device));
        }
        // The password uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password made only
        // of spaces is accepted and sent.
        if (_apiPathSegment == "bmc" && string.IsNullOrEmpty(device.Password))
        {
            throw new ArgumentException("A BMC password is required.", nameof(device));
        }

        var payload = new Dictionary<string, object>
        {
            ["name"] = device.Name,
            ["ip"] = device.Ip,
        };
        // Only "pdu" and "bmc" add fields; any other segment posts just name and ip.
        if (_apiPathSegment == "pdu")
        {
            payload["vendor"] = "apc";
        }
        else if (_apiPathSegment == "bmc")
        {
            payload["username"] = device.Username;
            payload["password"] = device.Password;
            // A blank vendor falls back to "dell"; Model is sent as an empty string when null, so
            // the key is always present for BMC.
            payload["vendor"] = string.IsNullOrWhiteSpace(device.Vendor) ? "dell" : device.Vendor;
            payload["model"] = device.Model ?? string.Empty;
        }

        string json = JsonSerializer.Serialize(payload);
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/{_apiPathSegment}")
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to add {kind} device ({(int)response.StatusCode})";
            throw new InfraDeviceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // An id of 0 means the success body had no usable id, not that creation failed.
            return TryGetInt(root, "id") ?? 0;
        }
        catch (JsonException)
        {
            // The server returned a success status but the body did not parse;
            // the row WAS created.
            return 0;
        }
    }

    /// <summary>
    /// Triggers a synchronous poll (<c>POST /api/&lt;segment&gt;/&lt;id&gt;/poll</c>)
    /// and returns the refreshed device row. A non-2xx response throws an
    /// <see cref="InfraDeviceException"/>.
    /// </summary>
    public async Task<InfraDevice> PollAsync(string kind, int id)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/{_apiPathSegment}/{id}/poll"
        );
        var response = await _api.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string fallback = $"Failed to poll {kind} device {id} ({(int)response.StatusCode})";
            throw new InfraDeviceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }

        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            // Id comes from the argument, not the body, so the row always matches the device that
            // was polled.
            return new InfraDevice(
                Id: id,
                Name: TryGetString(root, "name") ?? string.Empty,
                Ip: TryGetString(root, "ip"),
                Status: DeriveStatus(root),
                RawStatus: TryGetString(root, "status"),
                TotalLoadAmps: TryGetDouble(root, "total_load_amps"),
                TotalPowerWatts: TryGetDouble(root, "total_power_watts"),
                ActiveConnections: TryGetInt(root, "active_connections"),
                BackendUp: TryGetInt(root, "backend_up"),
                BackendTotal: TryGetInt(root, "backend_total"),
                Wan1Status: TryGetString(root, "wan1_status"),
                Wan2Status: TryGetString(root, "wan2_status"),
                HealthSummary: TryGetString(root, "health_summary"),
                PowerState: TryGetString(root, "power_state"),
                ActiveCalls: TryGetInt(root, "active_calls"),
                RegisteredExtensions: TryGetInt(root, "registered_extensions"),
                Vendor: TryGetString(root, "vendor"),
                RequestsPerSec: TryGetDouble(root, "requests_per_sec"),
                CpuPercent: TryGetDouble(root, "cpu_percent"),
                MemPercent: TryGetDouble(root, "mem_percent"),
                LastPolled: TryGetString(root, "last_polled")
            );
        }
        catch (JsonException)
        {
            // Body parsed as non-JSON on a success status; treat the row as
            // unknown rather than inventing a status the API did not promise.
            return new InfraDevice(
                Id: id,
                Name: string.Empty,
                Ip: null,
                Status: "unknown",
                RawStatus: null,
                TotalLoadAmps: null,
                TotalPowerWatts: null,
                ActiveConnections: null,
                BackendUp: null,
                BackendTotal: null,
                Wan1Status: null,
                Wan2Status: null,
                HealthSummary: null,
                PowerState: null,
                ActiveCalls: null,
                RegisteredExtensions: null,
                Vendor: null,
                RequestsPerSec: null,
                CpuPercent: null,
                MemPercent: null,
                LastPolled: null
            );
        }
    }

    /// <summary>
    /// Deletes a device. A non-2xx response throws an
    /// <see cref="InfraDeviceException"/>.
    /// </summary>
    public async Task DeleteAsync(string kind, int id)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"/api/{_apiPathSegment}/{id}"
        );
        var response = await _api.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is only read on failure, since a successful delete returns nothing this
            // client uses.
            string body = await response.Content.ReadAsStringAsync();
            string fallback = $"Failed to delete {kind} device {id} ({(int)response.StatusCode})";
            throw new InfraDeviceException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
    }

    private static string DeriveStatus(JsonElement obj)
    {
        if (!obj.TryGetProperty("is_online", out var onlineEl))
        {
            return "unknown";
        }
        // Only a JSON boolean counts; "true" as a string or 1 maps to "unknown".
        return onlineEl.ValueKind switch
        {
            JsonValueKind.True => "online",
            JsonValueKind.False => "offline",
            _ => "unknown",
        };
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
        {
            return null;
        }
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // Null, number and boolean values all return null, so absent and mistyped fields look the
        // same to callers.
        return el.GetString();
    }

    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var el))
        {
            return null;
        }
        return el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(
                el.GetString(),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out var n) => n,
            _ => null,
        };
    }

    /// <summary>
    /// Extracts a human-readable message from an error response body's <c>detail</c>:
    /// an object's <c>detail.message</c>, a string <c>detail</c>, or an array of
    /// <c>{"msg": ...}</c> entries joined with <c>"; "</c>. Falls back to
    /// <paramref name="fallback"/> when none yields a message or the body is not JSON.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;

            if (root.TryGetProperty("detail", out var detail))
            {
                // A "detail.message" that is not a string makes GetString throw
                // InvalidOperationException, which the JsonException handler does not catch.
                string? message = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var msg)
                        => msg.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detail.EnumerateArray()
                            .Select(item =>
                                item.ValueKind == JsonValueKind.Object
                                    && item.TryGetProperty("msg", out var msgEl)
                                    && msgEl.ValueKind == JsonValueKind.String
                                    ? msgEl.GetString()
                                    : null)
                            .Where(s => !string.IsNullOrEmpty(s))
                    ),
                    _ => null,
                };

                // An empty or whitespace-free blank message, or an array with no usable "msg"
                // entries (joining to ""), falls through to the fallback.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON; use the fallback below.
        }

        // Also reached when the body is valid JSON but has no "detail", or when the root is not an
        // object and TryGetProperty throws.
        return fallback;
    }
}

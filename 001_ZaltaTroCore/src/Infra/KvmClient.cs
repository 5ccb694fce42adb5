/*
 * Lists, adds, polls and deletes KVM devices through a remote HTTP API under /api/kvm, sending
 * every request through the shared FenvoRixApiClient. Each public method builds an
 * HttpRequestMessage and sends it with _api.SendAsync. On a non-success status it throws
 * KvmException carrying the status code and a message taken from the error body by
 * ExtractDetailMessage. Success bodies are read leniently through TryGetInt, TryGetDouble and
 * TryGetString, which accept numbers sent as JSON strings and return null for absent or mismatched
 * properties, so callers supply defaults.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Concrete KVM client backed by <see cref="FenvoRixApiClient.SendAsync"/>.
/// </summary>
public class KvmClient : IKvmClient
{
    /// <summary>
    /// Assigned once in the constructor and used by all four request methods.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public KvmClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<KvmDevice>> GetKvmDevicesAsync()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/kvm");
        var response = await _api.SendAsync(request);
        // The body is read before the status check so the same text can feed either the error
        // message or the device parse.
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to fetch KVM device list ({(int)response.StatusCode})";
            throw new KvmException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A body that is not an object holding an "items" array, such as a bare array at the
            // root or a missing key, yields an empty list instead of an error.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<KvmDevice>();
            }

            var devices = new List<KvmDevice>();
            foreach (var item in items.EnumerateArray())
            {
                // Null, number or string entries are skipped, so the returned count can be smaller
                // than the array length.
                if (item.ValueKind != JsonValueKind.Object) continue;

                // Identity fields fall back to 0 or an empty string, while the metrics stay null
                // so callers can tell unknown from zero. IsOnline is true only for a literal JSON
                // true, so the string "true" or the number 1 reads as false.
                devices.Add(new KvmDevice(
                    Id: TryGetInt(item, "id") ?? 0,
                    Name: TryGetString(item, "name") ?? string.Empty,
                    Ip: TryGetString(item, "ip") ?? string.Empty,
                    Vendor: TryGetString(item, "vendor") ?? string.Empty,
                    PortCount: TryGetInt(item, "port_count") ?? 0,
                    SiteId: TryGetInt(item, "site_id"),
                    ActiveSessions: TryGetInt(item, "active_sessions"),
                    ConnectedPorts: TryGetInt(item, "connected_ports"),
                    TotalPorts: TryGetInt(item, "total_ports"),
                    CpuPercent: TryGetDouble(item, "cpu_percent"),
                    MemPercent: TryGetDouble(item, "mem_percent"),
                    IsOnline: item.TryGetProperty("is_online", out var online) && online.ValueKind == JsonValueKind.True,
                    LastPolled: TryGetString(item, "last_polled")));
            }

            return devices;
        }
        catch (JsonException)
        {
            // Malformed JSON under a success status also gives an empty list rather than an
            // exception.
            return Array.Empty<KvmDevice>();
        }
    }

    /// <inheritdoc />
    public async Task<int> AddKvmDeviceAsync(KvmDeviceCreate device)
    {
        // The serializer uses the anonymous property names as written, so the keys go out in
        // snake_case, and a null SiteId is written as null.
        var payload = JsonSerializer.Serialize(new
        {
            name = device.Name,
            ip = device.Ip,
            vendor = device.Vendor,
            username = device.Username,
            password = device.Password,
            snmp_community = device.SnmpCommunity,
            port_count = device.PortCount,
            site_id = device.SiteId,
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/kvm")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        var response = await _api.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to add KVM device ({(int)response.StatusCode})";
            throw new KvmException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        try
        {
            var doc = JsonDocument.Parse(raw);
            // The new device's id is read from "id". A result of 0 means the property was absent
            // or unparseable, or the body was not JSON.
            return TryGetInt(doc.RootElement, "id") ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task<KvmStatus> PollAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/kvm/{id}/poll");
        var response = await _api.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var fallback = $"Failed to poll KVM device {id} ({(int)response.StatusCode})";
            throw new KvmException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }

        var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        // kvm_id falls back to the requested id and the counters fall back to 0, while CPU and
        // memory stay null when absent.
        return new KvmStatus(
            KvmId: TryGetInt(root, "kvm_id") ?? id,
            ActiveSessions: TryGetInt(root, "active_sessions") ?? 0,
            ConnectedPorts: TryGetInt(root, "connected_ports") ?? 0,
            TotalPorts: TryGetInt(root, "total_ports") ?? 0,
            CpuPercent: TryGetDouble(root, "cpu_percent"),
            MemPercent: TryGetDouble(root, "mem_percent"),
            IsOnline: root.TryGetProperty("is_online", out var online) && online.ValueKind == JsonValueKind.True);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(int id)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/kvm/{id}");
        var response = await _api.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure because a successful delete returns nothing this
            // method uses.
            var raw = await response.Content.ReadAsStringAsync();
            var fallback = $"Failed to delete KVM device {id} ({(int)response.StatusCode})";
            throw new KvmException((int)response.StatusCode, ExtractDetailMessage(raw, fallback));
        }
    }

    /// <summary>
    /// A JSON number that fits Int32, or a string that int.TryParse accepts, gives the int. For
    /// example, 42 and "42" both give 42, while 4.5, "abc" or 3000000000 give null.
    /// </summary>
    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var i) => i,
            _ => null,
        };
    }

    private static double? TryGetDouble(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Numbers, booleans and null are not converted and give null.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Takes the error text from "detail": an object's "message", a plain string, or an array's
    /// "msg" strings joined with "; ". For example, [{"msg":"a"},{"msg":"b"}] gives "a; b". A blank
    /// or non-JSON body, or a body without a usable detail, returns the fallback.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string fallback)
    {
        if (string.IsNullOrWhiteSpace(body)) return fallback;

        try
        {
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object when detail.TryGetProperty("message", out var msg) => msg.GetString(),
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ",
                        detail.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                                ? msg.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };

                // An empty result, such as an array with no "msg" strings, falls through to the
                // fallback.
                if (!string.IsNullOrEmpty(message)) return message;
            }
        }
        catch (JsonException)
        {
            // Fall through to fallback message.
        }

        return fallback;
    }
}

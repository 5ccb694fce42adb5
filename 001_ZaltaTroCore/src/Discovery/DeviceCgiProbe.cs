using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Discovery;

public record ProbedDevice(
    string Ip,
    string Mac,
    string Model,
    string Hostname,
    string Sn = "",
    bool ModelIsHostnameFallback = false,
    bool IdentifiedByOuiOnly = false);

public class DeviceCgiProbe : IDeviceCgiProbe
{
    private HttpClient httpClient;

    public DeviceCgiProbe(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// Returns null instead of throwing on HTTP errors, timeouts or cancellation, and malformed
    /// JSON, so the composite probe can try the next probe.
    /// </summary>
    public async Task<ProbedDevice?> ProbeAsync(string ip, string mac)
    {
        try
        {
            var url = $"http://{ip}/cgi-bin/sysinfo";
            var content = new StringContent("opcode=1", Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = await httpClient.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(body).RootElement;

            // Without PRODUCTNAME the device is not this type, and the next probe gets a chance.
            if (!root.TryGetProperty("PRODUCTNAME", out _))
            {
                return null;
            }

            var productName = root.TryGetProperty("PRODUCTNAME", out var pn) ? pn.GetString() ?? "" : "";
            var name = root.TryGetProperty("NAME", out var n) ? n.GetString() ?? "" : "";
            var sn = root.TryGetProperty("SERIALNO", out var s) ? s.GetString() ?? "" : "";

            // NAME becomes Hostname; missing NAME or SERIALNO yields empty strings.
            return new ProbedDevice(ip, mac, productName, name, sn);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}

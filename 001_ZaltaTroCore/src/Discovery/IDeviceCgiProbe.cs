/*
 * Identifies a device by posting a fixed form body to its /cgi-bin/sys_dev endpoint and reading
 * the JSON reply. A non-success status, a reply without PRODUCTNAME, an HTTP failure, a canceled
 * request or unparsable JSON all give null, so callers treat the host as unidentified.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Discovery;

public partial interface IDeviceCgiProbe
{
}

public class FunnameActionDeviceCgiProbe : IDeviceCgiProbe
{
    private HttpClient _httpClient;

    public FunnameActionDeviceCgiProbe(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ProbedDevice?> ProbeAsync(string ip, string mac)
    {
        try
        {
            var content = new StringContent("funname=9&action=2", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = await _httpClient.PostAsync($"http://{ip}/cgi-bin/sys_dev", content);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("PRODUCTNAME", out var productModel))
            {
                return null;
            }
            // A missing NAME or SN, or a JSON null, becomes an empty string; for example,
            // {"PRODUCTNAME":"X1"} yields model X1 with empty hostname and serial.
            var model = root.TryGetProperty("PRODUCTNAME", out var productName) ? productName.GetString() ?? "" : "";
            var name = root.TryGetProperty("NAME", out var deviceName) ? deviceName.GetString() ?? "" : "";
            var serial = root.TryGetProperty("SN", out var serialNumber) ? serialNumber.GetString() ?? "" : "";

            return new ProbedDevice(ip, mac, model, name, serial, ModelIsHostnameFallback: false, IdentifiedByOuiOnly: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/*
 * Identifies a switch by calling its sysinfo CGI endpoint and reading the "data" object of the
 * JSON reply. A data.hostname property is required, while the model and the serial ("syssn") are
 * optional and default to empty. A non-success status, malformed JSON, a missing data or hostname,
 * a network error or a timeout all return null.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Discovery
{
    public class SirivisionSwitchCgiProbe : IDeviceCgiProbe
    {
        private readonly HttpClient _httpClient;

        public SirivisionSwitchCgiProbe(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<ProbedDevice> ProbeAsync(string ip, string mac)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"http://{ip}/cgi/get.cgi?cmd=sys_sysinfo");

                if (!response.IsSuccessStatusCode)
                    return null;

                var body = await response.Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(body);

                var root = doc.RootElement;
                if (!root.TryGetProperty("data", out var data))
                    return null;
                if (!data.TryGetProperty("hostname", out var hostnameElement))
                    return null;

                // A JSON null hostname becomes an empty string rather than null.
                var hostname = hostnameElement.GetString() ?? "";
                var model = data.TryGetProperty("model", out var modelElement)
                    ? modelElement.GetString() ?? ""
                    : "";
                // A blank model marks the device for a model prompt and puts the hostname in its
                // place, e.g. model "" with hostname "sw-1" gives model "sw-1" and the flag true.
                var needsModelPrompt = string.IsNullOrWhiteSpace(model);

                var serial = data.TryGetProperty("syssn", out var serialElement)
                    ? serialElement.GetString() ?? ""
                    : "";

                return new ProbedDevice(ip, mac, needsModelPrompt ? hostname : model,
                    hostname, serial, needsModelPrompt, false);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

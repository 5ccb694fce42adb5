/*
 * Identifies a device by sending a GET to its root page and checking whether any Server header
 * product name starts with Hydra, ignoring case. A match yields a ProbedDevice with the fixed
 * generic model and empty hostname and serial. No match, a request failure or a canceled or
 * timed-out request yields null.
 */
using System.Net.Http;

namespace ZaltaTro.Core.Discovery;

public class HydraHeaderProbe : IDeviceCgiProbe
{
    private HttpClient _httpClient;

    public const string HydraServerName = "Hydra";
    public const string GenericModel = "AldaTec CGI device";

    public HydraHeaderProbe(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ProbedDevice?> ProbeAsync(string ip, string mac)
    {
        try
        {
            // ResponseHeadersRead completes once headers arrive, so the body isn't buffered, and
            // the response is disposed on exit.
            using var response = await _httpClient.GetAsync($"http://{ip}/", HttpCompletionOption.ResponseHeadersRead);

            var hasHydraHeader = response.Headers.Server.Any(p =>
                p.Product?.Name?.StartsWith(HydraServerName, StringComparison.OrdinalIgnoreCase) == true);

            if (!hasHydraHeader)
            {
                return null;
            }

            return new ProbedDevice(ip, mac, GenericModel, Hostname: "", Sn: "", ModelIsHostnameFallback: false, IdentifiedByOuiOnly: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}

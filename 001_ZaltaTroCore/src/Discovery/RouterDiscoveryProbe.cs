/*
 * Recognises a LuCI or OpenWrt router by requesting /cgi-bin/luci without credentials. It accepts
 * only a 403 reply whose body mentions luci or openwrt in any letter case. A match yields a
 * ProbedDevice with the fixed generic model name and an empty hostname and serial. Any other
 * status, a body without the marker, a transport error or a timeout returns null.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Discovery
{
    public class RouterDiscoveryProbe : IDeviceCgiProbe
    {
        private static readonly Regex LuciMarker =
            new Regex("luci|openwrt", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly HttpClient _httpClient;

        public RouterDiscoveryProbe(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public const string GenericModel = "AldaTec Router";

        public async Task<ProbedDevice> ProbeAsync(string ip, string mac)
        {
            try
            {
                using (var response = await _httpClient.GetAsync($"http://{ip}/cgi-bin/luci"))
                {
                    // Only 403 counts as a hit, so a 200 or a redirect from this path is read as
                    // some other device.
                    if (response.StatusCode != HttpStatusCode.Forbidden)
                        return null;

                    var body = await response.Content.ReadAsStringAsync();
                    if (!LuciMarker.IsMatch(body))
                        return null;

                    return new ProbedDevice(ip, mac, GenericModel, "", "", false, false);
                }
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
        }
    }
}

/*
 * Fetches a system-info JSON document from a router's LuCI web interface. Each GetSystemInfoAsync
 * call first logs in as root with the given password, taking a session cookie from Set-Cookie and
 * a stok token from the Location header. It then sends an authenticated GET that carries the token
 * in the URL path and the cookie in a header. No session is kept between calls, so every poll logs
 * in again. A missing credential throws InvalidOperationException, and a failing info request
 * throws through EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Discovery
{
    public class RouterCgiPollClient : IRouterCgiPollClient
    {
        /// <summary>
        /// Matches only an alphanumeric token after ";stok=", so a Location of
        /// "/cgi-bin/luci/;stok=ab12/admin" yields "ab12".
        /// </summary>
        private static readonly Regex StokRegex = new Regex(";stok=([a-zA-Z0-9]+)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the cookie value up to the next semicolon or whitespace, dropping attributes
        /// such as path.
        /// </summary>
        private static readonly Regex SysauthCookieRegex = new Regex(@"sysauth=([^;\s]+)", RegexOptions.Compiled);

        private readonly HttpClient _httpClient;

        public RouterCgiPollClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<JsonElement> GetSystemInfoAsync(string deviceIp, string password, CancellationToken cancellationToken = default)
        {
            var (stok, sysauth) = await LoginAsync(deviceIp, password, cancellationToken);

            // The token sits inside the path after ";stok=", so the request needs both it and the
            // sysauth cookie from the same login.
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"http://{deviceIp}/cgi-bin/luci/;stok={stok}/api/ZRnetwork/get_sysInfo");
            request.Headers.TryAddWithoutValidation("Cookie", "sysauth=" + sysauth);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var doc = JsonDocument.Parse(body);
            // Clone gives an element that no longer depends on the parsed document's buffers, so
            // the result stays usable after this method returns.
            return doc.RootElement.Clone();
        }

        private async Task<(string Stok, string Sysauth)> LoginAsync(string deviceIp, string password, CancellationToken cancellationToken)
        {
            // POST /cgi-bin/luci -- the reply carries the sysauth cookie
            // and the stok token in its Location header.
            var loginBody = new Dictionary<string, string>
            {
                ["luci_username"] = "root",
                ["luci_password"] = password,
            };
            var content = new FormUrlEncodedContent(loginBody);

            var response = await _httpClient.PostAsync(
                $"http://{deviceIp}/cgi-bin/luci", content, cancellationToken);

            // sysauth lives in a Set-Cookie header.
            string sysauth = null;
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookieValues))
            {
                // The first Set-Cookie value holding sysauth wins; any later ones are ignored.
                foreach (var value in setCookieValues)
                {
                    var match = SysauthCookieRegex.Match(value);
                    if (match.Success)
                    {
                        sysauth = match.Groups[1].Value;
                        break;
                    }
                }
            }

            if (sysauth is null)
            {
                throw new InvalidOperationException(
                    $"Router at {deviceIp} did not return a sysauth cookie -- login failed.");
            }

            // stok lives in the Location header's URL.
            var location = response.Headers.Location?.ToString() ?? "";
            // A missing Location header becomes an empty string, so it fails the match and reaches
            // the throw below instead of a null dereference.
            var stokMatch = StokRegex.Match(location);
            if (!stokMatch.Success)
            {
                throw new InvalidOperationException(
                    $"Router at {deviceIp} did not return a stok token in its Location header -- login failed.");
            }

            return (stokMatch.Groups[1].Value, sysauth);
        }
    }
}

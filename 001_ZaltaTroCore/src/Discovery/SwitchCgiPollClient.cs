using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Reads a managed switch's system info from its sys_sysinfo CGI, sending the username and
/// password as HTTP basic credentials. The JSON reply is returned whole.
/// </summary>
public class SwitchCgiPollClient : ISwitchCgiPollClient
{
    private readonly HttpClient _httpClient;

    public SwitchCgiPollClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// A non-success status (a refused login among them) throws HttpRequestException; a reply
    /// that is not JSON throws JsonException.
    /// </summary>
    public async Task<JsonElement> GetSysInfoAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{deviceIp}/cgi/get.cgi?cmd=sys_sysinfo");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(body);
        // Cloned so the element outlives the document.
        return doc.RootElement.Clone();
    }
}

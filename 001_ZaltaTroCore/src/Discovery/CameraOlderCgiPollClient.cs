using System.Xml.Linq;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Oem and MacAddress are empty when the attribute is absent; the other fields are null.
/// </summary>
public record CameraOlderDeviceInfo(
    string Oem,
    string MacAddress,
    string? Kernel,
    string? Filesystem,
    string? Sn);

public class CameraOlderCgiPollClient : ICameraOlderCgiPollClient
{
    private HttpClient httpClient;

    public CameraOlderCgiPollClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<CameraOlderDeviceInfo> GetDeviceInfoAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default)
    {
        // getinfo needs the uid that getuid returns for these credentials.
        var uid = await GetUidAsync(deviceIp, username, password, cancellationToken);
        return await GetInfoAsync(deviceIp, uid, cancellationToken);
    }

    private async Task<string> GetUidAsync(string deviceIp, string username, string password, CancellationToken cancellationToken)
    {
        // Credentials travel in the query string, escaped so reserved characters survive.
        var url = $"http://{deviceIp}/cgi-bin/getuid?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";
        var response = await httpClient.GetAsync(url, cancellationToken);
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

        // The device reports errors as a <fault> root with a <reason> child. The HTTP status is
        // never checked, so error pages only fail here or in parsing.
        var fault = xml.Root?.Name.LocalName == "fault" ? xml.Root : null;
        if (fault is not null)
        {
            var reason = fault.Element("reason")?.Value ?? "unknown error";
            throw new InvalidOperationException($"getuid failed for {deviceIp}: {reason}");
        }

        // The root's text is taken as the uid whatever the root is named.
        var uid = xml.Root?.Value;
        if (uid is null)
        {
            throw new InvalidOperationException($"getuid response for {deviceIp} had no <uid> value.");
        }

        return uid;
    }

    private async Task<CameraOlderDeviceInfo> GetInfoAsync(string deviceIp, string uid, CancellationToken cancellationToken)
    {
        var url = $"http://{deviceIp}/cgi-bin/getinfo?uid=" + Uri.EscapeDataString(uid);
        var response = await httpClient.GetAsync(url, cancellationToken);
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

        var fault = xml.Root?.Name.LocalName == "fault" ? xml.Root : null;
        if (fault is not null)
        {
            var reason = fault.Element("reason")?.Value ?? "unknown error";
            throw new InvalidOperationException($"getinfo failed for {deviceIp}: {reason}");
        }

        // Any non-fault root is read as the info element; its attributes carry the fields.
        var info = xml.Root ?? throw new InvalidOperationException($"getinfo response for {deviceIp} had no <info> element.");

        return new CameraOlderDeviceInfo(
            Oem: info.Attribute("oem")?.Value ?? "",
            MacAddress: info.Attribute("mac_address")?.Value ?? "",
            Kernel: info.Attribute("kernel")?.Value,
            Filesystem: info.Attribute("filesystem")?.Value,
            Sn: info.Attribute("sn")?.Value);
    }
}

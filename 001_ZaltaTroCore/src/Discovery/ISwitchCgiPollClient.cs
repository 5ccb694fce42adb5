/*
 * Contract for reading a switch's system info as raw JSON.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Discovery;
public interface ISwitchCgiPollClient
{
    Task<JsonElement> GetSysInfoAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default);
}

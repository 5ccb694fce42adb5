/*
 * Contract for reading a router's system info as raw JSON.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Discovery;
public interface IRouterCgiPollClient
{
    Task<JsonElement> GetSystemInfoAsync(string deviceIp, string password, CancellationToken cancellationToken = default);
}

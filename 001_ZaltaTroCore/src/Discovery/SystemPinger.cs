using System.Net.NetworkInformation;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Pings through the operating system's ICMP echo (System.Net.NetworkInformation.Ping).
/// </summary>
public sealed class SystemPinger : IPinger
{
    private readonly int _timeoutMs;

    public SystemPinger(int timeoutMs = 1000)
    {
        _timeoutMs = timeoutMs;
    }

    /// <summary>
    /// Only an echo reply counts; a timeout, an unreachable answer or a host that cannot be
    /// resolved gives false rather than an exception.
    /// </summary>
    public async Task<bool> PingAsync(string ip)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, _timeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch (PingException)
        {
            return false;
        }
    }
}

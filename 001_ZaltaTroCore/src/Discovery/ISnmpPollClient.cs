/*
 * Contract for polling a device's system info over SNMP.
 */
namespace ZaltaTro.Core.Discovery;
public interface ISnmpPollClient
{
    Task<SnmpPollResult> GetSystemInfoAsync(string deviceIp, string community, CancellationToken cancellationToken = default);
}

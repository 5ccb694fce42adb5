/*
 * Runs DNS, STUN and proxy connectivity tests, each returning its own result type; STUN defaults
 * to port 19302.
 */
namespace ZaltaTro.Core.Admin;

public interface IConnectivityClient
{
    Task<DnsTestResult> TestDnsAsync(string hostname, double timeout = 5);
    Task<StunTestResult> TestStunAsync(string stunServer = "", int stunPort = 19302);
    Task<ProxyTestResult> TestProxyAsync(ProxyTestRequest request);
}

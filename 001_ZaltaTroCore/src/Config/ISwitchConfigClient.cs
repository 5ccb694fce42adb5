/*
 * Declares switch calls that all take an int deviceId. Most sections pair a nullable Get*Async
 * read with an Update*Async; Sysinfo, Time, Syslog and Dns updates return the read type, while the
 * others return a dedicated update result. List reads return non-nullable read-only lists, and
 * SaveConfigAsync, GetConfigVersionsAsync and RollbackConfigAsync cover saved versions.
 */
namespace ZaltaTro.Core.Config;

public interface ISwitchConfigClient
{
    /// <summary>
    /// Returns only a Task; unlike most updates here there is no result object to inspect.
    /// </summary>
    Task UpdateConfigAsync(int deviceId, SwitchConfigUpdate update);
    /// <summary>
    /// Reads the stored switch record that UpdateConfigAsync writes.
    /// </summary>
    Task<SwitchConfig> GetConfigAsync(int deviceId);
    Task RebootAsync(int deviceId);
    Task UpdateDeviceInfoAsync(int deviceId, DeviceInfoUpdate update);
    Task<SysinfoResult?> GetSysinfoAsync(int deviceId);
    Task<SysinfoResult?> UpdateSysinfoAsync(int deviceId, SysinfoUpdate update);
    Task<IpConfigResult?> GetIpConfigAsync(int deviceId);
    Task<IReadOnlyList<PortResult>> GetPortsAsync(int deviceId);
    /// <summary>
    /// Reads one port by its int number, while GetPortsAsync returns all of them as a non-nullable
    /// list.
    /// </summary>
    Task<PortResult?> GetPortAsync(int deviceId, int port);
    /// <summary>
    /// Takes no separate port argument, so any port selection travels inside PortUpdate.
    /// </summary>
    Task<PortUpdateResult?> UpdatePortAsync(int deviceId, PortUpdate update);
    Task<LagResult?> GetLagAsync(int deviceId);
    Task<ResourcesResult?> GetResourcesAsync(int deviceId);
    Task<IReadOnlyList<PoePortResult>> GetPoeAsync(int deviceId);
    Task<PoePortResult?> GetPoePortAsync(int deviceId, int port);
    /// <summary>
    /// Like UpdatePortAsync there is no port argument, so the request object carries any port
    /// choice.
    /// </summary>
    Task<PoeUpdateResult?> UpdatePoeAsync(int deviceId, PoePortUpdateRequest update);
    Task<TimeResult?> GetTimeAsync(int deviceId);
    Task<TimeResult?> UpdateTimeAsync(int deviceId, TimeUpdate update);
    Task<LldpResult?> GetLldpAsync(int deviceId);
    Task<LldpUpdateResult?> UpdateLldpAsync(int deviceId, LldpUpdate update);
    Task<StormResult?> GetStormAsync(int deviceId);
    /// <summary>
    /// Per-port storm changes; global storm settings go through UpdateStormGlobalAsync with its own
    /// result types.
    /// </summary>
    Task<StormUpdateResult?> UpdateStormAsync(int deviceId, StormPortUpdate update);
    Task<DhcpSnoopingResult?> GetDhcpSnoopingAsync(int deviceId);
    Task<DhcpSnoopingUpdateResult?> UpdateDhcpSnoopingAsync(int deviceId, DhcpSnoopingUpdate update);
    Task<IReadOnlyList<DhcpSnoopingPortEntry>> GetDhcpSnoopingPortsAsync(int deviceId);
    /// <summary>
    /// Shares DhcpSnoopingUpdateResult with the global update, so callers cannot tell the two apart
    /// by result type.
    /// </summary>
    Task<DhcpSnoopingUpdateResult?> UpdateDhcpSnoopingPortAsync(int deviceId, DhcpSnoopingPortUpdate update);
    Task<StormGlobalResult?> GetStormGlobalAsync(int deviceId);
    Task<StormGlobalUpdateResult?> UpdateStormGlobalAsync(int deviceId, StormGlobalUpdate update);
    Task<StpResult?> GetStpAsync(int deviceId);
    Task<StpUpdateResult?> UpdateStpAsync(int deviceId, StpGlobalUpdate update);
    /// <summary>
    /// Port-level change that shares StpUpdateResult with the global UpdateStpAsync.
    /// </summary>
    Task<StpUpdateResult?> UpdateStpPortAsync(int deviceId, StpPortUpdate update);
    Task<QosResult?> GetQosAsync(int deviceId);
    Task<QosUpdateResult?> UpdateQosAsync(int deviceId, QosGlobalUpdate update);
    Task<QosUpdateResult?> UpdateQosPortAsync(int deviceId, QosPortUpdate update);
    /// <summary>
    /// Global, port and rate Qos updates all return QosUpdateResult.
    /// </summary>
    Task<QosUpdateResult?> UpdateQosRateAsync(int deviceId, QosRateUpdate update);
    Task<SyslogResult?> GetSyslogAsync(int deviceId);
    Task<SyslogResult?> UpdateSyslogAsync(int deviceId, SyslogUpdate update);
    Task<IReadOnlyList<AccountResult>> GetAccountsAsync(int deviceId);
    Task<AccountUpdateResult?> AddAccountAsync(int deviceId, AccountAdd body);
    Task<AccountUpdateResult?> EditAccountAsync(int deviceId, AccountEdit body);
    /// <summary>
    /// Deletes by username string, while add and edit take whole request bodies; all three share
    /// AccountUpdateResult.
    /// </summary>
    Task<AccountUpdateResult?> DeleteAccountAsync(int deviceId, string username);
    Task<IReadOnlyList<VlanMembershipPortResult>> GetVlanMembershipAsync(int deviceId);
    Task<VlanMembershipUpdateResult?> UpdateVlanMembershipAsync(int deviceId, VlanPortUpdate update);
    Task<MacTableResult?> GetMacTableAsync(int deviceId);
    Task<MacAgingUpdateResult?> SetMacAgingAsync(int deviceId, int agingTime);
    Task<PingResult?> PingAsync(int deviceId, PingRequest request);
    Task<DnsResult?> GetDnsAsync(int deviceId);
    Task<DnsResult?> UpdateDnsAsync(int deviceId, DnsUpdate update);
    Task<SwitchDnsResolveResult?> ResolveDnsAsync(int deviceId, SwitchDnsResolveRequest request);
    Task<SwitchProxyTestResult?> ProxyTestAsync(int deviceId, SwitchProxyTestRequest request);
    Task<SaveConfigResult?> SaveConfigAsync(int deviceId);
    Task<IReadOnlyList<ConfigVersionEntry>> GetConfigVersionsAsync(int deviceId);
    /// <summary>
    /// Takes an int versionId; GetConfigVersionsAsync is the only member here returning version
    /// entries.
    /// </summary>
    Task<RollbackResult?> RollbackConfigAsync(int deviceId, int versionId);
}

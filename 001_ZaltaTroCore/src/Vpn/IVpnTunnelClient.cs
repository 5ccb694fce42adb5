/*
 * Manages VPN clients. Creation takes a name, while fetching a config and deleting take an integer
 * client id.
 */
namespace ZaltaTro.Core.Vpn;

public interface IVpnTunnelClient
{
    Task<VpnClient> CreateAsync(string name);

    Task<VpnClientConfig> GetConfigAsync(int clientId);

    Task DeleteAsync(int clientId);

    Task<IReadOnlyList<VpnClient>> ListAsync();
}

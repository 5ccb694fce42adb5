/*
 * Declares per-device VLAN list, create, and delete by int VLAN id.
 */
namespace ZaltaTro.Core.Config;

public interface IVlanConfigClient
{
    Task<IReadOnlyList<Vlan>> GetVlansAsync(int deviceId);
    Task CreateVlanAsync(int deviceId, VlanCreate vlan);
    Task DeleteVlanAsync(int deviceId, int vlanId);
}

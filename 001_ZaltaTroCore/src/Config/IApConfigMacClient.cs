/*
 * Declares MAC-keyed AP configuration: one nullable aggregate read and five section updates, each
 * taking its own typed update object.
 */
namespace ZaltaTro.Core.Config;

public interface IApConfigMacClient
{
    Task<ApConfigMacAll?> GetAllAsync(string mac);
    Task UpdateRadioAsync(string mac, RadioUpdate update);
    Task UpdateSsidAsync(string mac, SsidUpdate update);
    Task UpdateSecurityAsync(string mac, SecurityUpdate update);
    Task UpdateNetworkAsync(string mac, NetworkUpdate update);
    Task UpdateMeshAsync(string mac, MeshUpdate update);
}

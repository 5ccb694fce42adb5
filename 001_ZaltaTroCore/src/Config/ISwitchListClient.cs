/*
 * Declares a switch list read plus per-device PoE summary and VLAN list reads.
 */
namespace ZaltaTro.Core.Config;

public interface ISwitchListClient
{
    Task<IReadOnlyList<SwitchSummary>> GetSwitchesAsync();
    Task<SwitchPoeSummary?> GetPoeAsync(int deviceId);
    Task<IReadOnlyList<SwitchVlanSummary>> GetVlansAsync(int deviceId);
}

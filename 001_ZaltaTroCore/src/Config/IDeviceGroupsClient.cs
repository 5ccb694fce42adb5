/*
 * Declares device group create, read, update and delete by int id, with membership handled by MAC
 * string: AddMembersAsync takes many MACs and returns an int, RemoveMemberAsync takes one.
 */
namespace ZaltaTro.Core.Config;

public interface IDeviceGroupsClient
{
    Task<IReadOnlyList<DeviceGroup>> ListGroupsAsync();
    Task<DeviceGroup?> GetGroupAsync(int groupId);
    Task<DeviceGroup?> CreateGroupAsync(DeviceGroupCreateRequest request);
    Task<DeviceGroup?> UpdateGroupAsync(int groupId, DeviceGroupUpdateRequest request);
    Task DeleteGroupAsync(int groupId);
    Task<int> AddMembersAsync(int groupId, IReadOnlyList<string> deviceMacs);
    Task RemoveMemberAsync(int groupId, string deviceMac);
}

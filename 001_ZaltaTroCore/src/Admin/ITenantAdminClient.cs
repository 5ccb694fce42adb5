/*
 * Handles device sharing inside a tenant, for one device or many at once, plus share lookup and
 * revocation, the caller's tier, user search and all of the caller's shares.
 */
namespace ZaltaTro.Core.Admin;

public interface ITenantAdminClient
{
    Task<IReadOnlyList<DeviceShare>> GetDeviceSharesAsync(int deviceId);
    Task ShareDeviceAsync(int deviceId, ShareRequest request);
    Task<ShareDevicesResult> ShareDevicesAsync(IReadOnlyList<int> deviceIds, ShareRequest request);
    /// <summary>
    /// Revoking needs both the device id and the id of the share on it.
    /// </summary>
    Task RevokeDeviceShareAsync(int deviceId, int shareId);
    Task<TierInfo> GetMyTierAsync();
    Task<IReadOnlyList<TenantUserSuggestion>> SearchTenantUsersAsync(string query);
    Task<IReadOnlyList<TenantShare>> GetAllMySharesAsync();
}

/*
 * Fetches the device models that belong to the calling user.
 */
namespace ZaltaTro.Core.Admin;

public interface IDeviceModelsClient
{
    Task<IReadOnlyList<DeviceModelInfo>> GetMyDeviceModelsAsync();
}

/*
 * Reads the unified device list and pings one device by id.
 */
namespace ZaltaTro.Core.Fleet;

public interface IUnifiedDeviceClient
{
    Task<UnifiedDeviceResult> GetUnifiedDevicesAsync();
    Task<DevicePingResult> PingDeviceAsync(int deviceId);
}

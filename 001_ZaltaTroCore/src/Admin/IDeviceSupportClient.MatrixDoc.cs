/*
 * Fetches the supported-devices matrix in a single asynchronous call.
 */
namespace ZaltaTro.Core.Admin;

public interface IDeviceSupportClient
{
    Task<DeviceSupportMatrix> GetSupportedDevicesAsync();
}

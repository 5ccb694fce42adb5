/*
 * Fetches the list of certified devices in one asynchronous call.
 */
namespace ZaltaTro.Core.Admin;

public interface ICertifiedDevicesClient
{
    Task<IReadOnlyList<CertifiedDeviceInfo>> GetCertifiedDevicesAsync();
}

/*
 * Declares one cancellable device info read from a device IP with credentials.
 */
namespace ZaltaTro.Core.Discovery;

public interface ICameraOlderCgiPollClient
{
    Task<CameraOlderDeviceInfo> GetDeviceInfoAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default);
}

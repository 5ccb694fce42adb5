/*
 * ONVIF device-service calls addressed by service URL: reading device information and setting
 * system time take credentials, while reading system time takes none.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZaltaTro.Core.Surveillance;

public interface IOnvifDeviceClient
{
    Task<OnvifDeviceInfo> GetDeviceInformationAsync(string deviceServiceUrl, string username, string password, CancellationToken cancellationToken = default);
    Task<OnvifSystemDateTime> GetSystemDateAndTimeAsync(string deviceServiceUrl, CancellationToken cancellationToken = default);
    Task SetSystemDateAndTimeAsync(string deviceServiceUrl, string username, string password, OnvifSystemDateTime dateTime, CancellationToken cancellationToken = default);
}

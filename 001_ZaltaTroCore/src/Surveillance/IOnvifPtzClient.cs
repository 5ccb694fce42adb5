/*
 * ONVIF PTZ calls: ContinuousMoveAsync and StopAsync take a profileToken, which
 * GetProfileTokenAsync returns as a string; pan, tilt and zoom velocities are doubles.
 */
using System.Net.Http;

namespace ZaltaTro.Core.Surveillance;

public interface IOnvifPtzClient
{
    Task<string> GetProfileTokenAsync(string deviceServiceUrl, string username, string password, CancellationToken cancellationToken = default);
    Task ContinuousMoveAsync(string deviceServiceUrl, string username, string password, string profileToken,
        double panVelocity, double tiltVelocity, double zoomVelocity, CancellationToken cancellationToken = default);
    Task StopAsync(string deviceServiceUrl, string username, string password, string profileToken, CancellationToken cancellationToken = default);
}

using System.Net.Http;

namespace ZaltaTro.Core.Surveillance;

public interface IOnvifMediaClient
{
    /// <summary>Discovers RTSP stream URI from an ONVIF device. No auth usually needed for media queries on LAN.</summary>
    Task<OnvifStreamUriResult> GetStreamUriAsync(string deviceServiceUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Overload for devices that require authentication for media queries.
    /// </summary>
    Task<OnvifStreamUriResult> GetStreamUriAsync(string deviceServiceUrl, string username, string password, CancellationToken cancellationToken = default);
}

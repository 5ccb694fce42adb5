namespace ZaltaTro.Core.Surveillance;

public interface ILiveViewClient
{
    /// <summary>
    /// Starts a live stream for <paramref name="deviceId"/>.
    /// <paramref name="stream"/> selects which encode the viewer opens:
    /// <c>null</c> resolves to
    /// <see cref="LiveStreamKind.Sub"/> for children of a Verified NVR and
    /// <see cref="LiveStreamKind.Main"/> otherwise; explicit values are
    /// forwarded as <c>?stream=</c>, flowing into the FFmpeg RTSP input the
    /// NVR exposes as <c>ch{N}/sub</c>.
    /// </summary>
    Task<LiveViewStartResult> StartAsync(int deviceId, LiveStreamKind? stream = default);
    /// <summary>
    /// Stop each device that was started, so the backend stream is released.
    /// </summary>
    Task StopAsync(int deviceId);
    /// <summary>
    /// Adds authentication to an HLS URL for players that cannot set headers.
    /// </summary>
    Uri GetAuthenticatedPlaylistUrl(string hlsUrl);
    /// <summary>
    /// The WHEP session must be fetched before its offer is exchanged.
    /// </summary>
    Task<WhepSession> GetWhepSessionAsync(int deviceId);
    Task<WhepExchangeResult> ExchangeWhepOfferAsync(WhepSession session, string offerSdp, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when no token is held.
    /// </summary>
    string? BearerToken { get; }
}

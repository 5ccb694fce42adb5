namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Direct LAN client for a camera's XAI config CGIs (<c>overlay_attr</c> /
/// <c>js_config</c> / <c>get_videomask</c> and their <c>set_</c> twins) - the
/// production GET/SET channel, now exposed by upgraded firmware; the
/// cloud clone re-read stays the
/// fallback for a device still on pre-upgrade firmware. Studio addresses
/// each camera directly at its LAN-local IP, no backend hop.
/// </summary>
public interface ICameraXaiConfigClient
{
    /// <summary>
    /// Credentials go with every call; the client holds no session between calls.
    /// </summary>
    Task<CameraXaiOsd> GetOsdAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default);
    Task SetOsdAsync(string deviceIp, string username, string password, CameraXaiOsd osd, CancellationToken cancellationToken = default);

    Task<CameraXaiMotion> GetMotionAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default);
    Task SetMotionAsync(string deviceIp, string username, string password, CameraXaiMotion motion, CancellationToken cancellationToken = default);

    Task<CameraXaiMask> GetMaskAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default);
    Task SetMaskAsync(string deviceIp, string username, string password, CameraXaiMask mask, CancellationToken cancellationToken = default);
}

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Device Sharing — create shares for a device.
///   POST /api/v1/devices/{deviceId}/share
///   Body : { "shared_with_email": "...", "permission": "...", "expires_at": "...|null" }
/// </summary>
public interface IDeviceSharesClient
{
    /// <summary>
    /// Pass null for expiresAt to create a share with no expiry.
    /// </summary>
    Task<DeviceShareResult> CreateShareAsync(int deviceId, string sharedWithEmail, string permission, DateTime? expiresAt);
}

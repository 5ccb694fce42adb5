namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Reply from POST /api/fleet-devices/register-onvif-camera: the server-minted
/// device id + name. Id-direct, no MAC — the registration endpoint mints the
/// canonical id server-side and returns it here.
/// </summary>
public record RegisterOnvifCameraResult(int DeviceId, string Name);

namespace ZaltaTro.Core.ElectronicMap;

/// <summary>
/// A device pinned on one electronic map. The position is normalized to the map image
/// (0..1 on each axis) so it survives any rendered size. A camera pin may carry the direction
/// it faces and its field of view, both in degrees; null means not set.
/// </summary>
public record ElectronicMapPin(
    int Id,
    int MapId,
    int DeviceId,
    double NormalizedX,
    double NormalizedY,
    double? DirectionDegrees = null,
    double? FovDegrees = null);

namespace ZaltaTro.App.Imaging;

/// <summary>
/// Geometry of a camera pin's field-of-view overlay on the electronic map. Directions are compass
/// bearings in degrees: 0 points up the map (north) and angles grow clockwise, in screen
/// coordinates where y grows downwards.
/// </summary>
public static class FovOverlayGeometry
{
    /// <summary>
    /// The cone as a triangle: the pin itself, then the two edge points at
    /// <paramref name="radius"/> either side of <paramref name="directionDegrees"/>, each half of
    /// <paramref name="fovDegrees"/> away.
    /// </summary>
    public static IReadOnlyList<(double x, double y)> ComputeConeTrianglePoints(
        double originX, double originY, double directionDegrees, double fovDegrees, double radius)
    {
        double half = fovDegrees / 2;
        return new[]
        {
            (originX, originY),
            PointAt(originX, originY, directionDegrees - half, radius),
            PointAt(originX, originY, directionDegrees + half, radius),
        };
    }

    /// <summary>The end of the direction arrow: <paramref name="radius"/> from the pin along the bearing.</summary>
    public static (double x, double y) ComputeDirectionArrowTip(
        double originX, double originY, double directionDegrees, double radius) =>
        PointAt(originX, originY, directionDegrees, radius);

    private static (double x, double y) PointAt(double originX, double originY, double bearingDegrees, double radius)
    {
        double radians = bearingDegrees * Math.PI / 180.0;
        return (originX + radius * Math.Sin(radians), originY - radius * Math.Cos(radians));
    }
}

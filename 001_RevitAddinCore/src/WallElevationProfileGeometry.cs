/*
 * Projects a straight run onto a plane by subtracting each endpoint's signed distance along the
 * unit normal, but only when the run is parallel to the plane. For a zero-length run, a zero
 * normal or a non-parallel run it returns false and passes the endpoints through unchanged.
 */
namespace RevitAddin.Core;

/// <summary>
/// Pure elevation-plane helpers. A run is projected onto the plane only when its direction lies in that plane.
/// </summary>
public static class WallElevationProfileGeometry
{
    public const double ParallelNormalDotTolerance = 0.0001;

    public static bool TryProjectRunToPlane(
        PointXYZ start,
        PointXYZ end,
        PointXYZ planeOrigin,
        PointXYZ planeNormal,
        out PointXYZ projectedStart,
        out PointXYZ projectedEnd)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        var length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        var normalLength = Math.Sqrt(
            (planeNormal.X * planeNormal.X)
            + (planeNormal.Y * planeNormal.Y)
            + (planeNormal.Z * planeNormal.Z));
        // Both lengths are checked here because they are used as divisors just below.
        if (length <= 1e-9 || normalLength <= 1e-9)
        {
            projectedStart = start;
            projectedEnd = end;
            return false;
        }

        var nx = planeNormal.X / normalLength;
        var ny = planeNormal.Y / normalLength;
        var nz = planeNormal.Z / normalLength;
        var runDirectionDot =
            Math.Abs((dx / length * nx) + (dy / length * ny) + (dz / length * nz));
        // The absolute dot of the unit run direction and the unit normal is the cosine of their
        // angle, so any value above 0.0001 means the run crosses the plane and is rejected rather
        // than flattened.
        if (runDirectionDot > ParallelNormalDotTolerance)
        {
            projectedStart = start;
            projectedEnd = end;
            return false;
        }

        var startSignedDistance =
            ((start.X - planeOrigin.X) * nx)
            + ((start.Y - planeOrigin.Y) * ny)
            + ((start.Z - planeOrigin.Z) * nz);
        var endSignedDistance =
            ((end.X - planeOrigin.X) * nx)
            + ((end.Y - planeOrigin.Y) * ny)
            + ((end.Z - planeOrigin.Z) * nz);
        // Example: run (0,0,0)-(10,0,0), normal (0,2,0) and origin (0,5,0) give unit normal
        // (0,1,0) and start distance -5, so the projected run is (0,5,0)-(10,5,0).
        projectedStart = new(
            start.X - (startSignedDistance * nx),
            start.Y - (startSignedDistance * ny),
            start.Z - (startSignedDistance * nz));
        projectedEnd = new(
            end.X - (endSignedDistance * nx),
            end.Y - (endSignedDistance * ny),
            end.Z - (endSignedDistance * nz));
        return true;
    }
}

using System;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Pure identity judgements for shared coordinates, public for diagnostics. A
/// mere survey point whose product is zero cannot state where the project
/// origin lies; not one of the nine values is trusted alone.
/// </summary>
public static class IfcSharedCoordinates
{
    private const double SiteToleranceFeet = 1e-6;
    private const double DirectionTolerance = 1e-9;  // float formatting slack on a unit vector

    /// <summary>
    /// Without a reference direction, an angle of pi still fails: its sine is near zero but its
    /// cosine is negative.
    /// </summary>
    public static bool SiteCarriesProjectPosition(
        double[] location, double[] axis, double[] refDirection,
        double eastWestFeet, double northSouthFeet, double elevationFeet,
        double angleRadians, double unitsPerFoot)
    {
        // Scales the one-millionth-foot tolerance into model units; with unitsPerFoot 304.8 it is
        // 0.0003048.
        double tolerance = SiteToleranceFeet * unitsPerFoot;
        // Short-circuiting keeps the indexing below from running on a location without exactly
        // three values.
        return location.Length == 3
            && Math.Abs(location[0] - eastWestFeet * unitsPerFoot) <= tolerance
            && Math.Abs(location[1] - northSouthFeet * unitsPerFoot) <= tolerance
            && Math.Abs(location[2] - elevationFeet * unitsPerFoot) <= tolerance
            && Upright(axis)
            && Turned(refDirection, angleRadians);
    }

    // An absent axis is the schema default, the IFC vertical. A vertical of
    // minus Z reverses the world and is not the shared frame being asked for.
    private static bool Upright(double[] axis)
        => axis == null || SameDirection(axis, [0.0, 0.0, 1.0]);

    // When the reference direction is present, it must point along the angle.
    // Absent, the angle still states the whole turn and must read as zero.
    private static bool Turned(double[] refDirection, double angleRadians)
        => refDirection is not null
            ? SameDirection(refDirection, [Math.Cos(angleRadians), Math.Sin(angleRadians), 0.0])
            : Math.Abs(Math.Sin(angleRadians)) <= DirectionTolerance && Math.Cos(angleRadians) > 0;

    // Normalize rather than compare raw components, so an axis that
    // numerically restates the vertical (0, 0, 1.0000000236) is acknowledged
    // instead of erasing the coordinates with it.
    private static bool SameDirection(double[] actual, double[] expected)
    {
        var length = Math.Sqrt(actual.Sum(value => value * value));
        // A zero-length vector states no direction, so it fails instead of dividing by zero.
        return actual.Length == 3
            && length > 0
            && actual.Zip(expected, (value, wanted) => Math.Abs(value / length - wanted))
                .All(error => error <= DirectionTolerance);
    }
}

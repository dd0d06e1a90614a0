/*
 * Derives a family's expected plan box in metres and checks a measured instance box against it.
 * DesignBox supplies the expected box, and FromFeet turns a measured box in feet into a metre
 * array ordered minX, minY, maxX, maxY. PlacementFinding compares the two, returning null on a
 * match or an InapplicableIntent that describes both boxes.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

// The family's plan body in metres, design and instance compared with each other.
public static class FamilyPlanBounds
{
    public const string ParamName = "plan_bounds";
    /// <summary>
    /// Half a millimetre, applied separately to each of the four extents.
    /// </summary>
    private const double ToleranceMeters = 0.0005;

    // Declared, else the catalogue dimensions, else nothing.
    public static Wire.FamilyPlanBounds? DesignBox(FamilyType type)
    {
        double width = type.Width?.Value ?? 0;
        double depth = type.Depth?.Value ?? 0;
        // The fallback box puts one corner at the insertion point, so width 0.9 and depth 0.6 give
        // (0, 0) to (0.9, 0.6). A missing or non-positive dimension yields null.
        return type.PlanBounds ?? (width > 0 && depth > 0
            ? new Wire.FamilyPlanBounds { MinX = 0, MinY = 0, MaxX = width, MaxY = depth }
            : null);
    }

    // The same extents along each other, or a finding naming the gap.
    public static InapplicableIntent? PlacementFinding(string name, Wire.FamilyPlanBounds expected, double[] actual)
    {
        static bool Close(double expected, double actual) => Math.Abs(expected - actual) <= ToleranceMeters;
        return Close(expected.MinX, actual[0]) && Close(expected.MinY, actual[1])
            && Close(expected.MaxX, actual[2]) && Close(expected.MaxY, actual[3])
                ? null
                : new InapplicableIntent(name, "create",
                    Describe(expected.MinX, expected.MinY, expected.MaxX, expected.MaxY),
                    Describe(actual[0], actual[1], actual[2], actual[3]),
                    "The picked family's body sits differently around the insertion point. Write "
                    + "family_type.plan_bounds from the measured box, check the instance location " +
                    "against nearby walls, doors and fixtures, and apply again.",
                    "high");
    }

    private static string Describe(double minX, double minY, double maxX, double maxY)
        => FormattableString.Invariant(
            $"FamilyPlanBounds(min_x={minX:0.#####}, min_y={minY:0.#####}, max_x={maxX:0.#####}, max_y={maxY:0.#####})");

    public static double[]? FromFeet(double minX, double minY, double maxX, double maxY)
    {
        double[] measured = [minX, minY, maxX, maxY];
        // NaN or infinite values and empty or inverted boxes give null rather than a degenerate
        // array.
        return measured.All(double.IsFinite) && maxX > minX && maxY > minY
            ? measured.Select(RevitLengthUnits.ToMeters).ToArray()
            : null;
    }
}

namespace RevitAddin.Core;

/// <summary>
/// Which wall ends Revit moved between the design and what it joined.
/// </summary>
public static class WallEndDisplacement
{
    // Sub-millimetre displacement is noise, not a join.
    public const double ToleranceMeters = 0.001;

    /// <summary>The wall ends (0 = start, 1 = end) that moved from the design axis to the built axis, with the
    /// distance moved.</summary>
    /// <param name="arcCenter">The circle centre for an arc wall (movement measured along the circle), or null when
    /// the axis is a line (measured along the design axis).</param>
    public static IReadOnlyList<(int End, double Meters)> Moved(
        PointXYZ designStart,
        PointXYZ designEnd,
        PointXYZ builtStart,
        PointXYZ builtEnd,
        PointXYZ? arcCenter = null)
    {
        // Design length is measured in plan; Z is ignored at both ends.
        var dx = designEnd.X - designStart.X;
        var dy = designEnd.Y - designStart.Y;
        var designLength = Math.Sqrt((dx * dx) + (dy * dy));
        var moved = new List<(int End, double Meters)>();
        foreach (var (end, design, built) in new[]
                 {
                     (0, designStart, builtStart),
                     (1, designEnd, builtEnd)
                 })
        {
            var mx = built.X - design.X;
            var my = built.Y - design.Y;
            // For a line, only movement along the design axis counts. For example, an axis from
            // (0,0) to (10,0) with the built start at (0.5,0.2) gives 0.5 m. When the axis is 1 mm
            // or shorter, plain distance is used instead.
            var meters = arcCenter is { } center
                ? AlongTheCircle(center, design, built)
                : designLength > ToleranceMeters
                    ? Math.Abs((mx * dx) + (my * dy)) / designLength
                    : Math.Sqrt((mx * mx) + (my * my));
            // Exactly 1 mm is not reported.
            if (meters > ToleranceMeters)
            {
                moved.Add((end, meters));
            }
        }

        return moved;
    }

    /// <summary>Ledger detail naming the wall, the end, the move, and the join target when recorded.</summary>
    public static string Describe(string wall, int end, double meters, string? neighbor)
        => $"Revit joined the {(end == 0 ? "start" : "end")} of wall '{wall}' "
            + (neighbor is null ? "" : $"to {neighbor} ")
            + $"and moved it {meters * 1000:0} mm onto that wall's location line. "
            + "Place this end on that wall's location line in the design (land_wall_ends), "
            + "or set its join to not allowed so Revit holds it square.";

    /// <summary>The same correction as a design review finding.</summary>
    public static InapplicableIntent Finding(string wall, int end, double meters, string? neighbor) => new(
        wall,
        "location_line",
        "the design's location line",
        $"Revit moved its {(end == 0 ? "start" : "end")} {meters * 1000:0} mm",
        Describe(wall, end, meters, neighbor),
        "medium",
        meters,
        null,
        null);

    /// <summary>Arc length between the design and built ends around the centre, at the design end's radius.</summary>
    private static double AlongTheCircle(PointXYZ center, PointXYZ design, PointXYZ built)
    {
        var toDesign = Math.Atan2(design.Y - center.Y, design.X - center.X);
        var toBuilt = Math.Atan2(built.Y - center.Y, built.X - center.X);
        // IEEERemainder wraps the angle difference into [-π, π]. For example, 179° to -179°
        // measures 2°, not 358°.
        var delta = Math.Abs(Math.IEEERemainder(toBuilt - toDesign, 2 * Math.PI));
        // The radius comes from the design end, so a radial shift of the built end adds nothing.
        return delta * Math.Sqrt(Math.Pow(design.X - center.X, 2) + Math.Pow(design.Y - center.Y, 2));
    }
}

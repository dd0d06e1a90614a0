namespace RevitAddin.Core;

/// <summary>
/// Which way a roof's rectangular glazing grid's rows run on its native face, and
/// therefore how a requested grid must be stated to Revit.
///
/// Only a flat face is given an orientation: its native U axis is snapped to the
/// nearest quarter turn, and an odd number of quarter turns swaps the U and V
/// axes. A sloped face, and a roof whose native axes are unknown, get the
/// default, which swaps nothing.
/// </summary>
public readonly record struct RoofGlazingOrientation(
    bool Flat,
    bool SwapsAxes,
    // The rotation left over after snapping the native U axis to the nearest
    // quarter turn.
    double AngleRadians)
{
    // The native join condition for this orientation: 4 when the axes are
    // swapped, 3 otherwise.
    public int NativeJoinCondition =>
        SwapsAxes ? 4 : 3;

    // Whether a line requested along U runs along the native U axis.
    public bool MapLineDirection(bool alongU) => alongU != SwapsAxes;

    // Exchanges the requested U and V spacings when the native axes are swapped.
    public SlopedGlazingRequest MapRules(SlopedGlazingRequest request) => SwapsAxes
        ? request with
        {
            USpacingMeters = request.VSpacingMeters,
            VSpacingMeters = request.USpacingMeters,
        }
        : request;

    // Only a horizontal face is a flat placement; its orientation is read from the
    // direction of its native U axis. A sloped face gets the default.
    public static RoofGlazingOrientation Of(RoofGlazingFacePlan face) =>
        Math.Abs(face.Normal.Z - 1) < 1e-8
            ? FlatAt(Math.Atan2(face.UAxis.Y, face.UAxis.X))
            : default;

    // A footprint-only roof has not partitioned any slope, and every face of a group
    // has: the axes are adopted on exactly that basis, so the orientation is judged
    // the same way. A footprint-only roof is read from its first boundary edge. A
    // partitioned roof with no recorded face has no known native axes at all.
    public static RoofGlazingOrientation Of(CreateRoofCommand roof)
    {
        // A single recorded face decides on its own. Two or more faces reach the default, because
        // neither branch applies.
        if (roof.GlazingFaces.Count == 1) return Of(roof.GlazingFaces[0]);
        if (roof.GlazingFaces.Count == 0 &&
            roof.EdgeSlopes.All(edge => !edge.DefinesSlope) &&
            roof.BoundaryMeters.Count > 1)
        {
            // The direction of the first edge. If the two points coincide, Atan2(0, 0) is 0 and
            // the roof reads as unrotated.
            var a = roof.BoundaryMeters[0];
            var b = roof.BoundaryMeters[1];
            return FlatAt(Math.Atan2(b.Y - a.Y, b.X - a.X));
        }

        return default;
    }

    private static RoofGlazingOrientation FlatAt(double angle)
    {
        // Atan2 gives (-π, π], so this is -2..2. Example: 3π/4 is 1.5 quarter turns and rounds to
        // 2, so no swap and -π/4 is left over. Exactly π/4 rounds to 1 and swaps. A negative odd
        // count leaves -1 % 2 = -1, which still counts as odd.
        var quarterTurns = (int)Math.Round(
            angle / (Math.PI / 2), MidpointRounding.AwayFromZero);
        return new RoofGlazingOrientation(
            true, quarterTurns % 2 != 0,
            angle - quarterTurns * (Math.PI / 2));
    }
}

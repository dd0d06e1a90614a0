namespace RevitAddin.Core;

/// <summary>
/// Builds the host frame a face-hosted cladding panel is drawn along over a column face:
/// the arc face of a circular column, or a flat straight face of a rectangular or I-section
/// column whose facing side is verified at a standoff rather than assumed from the endpoint
/// order. Positions go through the column's rotation and location.
/// </summary>
public static class ColumnCladdingSurfacePlan
{
    /// <summary>
    /// The host frame for a panel over the column's <paramref name="face"/>, or <c>null</c> when
    /// the face is neither the column's own circle nor a flat straight face with one consistent
    /// outward side.
    /// </summary>
    public static WallPatchHostFrame? Frame(CreateColumnCommand column, CladdingFaceCurve face)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(face);
        // Rotates a local point by the column's Z rotation, then moves it to the column location.
        // The arc frame keeps Z at 0.0.
        PointXYZ WorldArc(PointXYZ point) => new(
            column.LocationXMeters + (point.X * Math.Cos(column.RotationZRadians)) - (point.Y * Math.Sin(column.RotationZRadians)),
            column.LocationYMeters + (point.X * Math.Sin(column.RotationZRadians)) + (point.Y * Math.Cos(column.RotationZRadians)),
            0.0);
        if (face.PointOnArcMeters is { } arc)
        {
            // An arc face that also carries an ellipse is never framed.
            if (face.EllipseMeters is not null) return null;
            var axis = ElementAxis.ThroughPoint(face.StartMeters, face.EndMeters, arc);
            // Only a round column qualifies: no rectangular width, a positive radius, and an arc
            // whose circle is centred on the local origin with the column's radius, each within
            // 1e-9 m.
            if (column.CrossSectionWidthMeters <= 0.0 && column.CrossSectionRadiusMeters > 0.0
                && axis.TryGetCircle(out var axialCenter, out var axialRadius)
                && Math.Abs(axialCenter.X) <= 1e-9 && Math.Abs(axialCenter.Y) <= 1e-9
                && Math.Abs(axialRadius - column.CrossSectionRadiusMeters) <= 1e-9)
            {
                // The sign of the cross product of (arc − start) and (end − start) gives the side
                // of the chord the arc bulges to. Start (1,0), end (−1,0) and arc (0,1) give 2, so
                // true; an arc point on the chord gives 0, so false.
                var outward = Math.Sign(((arc.X - face.StartMeters.X) * (face.EndMeters.Y - face.StartMeters.Y)) -
                    ((arc.Y - face.StartMeters.Y) * (face.EndMeters.X - face.StartMeters.X)));
                var startWorld = WorldArc(face.StartMeters);
                var endWorld = WorldArc(face.EndMeters);
                return new(startWorld.X, startWorld.Y, endWorld.X, endWorld.Y,
                    0.0, "finish_face_exterior", outward > 0.0, column.BaseElevationMeters,
                    column.BaseOffsetMeters, default, default, WorldArc(arc), null, true);
            }
            return null;
        }
        var dx = face.EndMeters.X - face.StartMeters.X;
        var dy = face.EndMeters.Y - face.StartMeters.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0.0 || face.PointOnArcMeters is not null || face.EllipseMeters is not null
            || Math.Abs(face.StartMeters.Z - face.EndMeters.Z) > 1e-9) return null;
        // Unit normal to the left of start→end.
        var normalX = -dy / length;
        var normalY = dx / length;
        bool? facingPositive = null;
        // Probes near each end and at the middle; the fractions keep the probes off the exact
        // endpoints.
        foreach (var fraction in new[] { 0.0001, 0.5, 0.9999 })
        {
            var x = face.StartMeters.X + (fraction * dx);
            var y = face.StartMeters.Y + (fraction * dy);
            // 1e-7 m standoff on each side. Contains uses strict bounds, so a point exactly on an
            // edge counts as outside.
            var positive = Contains(column, x + (normalX * 1e-7), y + (normalY * 1e-7));
            var negative = Contains(column, x - (normalX * 1e-7), y - (normalY * 1e-7));
            // Material on both sides or on neither means this is not a boundary face there. A
            // change of side along the length rejects the face.
            if (positive == negative || (facingPositive is not null && facingPositive != positive)) return null;
            facingPositive = positive;
        }
        var cosine = Math.Cos(column.RotationZRadians);
        var sine = Math.Sin(column.RotationZRadians);
        PointXY World(PointXYZ point) => new(
            column.LocationXMeters + (point.X * cosine) - (point.Y * sine),
            column.LocationYMeters + (point.X * sine) + (point.Y * cosine));
        var start = World(face.StartMeters);
        var end = World(face.EndMeters);
        // The loop has always set facingPositive by here; it is true when the column lies on the
        // positive-normal side.
        return new(start.X, start.Y, end.X, end.Y, 0.0, "finish_face_exterior",
            facingPositive.GetValueOrDefault(), column.BaseElevationMeters, column.BaseOffsetMeters,
            default, default, null, null, true);
    }

    private static bool Contains(CreateColumnCommand column, double x, double y)
    {
        // Only an I-section without a web fillet is tested by shape: inside the outer box, and
        // either in the web or in a flange band. A filleted I-section is false everywhere, so its
        // faces get no frame.
        if (column.ISection is { WebFilletMeters: 0 } section)
            return Math.Abs(x) < section.WidthMeters / 2.0 && Math.Abs(y) < section.DepthMeters / 2.0
                && (Math.Abs(x) < section.WebThicknessMeters / 2.0
                    || Math.Abs(y) > (section.DepthMeters / 2.0) - section.FlangeThicknessMeters);
        return column.ISection is null && column.CrossSectionWidthMeters > 0.0
            && column.CrossSectionDepthMeters > 0.0
            && Math.Abs(x) < column.CrossSectionWidthMeters / 2.0
            && Math.Abs(y) < column.CrossSectionDepthMeters / 2.0;
    }
}

namespace RevitAddin;

using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

// The circular-wall leg of the cladding geometry readback: a basic wall on a horizontal arc is
// measured from its arc, bounding box and width in Revit feet, converted to meters, and planned
// by the circular cladding surface plan.
internal static class RevitCircularCladdingGeometry
{
    internal static WallCladdingPatchSpec? Measure(
        Wall wall,
        Element? hostElement,
        WallPatchHostFrame host,
        WallCladdingPatchSpec source,
        out CladdingBodyRefusal? bodyRefusal)
    {
        // Null on both the not-this-wall return and success; set only when the sector is refused.
        bodyRefusal = null;
        // only a basic wall on an arc in a horizontal plane, with a bounding box, is measured here
        if (wall.WallType.Kind != WallKind.Basic
            || wall.Location is not LocationCurve { Curve: Arc arc }
            || wall.get_BoundingBox(null) is not { } box
            || Math.Abs(Math.Abs(arc.Normal.Z) - 1.0) > 1e-9)
        {
            // Null with no refusal means the wall is not one for this leg.
            return null;
        }
        // Refused walls never reach the plan.
        if (SectorSolidRefusal(wall, hostElement, arc, box) is { } sectorRefusal)
        {
            bodyRefusal = sectorRefusal;
            return null;
        }

        var start = arc.GetEndPoint(0);
        var end = arc.GetEndPoint(1);
        // The point at mid-parameter of the arc, not the arc's center, is passed on with Z set to
        // 0.
        var center = arc.Evaluate(0.5, normalized: true);
        // The base is the box's lowest Z and the height is its Z span, both converted from feet.
        return CircularCladdingSurfacePlan.Measure(
            new CreateWallCommand(
                "measured",
                M(start.X),
                M(start.Y),
                M(end.X),
                M(end.Y),
                M(box.Min.Z),
                M(box.Max.Z - box.Min.Z),
                M(wall.Width),
                false,
                source.Face,
                default,
                false,
                0,
                0,
                "wall_centerline",
                null,
                true,
                null,
                true,
                "",
                "",
                double.NaN,
                null,
                default,
                default,
                default,
                double.NaN,
                new PointXYZ(M(center.X), M(center.Y), 0.0),
                null,
                default,
                null,
                null,
                ""),
            host,
            source);
    }

    private static double M(double feet) => RevitLengthUnits.ToMeters(feet);

    // A sector whose radius does not exceed half the wall's width, or with no height, is refused
    // outright; otherwise the sector's extruded solid is matched against the wall's body.
    // Caller: `Measure` after the arc and box gates.
    private static CladdingBodyRefusal? SectorSolidRefusal(
        Wall wall,
        Element? host,
        Arc axis,
        BoundingBoxXYZ bounds)
    {
        // With radius at or under half the width, the inner radius is zero or less. For example,
        // radius 0.5 ft and width 1 ft give no ring to build.
        if (axis.Radius <= wall.Width / 2.0 || bounds.Max.Z <= bounds.Min.Z)
        {
            Log.Warning(
                "cladding body readback refused patch={PatchId} host={HostId} stage=sector_shape radiusFt={Radius} widthFt={Width} heightFt={Height}",
                wall.Id.Value,
                host?.Id.Value,
                axis.Radius,
                wall.Width,
                bounds.Max.Z - bounds.Min.Z);
            return CladdingBodyRefusal.NotASector(
                axis.Radius,
                wall.Width,
                bounds.Max.Z - bounds.Min.Z);
        }
        // For example, radius 10 ft and width 1 ft give inner 9.5 ft and outer 10.5 ft.
        var inner = axis.Radius - wall.Width / 2;
        var outer = axis.Radius + wall.Width / 2;
        XYZ corner(double station, double radius)
        {
            // Unit direction from the center to the arc point at this station, scaled to the
            // radius, placed at the box's base.
            var normal = (axis.Evaluate(station, normalized: true) - axis.Center).Normalize() * radius;
            return new(axis.Center.X + normal.X, axis.Center.Y + normal.Y, bounds.Min.Z);
        }
        // Handed over as a function rather than a built solid.
        Solid solid()
        {
            using CurveLoop profile = new();
            // The loop must close in order: outer arc start to end, radial line in, inner arc
            // back, then a radial line out to the start.
            profile.Append(Arc.Create(corner(0, outer), corner(1, outer), corner(0.5, outer)));
            profile.Append(Line.CreateBound(corner(1, outer), corner(1, inner)));
            profile.Append(Arc.Create(corner(1, inner), corner(0, inner), corner(0.5, inner)));
            profile.Append(Line.CreateBound(corner(0, inner), corner(0, outer)));
            // Extruded straight up by the box's height from its base.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new CurveLoop[] { profile },
                XYZ.BasisZ,
                bounds.Max.Z - bounds.Min.Z);
        }
        return RevitCladdingBodyMatch.Refusal(wall, host, solid);
    }
}

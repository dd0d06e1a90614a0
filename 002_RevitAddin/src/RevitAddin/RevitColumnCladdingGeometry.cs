/*
 * Matches a column's cladding face curve, given in the column's local meters, to a real face of
 * the column's solid geometry, and turns it into a wall-patch host frame in document meters.
 * ReadFrame sends arc faces to ReadCircularFrame and handles straight faces itself. Both map the
 * curve through the instance transform, probe it at the FaceStations at the column's mid-height,
 * and accept the first planar or cylindrical face that every probe lands on. Solids flattens
 * nested instance geometry for both searches, and a wrong category, missing geometry or no match
 * yields null rather than an error.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitColumnCladdingGeometry
{
    /// <summary>
    /// Fractions along the face curve used as probes; the outer two sit just inside 0 and 1 rather
    /// than exactly on the ends.
    /// </summary>
    private static readonly double[] FaceStations = [0.0001, 0.5, 0.9999];

    internal static WallPatchHostFrame? ReadFrame(FamilyInstance column, CladdingFaceCurve face)
    {
        // Document-coordinate placement.
        if (face.PointOnArcMeters is not null && face.EllipseMeters is null)
        {
            // Revit argument or invalid-operation exceptions from the arc search, such as from
            // Arc.Create on unusable points, become null like any other mismatch.
            try
            {
                return ReadCircularFrame(column, face);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
                or Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        var category = column.Category?.Id.Value;
        // Only straight faces reach this point; an ellipse, or an arc that also carries an
        // ellipse, gets no frame.
        if (category is not ((long)BuiltInCategory.OST_StructuralColumns
                or (long)BuiltInCategory.OST_Columns)
            || face.PointOnArcMeters is not null || face.EllipseMeters is not null)
        {
            return null;
        }

        // Passing null asks for the model bounding box rather than one tied to a view; only its
        // mid-height is used.
        var document = column.get_BoundingBox(null);
        if (document is null)
        {
            return null;
        }

        var transform = column.GetTransform();
        // Local points are in meters with Z dropped to 0; they become feet, Revit's internal unit,
        // and then document coordinates through the instance transform.
        XYZ Ctx(PointXYZ point) => transform.OfPoint(new XYZ(
            RevitLengthUnits.ToFeet(point.X),
            RevitLengthUnits.ToFeet(point.Y),
            0));
        var start = Ctx(face.StartMeters);
        var end = Ctx(face.EndMeters);
        var run = end - start;
        // A zero-length or sloped run cannot describe a vertical planar face; the tolerances here
        // are in feet.
        if (run.GetLength() <= 0 || Math.Abs(run.Z) > 1e-7)
        {
            return null;
        }

        var direction = run.Normalize();
        // Z × direction is the left-hand normal of the run: a run along +X gives outward +Y.
        var outward = XYZ.BasisZ.CrossProduct(direction);
        var z = (document.Min.Z + document.Max.Z) / 2;
        foreach (var solid in Solids(column.get_Geometry(new Options())))
        {
            foreach (Face raw in solid.Faces)
            {
                // A face qualifies when it is vertical, all three probes project onto it inside
                // its boundary, and its normal is parallel to outward in either sense; |cos| ≥
                // 0.999999 allows about 0.08 degrees.
                if (raw is not PlanarFace plane
                    || Math.Abs(plane.FaceNormal.Z) > 1e-7
                    || !FaceStations.All(station => SameFace(plane, start + run * station, z))
                    || Math.Abs(outward.DotProduct(plane.FaceNormal)) < 0.999_999)
                {
                    continue;
                }

                // The first qualifying face wins; Flipped is true when its normal opposes outward,
                // e.g. a run along +X on a face with normal −Y.
                return new WallPatchHostFrame(
                    RevitLengthUnits.ToMeters(start.X),
                    RevitLengthUnits.ToMeters(start.Y),
                    RevitLengthUnits.ToMeters(end.X),
                    RevitLengthUnits.ToMeters(end.Y),
                    ThicknessMeters: 0,
                    LocationLineRef: "finish_face_exterior",
                    Flipped: outward.DotProduct(plane.FaceNormal) < 0,
                    // Math: JOIN-MOD
                    // Math: CLAD-COLUMN-ORIGIN
                    // IfcLocalPlacement composes every ancestor placement into
                    // document coordinates (see RevitWallJoinMath.Additions),
                    // so the column's own heights are document heights too.
                    BaseElevationMeters: RevitLengthUnits.ToMeters(transform.Origin.Z),
                    BaseOffsetMeters: 0,
                    IsColumnFace: true);
            }
        }

        return null;
    }

    private static WallPatchHostFrame? ReadCircularFrame(FamilyInstance column, CladdingFaceCurve face)
    {
        if (column.Category?.Id.Value is not ((long)BuiltInCategory.OST_StructuralColumns
                or (long)BuiltInCategory.OST_Columns)
            || face.PointOnArcMeters is not { } pointOnArc)
        {
            return null;
        }

        var document = column.get_BoundingBox(null);
        if (document is null)
        {
            return null;
        }

        var transform = column.GetTransform();
        XYZ Ctx(PointXYZ p) => transform.OfPoint(new XYZ(
            RevitLengthUnits.ToFeet(p.X),
            RevitLengthUnits.ToFeet(p.Y),
            0));
        var start = Ctx(face.StartMeters);
        var end = Ctx(face.EndMeters);
        var middle = Ctx(pointOnArc);
        // The transform can tilt the points out of one level plane, and the arc must stay
        // horizontal to match a vertical cylinder.
        if (Math.Abs(start.Z - middle.Z) > 1e-7
            || Math.Abs(start.Z - end.Z) > 1e-7)
        {
            return null;
        }

        // The arc runs from start to end through middle; its center and radius define the cylinder
        // being sought, and it is disposed when the method returns.
        using var axis = Arc.Create(start, end, middle);
        var z = (document.Min.Z + document.Max.Z) / 2;
        foreach (var solid in Solids(column.get_Geometry(new Options())))
        {
            foreach (Face raw in solid.Faces)
            {
                // A candidate needs a vertical axis, an origin over the arc center and both radius
                // vectors equal to the arc radius, all within 1e-6 feet, and every probe must land
                // on its outer side.
                if (raw is not CylindricalFace cylinder
                    || Math.Abs(Math.Abs(cylinder.Axis.Z) - 1) > 1e-7
                    || Math.Abs(cylinder.Origin.X - axis.Center.X) > 1e-6
                    || Math.Abs(cylinder.Origin.Y - axis.Center.Y) > 1e-6
                    || Math.Abs(cylinder.get_Radius(0).GetLength() - axis.Radius) > 1e-6
                    || Math.Abs(cylinder.get_Radius(1).GetLength() - axis.Radius) > 1e-6
                    || !FaceStations.All(station => SameCylinder(cylinder, axis, station, z)))
                {
                    continue;
                }

                // Z of (middle − start) × (end − start): start (0,0), end (2,0), middle (1,−1)
                // gives 2 > 0, so an arc bulging right of the chord is flipped; middle (1,1) gives
                // −2 and is not.
                var curveArea = (middle.X - start.X) * (end.Y - start.Y) - (middle.Y - start.Y) * (end.X - start.X);
                return new WallPatchHostFrame(
                    RevitLengthUnits.ToMeters(start.X),
                    RevitLengthUnits.ToMeters(start.Y),
                    RevitLengthUnits.ToMeters(end.X),
                    RevitLengthUnits.ToMeters(end.Y),
                    ThicknessMeters: 0,
                    LocationLineRef: "finish_face_exterior",
                    Flipped: curveArea > 0,
                    BaseElevationMeters: RevitLengthUnits.ToMeters(transform.Origin.Z),
                    BaseOffsetMeters: 0,
                    PointOnArcMeters: new PointXYZ(
                        RevitLengthUnits.ToMeters(middle.X),
                        RevitLengthUnits.ToMeters(middle.Y),
                        0),
                    IsColumnFace: true);
            }
        }

        return null;
    }

    private static bool SameFace(PlanarFace plane, XYZ point, double z)
    {
        // The probe is lifted to the column's mid-height so it meets the face's extent; a hit
        // needs a projection within 1e-6 feet that also falls inside the face's UV boundary.
        var result = plane.Project(new XYZ(point.X, point.Y, z));
        return result is not null
            && result.Distance <= 1e-6
            && plane.IsInside(result.UVPoint);
    }

    private static bool SameCylinder(CylindricalFace cylinder, Arc axis, double station, double z)
    {
        // Passing true makes the station a normalized parameter, so 0.5 is the arc's midpoint.
        var point = axis.Evaluate(station, true);
        var result = cylinder.Project(new XYZ(point.X, point.Y, z));
        // The surface normal must point away from the arc center, which rejects a concave face of
        // the same radius.
        return result is not null
            && result.Distance <= 1e-6
            && cylinder.IsInside(result.UVPoint)
            && cylinder.ComputeNormal(result.UVPoint).DotProduct(
                new XYZ(point.X - axis.Center.X, point.Y - axis.Center.Y, 0)) > 0;
    }

    /// <summary>
    /// Walks the geometry depth-first, yielding solids with positive volume and descending into
    /// instances; curves, empty solids and other items are skipped, and null geometry yields
    /// nothing.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement? geometry)
    {
        if (geometry is null)
        {
            yield break;
        }

        foreach (var item in geometry)
        {
            if (item is Solid { Volume: > 0 } solid)
            {
                yield return solid;
            }
            else if (item is GeometryInstance instance)
            {
                // GetInstanceGeometry returns the nested geometry already placed by the instance
                // transform, so its faces share the document coordinates of the probes.
                foreach (var nested in Solids(instance.GetInstanceGeometry()))
                {
                    yield return nested;
                }
            }
        }
    }
}

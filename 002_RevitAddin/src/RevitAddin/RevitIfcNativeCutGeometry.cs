/*
 * Turns a Revit closed planar loop of bound lines and arcs into an IfcExtrudedAreaSolid. The
 * solid's placement sits on the profile plane, moved along the cut direction by start. Its Axis
 * and RefDirection are the plane's normal and X vector, passed through the local transform.
 * Boundary rewrites the loop as a composite curve in plane-relative 2D coordinates. The extrusion
 * direction is expressed in that same plane frame, and every length is multiplied by unitsPerFoot.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace RevitAddin;

internal static class RevitIfcNativeCutGeometry
{
    internal static IFCAnyHandle Create(
        IFCFile file,
        CurveLoop profile,
        XYZ direction,
        double start,
        double depth,
        Transform local,
        double unitsPerFoot)
    {
        if (profile.IsOpen() || !profile.HasPlane() || profile.Any(curve => curve is not (Line or Arc) || !curve.IsBound))
            throw new InvalidOperationException("The native wall cut is not a closed planar line/arc profile.");

        var plane = profile.GetPlane();
        var unit = direction.Normalize();
        // The direction is normalized first, so the threshold applies to the cosine between
        // direction and normal. A direction lying in the plane would sweep no volume.
        if (Math.Abs(unit.DotProduct(plane.Normal)) < 1e-9)
            throw new InvalidOperationException("The native wall cut direction is parallel to its profile.");

        var axes = file.CreateInstance("IfcAxis2Placement3D");
        // Scaling happens before local.OfPoint. Example: origin (1,0,0), unit (0,0,1), start 2 and
        // unitsPerFoot 304.8 give (304.8,0,609.6) before the transform.
        axes.SetAttribute("Location", Point(file, local.OfPoint((plane.Origin + unit * start) * unitsPerFoot)));
        axes.SetAttribute("Axis", Direction(file, local.OfVector(plane.Normal)));
        axes.SetAttribute("RefDirection", Direction(file, local.OfVector(plane.XVec)));

        var area = file.CreateInstance("IfcArbitraryClosedProfileDef");
        area.SetAttribute("ProfileType", IFCData.CreateEnumeration("AREA"));
        area.SetAttribute("OuterCurve", Boundary(file, profile, plane, unitsPerFoot));
        var solid = file.CreateInstance("IfcExtrudedAreaSolid");
        solid.SetAttribute("SweptArea", area);
        solid.SetAttribute("Position", axes);
        // IFC reads ExtrudedDirection in the Position frame, so the world direction is projected
        // onto XVec, YVec and Normal. A direction equal to the normal becomes (0,0,1). A 45° tilt
        // toward XVec becomes about (0.707,0,0.707).
        solid.SetAttribute("ExtrudedDirection", Direction(file, new XYZ(
            unit.DotProduct(plane.XVec),
            unit.DotProduct(plane.YVec),
            unit.DotProduct(plane.Normal))));
        solid.SetAttribute("Depth", depth * unitsPerFoot);
        return solid;
    }

    private static IFCAnyHandle Boundary(IFCFile file, CurveLoop profile, Plane plane, double scale)
    {
        // Coordinates are measured from the plane origin, where the solid's placement also sits.
        // Example: origin + 2·XVec + 1·YVec at scale 304.8 gives (609.6, 304.8).
        double[] Coordinates(XYZ point)
        {
            var delta = point - plane.Origin;
            return [
                delta.DotProduct(plane.XVec) * scale,
                delta.DotProduct(plane.YVec) * scale
            ];
        }
        IFCAnyHandle P(XYZ point) => Point2(file, Coordinates(point));

        var curves = new List<IFCAnyHandle>();
        foreach (var curve in profile)
        {
            IFCAnyHandle basis;
            if (curve is Line line)
            {
                basis = file.CreateInstance("IfcPolyline");
                basis.SetAttribute("Points", new List<IFCAnyHandle> {
                    P(line.GetEndPoint(0)),
                    P(line.GetEndPoint(1))
                });
            }
            else
            {
                // Arcs become a circle with the same center, radius and start axis in plane terms,
                // trimmed at the two arc endpoints.
                var arc = (Arc)curve;
                var placement = file.CreateInstance("IfcAxis2Placement2D");
                placement.SetAttribute("Location", P(arc.Center));
                var reference = file.CreateInstance("IfcDirection");
                reference.SetAttribute("DirectionRatios", new List<double> {
                    arc.XDirection.DotProduct(plane.XVec),
                    arc.XDirection.DotProduct(plane.YVec)
                });
                placement.SetAttribute("RefDirection", reference);
                var circle = file.CreateInstance("IfcCircle");
                circle.SetAttribute("Position", placement);
                circle.SetAttribute("Radius", arc.Radius * scale);
                basis = file.CreateInstance("IfcTrimmedCurve");
                basis.SetAttribute("BasisCurve", circle);
                basis.SetAttribute("Trim1", new HashSet<IFCAnyHandle> { P(arc.GetEndPoint(0)) });
                basis.SetAttribute("Trim2", new HashSet<IFCAnyHandle> { P(arc.GetEndPoint(1)) });
                // True when the arc's normal agrees with the plane normal, so the trim runs from
                // end 0 to end 1 in the arc's own turning direction.
                basis.SetAttribute("SenseAgreement", arc.Normal.DotProduct(plane.Normal) > 0);
                // CARTESIAN marks the point trims, not parameters, as authoritative.
                basis.SetAttribute("MasterRepresentation", IFCData.CreateEnumeration("CARTESIAN"));
            }
            var segment = file.CreateInstance("IfcCompositeCurveSegment");
            segment.SetAttribute("ParentCurve", basis);
            segment.SetAttribute("Transition", IFCData.CreateEnumeration("CONTINUOUS"));
            // Each segment keeps its curve's own orientation, so the loop's curve order defines
            // the boundary's direction.
            segment.SetAttribute("SameSense", true);
            curves.Add(segment);
        }
        var boundary = file.CreateInstance("IfcCompositeCurve");
        boundary.SetAttribute("Segments", (IList<IFCAnyHandle>)curves);
        boundary.SetAttribute("SelfIntersect", IFCData.CreateLogical(IFCLogical.False));
        return boundary;
    }

    private static IFCAnyHandle Point2(IFCFile file, double[] values)
    {
        var point = file.CreateInstance("IfcCartesianPoint");
        // The array length decides whether the point is 2D or 3D.
        point.SetAttribute("Coordinates", (IList<double>)values);
        return point;
    }

    private static IFCAnyHandle Point(IFCFile file, XYZ point)
        => Point2(file, [point.X, point.Y, point.Z]);

    private static IFCAnyHandle Direction(IFCFile file, XYZ vector)
    {
        var direction = file.CreateInstance("IfcDirection");
        direction.SetAttribute("DirectionRatios", new List<double> { vector.X, vector.Y, vector.Z });
        return direction;
    }
}

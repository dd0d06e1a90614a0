/*
 * Derives the geometry of an IfcOpeningElement cut through a curved wall. Band reads the wall's
 * inner and outer radii from vertical cylindrical faces centred on the wall's location arc. Sweep
 * combines that band with the opening profile and a horizontal sweep direction to find where the
 * cut starts along the direction and how far it must run. Geometry that does not qualify raises
 * InvalidOperationException instead of producing a guess.
 */
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>Native geometry facts for one curved-wall IFC IfcOpeningElement.</summary>
internal static class RevitCurvedWallNativeCut
{
    internal static (double InnerRadius, double OuterRadius) Band(Wall host)
    {
        Arc axis = (Arc)((LocationCurve)host.Location).Curve;
        // Keeps faces with a vertical axis (within 1e-9) whose origin matches the arc centre in
        // plan (within 1e-6), then measures each radius at parameter 0.
        double[] radii = host.get_Geometry(new Options()).OfType<Solid>().SelectMany(solid => solid.Faces.Cast<Face>())
            .OfType<CylindricalFace>().Where(face => Math.Abs(Math.Abs(face.Axis.Z) - 1) < 1e-9
                && Math.Abs(face.Origin.X - axis.Center.X) < 1e-6 && Math.Abs(face.Origin.Y - axis.Center.Y) < 1e-6)
            .Select(face => face.get_Radius(0).GetLength()).ToArray();
        // At least two distinct radii are required; extra coaxial faces are tolerated because only
        // the minimum and maximum are kept.
        if (radii.Length < 2 || radii.Min() >= radii.Max())
            throw Refuse("The curved native host has no readable inner and outer cylindrical faces.");
        return (radii.Min(), radii.Max());
    }

    internal static (double CenterLocation, double Thickness) Sweep(
        Wall host, FamilyInstance insert, CurveLoop profile, XYZ direction, (double InnerRadius, double OuterRadius) band)
    {
        Arc axis = (Arc)((LocationCurve)host.Location).Curve;
        Plane plane = profile.GetPlane(); XYZ unit = direction.Normalize();
        // The direction must be horizontal and parallel to the profile normal, the wall axis must
        // be vertical, and the insert must have a point location.
        if (unit.Z is < -1e-9 or > 1e-9 || Math.Abs(Math.Abs(unit.DotProduct(plane.Normal)) - 1) > 1e-9
            || Math.Abs(Math.Abs(axis.Normal.Z) - 1) > 1e-9 || insert.Location is not LocationPoint location)
            throw Refuse("The live native cut has no qualified horizontal sweep.");
        // The horizontal tangent is perpendicular to the sweep, and each extent is a signed offset
        // from the wall centre along it.
        XYZ tangent = XYZ.BasisZ.CrossProduct(unit);
        List<double> extents = [];
        foreach (Curve item in profile)
        {
            Double(item.GetEndPoint(0)); Double(item.GetEndPoint(1));
            if (item is Arc arc)
            {
                // The arc's tangent coordinate r(cosθ·X·t + sinθ·Y·t) peaks at this angle and
                // bottoms out π later, so those interior points are added when they lie on the
                // arc.
                double angle0 = Math.Atan2(arc.YDirection.DotProduct(tangent), arc.XDirection.DotProduct(tangent));
                double low = arc.GetEndParameter(0), high = arc.GetEndParameter(1);
                foreach (double offset in new[] { angle0, angle0 + Math.PI })
                {
                    // Moves the angle by whole turns to the first value at or above low. Example:
                    // offset −1, low 3 gives ceil(4/2π)=1, so the candidate is about 5.283.
                    double candidate = offset + 2 * Math.PI * Math.Ceiling((low - offset) / (2 * Math.PI));
                    if (candidate <= high) Double(arc.Evaluate(candidate, false));
                }
            }
            else if (item is not Line) throw Refuse("The native cut profile contains an unsupported curve.");
        }
        double minimum = extents.Min(), maximum = extents.Max();
        double requiredDepth = Math.Max(Math.Abs(minimum), Math.Abs(maximum));
        // Clearance is zero when the profile straddles the centre line; otherwise it is the
        // nearest lateral reach.
        double requiredClearance = minimum <= 0 && maximum >= 0 ? 0 : Math.Min(Math.Abs(minimum), Math.Abs(maximum));
        if (requiredDepth >= band.InnerRadius)
            throw Refuse("The native cut is too broad to isolate one curved-wall branch.");
        double side = Math.Sign((location.Point - axis.Center).DotProduct(unit));
        if (side == 0) throw Refuse("The native insert does not identify a curved-wall branch.");
        // The cut starts where a line at lateral offset requiredDepth meets the inner circle.
        // Example: inner 10, outer 11, depth 6, clearance 0 gives start 8, end 11 and thickness 3.
        double start = side * Math.Sqrt(band.InnerRadius * band.InnerRadius - requiredDepth * requiredDepth);
        double end = side * Math.Sqrt(band.OuterRadius * band.OuterRadius - requiredClearance * requiredClearance);
        double origin = (plane.Origin - axis.Center).DotProduct(unit);
        // The start is measured from the profile plane, and the sweep is padded by 0.00001 at each
        // end.
        return (Math.Min(start, end) - origin - 0.00001, Math.Abs(end - start) + 0.00002);

        void Double(XYZ point) => extents.Add((point - axis.Center).DotProduct(tangent));
    }

    private static InvalidOperationException Refuse(string reason)
        => new("Curved-wall IFC void projection requires review: " + reason);
}

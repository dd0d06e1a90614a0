// Stand-in for Revit's API (Autodesk.Revit.DB): a plane with an origin and an orthonormal basis.
namespace Autodesk.Revit.DB;

public partial class Plane : GeometryObject
{
    private Plane(XYZ origin, XYZ xVec, XYZ yVec)
    {
        Origin = origin;
        XVec = xVec.Normalize();
        YVec = yVec.Normalize();
    }

    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
    public XYZ Normal => XVec.CrossProduct(YVec).Normalize();

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero.");
        XYZ n = normal.Normalize();
        XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : n.CrossProduct(XYZ.BasisX).CrossProduct(n).Normalize();
        if (Math.Abs(n.Z) >= 0.9) x = XYZ.BasisY.CrossProduct(n).Normalize();
        XYZ y = n.CrossProduct(x);
        return new Plane(origin, x, y);
    }

    public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
    {
        // Non-unit basis vectors are accepted and normalized, whereas Revit throws unless both are
        // of unit length.
        if (Math.Abs(basisX.Normalize().DotProduct(basisY.Normalize())) > 1e-9)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The basis vectors must be perpendicular.");
        return new Plane(origin, basisX, basisY);
    }

    public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
    {
        XYZ normal = (point2 - point1).CrossProduct(point3 - point1);
        if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points lie on a line.");
        XYZ x = (point2 - point1).Normalize();
        return new Plane(point1, x, normal.Normalize().CrossProduct(x));
    }

    public void Project(XYZ point, out UV uv, out double distance)
    {
        XYZ d = point - Origin;
        uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
        distance = Math.Abs(d.DotProduct(Normal));
    }

    internal double SignedDistanceTo(XYZ point) => (point - Origin).DotProduct(Normal);
}

// Stand-in for Revit's IFC exporter utilities (Autodesk.Revit.DB.IFC.ExporterIFCUtils): the cutout an insert makes in its host wall.
namespace Autodesk.Revit.DB.IFC;

public partial class ExporterIFCUtils
{
    /// <summary>
    /// The insert's cut as a rectangle (the symbol's width by height, from the sill) centred on the
    /// insert's point, in the vertical plane across the wall; <paramref name="cutDir"/> is the wall's
    /// normal there (radial for an arc wall). Null when the insert has no point or its host no curve.
    /// </summary>
    public static CurveLoop? GetInstanceCutoutFromWall(Document document, Element wallElement, FamilyInstance instance, out XYZ? cutDir)
    {
        ArgumentNullException.ThrowIfNull(document);
        cutDir = null;
        if (instance.Location is not LocationPoint { Point: { } point } || wallElement.Location is not LocationCurve { Curve: { } curve })
            return null;
        XYZ normal;
        if (curve is Arc arc)
        {
            XYZ radial = new XYZ(point.X - arc.Center.X, point.Y - arc.Center.Y, 0);
            if (radial.IsZeroLength()) return null;
            normal = radial.Normalize();
        }
        else
        {
            XYZ along = curve.GetEndPoint(1) - curve.GetEndPoint(0);
            normal = XYZ.BasisZ.CrossProduct(along).Normalize();
        }
        XYZ across = XYZ.BasisZ.CrossProduct(normal).Normalize();
        double width = instance.Symbol.Size("Width", 3.0), height = instance.Symbol.Size("Height", 7.0);
        double sill = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0.0;
        XYZ bottom = new XYZ(point.X, point.Y, point.Z + sill);
        XYZ a = bottom - across * (width / 2), b = bottom + across * (width / 2);
        XYZ c = b + XYZ.BasisZ * height, d = a + XYZ.BasisZ * height;
        cutDir = normal;
        return CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
    }
}

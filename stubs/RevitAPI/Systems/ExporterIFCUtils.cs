// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.ExporterIFCUtils): the cutout an insert makes in its
// wall, computed from the insert's extent on the wall's exterior face and the wall's thickness.
namespace Autodesk.Revit.DB.IFC;

public static partial class ExporterIFCUtils
{
    /// <summary>
    /// The rectangle the insert cuts, on the wall's exterior face, and the direction (length = wall
    /// thickness) it cuts through the wall in.
    /// </summary>
    public static CurveLoop? GetInstanceCutoutFromWall(Document document, Element wallElement, FamilyInstance instance, out XYZ? cutDir)
    {
        ArgumentNullException.ThrowIfNull(document);
        cutDir = null;
        if (wallElement is not Wall wall || wall.Location is not LocationCurve { Curve: Line axis } || instance is null)
            return null;
        if (instance.get_BoundingBox(null) is not { } box) return null;
        XYZ along = axis.Direction.Normalize();
        XYZ normal = wall.Orientation.Normalize();
        double width = wall.Width;
        XYZ face = axis.GetEndPoint(0) + normal * (width / 2);
        var corners = new[]
        {
            new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0),
            new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0),
        };
        double[] stations = corners.Select(c => (c - face).DotProduct(along)).ToArray();
        double from = stations.Min(), to = stations.Max();
        if (to - from < 1e-9 || box.Max.Z - box.Min.Z < 1e-9) return null;
        XYZ Point(double station, double z) => new XYZ(face.X, face.Y, 0) + along * station + new XYZ(0, 0, z);
        var points = new[] { Point(from, box.Min.Z), Point(to, box.Min.Z), Point(to, box.Max.Z), Point(from, box.Max.Z) };
        var loop = CurveLoop.Create(points.Select((p, i) => (Curve)Line.CreateBound(p, points[(i + 1) % 4])).ToList());
        cutDir = normal.Negate() * width;
        return loop;
    }
}

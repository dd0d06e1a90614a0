// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): keeps the points inside a set of planes (the normal of
// each plane points to the kept side). TestCell: -1 outside, 0 partly inside, 1 inside.
namespace Autodesk.Revit.DB.PointClouds;

public partial class PointCloudFilter
{
    private readonly List<Plane> _planes;

    internal PointCloudFilter(IEnumerable<Plane> planes) { _planes = planes.ToList(); }

    public IList<Plane> GetPlanes() => _planes.ToList();

    public bool TestPoint(CloudPoint point)
    {
        var p = new XYZ(point.X, point.Y, point.Z);
        return _planes.All(pl => (p - pl.Origin).DotProduct(pl.Normal) >= 0);
    }

    public int TestCell(XYZ min, XYZ max)
    {
        bool allInside = true;
        foreach (var pl in _planes)
        {
            int inside = 0;
            for (int i = 0; i < 8; i++)
            {
                var c = new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
                if ((c - pl.Origin).DotProduct(pl.Normal) >= 0) inside++;
            }
            if (inside == 0) return -1;
            if (inside < 8) allInside = false;
        }
        return allInside ? 1 : 0;
    }
}

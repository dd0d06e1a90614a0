// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): makes filters from planes.
namespace Autodesk.Revit.DB.PointClouds;

public static partial class PointCloudFilterFactory
{
    public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new(planes);
}

// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): a point cloud format engine.
namespace Autodesk.Revit.DB.PointClouds;

public interface IPointCloudEngine
{
    IPointCloudAccess CreatePointCloudAccess(string identifier);
    void Free();
}

// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): one point cloud an engine serves.
namespace Autodesk.Revit.DB.PointClouds;

public interface IPointCloudAccess
{
    string GetName();
    PointCloudColorEncoding GetColorEncoding();
    Outline GetExtent();
    XYZ GetOffset();
    double GetUnitsToFeetConversionFactor();
    IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId);
    IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId);
    int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize);
    void Free();
}

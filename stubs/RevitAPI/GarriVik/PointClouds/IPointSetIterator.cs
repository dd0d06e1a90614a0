// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): reads the points of one query in chunks.
namespace Autodesk.Revit.DB.PointClouds;

public interface IPointSetIterator
{
    int ReadPoints(IntPtr buffer, int bufferSize);
    void Free();
}

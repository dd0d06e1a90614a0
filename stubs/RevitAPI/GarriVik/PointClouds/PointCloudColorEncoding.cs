// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): how an engine's point colours are encoded.
namespace Autodesk.Revit.DB.PointClouds;

public enum PointCloudColorEncoding
{
    None = 0,
    ARGB = 1,
    ABGR = 2,
}

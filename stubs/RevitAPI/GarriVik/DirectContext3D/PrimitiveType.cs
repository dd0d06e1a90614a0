// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): what a flushed buffer draws.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum PrimitiveType
{
    TriangleList,
    LineList,
    PointList,
}

// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the primitives a buffer draws.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum PrimitiveType
{
    TriangleList = 0,
    LineList = 1,
    PointList = 2,
}

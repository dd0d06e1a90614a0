// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): how the drawing camera projects.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum ProjectionMethod
{
    Orthographic,
    Perspective,
}

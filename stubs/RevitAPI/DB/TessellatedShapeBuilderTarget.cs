// Stand-in for Revit's API (Autodesk.Revit.DB): what a tessellated shape builder makes.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderTarget
{
    AnyGeometry = 0,
    Solid = 1,
    Mesh = 2,
}

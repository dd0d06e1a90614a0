// Stand-in for Revit's API (Autodesk.Revit.DB): what a tessellated shape builder made.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderOutcome
{
    Nothing = 0,
    Mesh = 1,
    SolidOrShell = 2,
    Solid = 3,
}

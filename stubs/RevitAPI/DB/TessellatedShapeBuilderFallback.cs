// Stand-in for Revit's API (Autodesk.Revit.DB): what a tessellated shape builder falls back to.
namespace Autodesk.Revit.DB;

public enum TessellatedShapeBuilderFallback
{
    Abort = 0,
    Mesh = 1,
    Salvage = 2,
}

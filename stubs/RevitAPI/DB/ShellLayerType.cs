// Stand-in for Revit's API (Autodesk.Revit.DB): the exterior or interior shell of a compound structure.
namespace Autodesk.Revit.DB;

public enum ShellLayerType
{
    Exterior = 0,
    Interior = 1,
}

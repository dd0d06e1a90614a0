// Stand-in for Revit's API (Autodesk.Revit.DB): how a routing preference joins a branch (tee or tap).
namespace Autodesk.Revit.DB;

public enum PreferredJunctionType
{
    Tee = 0,
    Tap = 1,
}

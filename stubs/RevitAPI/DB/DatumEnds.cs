// Stand-in for Revit's API (Autodesk.Revit.DB): an end of a datum.
namespace Autodesk.Revit.DB;

public enum DatumEnds
{
    End0 = 0,
    End1 = 1,
}

// Stand-in for Revit's API (Autodesk.Revit.DB): how layers wrap at openings.
namespace Autodesk.Revit.DB;

public enum OpeningWrappingCondition
{
    None = 0,
    Exterior = 1,
    Interior = 2,
    ExteriorAndInterior = 3,
}

// Stand-in for Revit's API (Autodesk.Revit.DB): how a value is rounded for display.
namespace Autodesk.Revit.DB;

public enum RoundingMethod
{
    Nearest = 0,
    Up = 1,
    Down = 2,
}

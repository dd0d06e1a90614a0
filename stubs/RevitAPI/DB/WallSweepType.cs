// Stand-in for Revit's API (Autodesk.Revit.DB): a sweep or reveal of a wall type.
namespace Autodesk.Revit.DB;

public enum WallSweepType
{
    Sweep = 0,
    Reveal = 1,
}

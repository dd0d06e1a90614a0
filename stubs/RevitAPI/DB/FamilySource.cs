// Stand-in for Revit's API (Autodesk.Revit.DB): which version of a shared family to keep.
namespace Autodesk.Revit.DB;

public enum FamilySource
{
    Family = 0,
    Project = 1,
}

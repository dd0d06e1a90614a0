// Stand-in for Revit's API (Autodesk.Revit.DB): the host a family instance needs (FAMILY_HOSTING_BEHAVIOR).
namespace Autodesk.Revit.DB;

public enum FamilyHostingBehavior
{
    None = 0,
    Wall = 1,
    Floor = 2,
    Ceiling = 3,
    Roof = 4,
    Face = 5,
}

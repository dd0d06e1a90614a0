// Stand-in for Revit's API (Autodesk.Revit.DB): the groups of element types with a default type.
namespace Autodesk.Revit.DB;

public enum ElementTypeGroup
{
    WallType = 1,
    FloorType = 2,
    CeilingType = 3,
    RoofType = 4,
    TypeRoof = 5,
    StairsType = 6,
    StairsRailingType = 7,
    RampType = 8,
}

// Stand-in for Revit's API (Autodesk.Revit.DB): the kinds of spatial element (room, area, space).
namespace Autodesk.Revit.DB;

public enum SpatialElementType
{
    Room = 0,
    Area = 1,
    Space = 2,
}

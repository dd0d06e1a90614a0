// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): the shape of a field's value.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum ContainerType
{
    Simple = 0,
    Array = 1,
    Map = 2,
}

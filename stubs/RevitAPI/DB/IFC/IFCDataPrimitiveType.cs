// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): the kind of an IFC value.
namespace Autodesk.Revit.DB.IFC;

public enum IFCDataPrimitiveType
{
    Unknown = 0,
    String = 1,
    Instance = 2,
    Integer = 3,
    Double = 4,
    Boolean = 5,
    Logical = 6,
    Aggregate = 7,
    Enumeration = 8,
    Binary = 9,
}

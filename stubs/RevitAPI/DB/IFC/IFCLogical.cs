// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): a three-valued IFC logical.
namespace Autodesk.Revit.DB.IFC;

public enum IFCLogical
{
    False = 0,
    True = 1,
    Unknown = 2,
}

// Stand-in for Revit's API (Autodesk.Revit.DB): the IFC version an export writes.
namespace Autodesk.Revit.DB;

public enum IFCVersion
{
    Default = 0,
    IFC2x2 = 2,
    IFC2x3 = 3,
    IFCCOBIE = 4,
    IFCBCA = 5,
    IFC2x3CV2 = 20,
    IFC4 = 21,
    IFC2x3FM = 22,
    IFC4RV = 23,
    IFC4DTV = 24,
    IFC2x3BFM = 25,
    IFC4x3 = 26,
}

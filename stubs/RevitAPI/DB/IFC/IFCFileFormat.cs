// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): the format of a written IFC file.
namespace Autodesk.Revit.DB.IFC;

public enum IFCFileFormat
{
    Ifc = 0,
    IfcXML = 1,
    IfcZIP = 2,
}

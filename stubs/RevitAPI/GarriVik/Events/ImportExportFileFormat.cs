// Stand-in for Revit's API (Autodesk.Revit.DB): the format of an export.
namespace Autodesk.Revit.DB;

public enum ImportExportFileFormat
{
    DWG,
    DXF,
    IFC,
    PDF,
    Image,
    FBX,
    NWC,
}

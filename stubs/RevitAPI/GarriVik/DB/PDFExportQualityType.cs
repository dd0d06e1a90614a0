// Stand-in for Revit's API (Autodesk.Revit.DB): the resolution of a PDF export.
namespace Autodesk.Revit.DB;

public enum PDFExportQualityType
{
    DPI72,
    DPI144,
    DPI300,
    DPI600,
    DPI1200,
    DPI2400,
    DPI3600,
    DPI4000,
}

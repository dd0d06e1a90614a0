// Stand-in for Revit's API (Autodesk.Revit.DB): the options of a PDF export.
namespace Autodesk.Revit.DB;

public partial class PDFExportOptions
{
    public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
}

// Stand-in for Revit's API (Autodesk.Revit.DB.PDFExportOptions): the switches of a PDF export.
namespace Autodesk.Revit.DB;

public partial class PDFExportOptions
{
    public string FileName { get; set; } = string.Empty;
    public bool Combine { get; set; }
    public bool HideCropBoundaries { get; set; }
    public bool HideReferencePlane { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool HideUnreferencedViewTags { get; set; }
    public bool MaskCoincidentLines { get; set; }
    public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
    public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
    public int ZoomPercentage { get; set; } = 100;
}

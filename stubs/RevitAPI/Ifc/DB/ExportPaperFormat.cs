// Stand-in for Revit's API (Autodesk.Revit.DB.ExportPaperFormat): paper sizes of a PDF export.
namespace Autodesk.Revit.DB;

public enum ExportPaperFormat
{
    Default = 0,
    ISO_A0,
    ISO_A1,
    ISO_A2,
    ISO_A3,
    ISO_A4,
}

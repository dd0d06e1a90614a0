// Stand-in for Revit's API (Autodesk.Revit.DB): options of Document.SaveAs.
namespace Autodesk.Revit.DB;

public partial class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
    public bool Compact { get; set; }
    public int MaximumBackups { get; set; } = 3;
}

// Stand-in for Revit's API (Autodesk.Revit.DB): what the user interface keeps per document (its selection).
namespace Autodesk.Revit.DB;

public partial class Document
{
    private Autodesk.Revit.UI.Selection.Selection? _selection;
    internal Autodesk.Revit.UI.Selection.Selection UISelection => _selection ??= new Autodesk.Revit.UI.Selection.Selection(this);
    internal int Redraws { get; set; }
    internal List<ElementId> OpenViewIds { get; } = new();
    internal List<ElementId> ShownElementIds { get; set; } = new();
}

// Stand-in for Revit's API (Autodesk.Revit.UI): a document as the user interface shows it, with its selection.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIDocument
{
    public UIDocument(Document document)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Selection = Document.UISelection;
    }

    public Document Document { get; }
    public UIApplication? Application { get; internal set; }
    public Autodesk.Revit.UI.Selection.Selection Selection { get; }
    public bool IsValidObject => Document.IsValidObject;

    /// <summary>Redraws the active view; the stand-in has no screen, so it counts the redraws.</summary>
    public void RefreshActiveView() => Document.Redraws++;

    public void UpdateAllOpenViews() => Document.Redraws++;
}

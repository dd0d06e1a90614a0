// Stand-in for Revit's API (Autodesk.Revit.DB.Events): before views are printed.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentPrintingEventArgs : RevitAPIPreDocEventArgs
{
    private readonly List<ElementId> _views;

    public DocumentPrintingEventArgs(Document document, IEnumerable<ElementId> views) : base(document, cancellable: true)
    {
        _views = views.ToList();
    }

    public IList<ElementId> GetViewElementIds() => _views.ToList();
}

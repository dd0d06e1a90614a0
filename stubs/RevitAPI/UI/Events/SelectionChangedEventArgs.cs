// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the user's selection changed.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public partial class SelectionChangedEventArgs : EventArgs
{
    private readonly ICollection<ElementId> _selected;

    public SelectionChangedEventArgs(Document document, ICollection<ElementId> selected)
    {
        Document = document;
        _selected = selected;
    }

    public Document GetDocument() => Document;

    public ICollection<ElementId> GetSelectedElements() => [.. _selected];

    private Document Document { get; }
}

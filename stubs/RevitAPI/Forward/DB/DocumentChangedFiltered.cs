// Stand-in for Revit's API (Autodesk.Revit.DB.Events): DocumentChanged's ids narrowed by an element filter.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentChangedEventArgs
{
    public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => Passing(GetAddedElementIds(), filter);

    public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => Passing(GetModifiedElementIds(), filter);

    private ICollection<ElementId> Passing(ICollection<ElementId> ids, ElementFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        Document document = GetDocument();
        return ids.Where(id => document.GetElement(id) is { } element && filter.Test(element)).ToList();
    }
}

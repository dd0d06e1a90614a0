// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): the user's selection of elements in a document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public partial class Selection
{
    private readonly Document _document;
    private List<ElementId> _ids = new();

    internal Selection(Document document) => _document = document;

    public ICollection<ElementId> GetElementIds()
    {
        _ids = _ids.Where(id => _document.GetElement(id) is not null).ToList();
        return new List<ElementId>(_ids);
    }

    public void SetElementIds(ICollection<ElementId> elementIds)
        => _ids = elementIds.Where(id => _document.GetElement(id) is not null).Distinct().ToList();
}

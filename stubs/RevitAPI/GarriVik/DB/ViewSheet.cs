// Stand-in for Revit's API (Autodesk.Revit.DB): a sheet; its viewports place views on it.
namespace Autodesk.Revit.DB;

public partial class ViewSheet : View
{
    protected ViewSheet() { }

    public ISet<ElementId> GetAllViewports() =>
        Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToHashSet();
}

// Stand-in for Revit's API (Autodesk.Revit.DB): a drafting view.
namespace Autodesk.Revit.DB;

public partial class ViewDrafting : View
{
    protected ViewDrafting() { }
}

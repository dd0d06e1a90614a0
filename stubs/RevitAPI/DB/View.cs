// Stand-in for Revit's API (Autodesk.Revit.DB): a view of the model.
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    protected View() { }
}

// Stand-in for Revit's API (Autodesk.Revit.DB): a view, as ViewActivated names it (its members belong with the views in DB/).
namespace Autodesk.Revit.DB;

public partial class View : Element
{
}

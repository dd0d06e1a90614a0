// Stand-in for Revit's API (Autodesk.Revit.DB): a section or elevation view.
namespace Autodesk.Revit.DB;

public partial class ViewSection : View
{
    protected ViewSection() { }
}

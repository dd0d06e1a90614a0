// Stand-in for Revit's API (Autodesk.Revit.DB): a plan view of a level.
namespace Autodesk.Revit.DB;

public partial class ViewPlan : View
{
    protected ViewPlan() { }
}

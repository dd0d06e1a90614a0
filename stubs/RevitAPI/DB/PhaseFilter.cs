// Stand-in for Revit's API (Autodesk.Revit.DB): a phase filter.
namespace Autodesk.Revit.DB;

public partial class PhaseFilter : Element
{
    protected PhaseFilter() { }
}

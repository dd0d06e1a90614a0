// Stand-in for Revit's API (Autodesk.Revit.DB): a phase.
namespace Autodesk.Revit.DB;

public partial class Phase : Element
{
    protected Phase() { }
}

// Stand-in for Revit's API (Autodesk.Revit.DB): an opening cut in a host.
namespace Autodesk.Revit.DB;

public partial class Opening : Element
{
    protected Opening() { }
}

// Stand-in for Revit's API (Autodesk.Revit.DB): a MEP system.
namespace Autodesk.Revit.DB;

public partial class MEPSystem : Element
{
    protected MEPSystem() { }
}

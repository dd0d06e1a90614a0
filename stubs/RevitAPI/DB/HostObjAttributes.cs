// Stand-in for Revit's API (Autodesk.Revit.DB): the type of a host element (wall, floor, roof, ceiling types).
namespace Autodesk.Revit.DB;

public partial class HostObjAttributes : ElementType
{
    protected HostObjAttributes() { }
}

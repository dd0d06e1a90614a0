// Stand-in for Revit's API (Autodesk.Revit.DB): an element that hosts others (walls, floors, roofs, ceilings).
namespace Autodesk.Revit.DB;

public partial class HostObject : Element
{
    protected HostObject() { }
}

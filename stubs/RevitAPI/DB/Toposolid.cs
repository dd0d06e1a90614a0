// Stand-in for Revit's API (Autodesk.Revit.DB): a toposolid.
namespace Autodesk.Revit.DB;

public partial class Toposolid : HostObject
{
    protected Toposolid() { }
}

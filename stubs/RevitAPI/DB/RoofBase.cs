// Stand-in for Revit's API (Autodesk.Revit.DB): a roof.
namespace Autodesk.Revit.DB;

public partial class RoofBase : HostObject
{
    protected RoofBase() { }
}

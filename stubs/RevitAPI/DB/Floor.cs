// Stand-in for Revit's API (Autodesk.Revit.DB): a floor from a sketch of curve loops.
namespace Autodesk.Revit.DB;

public partial class Floor : HostObject
{
    protected Floor() { }
}

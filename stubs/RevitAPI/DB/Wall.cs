// Stand-in for Revit's API (Autodesk.Revit.DB): a wall along a location curve.
namespace Autodesk.Revit.DB;

public partial class Wall : HostObject
{
    protected Wall() { }
}

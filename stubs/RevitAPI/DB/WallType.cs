// Stand-in for Revit's API (Autodesk.Revit.DB): a wall type.
namespace Autodesk.Revit.DB;

public partial class WallType : HostObjAttributes
{
    protected WallType() { }
}

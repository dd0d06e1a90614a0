// Stand-in for Revit's API (Autodesk.Revit.DB): a wall foundation.
namespace Autodesk.Revit.DB;

public partial class WallFoundation : Element
{
    protected WallFoundation() { }
}

// Stand-in for Revit's API (Autodesk.Revit.DB): the curtain grid of a curtain wall.
namespace Autodesk.Revit.DB;

public partial class CurtainGrid
{
}

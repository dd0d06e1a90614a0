// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair landing.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsLanding : Element
{
    protected StairsLanding() { }
}
